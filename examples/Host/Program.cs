using System;
using System.Linq;
using KBpEntidBD;

namespace Host
{
    /// <summary>
    /// Hace el papel del cliente Kactus que carga KBpEntidBD.KBpEntid como COM
    /// </summary>
    class Program
    {
        /// <summary>
        /// args: servidor (host:puerto), servicio, usuario, clave
        /// </summary>
        static void Main(string[] args)
        {
            // Arguments are read by position: 0 is host:puerto, 1 the service, 2 the user and 3
            // the password. Fewer than four arguments throws IndexOutOfRangeException.
            KBpEntid objEntid = new KBpEntid();
            objEntid.Set_Appserver(args[0], args[1]);
            int iResultado = objEntid.ProgramLogin(new object[] { args[2], args[3] }, out object pDataOUT, out string pStError);
            Console.WriteLine("ProgramLogin: " + iResultado + " " + pStError + " " + Texto(pDataOUT));
            // The other calls need a session, so they run only after ProgramLogin returns 0.
            if (iResultado == 0)
            {
                Console.WriteLine("AS_GetProviderNames: " + Texto(objEntid.AS_GetProviderNames()));
                // A Count of -1 in the next call asks for every row.
                object objParams = DBNull.Value, objOwnerData = null;
                foreach (object objFila in (object[])objEntid.AS_GetRecords("MGE_WWW", -1, out int iRecsOut, 0, "", ref objParams, ref objOwnerData))
                    Console.WriteLine("MGE_WWW: " + Texto(objFila));
                Console.WriteLine("BuscarFechaServidor: " + objEntid.BuscarFechaServidor());
            }
            objEntid.Dispose();
        }

        /// <summary>
        /// Valores de un arreglo separados por comas
        /// </summary>
        static string Texto(object pDato)
        {
            // Only one level is joined. An element that is itself an array prints as its type
            // name, and null prints as an empty string.
            return pDato is object[] arrDato ? string.Join(", ", arrDato) : Convert.ToString(pDato);
        }
    }
}
