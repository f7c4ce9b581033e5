// Stand-in for the Kactus application server: its service, IKBpEntidWCF over the SQLite data of kactus.sql.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KBpEntidBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    /// <summary>
    /// Servicio de una sesión; un proveedor es una tabla
    /// </summary>
    public class ServicioKactus : IKBpEntidWCF
    {
        readonly SqliteConnection g_conexion;

        /// <summary>
        /// Usuario que inició la sesión, o null
        /// </summary>
        public string Usuario { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pConexion">Conexión compartida, usada bajo lock</param>
        public ServicioKactus(SqliteConnection pConexion)
        {
            g_conexion = pConexion;
        }

        /// <summary>
        /// Ejecuta una sentencia con sus valores ligados a :1, :2, …
        /// </summary>
        /// <returns>Las filas, con null por DBNull</returns>
        object[] Consultar(string pStSQL, params object[] pArrParams)
        {
            lock (g_conexion)
            {
                using (SqliteCommand objComando = new SqliteCommand(pStSQL, g_conexion))
                {
                    for (int i = 0; i < pArrParams.Length; i++)
                        objComando.Parameters.AddWithValue(":" + (i + 1), pArrParams[i] ?? DBNull.Value);
                    List<object> lstFilas = new List<object>();
                    using (SqliteDataReader objLector = objComando.ExecuteReader())
                    {
                        while (objLector.Read())
                        {
                            object[] arrFila = new object[objLector.FieldCount];
                            objLector.GetValues(arrFila);
                            lstFilas.Add(arrFila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                    return lstFilas.ToArray();
                }
            }
        }

        /// <summary>
        /// Inserta los valores como una fila de la tabla
        /// </summary>
        void Insertar(string pStTabla, object[] pArrFila)
        {
            Consultar("INSERT INTO " + pStTabla + " VALUES (" + string.Join(", ", pArrFila.Select((v, i) => ":" + (i + 1))) + ")", pArrFila);
        }

        /// <summary>
        /// Inserta cada fila de Delta en el proveedor
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> lstErrores = new List<object>();
            foreach (object[] arrFila in (object[])Delta)
            {
                try
                {
                    Insertar(ProviderName, arrFila);
                }
                catch (SqliteException e)
                {
                    lstErrores.Add(e.Message);
                }
            }
            ErrorCount = lstErrores.Count;
            return ErrorCount == 0 ? null : lstErrores.ToArray();
        }

        /// <summary>
        /// Filas de CommandText, o de todo el proveedor; a lo sumo Count cuando Count >= 0
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] arrFilas = Consultar(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + ProviderName : CommandText, Params);
            if (Count >= 0)
                arrFilas = arrFilas.Take(Count).ToArray();
            RecsOut = arrFilas.Length;
            return arrFilas;
        }

        /// <summary>
        /// Sin manejador propio: devuelve los datos recibidos
        /// </summary>
        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        /// <summary>
        /// Nombres de las tablas, ordenados
        /// </summary>
        public object AS_GetProviderNames()
        {
            return Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(f => ((object[])f)[0]).ToArray();
        }

        /// <summary>
        /// Nombres de las columnas del proveedor
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Consultar("SELECT name FROM pragma_table_info(:1)", ProviderName).Select(f => ((object[])f)[0]).ToArray();
        }

        /// <summary>
        /// Fila del proveedor cuya primera columna es Row, o null
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object[] arrColumnas = (object[])AS_GetParams(ProviderName, ref OwnerData);
            return Consultar("SELECT * FROM " + ProviderName + " WHERE " + arrColumnas[0] + " = :1", Row).FirstOrDefault();
        }

        /// <summary>
        /// Ejecuta CommandText con Params
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Consultar(CommandText, (object[])Params);
        }

        /// <summary>
        /// Valida usuario y clave en USUARIOS
        /// </summary>
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            object[] arrFilas = Consultar("SELECT COD_USUA, TIP_USUA, COD_EMPR FROM USUARIOS WHERE COD_USUA = :1 AND CLA_USUA = :2", pDataIN[0], pDataIN[1]);
            if (arrFilas.Length == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            pDataOUT = (object[])arrFilas[0];
            pStError = "";
            Usuario = (string)pDataOUT[0];
            return 0;
        }

        /// <summary>
        /// Sin manejador propio: devuelve los datos recibidos
        /// </summary>
        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return 0;
        }

        /// <summary>
        /// Fecha del servidor
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Suma una salida al programa en MGE_WWW
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            Consultar("UPDATE MGE_WWW SET NUM_SALI = NUM_SALI + 1 WHERE COD_PROG = :1", pStCodProg);
        }

        /// <summary>
        /// Path de cada programa con pStParams, o "" cuando no existe
        /// </summary>
        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => Consultar("SELECT PAT_PROG FROM MGE_WWW WHERE COD_PROG = :1", p).Select(f => ((object[])f)[0] + pStParams).FirstOrDefault() ?? "").ToArray<object>();
        }

        /// <summary>
        /// Inserta los valores como una fila de RMT
        /// </summary>
        public int GenerarRMT(object[] pDataIN)
        {
            try
            {
                Insertar("RMT", pDataIN);
                return 0;
            }
            catch (SqliteException)
            {
                return 1;
            }
        }

        /// <summary>
        /// Asigna la empresa pDataIN[0] al usuario de la sesión
        /// </summary>
        public void AsignaEmpresa(object[] pDataIN)
        {
            Consultar("UPDATE USUARIOS SET COD_EMPR = :1 WHERE COD_USUA = :2", pDataIN[0], Usuario);
        }

        /// <summary>
        /// Ejecuta pDataIN[0] con el resto como parámetros
        /// </summary>
        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// Código y nombre del código DIVIPOL pDataIn[0]
        /// </summary>
        public int Divipol(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            object[] arrFilas = Consultar("SELECT COD_DIVI, NOM_DIVI FROM DIVIPOL WHERE COD_DIVI = :1", pDataIn[0]);
            pDataOut = arrFilas.Length == 0 ? new object[0] : (object[])arrFilas[0];
            pStError = arrFilas.Length == 0 ? "Código DIVIPOL no existe: " + pDataIn[0] : "";
            return arrFilas.Length == 0 ? 1 : 0;
        }

        /// <summary>
        /// Invoca el método estático público [ensamblado, tipo, método, argumentos…]
        /// </summary>
        public int InvocaDLL(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            try
            {
                object[] arrArgumentos = pDataIn.Skip(3).ToArray();
                Type objTipo = Assembly.Load((string)pDataIn[0]).GetType((string)pDataIn[1], true);
                MethodInfo objMetodo = objTipo.GetMethod((string)pDataIn[2], BindingFlags.Public | BindingFlags.Static, arrArgumentos.Select(a => a.GetType()).ToArray())
                    ?? throw new MissingMethodException(objTipo.FullName, (string)pDataIn[2]);
                pDataOut = new[] { objMetodo.Invoke(null, arrArgumentos) };
                pStError = "";
                return 0;
            }
            catch (Exception e)
            {
                pDataOut = new object[0];
                pStError = (e.InnerException ?? e).Message;
                return 1;
            }
        }
    }
}
