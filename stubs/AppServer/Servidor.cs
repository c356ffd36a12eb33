// Stand-in for the application server: it listens on 127.0.0.1, speaks the net.tcp framing and the
// binary message encoding that the WCF client sends, and hands each request to the session's
// ServicioKGnEmpre by the operation its action names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KGnEmpreBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class Servidor
    {
        private const string Ns = "http://kactus";
        private TcpListener listener;
        private SqliteConnection db;
        private readonly List<TcpClient> clientes = new List<TcpClient>();

        /// <summary>
        /// The port to listen on; 0 takes a free one, and Iniciar then sets the one taken.
        /// </summary>
        public int Puerto { get; private set; }

        public Servidor(int puerto)
        {
            this.Puerto = puerto;
        }

        /// <summary>
        /// Creates a new in-memory database from seed.sql and starts listening.
        /// </summary>
        public void Iniciar()
        {
            this.db = new SqliteConnection("Data Source=:memory:");
            this.db.Open();
            using (StreamReader seed = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("seed.sql")))
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                cmd.CommandText = seed.ReadToEnd();
                cmd.ExecuteNonQuery();
            }
            this.listener = new TcpListener(IPAddress.Loopback, this.Puerto);
            this.listener.Start();
            this.Puerto = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            Task.Run(this.Aceptar);
        }

        /// <summary>
        /// Closes the listener and every open connection; the clients' channels drop.
        /// </summary>
        public void Detener()
        {
            this.listener.Stop();
            lock (this.clientes)
            {
                foreach (TcpClient cliente in this.clientes)
                {
                    cliente.Close();
                }
                this.clientes.Clear();
            }
            lock (this.db)
            {
                this.db.Close();
            }
        }

        private async Task Aceptar()
        {
            while (true)
            {
                TcpClient cliente;
                try
                {
                    cliente = await this.listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // Detener closed the listener
                }
                cliente.NoDelay = true;
                lock (this.clientes)
                {
                    this.clientes.Add(cliente);
                }
                new Thread(() => this.Atender(cliente)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// One connection is one session: its own encoder, and its own ServicioKGnEmpre.
        /// </summary>
        private void Atender(TcpClient cliente)
        {
            ServicioKGnEmpre sesion = new ServicioKGnEmpre(this.db);
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                using (cliente)
                {
                    Stream red = cliente.GetStream();
                    while (true)
                    {
                        switch (red.ReadByte())
                        {
                            case 0x00: // version: major, minor
                                red.ReadExactly(new byte[2]);
                                break;
                            // Mode and encoding are taken without a check here, while a WCF host
                            // refuses a mode or encoding that its binding does not support.
                            case 0x01: // mode
                            case 0x03: // known encoding
                                red.ReadExactly(new byte[1]);
                                break;
                            // The via is read and dropped, so any service path is accepted; a WCF
                            // service host compares the via with its endpoint address and refuses
                            // one it does not serve.
                            case 0x02: // via
                                red.ReadExactly(new byte[LeerTamano(red)]);
                                break;
                            case 0x0C: // preamble end
                                red.WriteByte(0x0B);
                                break;
                            case 0x06: // sized envelope
                                byte[] datos = new byte[LeerTamano(red)];
                                red.ReadExactly(datos);
                                Message pedido = encoder.ReadMessage(new ArraySegment<byte>(datos), buffers);
                                ArraySegment<byte> respuesta = encoder.WriteMessage(this.Responder(sesion, pedido), int.MaxValue, buffers);
                                MemoryStream salida = new MemoryStream();
                                salida.WriteByte(0x06);
                                for (int n = respuesta.Count; ; n >>= 7)
                                {
                                    salida.WriteByte((byte)(n < 0x80 ? n : (n & 0x7F) | 0x80));
                                    if (n < 0x80) break;
                                }
                                salida.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                                red.Write(salida.ToArray());
                                break;
                            case 0x07: // end
                                red.WriteByte(0x07);
                                return;
                            // Here the connection simply closes; a WCF host answers a record it
                            // does not expect with a fault record before it closes.
                            default: // closed, or a record this stand-in does not know
                                return;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // the connection was closed under the read or write
            }
            finally
            {
                lock (this.clientes)
                {
                    this.clientes.Remove(cliente);
                }
            }
        }

        private static int LeerTamano(Stream red)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int b = red.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                tamano |= (b & 0x7F) << desplazamiento;
                if (b < 0x80) return tamano;
            }
        }

        /// <summary>
        /// Reads the operation's parameters from the body, calls it on the session and writes its
        /// result and out/ref parameters back; any exception goes back as a fault with its message.
        /// </summary>
        private Message Responder(ServicioKGnEmpre sesion, Message pedido)
        {
            string accion = pedido.Headers.Action;
            string operacion = accion.Substring(accion.LastIndexOf('/') + 1);
            Message respuesta;
            try
            {
                MethodInfo metodo = typeof(IKGnEmpreWCF).GetMethod(operacion);
                if (metodo == null) throw new FaultException("Operacion desconocida: " + operacion);
                if (operacion != "ProgramLogin" && !sesion.Autenticado) throw new FaultException("La sesion no ha iniciado: llame primero a ProgramLogin");
                ParameterInfo[] parametros = metodo.GetParameters();
                object[] argumentos = new object[parametros.Length];
                using (XmlDictionaryReader lector = pedido.GetReaderAtBodyContents())
                {
                    bool vacio = lector.IsEmptyElement;
                    lector.ReadStartElement(operacion, Ns);
                    foreach (ParameterInfo p in parametros)
                    {
                        if (!p.IsOut && !vacio) argumentos[p.Position] = Serializador(p.ParameterType, p.Name).ReadObject(lector, true);
                    }
                }
                object resultado;
                lock (this.db)
                {
                    resultado = metodo.Invoke(sesion, argumentos);
                }
                respuesta = Message.CreateMessage(pedido.Version, accion + "Response", new Cuerpo(metodo, resultado, argumentos));
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException) e = e.InnerException;
                respuesta = Message.CreateMessage(pedido.Version, new FaultCode("Sender"), e.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        private static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            if (tipo.IsByRef) tipo = tipo.GetElementType();
            return new DataContractSerializer(tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        /// <summary>
        /// The reply body: {Operation}Response with {Operation}Result, then each out/ref parameter.
        /// </summary>
        private class Cuerpo : BodyWriter
        {
            private readonly MethodInfo metodo;
            private readonly object resultado;
            private readonly object[] argumentos;

            public Cuerpo(MethodInfo metodo, object resultado, object[] argumentos) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.argumentos = argumentos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escritor.WriteStartElement(this.metodo.Name + "Response", Ns);
                if (this.metodo.ReturnType != typeof(void))
                {
                    Serializador(this.metodo.ReturnType, this.metodo.Name + "Result").WriteObject(escritor, this.resultado);
                }
                foreach (ParameterInfo p in this.metodo.GetParameters())
                {
                    if (p.ParameterType.IsByRef) Serializador(p.ParameterType, p.Name).WriteObject(escritor, this.argumentos[p.Position]);
                }
                escritor.WriteEndElement();
            }
        }
    }
}
