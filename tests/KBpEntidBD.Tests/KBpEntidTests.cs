/*
 * Runs KBpEntid against a real ServidorKactus started on a fresh loopback port, so each call goes
 * through the WCF client, the net.tcp framing and the SQLite data seeded from kactus.sql. xUnit
 * builds one instance of the class per test, so every test gets its own server and its own
 * in-memory database, and changes made by one test never reach another. Crear only points a client
 * at the server, Conectar also logs in, and ServidorLento forces a client timeout by holding the
 * server's database lock. The tests check return codes, out values and which failures surface as
 * COMException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KactusServer;
using Xunit;

namespace KBpEntidBD.Tests
{
    /// <summary>
    /// Pruebas de KBpEntid contra el servidor de aplicaciones, iniciado en un puerto libre para cada prueba
    /// </summary>
    public class KBpEntidTests : IDisposable
    {
        /// <summary>
        /// Set in the field initializer, before the constructor starts the server, and kept so the
        /// server can be restarted on the same port.
        /// </summary>
        readonly int g_iPuerto = PuertoLibre();
        /// <summary>
        /// Not readonly because AS_GetRecordsIniciaSesionDeNuevoSiElServidorSeReinicia replaces the
        /// server.
        /// </summary>
        ServidorKactus g_servidor;

        public KBpEntidTests()
        {
            g_servidor = new ServidorKactus(g_iPuerto);
        }

        public void Dispose()
        {
            g_servidor.Dispose();
        }

        /// <summary>
        /// Devuelve un puerto de loopback libre
        /// </summary>
        static int PuertoLibre()
        {
            // Port 0 lets the operating system choose a free port; stopping the listener releases
            // it for the server or for a test that needs a port with nothing listening.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPuerto = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return iPuerto;
        }

        /// <summary>
        /// KBpEntid apuntando al servidor, sin iniciar sesión
        /// </summary>
        KBpEntid Crear()
        {
            KBpEntid objEntid = new KBpEntid();
            // The service name must be KBpEntidWCF, because LeerPreambulo accepts only the via
            // path /KBpEntidWCF and answers any other with an EndpointNotFound fault.
            objEntid.Set_Appserver("localhost:" + g_iPuerto, "KBpEntidWCF");
            return objEntid;
        }

        /// <summary>
        /// KBpEntid con sesión iniciada como ADMIN
        /// </summary>
        KBpEntid Conectar()
        {
            KBpEntid objEntid = Crear();
            // ADMIN with kactus is the USUARIOS row that the server's ProgramLogin matches; any
            // other result fails the test at this point.
            Assert.Equal(0, objEntid.ProgramLogin(new object[] { "ADMIN", "kactus" }, out object pDataOUT, out string pStError));
            return objEntid;
        }

        /// <summary>
        /// Agota en un segundo las llamadas de pEntid mientras otro hilo ocupa dos segundos la base del servidor
        /// </summary>
        /// <returns>El hilo que ocupa la base</returns>
        Thread ServidorLento(KBpEntid pEntid)
        {
            ((IContextChannel)typeof(KBpEntid).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pEntid)).OperationTimeout = TimeSpan.FromSeconds(1);
            // Every server query locks this connection, so holding the lock stalls all of the
            // server's calls.
            object objConexion = typeof(ServidorKactus).GetField("g_conexion", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g_servidor);
            ManualResetEvent objOcupada = new ManualResetEvent(false);
            // Holds the lock for two seconds, longer than the one-second OperationTimeout set
            // above, so the client gives up before the server answers.
            Thread objHilo = new Thread(() => { lock (objConexion) { objOcupada.Set(); Thread.Sleep(2000); } });
            objHilo.Start();
            // Waits until the lock is actually held; without this, the call under test could reach
            // the database first and succeed.
            objOcupada.WaitOne();
            return objHilo;
        }

        /// <summary>
        /// Filas de EjecutarSQL
        /// </summary>
        static object[] Consultar(KBpEntid pEntid, params object[] pDataIN)
        {
            // Each row comes back as its own object[], so callers index into the result to get a
            // row.
            Assert.Equal(0, pEntid.EjecutarSQL(pDataIN, out object pDataOUT, out string pStError));
            return (object[])pDataOUT;
        }

        [Fact]
        public void ProgramLoginSinServidorOConTiempoAgotadoDevuelveUnoYElError()
        {
            KBpEntid objEntid = new KBpEntid();
            // Nothing listens on this fresh port, so the connection is refused.
            objEntid.Set_Appserver("127.0.0.1:" + PuertoLibre(), "KBpEntidWCF");

            int iResultado = objEntid.ProgramLogin(new object[] { "ADMIN", "kactus" }, out object pDataOUT, out string pStError);

            Assert.Equal(1, iResultado);
            // On failure the test expects a boxed 0 in pDataOUT, not null.
            Assert.Equal(0, pDataOUT);
            Assert.False(string.IsNullOrEmpty(pStError));

            objEntid = Crear();
            Thread objHilo = ServidorLento(objEntid);
            // Covers the timeout case: here the test expects code 1 and an error, not an
            // exception.
            Assert.Equal(1, objEntid.ProgramLogin(new object[] { "ADMIN", "kactus" }, out pDataOUT, out pStError));
            Assert.False(string.IsNullOrEmpty(pStError));
            objHilo.Join();
        }

        [Fact]
        public void ProgramLoginValidaUsuarioYClave()
        {
            Assert.Equal(0, Crear().ProgramLogin(new object[] { "ADMIN", "kactus" }, out object pDataOUT, out string pStError));
            // SQLite returns integers as long, so COD_EMPR is 1L.
            Assert.Equal(new object[] { "ADMIN", "A", 1L }, pDataOUT);

            Assert.Equal(1, Crear().ProgramLogin(new object[] { "ADMIN", "otra" }, out pDataOUT, out pStError));
            Assert.Equal("Usuario o clave no válidos", pStError);
        }

        [Fact]
        public void AS_GetRecordsLimitaYFiltra()
        {
            KBpEntid objEntid = Conectar();
            object objParams = DBNull.Value, objOwnerData = null;

            // Count 1 keeps one row. A null CommandText makes the server read the whole MGE_WWW
            // table.
            object[] arrFilas = (object[])objEntid.AS_GetRecords("MGE_WWW", 1, out int iRecsOut, 0, null, ref objParams, ref objOwnerData);
            Assert.Single(arrFilas);
            Assert.Equal(1, iRecsOut);

            // The test expects this lone value in Params to be bound to :1.
            objParams = "05001";
            arrFilas = (object[])objEntid.AS_GetRecords("DIVIPOL", -1, out iRecsOut, 0, "SELECT NOM_DIVI FROM DIVIPOL WHERE COD_DIVI = :1", ref objParams, ref objOwnerData);
            Assert.Equal(new object[] { "MEDELLIN" }, (object[])Assert.Single(arrFilas));
        }

        [Fact]
        public void AS_ApplyUpdatesCuentaLosErrores()
        {
            KBpEntid objEntid = Conectar();
            object objOwnerData = null;

            // With no errors the server returns null; the test expects the client to give
            // DBNull.Value.
            Assert.Equal(DBNull.Value, objEntid.AS_ApplyUpdates("DIVIPOL", new object[] { new object[] { "08001", "BARRANQUILLA" } }, -1, out int iErrorCount, ref objOwnerData));
            Assert.Equal(0, iErrorCount);

            // 05001 already exists in the seed data, so the UNIQUE violation is collected as an
            // error message instead of being thrown.
            object[] arrErrores = (object[])objEntid.AS_ApplyUpdates("DIVIPOL", new object[] { new object[] { "05001", "OTRA" } }, -1, out iErrorCount, ref objOwnerData);
            Assert.Equal(1, iErrorCount);
            Assert.Contains("UNIQUE", (string)Assert.Single(arrErrores));

            Thread objHilo = ServidorLento(objEntid);
            // A timeout here is expected as a COMException rather than as an error count.
            Assert.Throws<COMException>(() => objEntid.AS_ApplyUpdates("DIVIPOL", new object[] { new object[] { "50001", "VILLAVICENCIO" } }, -1, out iErrorCount, ref objOwnerData));
            objHilo.Join();
        }

        [Fact]
        public void AS_GetProviderNamesYAS_GetParamsDescribenLasTablas()
        {
            KBpEntid objEntid = Conectar();
            object objOwnerData = null;

            // Sorted by name because the server's sqlite_master query orders by name.
            Assert.Equal(new object[] { "DIVIPOL", "MGE_WWW", "RMT", "USUARIOS" }, objEntid.AS_GetProviderNames());
            Assert.Equal(new object[] { "COD_DIVI", "NOM_DIVI" }, objEntid.AS_GetParams("DIVIPOL", ref objOwnerData));
        }

        [Fact]
        public void AS_RowRequestYAS_Execute()
        {
            KBpEntid objEntid = Conectar();
            object objOwnerData = null, objParams = new object[] { "76001" };

            // AS_RowRequest matches on the table's first column, which is COD_DIVI.
            Assert.Equal(new object[] { "76001", "CALI" }, objEntid.AS_RowRequest("DIVIPOL", "76001", 0, ref objOwnerData));
            objEntid.AS_Execute("DIVIPOL", "DELETE FROM DIVIPOL WHERE COD_DIVI = :1", ref objParams, ref objOwnerData);
            // After the delete the server finds no row, and null reaches the client.
            Assert.Null(objEntid.AS_RowRequest("DIVIPOL", "76001", 0, ref objOwnerData));
        }

        [Fact]
        public void AS_DataRequestYGenericEnvianDBNullComoVacio()
        {
            KBpEntid objEntid = Conectar();

            // The server echoes what it receives; the test expects DBNull.Value to arrive as a
            // single empty string.
            Assert.Equal(new object[] { "" }, objEntid.AS_DataRequest("MGE_WWW", DBNull.Value));
            Assert.Equal(new object[] { "a", 2 }, objEntid.AS_DataRequest("MGE_WWW", new object[] { "a", 2 }));
            Assert.Equal(0, objEntid.Generic(DBNull.Value, out object pDataOUT));
            Assert.Equal(new object[] { "" }, pDataOUT);
            Assert.Equal(0, objEntid.Generic(new object[] { "b", 3 }, out pDataOUT));
            Assert.Equal(new object[] { "b", 3 }, pDataOUT);
        }

        [Fact]
        public void BuscarFechaServidorDevuelveLaFechaDelServidor()
        {
            // A one-minute window on either side, since the server runs in this process and uses
            // the same clock.
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ProgramasYEmpresa()
        {
            KBpEntid objEntid = Conectar();

            objEntid.ActualizarSalidas("NM001");
            // One call raises NUM_SALI from its seeded value to 1.
            Assert.Equal(new object[] { 1L }, Consultar(objEntid, "SELECT NUM_SALI FROM MGE_WWW WHERE COD_PROG = :1", "NM001")[0]);

            // RH002 has a path, to which ?p=1 is appended; XX999 has no row and gives an empty
            // string.
            objEntid.BuscarPathProgramaArreglo(new object[] { "RH002", "XX999" }, "?p=1", "A", "ADMIN", out object pDataOUT);
            Assert.Equal(new object[] { "/rrhh/RH002.aspx?p=1", "" }, pDataOUT);

            // Three values fill an RMT row; two values make the insert fail, so GenerarRMT returns
            // 1.
            Assert.Equal(0, objEntid.GenerarRMT(new object[] { 1, 2026, 12 }));
            Assert.Equal(1, objEntid.GenerarRMT(new object[] { 1, 2026 }));

            // Updates the USUARIOS row of the user this session logged in as, here ADMIN.
            objEntid.AsignaEmpresa(new object[] { 7 });
            Assert.Equal(new object[] { 7L }, Consultar(objEntid, "SELECT COD_EMPR FROM USUARIOS WHERE COD_USUA = 'ADMIN'")[0]);
        }

        [Fact]
        public void EjecutarSQLDivipolEInvocaDLL()
        {
            KBpEntid objEntid = Conectar();

            Assert.Equal(3, Consultar(objEntid, "SELECT * FROM DIVIPOL").Length);
            Assert.Equal(1, objEntid.EjecutarSQL(new object[] { "SELECT * FROM NADA" }, out object pDataOUT, out string pStError));
            Assert.Contains("no such table", pStError);
            Thread objHilo = ServidorLento(objEntid);
            Assert.Throws<COMException>(() => objEntid.EjecutarSQL(new object[] { "INSERT INTO RMT VALUES (1, 2026, 12)" }, out object objOut, out string pStErrorSQL));
            objHilo.Join();

            Assert.Equal(0, objEntid.Divipol(new object[] { "11001" }, out pDataOUT, out pStError));
            Assert.Equal(new object[] { "11001", "BOGOTA D.C." }, pDataOUT);
            Assert.Equal(1, objEntid.Divipol(new object[] { "99999" }, out pDataOUT, out pStError));
            Assert.Equal("Código DIVIPOL no existe: 99999", pStError);

            // The method is chosen by argument types, so two ints select Math.Max(int, int), which
            // returns 8.
            Assert.Equal(0, objEntid.InvocaDLL(new object[] { "System.Private.CoreLib", "System.Math", "Max", 3, 8 }, out pDataOUT, out pStError));
            Assert.Equal(new object[] { 8 }, pDataOUT);
            // There is no method named Nada, so the server reports an error and returns 1.
            Assert.Equal(1, objEntid.InvocaDLL(new object[] { "System.Private.CoreLib", "System.Math", "Nada", 3 }, out pDataOUT, out pStError));
        }

        [Fact]
        public void AS_GetRecordsIniciaSesionDeNuevoSiElServidorSeReinicia()
        {
            KBpEntid objEntid = Conectar();
            // The restarted server has a new in-memory database and a session with no user, so the
            // test expects KBpEntid to log in again by itself and then read the two seeded MGE_WWW
            // rows.
            g_servidor.Dispose();
            g_servidor = new ServidorKactus(g_iPuerto);
            object objParams = DBNull.Value, objOwnerData = null;

            Assert.Equal(2, ((object[])objEntid.AS_GetRecords("MGE_WWW", -1, out int iRecsOut, 0, "", ref objParams, ref objOwnerData)).Length);
        }

        [Fact]
        public void LlamadaSinSesionLanzaCOMException()
        {
            // Crear never logs in, so the server rejects the call, and the test expects its
            // message inside the COMException.
            Assert.Contains("Sesión no iniciada", Assert.Throws<COMException>(() => Crear().BuscarFechaServidor()).Message);
        }

        [Fact]
        public void LlamadaDespuesDeDisposeLanzaCOMException()
        {
            KBpEntid objEntid = Conectar();
            // After Dispose, any call is expected to throw a COMException.
            objEntid.Dispose();

            Assert.Throws<COMException>(() => objEntid.BuscarFechaServidor());
        }
    }
}
