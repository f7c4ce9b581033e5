// Stand-in for the Kactus application server: its net.tcp host, the server side of NetTcpBinding(SecurityMode.None) on the WCF client's binary encoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Xml;
using KBpEntidBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    /// <summary>
    /// Servidor net.tcp del contrato IKBpEntidWCF: una conexión es una sesión, con su hilo y su objeto de servicio
    /// </summary>
    public class ServidorKactus : IDisposable
    {
        const string Espacio = "http://kactus";
        readonly TcpListener g_listener;
        readonly SqliteConnection g_conexion = new SqliteConnection("Data Source=:memory:");
        readonly List<TcpClient> g_clientes = new List<TcpClient>();

        /// <summary>
        /// Crea la base de datos con kactus.sql y atiende en 127.0.0.1:pIPuerto
        /// </summary>
        /// <param name="pIPuerto">Puerto</param>
        public ServidorKactus(int pIPuerto)
        {
            g_conexion.Open();
            using (StreamReader objScript = new StreamReader(typeof(ServidorKactus).Assembly.GetManifestResourceStream("kactus.sql")))
            using (SqliteCommand objComando = new SqliteCommand(objScript.ReadToEnd(), g_conexion))
                objComando.ExecuteNonQuery();
            g_listener = new TcpListener(IPAddress.Loopback, pIPuerto);
            g_listener.Start();
            new Thread(Aceptar) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Detiene el servidor y cierra las conexiones abiertas
        /// </summary>
        public void Dispose()
        {
            g_listener.Stop();
            lock (g_clientes)
                foreach (TcpClient objCliente in g_clientes)
                    objCliente.Close();
            lock (g_conexion)
                g_conexion.Dispose();
        }

        /// <summary>
        /// Acepta conexiones hasta que el servidor se detiene
        /// </summary>
        void Aceptar()
        {
            try
            {
                while (true)
                {
                    TcpClient objCliente = g_listener.AcceptTcpClient();
                    lock (g_clientes)
                        g_clientes.Add(objCliente);
                    new Thread(() => Atender(objCliente)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Atiende una sesión: el preámbulo, luego los mensajes hasta el registro de fin
        /// </summary>
        void Atender(TcpClient pCliente)
        {
            try
            {
                NetworkStream objStream = pCliente.GetStream();
                if (!LeerPreambulo(objStream))
                    return;
                MessageEncoder objEncoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                BufferManager objBuffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                ServicioKactus objServicio = new ServicioKactus(g_conexion);
                int iRegistro;
                while ((iRegistro = objStream.ReadByte()) == 0x06)
                {
                    byte[] arrSobre = new byte[LeerTamano(objStream)];
                    objStream.ReadExactly(arrSobre);
                    ArraySegment<byte> objSalida = objEncoder.WriteMessage(Despachar(objServicio, objEncoder.ReadMessage(new ArraySegment<byte>(arrSobre), objBuffers)), int.MaxValue, objBuffers);
                    objStream.WriteByte(0x06);
                    EscribirTamano(objStream, objSalida.Count);
                    objStream.Write(objSalida.Array, objSalida.Offset, objSalida.Count);
                }
                if (iRegistro == 0x07)
                    objStream.WriteByte(0x07);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (g_clientes)
                    g_clientes.Remove(pCliente);
                pCliente.Close();
            }
        }

        /// <summary>
        /// Lee los registros del preámbulo; responde el ack, o la falla EndpointNotFound cuando la via no es /KBpEntidWCF
        /// </summary>
        /// <returns>true cuando la sesión sigue</returns>
        static bool LeerPreambulo(Stream pStream)
        {
            bool bEncontrado = true;
            int iRegistro;
            while ((iRegistro = pStream.ReadByte()) != 0x0C)
            {
                switch (iRegistro)
                {
                    case 0x00:
                        // The two version bytes are skipped without being checked, unlike a WCF
                        // net.tcp host, which answers an unsupported version with a framing fault.
                        pStream.ReadExactly(new byte[2]);
                        break;
                    case 0x01:
                    // The mode and encoding bytes are read and ignored, so this stub always
                    // decodes the binary encoding, whereas a WCF host rejects an encoding it does
                    // not support.
                    case 0x03:
                        pStream.ReadByte();
                        break;
                    case 0x02:
                        byte[] arrVia = new byte[LeerTamano(pStream)];
                        pStream.ReadExactly(arrVia);
                        bEncontrado = new Uri(Encoding.UTF8.GetString(arrVia)).AbsolutePath == "/KBpEntidWCF";
                        break;
                    default:
                        return false;
                }
            }
            if (bEncontrado)
            {
                pStream.WriteByte(0x0B);
                return true;
            }
            byte[] arrFalla = Encoding.UTF8.GetBytes("http://schemas.microsoft.com/ws/2006/05/framing/faults/EndpointNotFound");
            pStream.WriteByte(0x08);
            EscribirTamano(pStream, arrFalla.Length);
            pStream.Write(arrFalla);
            return false;
        }

        /// <summary>
        /// Lee un tamaño de 7 bits por byte
        /// </summary>
        static int LeerTamano(Stream pStream)
        {
            int iTamano = 0;
            for (int iDesplazamiento = 0; ; iDesplazamiento += 7)
            {
                int iByte = pStream.ReadByte();
                if (iByte < 0)
                    throw new EndOfStreamException();
                iTamano |= (iByte & 0x7F) << iDesplazamiento;
                if (iByte < 0x80)
                    return iTamano;
            }
        }

        /// <summary>
        /// Escribe un tamaño de 7 bits por byte
        /// </summary>
        static void EscribirTamano(Stream pStream, int pITamano)
        {
            for (; pITamano >= 0x80; pITamano >>= 7)
                pStream.WriteByte((byte)(pITamano | 0x80));
            pStream.WriteByte((byte)pITamano);
        }

        /// <summary>
        /// Invoca la operación cuya Action es la de la petición y arma su respuesta, o una falla SOAP con el error
        /// </summary>
        static Message Despachar(ServicioKactus pServicio, Message pPeticion)
        {
            MethodInfo objMetodo = typeof(IKBpEntidWCF).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == pPeticion.Headers.Action);
            Message objRespuesta;
            try
            {
                if (objMetodo.Name != "ProgramLogin" && pServicio.Usuario == null)
                    throw new InvalidOperationException("Sesión no iniciada");
                ParameterInfo[] arrParametros = objMetodo.GetParameters();
                object[] arrValores = new object[arrParametros.Length];
                XmlDictionaryReader objLector = pPeticion.GetReaderAtBodyContents();
                objLector.ReadStartElement();
                foreach (ParameterInfo objParametro in arrParametros.Where(p => !p.IsOut))
                    arrValores[objParametro.Position] = Serializador(objParametro.ParameterType, objParametro.Name).ReadObject(objLector);
                object objResultado = objMetodo.Invoke(pServicio, arrValores);

                MemoryStream objCuerpo = new MemoryStream();
                using (XmlDictionaryWriter objEscritor = XmlDictionaryWriter.CreateBinaryWriter(objCuerpo))
                {
                    objEscritor.WriteStartElement(objMetodo.Name + "Response", Espacio);
                    if (objMetodo.ReturnType != typeof(void))
                        Serializador(objMetodo.ReturnType, objMetodo.Name + "Result").WriteObject(objEscritor, objResultado);
                    foreach (ParameterInfo objParametro in arrParametros.Where(p => p.ParameterType.IsByRef))
                        Serializador(objParametro.ParameterType, objParametro.Name).WriteObject(objEscritor, arrValores[objParametro.Position]);
                    objEscritor.WriteEndElement();
                }
                objRespuesta = Message.CreateMessage(pPeticion.Version, objMetodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction, XmlDictionaryReader.CreateBinaryReader(objCuerpo.ToArray(), XmlDictionaryReaderQuotas.Max));
            }
            catch (Exception e)
            {
                objRespuesta = Message.CreateMessage(pPeticion.Version, FaultCode.CreateSenderFaultCode(null), (e.InnerException ?? e).Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            objRespuesta.Headers.RelatesTo = pPeticion.Headers.MessageId;
            return objRespuesta;
        }

        /// <summary>
        /// Serializador de un parámetro o resultado, como lo escribe el cliente
        /// </summary>
        static DataContractSerializer Serializador(Type pTipo, string pStNombre)
        {
            return new DataContractSerializer(pTipo.IsByRef ? pTipo.GetElementType() : pTipo, pStNombre, Espacio, new[] { typeof(object[]) });
        }
    }
}
