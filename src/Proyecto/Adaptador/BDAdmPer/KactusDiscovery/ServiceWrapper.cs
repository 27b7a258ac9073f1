using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    // Abre un canal WCF del contrato T hacia el servidor de aplicaciones Kactus, cifrado con TLS;
    // el servidor se autentica con un certificado válido para pStServidor.
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string pStServidor, string pStPuerto)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.Transport);
            // Only the server proves its identity; the client presents no credential of its own.
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            // The path must match the endpoint address the server listens on.
            EndpointAddress direccion = new EndpointAddress("net.tcp://" + pStServidor + ":" + pStPuerto + "/KNmUlgpaWCF");
            Channel = new ChannelFactory<T>(binding, direccion).CreateChannel();
        }
    }
}
