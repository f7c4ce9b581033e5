/*
 * Exposes a COM-visible client that forwards each call from a COM host to a remote WCF service and
 * converts inputs, results and failures into shapes a COM caller accepts. Set_Appserver must run
 * first to build the channel, and ProgramLogin should follow, because it records the login data
 * that InicializaServer replays when a method reconnects. Variant inputs are cast, or wrapped into
 * object arrays, before each call. Some methods respond to a lost connection by reconnecting and
 * retrying once, while the rest only translate the error, usually into a COMException.
 */
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using KBpEntidBD.ServiceReference;
using Microsoft.Win32;
using Midas;
using System;

namespace KBpEntidBD
{
    /// <summary>
    /// Servicio
    /// </summary>
    [ComVisible(true), ProgId("KBpEntidBD.KBpEntid")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("06FDD7C3-DAF9-429E-97F5-2D7DDA3D5087")]
    public class KBpEntid : IKBpEntid,  IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the service, created by Set_Appserver and replaced on each reconnect. It is
        /// null until Set_Appserver runs, so a forwarding method called earlier throws
        /// NullReferenceException, which its general catch clause turns into a COMException.
        /// </summary>
        KBpEntidBD.ServiceReference.IKBpEntidWCF com;
        /// <summary>
        /// Last login input kept by ProgramLogin. InicializaServer sends it again when
        /// reconnecting, so a reconnect before any login sends null as the login data.
        /// </summary>
        private object g_data_in; //Data de entrada para programLogin
        /// <summary>
        /// Overwritten by the login that InicializaServer replays; the result is not read
        /// afterwards.
        /// </summary>
        private object g_data_out; //Data de salida para programLogin
        /// <summary>
        /// Error text from the last login; when a replayed login returns 1, InicializaServer throws
        /// it as the COMException message.
        /// </summary>
        private string g_Txterror;//txt de error para programLogin
        /// <summary>
        /// Server and service last given to Set_Appserver, which InicializaServer reuses to rebuild
        /// the channel.
        /// </summary>
        private string g_servidor;
        private string g_servicio;

