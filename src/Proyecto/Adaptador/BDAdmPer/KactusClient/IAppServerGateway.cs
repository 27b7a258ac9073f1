/*
 * COM-visible interface for the login and service calls; the AS_ methods reach COM through
 * Midas.IAppServer instead. Clients bind by the fixed Guid and by member order, so changing either
 * breaks compiled clients.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace KactusClient
{
    [ComVisible(true)]
    [GuidAttribute("81410534-F3D0-49DD-A5CF-154987366DF0")]    
    public interface IAppServerGateway
    {
        void Set_Appserver(string pStServidor, string pStPuerto);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
