using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Crea el canal WCF net.tcp hacia un servicio del servidor de aplicaciones Kactus
    /// </summary>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// Canal hacia el servicio
        /// </summary>
        public T Channel { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="server">Servidor de aplicaciones como host:puerto</param>
        /// <param name="service">Nombre del servicio en el servidor</param>
        public ServiceWrapper(string server, string service)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + server + "/" + service)).CreateChannel();
        }
    }
}
