// SQL Server stand-in (stubs/SqlServer): listens on a loopback TCP port and frames the TDS
// messages of each connection into and out of packets.

#region Using Directives

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace Calvirio.Stubs.SqlServer
{
    /// <summary>
    /// A TDS server on 127.0.0.1 whose connections share one in-memory database.
    /// </summary>
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly Database database = new Database();

        /// <summary>
        /// A server for the given port; 0 takes any free port.
        /// </summary>
        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port the server listens on once started.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Starts listening, and serves each connection on a thread of its own.
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session(database);
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte status;
                    byte[] message;
                    while (null != (message = ReadMessage(stream, out type, out status)))
                    {
                        WriteMessage(stream, session.Handle(type, status, message), session.PacketSize);
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    session.Close();
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null once the
        /// client has closed the connection.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            status = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                status |= header[1];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while (0 == (header[1] & 0x01));
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                count = stream.Read(buffer, read, buffer.Length - read);
                if (0 == count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes a tabular response in packets of the agreed size, the last marked end of message.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] response, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(packetSize - 8, response.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == response.Length ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[5] = 0x33;
                packet[6] = packetId++;
                Buffer.BlockCopy(response, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < response.Length);
        }
    }
}
