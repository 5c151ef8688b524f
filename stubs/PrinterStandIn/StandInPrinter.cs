// A stand-in for the network label printer, which these machines lack. It is not a printer: it
// does only what the SDK's calls need, on the printer's fixed ports of one address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace PrinterStandIn
{
    /// <summary>
    /// Saves print jobs (port 9100) and firmware images (port 3010) to the output folder, answers
    /// PXML requests on port 3007 and sends reports to every open command connection.
    /// </summary>
    public class StandInPrinter : IDisposable
    {
        const int DATA_PORT = 9100;
        const int PXML_CMD_PORT = 3007;
        const int DOWNLOAD_PORT = 3010;
        const int REBOOT_MS = 8000;
        const string ICMP_ECHO_IGNORE_ALL = "/proc/sys/net/ipv4/icmp_echo_ignore_all";

        readonly string _outputFolder;
        readonly List<TcpListener> _listeners = new List<TcpListener>();
        readonly List<TcpClient> _commandClients = new List<TcpClient>();
        readonly object _lock = new object();
        int _jobCount = 0;
        int _firmwareCount = 0;
        string _engine = "<engine state=\"idle\"/>";
        string _fault = "<fault alert=\"0000\"/>";

        public StandInPrinter(string address, string outputFolder)
        {
            _outputFolder = outputFolder;
            IPAddress ip = IPAddress.Parse(address);

            Listen(ip, DATA_PORT, client =>
            {
                int n = Interlocked.Increment(ref _jobCount);
                SaveUpload(client, $"job-{n}.prn", $"print job {n}");
            });
            Listen(ip, DOWNLOAD_PORT, client =>
            {
                int n = Interlocked.Increment(ref _firmwareCount);
                SaveUpload(client, $"firmware-{n}.bin", $"firmware {n}");
            });
            Listen(ip, PXML_CMD_PORT, ServeCommands);
        }

        /// <summary>
        /// Sends &lt;pxml&gt;body&lt;/pxml&gt; with no requestID to every open command connection.
        /// A reported engine or fault element becomes what later status requests get.
        /// </summary>
        public void Report(string body)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(body);
                if (doc.DocumentElement.Name == "status" && doc.DocumentElement.FirstChild is XmlElement reported)
                {
                    if (reported.Name == "engine")
                    {
                        _engine = reported.OuterXml;
                    }
                    else if (reported.Name == "fault")
                    {
                        _fault = reported.OuterXml;
                    }
                }
            }
            catch (XmlException)
            {
                // Sent as it is; the SDK decides what to make of it.
            }

            foreach (TcpClient client in CommandClients())
            {
                SendFrame(client, "<pxml>" + body + "</pxml>");
            }
        }

        public void Dispose()
        {
            foreach (TcpListener listener in _listeners)
            {
                listener.Stop();
            }

            foreach (TcpClient client in CommandClients())
            {
                client.Close();
            }
        }

        void Listen(IPAddress ip, int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(ip, port);
            listener.Start();
            _listeners.Add(listener);

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = await listener.AcceptTcpClientAsync();
                        _ = Task.Run(() => serve(client));
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
        }

        void SaveUpload(TcpClient client, string fileName, string what)
        {
            using (client)
            {
                MemoryStream received = new MemoryStream();
                client.GetStream().CopyTo(received);
                File.WriteAllBytes(Path.Combine(_outputFolder, fileName), received.ToArray());
                Console.WriteLine($"{what}: {received.Length} bytes");
            }
        }

        void ServeCommands(TcpClient client)
        {
            lock (_lock)
            {
                _commandClients.Add(client);
            }

            try
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[4096];
                string received = "";
                int count;

                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received += Encoding.ASCII.GetString(buffer, 0, count);

                    int end;
                    while ((end = received.IndexOf("</pxml>")) >= 0)
                    {
                        end += "</pxml>".Length;
                        int start = received.IndexOf("<pxml");
                        if (start >= 0 && start < end)
                        {
                            string frame = received.Substring(start, end - start);
                            Console.WriteLine("received: " + frame);
                            Answer(client, frame);
                        }

                        received = received.Substring(end);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed by a reboot or by Dispose.
            }
            finally
            {
                lock (_lock)
                {
                    _commandClients.Remove(client);
                }

                client.Close();
            }
        }

        void Answer(TcpClient client, string frame)
        {
            XmlDocument doc = new XmlDocument();
            string requestId = "0";
            string reply = "<ack result=\"failure\"/>";

            try
            {
                doc.LoadXml(frame);
                XmlElement root = doc.DocumentElement;
                if (root.GetAttribute("requestID") != "")
                {
                    requestId = root.GetAttribute("requestID");
                }

                XmlElement command = root.FirstChild as XmlElement;
                XmlElement action = command?.FirstChild as XmlElement;
                string request = $"{command?.Name}/{action?.Name}/{action?.GetAttribute("type")}";

                if (command?.Name == "reboot" && command.GetAttribute("type") == "download")
                {
                    Reboot(root.GetAttribute("password"));
                    return;
                }
                else if (request == "info/get/printer")
                {
                    reply = "<info>" +
                            "<property name=\"model\" value=\"SV-StandIn\"/>" +
                            "<property name=\"serialNumber\" value=\"SI0001\"/>" +
                            "<property name=\"version\" value=\"1.0.0\"/>" +
                            "<property name=\"partNumber\" value=\"SI-FW-100\"/>" +
                            "<property name=\"hres\" value=\"300\"/>" +
                            "<option name=\"ODV\" value=\"present\"/>" +
                            "<option name=\"RFID\" value=\"present\"/>" +
                            "<option name=\"CLOCK\" value=\"present\"/>" +
                            "</info>";
                }
                else if (request == "status/get/engine")
                {
                    reply = "<status>" + _engine + "</status>";
                }
                else if (request == "status/get/fault")
                {
                    reply = "<status>" + _fault + "</status>";
                }
                else if (command?.Name == "status" && action?.Name == "select")
                {
                    reply = "<ack result=\"success\"/>";
                }
            }
            catch (XmlException)
            {
                // Answered with a failure ack.
            }

            SendFrame(client, $"<?xml version=\"1.0\"?><pxml requestID=\"{requestId}\">{reply}</pxml>");
        }

        /// <summary>
        /// Closes every command connection and stops answering ping for a while, as a printer
        /// rebooting into download mode drops off the network.
        /// </summary>
        void Reboot(string password)
        {
            Console.WriteLine($"reboot to download mode, password \"{password}\"");

            foreach (TcpClient commandClient in CommandClients())
            {
                commandClient.Close();
            }

            Task.Run(async () =>
            {
                bool silenced = SetPingAnswered(false);
                await Task.Delay(REBOOT_MS);
                if (silenced)
                {
                    SetPingAnswered(true);
                }
                Console.WriteLine("back from reboot");
            });
        }

        /// <summary>
        /// Only touches ping inside a private network namespace (unshare -n), never the machine's
        /// own network.
        /// </summary>
        static bool SetPingAnswered(bool answered)
        {
            if (!InPrivateNetworkNamespace())
            {
                Console.WriteLine("can't stop answering ping outside a private network namespace");
                return false;
            }

            File.WriteAllText(ICMP_ECHO_IGNORE_ALL, answered ? "0" : "1");
            return true;
        }

        static bool InPrivateNetworkNamespace()
        {
            string own = new FileInfo("/proc/self/ns/net").LinkTarget;
            try
            {
                return own != new FileInfo("/proc/1/ns/net").LinkTarget;
            }
            catch (UnauthorizedAccessException)
            {
                // Process 1's namespace can't be read: a namespace of loopback alone is private.
                return File.ReadLines("/proc/net/dev").Skip(2).All(line => line.Trim().StartsWith("lo:"));
            }
        }

        List<TcpClient> CommandClients()
        {
            lock (_lock)
            {
                return new List<TcpClient>(_commandClients);
            }
        }

        static void SendFrame(TcpClient client, string frame)
        {
            try
            {
                lock (client)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(frame);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                // The connection has gone.
            }
        }
    }
}