        /// <summary>
        /// Appended to the exception type name when a call fails by timeout or lost communication,
        /// telling the user that the inactivity time has run out and that they must log in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Para enviar actualizaciones de un DataSet de cliente al servidor de aplicaciones.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object Result;
            try
            {
                // ErrorCount and OwnerData come back from the service through the out and ref
                // parameters.
                Result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is replaced by DBNull.Value, which COM interop marshals as a null
                // variant instead of an empty one.
                if (Result == null)
                    return DBNull.Value;

                return Result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so it must be caught first.
                // Otherwise an error reported by the service would trigger a reconnect instead of
                // reaching the caller as its own message.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Rebuild the channel, log in again with the stored data, then retry once. An
                // exception thrown by the retry is not handled by the sibling catch clauses below,
                // so it reaches the caller unchanged.
                InicializaServer();
                Result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (Result == null)
                    return DBNull.Value;

                return Result;

            }
            catch (TimeoutException e)
            {
                // A timeout reconnects so that later calls get a fresh channel, but this call
                // still fails with the session message.
                InicializaServer();
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Para obtener registros del servidor de aplicaciones.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {

            // A null command text is sent as an empty string.
            if (CommandText == null)
                CommandText = "";
            // A DBNull parameter set becomes an empty string, which the next step wraps as a
            // single element.
            if (Params is DBNull)
                Params = "";

            object[] ArrData; 

            // The service expects an array, so an array passes as is and any other value is
            // wrapped. For example, Params = 5 gives [5], DBNull gives [""], and null gives
            // [null].
            if ((Params is object[]) && !(Params is DBNull))
                ArrData = (object[])Params;
            else
            {
                ArrData = new object[1];
                ArrData[0] = Params;
            }

            object Resultado;
            try
            {
                // ArrData goes by reference, but the returned array is never assigned back to
                // Params. Params is set to an empty string instead.
                Resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrData, ref OwnerData);
                Params = "";
                return Resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Unlike AS_ApplyUpdates, both lost communication and timeouts reconnect here and
                // retry the read once, with the same wrapped parameters.
                InicializaServer();

                Resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrData, ref OwnerData);
                Params = "";
                return Resultado;
                
            }
            catch (TimeoutException)
            {
                InicializaServer();

                Resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrData, ref OwnerData);
                Params = "";
                return Resultado;
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Para enviar una solicitud definida por el usuario al servidor de aplicaciones.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] ArrData;

            // DBNull becomes [""]. Otherwise Data must already be an object array, and because
            // this cast sits outside the try, a scalar throws InvalidCastException directly
            // instead of a COMException.
            if (Data is DBNull)
            {
                ArrData = new object[1];
                ArrData[0] = "";

            }
            else
                ArrData = (object[])Data;

            try
            {
                return com.AS_DataRequest(ProviderName, ArrData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Lost communication causes a reconnect and a single retry. A timeout is only
                // reported, without reconnecting.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, ArrData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Este metodo retorna un arreglo de cadenas con los nombres de los proveedores asociados a la applicacion
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // Single retry after reconnecting; an exception from it propagates unwrapped.
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Retorna una matriz de objetos que contiene valores de parámetro de entrada adicional 
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The retry sends the OwnerData value as it stands after the failed attempt.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Permite al código cliente solicitar operaciones de refrescamiento en registros específicos
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // Row and RequestType are resent unchanged on the retry after reconnecting.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Este metodo se utiliza para ejecutar comandos específicos. Y comandos insert, update y delete que no retornan un juego de datos
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                  // Execute neither reconnects nor retries on lost communication; it only reports
                  // the exception message.
                  throw new COMException(ex.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public KBpEntid()
        {
        }

        /// <summary>
        /// Inicializa el servicio
        /// </summary>
        void InicializaServer()
        {
            // Rebuilds the channel from the stored server and service, then replays the last
            // login. The contract requires a session, so a fresh channel has no login state until
            // this replay.
            Set_Appserver(g_servidor, g_servicio);
            int iRes = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            // ProgramLogin reports lost communication or a timeout as 1, so a failed reconnect
            // ends here as a COMException carrying its error text. Any other result lets the
            // caller go on to its retry.
            if (iRes == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Asigna la configuración al WCF
        /// </summary>
        /// <param name="pStServidor">Servidor de aplicaciones como host:puerto</param>
        /// <param name="pStServicio">Nombre del servicio en el servidor</param>
        public void Set_Appserver(string pStServidor, string pStServicio)
        {
            // Stored before the channel is built so that InicializaServer can repeat this step
            // later.
            g_servidor = pStServidor;
            g_servicio = pStServicio;
            // Each call builds a new channel and replaces the reference without closing the
            // previous one.
            com = new ServiceWrapper<IKBpEntidWCF>(pStServidor, pStServicio).Channel;
        }

        /// <summary>
        /// Maneja el evento de cuando el servidor de canal falla
        /// </summary>
        void OnChannelFaulted(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Interface para liberar los recursos
        /// </summary>
        public void Dispose()
        {
            // A faulted channel is aborted because Close on a faulted WCF channel throws;
            // otherwise it is closed normally. Both casts require the channel object to implement
            // IClientChannel and ICommunicationObject.
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((ICommunicationObject)com).Close();
                }
            }                
        }

        /// <summary>
        /// Login de el usuario para bases de datos
        /// </summary>
        /// <param name="p_data_in">Data de entrada para programLogin</param>
        /// <param name="p_data_out">Data de salida para programLogin</param>
        /// <param name="p_txtError">Txt de error para programLogin</param>
        /// <returns>0 en caso de ok, 1 en caso de no ok</returns>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, even if the call then fails, so a later reconnect
                // replays the most recent input.
                g_data_in = p_data_in;
                // The caller must pass an object array. Any other value throws
                // InvalidCastException, which the last catch clause turns into a COMException.
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                int iResultado = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;

                return iResultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Lost communication and timeouts return 1, with a boxed 0 as output and the
                // exception text as the error, instead of throwing. InicializaServer depends on
                // this to detect a failed reconnect.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// Genérico
        /// </summary>
        /// <param name="pDataIN">Data de entrada</param>
        /// <param name="pDataOUT">Data de salida</param>
        /// <returns>0 en caso de ok, 1 en caso de no ok</returns>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrDatain;
            // DBNull input becomes [""], as in AS_DataRequest. This cast is also outside the try,
            // so a non-array input escapes as InvalidCastException.
            if (pDataIN is DBNull)
            {
                arrDatain = new object[1];
                arrDatain[0] = "";
            }
            else
                arrDatain = (object[])pDataIN;

            try
            {
                object[] objOut;
                int iResultado = com.Generic(arrDatain, out objOut);
                pDataOUT = objOut;

                return iResultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                // This method does not reconnect. Lost communication is reported with the
                // session-expired message, and no separator is placed before that text.
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (TimeoutException e)
            {

                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Realiza consulta y devuelve la fecha de servidor
        /// </summary>
        /// <returns>fecha de servidor</returns>
        public DateTime BuscarFechaServidor()
        {

            try
            {
                // Returns the service's date unchanged. Failures become COMException with two
                // spaces between the type name and the text.
                return com.BuscarFechaServidor();

            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Realiza el update de la tabla MGE_WWW  
        /// </summary>
        /// <param name="pStCodProg">Codigo de el programa</param>
        public void ActualizarSalidas(string pStCodProg)
        {

            try
            {
                // There is no reconnect here: each failure is only translated into a COMException.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Busca el Path de Programa de arreglo de parametro
        /// </summary>
        /// <param name="pArrPrograma">Arreglo de programas</param>
        /// <param name="pStParams">Parametro</param>
        /// <param name="pStTipUsua">Tipo de usuario</param>
        /// <param name="pStCodUsua">Codigo de usuario</param>
        /// <param name="pDataOUT">Data de salida</param>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {

            try
            {
                // The cast is inside the try, so a program list that is not an object array is
                // reported as a COMException naming InvalidCastException.
                object[] objArrPrograma = (object[])pArrPrograma;
                object[] objOut;
                com.BuscarPathProgramaArreglo(objArrPrograma, pStParams, pStTipUsua, pStCodUsua, out objOut);
                // The output is assigned only on success; every failure path throws instead.
                pDataOUT = objOut;
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Genera el RMT
        /// </summary>
        /// <param name="pDataIN">Data de entrada</param>
        /// <returns>0 en caso de ok, 1 en caso de no ok</returns>
        public int GenerarRMT(object pDataIN)
        {

            try
            {
                // A non-array input fails inside the try and is wrapped as a COMException.
                object[] objIN = (object[])pDataIN;
                int iResultado = com.GenerarRMT(objIN);
                return iResultado;
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Asigna Empresa
        /// </summary>
        /// <param name="pDataIN">Data de entrada</param>
        public void AsignaEmpresa(object pDataIN)

        {

            try
            {
                // The call has no result; only failures reach the caller, as COMException.
                object[] objIN = (object[])pDataIN;
                com.AsignaEmpresa(objIN);
            }
            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Ejecuta una cadena SQL
        /// </summary>
        /// <param name="pDataIN">Data de entrada</param>
        /// <param name="pDataOUT">Date de salida</param>
        /// <param name="pStError">Cadena de error</param>
        /// <returns>Devuelve 0 en caso de ok, 1 en caso de no ok</returns>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {

            try
            {
                object[] objIN = (object[])pDataIN;
                object[] objOut;
                int iResultado = com.EjecutarSQL(objIN, out objOut, out pStError);
                pDataOUT = objOut;
                return iResultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);

            }
            catch (CommunicationException)
            {
                // Lost communication reconnects and runs the statement once more. The input is
                // cast again because objIN from the try block is out of scope here.
                InicializaServer();

                object[] objIN = (object[])pDataIN;
                object[] objOut;
                int iResultado = com.EjecutarSQL(objIN, out objOut, out pStError);
                pDataOUT = objOut;
                return iResultado;

            }
            catch (TimeoutException e)
            {
                // A timeout reconnects so that later calls get a new channel, but this call still
                // fails.
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Ejecuta operaciones básicas sobre DIVIPOL
        /// </summary>
        /// <param name="pDataIn">Data de entrada</param>
        /// <param name="pDataOut">Data de salida</param>
        /// <param name="pStError">Cadena de error</param>
        /// <returns>Devuelve 0 en caso de ok, 1 en caso de no ok</returns>
        public int Divipol(object pDataIn, out object pDataOut, out string pStError)
        {

            try
            {
                // There is no reconnect; every failure is wrapped in a COMException.
                object[] objIN = (object[])pDataIn;
                object[] objOut;
                int iResultado = com.Divipol(objIN, out objOut, out pStError);
                pDataOut = objOut;
                return iResultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);

            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Llama una funcion o procedimiento de una dll
        /// </summary>
        /// <param name="pDataIn">Data de entrada</param>
        /// <param name="pDataOut">Data de salida</param>
        /// <param name="pStError">cadena de error</param>
        /// <returns>Devuelve 0 en caso de ok, 1 en caso de no ok</returns>
        public int InvocaDLL(object pDataIn, out object pDataOut, out string pStError)
        {

            try
            {
                // Same pattern as Divipol: cast, forward, copy the output array, and wrap failures
                // without retrying.
                object[] objIN = (object[])pDataIn;
                object[] objOut;
                int iResultado = com.InvocaDLL(objIN, out objOut, out pStError);
                pDataOut = objOut;

                return iResultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + this.Message);

            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
    }
}
