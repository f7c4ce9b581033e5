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
        /// <param name="pStServidor">Servidor de aplicaciones como host:puerto</param>
        /// <param name="pStServicio">Nombre del servicio en el servidor</param>
        public ServiceWrapper(string pStServidor, string pStServicio)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + pStServidor + "/" + pStServicio)).CreateChannel();
        }
    }
}
