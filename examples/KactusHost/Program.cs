// Does the MIDAS client's part: creates the gateway, connects, logs in and makes two calls.
// Uso: dotnet run --project examples/KactusHost -- HOST PORT USER PASSWORD
using System;
using KactusClient;

AppServerGateway gateway = new AppServerGateway();
gateway.Set_Appserver(args[0], args[1]);
int resultado = gateway.ProgramLogin(new object[] { args[2], args[3] }, out object datos, out string error);
Console.WriteLine("ProgramLogin: " + resultado + " " + error);
// Any call before a login that returned 0 comes back as a COMException ("Sesión no iniciada"), so
// the calls below run only after a successful login.
if (resultado == 0)
{
    Console.WriteLine("BuscarFechaServidor: " + gateway.BuscarFechaServidor());
    object parametros = "p1";
    object propietario = null;
    object registros = gateway.AS_GetRecords("Empleados", -1, out int cantidad, 0, "select * from empleados", ref parametros, ref propietario);
    object[] eco = (object[])registros;
    Console.WriteLine("AS_GetRecords: " + cantidad + " | " + eco[0] + " | " + eco[1] + " | " + string.Join(", ", (object[])eco[2]));
}
gateway.Dispose();
