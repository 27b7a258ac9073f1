using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace KactusClient.Tests
{
    // Runs stubs/KactusServer under Mono on a free loopback port and keeps the lines it prints.
    public class Servidor : IDisposable
    {
        readonly Process proceso;
        readonly List<string> lineas = new List<string>();
        public string Puerto { get; }

        public Servidor() : this("")
        {
        }

        internal Servidor(string pStInactividad)
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            string carpeta = AppContext.BaseDirectory.Replace(Path.Combine("tests", "KactusClient.Tests"), Path.Combine("stubs", "KactusServer"));
            carpeta = carpeta.Replace("net10.0", "net48");
            ProcessStartInfo inicio = new ProcessStartInfo("mono", Path.Combine(carpeta, "KactusServer.exe") + " " + Puerto + " " + Path.Combine(carpeta, "localhost.pfx") + " " + pStInactividad);
            inicio.RedirectStandardOutput = true;
            proceso = Process.Start(inicio);
            // e.Data is null when the output ends, hence the null check in Imprimio.
            proceso.OutputDataReceived += (s, e) => { lock (lineas) lineas.Add(e.Data); };
            proceso.BeginOutputReadLine();
            Assert.True(Imprimio("Escuchando en"), "the stand-in did not start");
        }

        public bool Imprimio(string pStLinea, int pInVeces = 1)
        {
            // Polls every 100 ms for about ten seconds until at least pInVeces lines start with
            // pStLinea.
            for (int i = 0; i < 100; i++)
            {
                lock (lineas)
                {
                    if (lineas.Count(l => l != null && l.StartsWith(pStLinea)) >= pInVeces)
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public AppServerGateway Conectar()
        {
            AppServerGateway gateway = new AppServerGateway();
            gateway.Set_Appserver("localhost", Puerto);
            Assert.Equal(0, gateway.ProgramLogin(new object[] { "ana", "secreta" }, out object datos, out string error));
            return gateway;
        }

        public void Dispose()
        {
            proceso.Kill();
            // Waits so the process has ended by the time Dispose returns.
            proceso.WaitForExit();
        }
    }
}
