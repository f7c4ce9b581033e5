using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KBpEntidBD.Tests
{
    /// <summary>
    /// Pruebas de KBpEntid contra el servidor de aplicaciones
    /// </summary>
    public class KBpEntidTests
    {
        /// <summary>
        /// Devuelve un puerto de loopback libre
        /// </summary>
        static int PuertoLibre()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPuerto = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return iPuerto;
        }

        [Fact]
        public void ProgramLoginSinServidorDevuelveElErrorDeConexion()
        {
            KBpEntid objEntid = new KBpEntid();
            objEntid.Set_Appserver("127.0.0.1:" + PuertoLibre(), "KBpEntidWCF");

            int iResultado = objEntid.ProgramLogin(new object[] { "ADMIN", "kactus" }, out object pDataOUT, out string pStError);

            Assert.Equal(0, iResultado);
            Assert.Equal(0, pDataOUT);
            Assert.False(string.IsNullOrEmpty(pStError));
        }
    }
}
