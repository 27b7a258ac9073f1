// Stand-in for the Kactus application server (the WCF service behind IKactusService,
// ServiceReference.IKNmUlgpaWCF), which cannot be had here. Run under Mono:
//     mono KactusServer.exe PORT CERTIFICATE.pfx [IDLE_SECONDS]
// Its answers are made from what each call sends; it keeps no data. Mono's WCF formatter ignores
// [ServiceKnownType], so an object that holds an object[] can't cross it: Procesar reads and writes
// the message bodies itself with a DataContractSerializer that knows object[], and calls the
// IKactusService operation that the message's Action names. Mono's listener also ignores the
// binding's ReceiveTimeout (it keeps WCF's default 10 minutes), so a timer per session aborts a
// session after IDLE_SECONDS without a call, as the real server's ReceiveTimeout does; and it
// sends no fault for an exception thrown here, so Procesar returns the fault message itself.
// Mono's net.tcp has no transport security (an upgrade request throws NotImplementedException),
// so the service listens on a second loopback port and Atender does the TLS of PORT in front of it,
// with the certificate of the .pfx file (no password).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KactusClient.ServiceReference;

namespace KactusServer
{
    [ServiceContract(Namespace = "http://kactus", SessionMode = SessionMode.Required)]
    public interface IMensajes
    {
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message Procesar(Message peticion);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Servicio : IMensajes, IKactusService
    {
        const string Ns = "http://kactus";
        static TimeSpan inactividad = TimeSpan.FromMinutes(10);
        bool logueado;
        Timer reloj;
        List<string> proveedores = new List<string>();

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            return arreglo != null ? "[" + string.Join(", ", arreglo.Select(Texto)) + "]" : valor == null ? "null" : valor.ToString();
        }

        public Message Procesar(Message peticion)
        {
            IContextChannel sesion = OperationContext.Current.Channel;
            if (reloj == null)
            {
                reloj = new Timer(e => sesion.Abort());
            }
            reloj.Change(inactividad, Timeout.InfiniteTimeSpan);
            MethodInfo metodo = typeof(IKactusService).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == peticion.Headers.Action);
            ParameterInfo[] parametros = metodo.GetParameters();
            ParameterInfo[] entrada = parametros.Where(p => !p.IsOut).ToArray();
            object[] args = new object[parametros.Length];
            XmlDictionaryReader lector = peticion.GetReaderAtBodyContents();
            lector.ReadStartElement(metodo.Name, Ns);
            foreach (ParameterInfo p in entrada)
            {
                args[p.Position] = Serializador(p.ParameterType, p.Name).ReadObject(lector);
            }
            Console.WriteLine(metodo.Name + "(" + string.Join(", ", entrada.Select(p => Texto(args[p.Position]))) + ")");

            if (!logueado && metodo.Name != "ProgramLogin")
            {
                return Message.CreateMessage(peticion.Version, MessageFault.CreateFault(new FaultCode("Sender"), "Sesión no iniciada"), null);
            }
            ParameterInfo proveedor = entrada.FirstOrDefault(p => p.Name == "ProviderName");
            if (proveedor != null && !proveedores.Contains((string)args[proveedor.Position]))
            {
                proveedores.Add((string)args[proveedor.Position]);
            }
            object resultado = metodo.Invoke(this, args);

            MemoryStream flujo = new MemoryStream();
            using (XmlDictionaryWriter escritor = XmlDictionaryWriter.CreateTextWriter(flujo))
            {
                escritor.WriteStartElement(metodo.Name + "Response", Ns);
                if (metodo.ReturnType != typeof(void))
                {
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                }
                foreach (ParameterInfo p in parametros.Where(p => p.ParameterType.IsByRef))
                {
                    Serializador(p.ParameterType, p.Name).WriteObject(escritor, args[p.Position]);
                }
                escritor.WriteEndElement();
            }
            string respuesta = metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction;
            return Message.CreateMessage(peticion.Version, respuesta, XmlDictionaryReader.CreateTextReader(flujo.ToArray(), XmlDictionaryReaderQuotas.Max));
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Falta el usuario";
                return 1;
            }
            pDataOUT = new object[] { pDataIN[0] };
            logueado = true;
            return 0;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RecsOut = Params.Length;
            return new object[] { ProviderName, CommandText, Params };
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ErrorCount = 0;
            OwnerData = Delta;
            return null;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(";", proveedores);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return new object[] { ProviderName };
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            OwnerData = CommandText;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(p + ".exe " + pStParams)).ToArray();
        }

        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Falta el texto SQL";
                return 1;
            }
            pDataOUT = pDataIN;
            return 0;
        }

        // Pasa a pCopia los pInBytes siguientes de pFlujo; con pInBytes < 0, un tamaño de 7 bits por
        // byte seguido de otros tantos bytes, como los escribe el preámbulo de net.tcp.
        static void Copiar(Stream pFlujo, Stream pCopia, int pInBytes)
        {
            int tamano = 0;
            for (int i = 0; pInBytes < 0; i += 7)
            {
                int b = pFlujo.ReadByte();
                pCopia.WriteByte((byte)b);
                tamano |= (b & 0x7F) << i;
                pInBytes = b < 0x80 ? tamano : pInBytes;
            }
            byte[] bytes = new BinaryReader(pFlujo).ReadBytes(pInBytes);
            pCopia.Write(bytes, 0, bytes.Length);
        }

        // Pasa al servicio el preámbulo (versión, modo, via y codificación) hasta la petición de
        // TLS, la acepta y desde ahí pasa todo por el SslStream. Una conexión sin TLS se cierra.
        static void Atender(TcpClient pCliente, int pInPuertoServicio, X509Certificate2 pCertificado)
        {
            using (TcpClient servicio = new TcpClient("127.0.0.1", pInPuertoServicio))
            using (NetworkStream cliente = pCliente.GetStream())
            {
                NetworkStream interno = servicio.GetStream();
                Copiar(cliente, interno, 6);
                Copiar(cliente, interno, -1);
                Copiar(cliente, interno, 2);
                if (cliente.ReadByte() != 0x09)
                {
                    return;
                }
                Copiar(cliente, Stream.Null, -1);
                cliente.WriteByte(0x0A);
                SslStream tls = new SslStream(cliente);
                tls.AuthenticateAsServer(pCertificado, false, SslProtocols.Tls12, false);
                new Thread(() => { try { interno.CopyTo(tls); } catch (Exception) { } pCliente.Close(); }).Start();
                tls.CopyTo(interno);
            }
        }

        static void Main(string[] args)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            if (args.Length > 2)
            {
                inactividad = TimeSpan.FromSeconds(int.Parse(args[2]));
            }
            binding.ReceiveTimeout = inactividad;
            X509Certificate2 certificado = new X509Certificate2(args[1], "");
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puertoServicio = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            string direccion = "net.tcp://127.0.0.1:" + args[0] + "/KNmUlgpaWCF";
            ServiceHost host = new ServiceHost(typeof(Servicio));
            host.AddServiceEndpoint(typeof(IMensajes), binding, direccion, new Uri("net.tcp://127.0.0.1:" + puertoServicio + "/KNmUlgpaWCF"));
            host.Open();
            escucha = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            escucha.Start();
            Console.WriteLine("Escuchando en " + direccion);
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                new Thread(() => { try { Atender(cliente, puertoServicio, certificado); } catch (Exception) { } }).Start();
            }
        }
    }
}
