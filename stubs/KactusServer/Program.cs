// Stand-in for the Kactus application server: serves net.tcp://localhost:PORT/KBpEntidWCF until Enter is pressed.
using System;

namespace KactusServer
{
    /// <summary>
    /// Programa del servidor de aplicaciones
    /// </summary>
    class Program
    {
        /// <summary>
        /// Inicia el servidor en el puerto args[0] hasta que se oprima Enter
        /// </summary>
        static void Main(string[] args)
        {
            using (new ServidorKactus(int.Parse(args[0])))
            {
                Console.WriteLine("net.tcp://localhost:" + args[0] + "/KBpEntidWCF");
                Console.ReadLine();
            }
        }
    }
}
