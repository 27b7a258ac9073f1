// Stand-in for the Kactus application server (the WCF service behind IKactusService,
// ServiceReference.IKNmUlgpaWCF), which cannot be had here. Run under Mono:
//     mono KactusServer.exe PORT [IDLE_SECONDS]
// Its answers are made from what each call sends; it keeps no data. Mono's WCF formatter ignores
// [ServiceKnownType], so an object that holds an object[] can't cross it: Procesar reads and writes
// the message bodies itself with a DataContractSerializer that knows object[], and calls the
// IKactusService operation that the message's Action names. Mono's listener also ignores the
// binding's ReceiveTimeout (it keeps WCF's default 10 minutes), so a timer per session aborts a
// session after IDLE_SECONDS without a call, as the real server's ReceiveTimeout does; and it
// sends no fault for an exception thrown here, so Procesar returns the fault message itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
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

        static void Main(string[] args)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            if (args.Length > 1)
            {
                inactividad = TimeSpan.FromSeconds(int.Parse(args[1]));
            }
            binding.ReceiveTimeout = inactividad;
            string direccion = "net.tcp://127.0.0.1:" + args[0] + "/KNmUlgpaWCF";
            ServiceHost host = new ServiceHost(typeof(Servicio));
            host.AddServiceEndpoint(typeof(IMensajes), binding, direccion);
            host.Open();
            Console.WriteLine("Escuchando en " + direccion);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
