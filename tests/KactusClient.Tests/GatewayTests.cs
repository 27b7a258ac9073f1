using System;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace KactusClient.Tests
{
    public class GatewayTests : IClassFixture<Servidor>
    {
        readonly Servidor servidor;

        public GatewayTests(Servidor pServidor)
        {
            servidor = pServidor;
        }

        [Fact]
        public void ProgramLogin_DevuelveElUsuarioOElErrorDelServidor()
        {
            AppServerGateway gateway = new AppServerGateway();
            gateway.Set_Appserver("localhost", servidor.Puerto);
            Assert.Equal(0, gateway.ProgramLogin(new object[] { "ana", "secreta" }, out object datos, out string error));
            Assert.Equal(new object[] { "ana" }, datos);
            Assert.Equal(1, gateway.ProgramLogin(new object[] { "", "secreta" }, out datos, out error));
            Assert.Equal("Falta el usuario", error);

            gateway.Set_Appserver("127.0.0.1", servidor.Puerto);
            Assert.Equal(1, gateway.ProgramLogin(new object[] { "ana", "secreta" }, out datos, out error));
            Assert.Contains("localhost", error);
        }

        [Fact]
        public void ProveedoresMidas_ReenvianCadaLlamada()
        {
            AppServerGateway gateway = servidor.Conectar();
            object parametros = "p1";
            object propietario = null;
            object registros = gateway.AS_GetRecords("Empleados", -1, out int cantidad, 0, null, ref parametros, ref propietario);
            Assert.Equal(new object[] { "Empleados", "", new object[] { "p1" } }, registros);
            Assert.Equal(1, cantidad);
            Assert.Equal("", parametros);

            Assert.Equal(DBNull.Value, gateway.AS_ApplyUpdates("Cargos", "delta", 0, out int errores, ref propietario));
            Assert.Equal("delta", propietario);
            Assert.Equal(new object[] { "" }, gateway.AS_DataRequest("Cargos", DBNull.Value));
            Assert.Equal("Empleados;Cargos", gateway.AS_GetProviderNames());

            propietario = null;
            Assert.Equal(new object[] { "Areas" }, gateway.AS_GetParams("Areas", ref propietario));
            Assert.Equal("fila", gateway.AS_RowRequest("Areas", "fila", 1, ref propietario));
            gateway.AS_Execute("Areas", "delete from areas", ref parametros, ref propietario);
            Assert.Equal("delete from areas", propietario);
        }

        [Fact]
        public void OperacionesKactus_ReenvianCadaLlamada()
        {
            AppServerGateway gateway = servidor.Conectar();
            Assert.Equal(2, gateway.Generic(new object[] { "a", "b" }, out object datos));
            Assert.Equal(new object[] { "a", "b" }, datos);
            // A DBNull.Value argument arrives as a one-element array holding "", so Generic's
            // length answer is 1.
            Assert.Equal(1, gateway.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
            Assert.InRange(gateway.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            // Void calls answer nothing, so the check is the line Procesar printed, with arrays
            // shown in brackets as in AsignaEmpresa([E01]).
            gateway.ActualizarSalidas("NOM01");
            Assert.True(servidor.Imprimio("ActualizarSalidas(NOM01)"));
            gateway.BuscarPathProgramaArreglo(new object[] { "nomina" }, "-e 1", "A", "ana", out datos);
            Assert.Equal(new object[] { "nomina.exe -e 1" }, datos);
            Assert.Equal(3, gateway.GenerarRMT(new object[] { 1, 2, 3 }));
            gateway.AsignaEmpresa(new object[] { "E01" });
            Assert.True(servidor.Imprimio("AsignaEmpresa([E01])"));

            Assert.Equal(0, gateway.EjecutarSQL(new object[] { "select 1" }, out datos, out string error));
            Assert.Equal(new object[] { "select 1" }, datos);
            Assert.Equal(1, gateway.EjecutarSQL(new object[] { "" }, out datos, out error));
            Assert.Equal("Falta el texto SQL", error);
        }

        [Fact]
        public void LlamadaSinLogin_LlegaComoCOMExceptionConElMensajeDelServidor()
        {
            AppServerGateway gateway = new AppServerGateway();
            gateway.Set_Appserver("localhost", servidor.Puerto);
            COMException e = Assert.Throws<COMException>(() => gateway.Generic(new object[] { "a" }, out object datos));
            Assert.Equal("Sesión no iniciada", e.Message);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            AppServerGateway gateway = servidor.Conectar();
            gateway.Dispose();
            COMException e = Assert.Throws<COMException>(() => gateway.Generic(new object[] { "a" }, out object datos));
            Assert.StartsWith("System.ObjectDisposedException", e.Message);
        }

        [Fact]
        public void SesionInactiva_AS_GetRecordsIngresaDeNuevoYGenericAvisa()
        {
            using (Servidor inactivo = new Servidor("1"))
            {
                AppServerGateway gateway = inactivo.Conectar();
                Thread.Sleep(2500);
                COMException e = Assert.Throws<COMException>(() => gateway.Generic(new object[] { "a" }, out object datos));
                Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", e.Message);

                object parametros = new object[] { "p1" };
                object propietario = null;
                gateway.AS_GetRecords("Empleados", -1, out int cantidad, 0, "select 1", ref parametros, ref propietario);
                Assert.Equal(1, cantidad);
                Assert.True(inactivo.Imprimio("ProgramLogin([ana, secreta])", 2));
            }
        }
    }
}
