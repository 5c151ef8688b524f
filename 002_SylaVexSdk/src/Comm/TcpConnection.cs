using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SylaVex.Sdk.Comm
{
    /// <summary>
    /// One TCP link to the printer: raw print data, PXML messages or a firmware file, depending on
    /// the port.
    /// </summary>
    public class TcpConnection
    {
        public const int DEFAULT_DATA_PORT = 9100;
        const int DEFAULT_PXML_CMD_PORT = 3007;

        public enum DescriptorPortType
        {
            PORT_PXML_CMD
        }

        string _ipAddress;
        int _port;
        TcpClient _client;
        NetworkStream _stream;
        bool _connected = false;

        public TcpConnection(string ipAddress, int port)
        {
            _ipAddress = ipAddress;
            _port = port;
        }

        /// <summary>
        /// Takes "host:port" as DescriptorValidate returns it.
        /// </summary>
        public TcpConnection(string commDescriptor)
        {
            string[] hostAndPort = commDescriptor.Split(':');
            _ipAddress = hostAndPort[0];
            _port = Int32.Parse(hostAndPort[1]);
        }

        /// <summary>
        /// A descriptor is "host" or "host:port". The result is "host:port", with the port type's
        /// default port where none is given.
        /// </summary>
        public static string DescriptorValidate(string commDescriptor, DescriptorPortType portType)
        {
            string[] hostAndPort = commDescriptor.Trim().Split(':');
            int port = DEFAULT_PXML_CMD_PORT; // PORT_PXML_CMD is the only port type

            if (hostAndPort.Length > 2 || hostAndPort[0].Length == 0)
            {
                throw new ArgumentException($"Invalid descriptor '{commDescriptor}'");
            }

            if (hostAndPort.Length == 2 && (!Int32.TryParse(hostAndPort[1], out port) || port < 1 || port > 65535))
            {
                throw new ArgumentException($"Invalid port in descriptor '{commDescriptor}'");
            }

            return hostAndPort[0] + ":" + port;
        }

        public bool Connected
        {
            get => _connected;
        }

        public void Open()
        {
            _client = new TcpClient();
            _client.Connect(_ipAddress, _port);
            _stream = _client.GetStream();
            _connected = true;
        }

        public void Close()
        {
            _connected = false;
            _stream?.Close();
            _client?.Close();
        }

        public void Write(byte[] outmsg)
        {
            _stream.Write(outmsg, 0, outmsg.Length);
        }

        public void Write(BinaryReader reader)
        {
            reader.BaseStream.CopyTo(_stream);
        }

        /// <summary>
        /// Sends outmsg, waits up to responseStartTimeout ms for the first bytes, then reads on
        /// until what came ends with endMarker or nothing more comes for responseEndTimeout ms.
        /// The result is empty when nothing came. Throws IOException when the printer has closed
        /// its end.
        /// </summary>
        public byte[] WriteAndWaitForResponse(byte[] outmsg, int responseStartTimeout, int responseEndTimeout, string endMarker)
        {
            if (outmsg.Length > 0)
            {
                Write(outmsg);
            }

            MemoryStream response = new MemoryStream();
            byte[] buffer = new byte[4096];
            int timeoutMs = responseStartTimeout;

            while (_client.Client.Poll(timeoutMs * 1000, SelectMode.SelectRead))
            {
                int count = _stream.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    _connected = false;
                    throw new IOException("The printer closed the connection.");
                }

                response.Write(buffer, 0, count);
                if (Encoding.ASCII.GetString(response.ToArray()).EndsWith(endMarker))
                {
                    break;
                }

                timeoutMs = responseEndTimeout;
            }

            return response.ToArray();
        }
    }
}
