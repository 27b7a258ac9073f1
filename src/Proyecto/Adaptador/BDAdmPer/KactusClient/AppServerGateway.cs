/*
 * Exposes a remote service to COM clients. Each public method forwards its arguments over the
 * session channel held in com and turns service errors into a COMException whose message a COM
 * caller can read. Set_Appserver must run first: it creates the channel and remembers the server
 * and port. ProgramLogin keeps its input so that InicializaServer can rebuild the channel and log
 * in again. Some calls then reconnect and retry once after a communication failure, and a few also
 * after a timeout; the rest report the failure, often with a fixed inactivity message. Variant
 * inputs are reshaped into object[] before sending, and Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

using Midas;
using System.ServiceModel;
using KactusDiscovery;
using KactusClient.ServiceReference;

namespace KactusClient
{
    /// <summary>
    /// AutoDual builds a class interface from the public members, so clients can use both early and
    /// late binding. COM clients register and look up this class by its ProgId and Guid, so
    /// changing either breaks existing registrations.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmUlgpaBD.KNmUlgpa")]
    [Guid("D6DFF9E1-1740-48C5-9548-5420063F3782")]
    public class AppServerGateway : IAppServerGateway, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy created by Set_Appserver and null until then, so any service call made
        /// before it ends in a COMException that wraps a NullReferenceException.
        /// </summary>
        IKactusService com;
        /// <summary>
        /// Last login input passed to ProgramLogin; InicializaServer replays it whenever the
        /// channel is rebuilt.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of the replayed login; InicializaServer does not use it further.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from the replayed login; it becomes the COMException message when that login
        /// returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Endpoint remembered by Set_Appserver, so that a reconnect reaches the same server and
        /// port.
        /// </summary>
        private string g_servidor;
        private string g_puerto;


        /// <summary>
        /// Spanish text saying the inactivity time was exceeded and asking the user to log in
        /// again; used as the COMException message for failures that are not retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        public AppServerGateway()
        {
        }

        /// <summary>
        /// Rebuilds the channel and logs in again with the saved input, because the contract
        /// requires a session and a new channel starts without one. Only a result of 1 throws.
        /// ProgramLogin returns 1 for communication and timeout failures and puts their message in
        /// g_Txterror; any other value passes without error.
        /// </summary>
        private void InicializaServer()
        { 
            Set_Appserver(g_servidor, g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            { 
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the endpoint and opens a channel proxy for it; must run before any service call.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;
            com = new ServiceWrapper<IKactusService>(pStServidor, pStPuerto).Channel;
        }

        /// <summary>
        /// Sends a change set to the server. A null result is returned as DBNull.Value, so the COM
        /// caller receives a null variant rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object data;
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                { 
                    return DBNull.Value;                                
                }

                return data;
            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so it must be caught first;
                // errors raised by the server are reported and not retried.
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Transport failure: reconnect, log in again and retry once. An exception from the
                // retry leaves this catch block without being wrapped in a COMException by this
                // method.
                InicializaServer();
                object data;
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    return DBNull.Value;
                }

                return data;
            }
            catch (TimeoutException)
            {
                // Timeouts take the same reconnect-and-retry path here, unlike most other methods.
                InicializaServer();
                object data;
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    return DBNull.Value;
                }

                return data;
            }
            catch (Exception e)
            {
                // Any other error puts its type name directly before its message with no
                // separator, e.g. "System.InvalidCastException" followed at once by the text.
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Normalizes COM variants that the contract cannot take directly: a null CommandText
        /// becomes empty, and Params always goes out as object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            // DBNull is replaced first, so below it ends up wrapped as a one-element array holding
            // an empty string.
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] objParameters;
            // An existing array is sent as it is; any other single value is wrapped, e.g. Params =
            // 7 is sent as { 7 }.
            if ((Params is object[]) && ((Params is DBNull) == false))
            {
                objParameters = (object[])Params;
            }
            else
            {
                objParameters = new object[1];
                objParameters[0] = Params;
            }

            try
            {
                object data;
                // objParameters goes by ref, but its returned contents are not copied back: Params
                // is reset to an empty string after each successful call.
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objParameters, ref OwnerData);
                Params = "";
                return data;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object data;
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objParameters, ref OwnerData);
                Params = "";
                return data;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object data;
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objParameters, ref OwnerData);
                Params = "";
                return data;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// DBNull becomes { "" }. Any other value must already be object[], because the cast runs
        /// before the try and an InvalidCastException would reach the caller unwrapped.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objData;
            if ((Data is DBNull) == false)
            {
                objData = (object[])Data;
            }
            else
            {
                objData = new object[1];
                objData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, objData);
            }
            catch (FaultException e)
            {   
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only communication failures are retried here; a timeout is reported with the
                // inactivity message.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, objData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Same single reconnect-and-retry as the other read calls; a timeout is not
                // retried.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// OwnerData travels by ref, so any changes the server makes to it are returned to the COM
        /// caller.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is sent without reshaping; errors are handled the same way as in AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, nothing is retried here; a communication failure is
        /// reported with its own message instead of the inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Logs in on the current channel and returns the service's result code. The input is saved
        /// before the call, so later reconnects replay it even if this attempt fails. Communication
        /// and timeout failures do not throw: they return 1, set p_data_out to 0 and put the
        /// message in p_txtError, which InicializaServer turns into a COMException.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] p_data_out1;
                // p_data_in must be an object[]; anything else throws InvalidCastException, which
                // the last catch reports.
                int ok = com.ProgramLogin((object[])p_data_in, out p_data_out1, out p_txtError);
                p_data_out = p_data_out1;
                return ok;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// DBNull becomes { "" }, and any other input must be object[], cast before the try.
        /// Failures are never retried: communication errors and timeouts both report the inactivity
        /// message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objDataIN;
            if (pDataIN is DBNull)
            {
                objDataIN = new object[1];
                objDataIN[0] = "";
            }
            else
            {
                objDataIN = (object[])pDataIN;
            }

            try
            {
                object[] pDataOUT1;
                int ok = com.Generic(objDataIN , out pDataOUT1);
                pDataOUT = pDataOUT1;
                return ok;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// From here through AsignaEmpresa, no call retries, and messages put two spaces between
        /// the exception type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]; the reply array is handed back through pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUT1;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUT1);
                pDataOUT = pDataOUT1;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast to object[] sits inside the try, so a wrong input type is reported as a
                // COMException.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other calls declared in IAppServerGateway, this one reconnects and retries
        /// once after both communication failures and timeouts. The input is cast again on each
        /// attempt.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataOUT1;
                int ok = com.EjecutarSQL((object[])pDataIN, out pDataOUT1, out pStError);
                pDataOUT = pDataOUT1;
                return ok;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object[] pDataOUT1;
                int ok = com.EjecutarSQL((object[])pDataIN, out pDataOUT1, out pStError);
                pDataOUT = pDataOUT1;
                return ok;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pDataOUT1;
                int ok = com.EjecutarSQL((object[])pDataIN, out pDataOUT1, out pStError);
                pDataOUT = pDataOUT1;
                return ok;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Abort is used on a faulted channel because Close would throw in that state; otherwise
        /// Close ends the session normally. Only the channel currently held in com is released.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }
    }
}
