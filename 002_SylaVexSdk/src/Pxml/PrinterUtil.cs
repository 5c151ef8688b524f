using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using System.Security;
using SylaVex.Sdk.Comm;

namespace SylaVex.Sdk.Pxml
{
    /// <summary>
    /// Updates printer firmware over the network. It sends a download reboot on the command port,
    /// waits for the printer to drop off ping and come back, then streams the file to the download
    /// port.
    /// </summary>
    public class PrinterUtil
    {
        const int PXML_CMD_PORT = 3007;
        const int PXML_DWNL_PORT = 3010;
        const int SEC_IN_MIN = 60;

        /// <summary>
        /// commDescriptor is used as a bare host or IP here, with no port parsing. The result is
        /// true only when the file was streamed. It is false when the printer never went silent or
        /// never came back. A missing file throws.
        /// </summary>
        public static bool UpdateFirmware(string commDescriptor, string fileLocation, string password, int timeoutMins)
        {
            string ip = commDescriptor;
            var pxmlComm = new TcpConnection(ip, PXML_CMD_PORT);


            string pxml_command = "<?xml version=\"1.0\"?>" +
                                  $"<pxml password=\"{SecurityElement.Escape(password)}\"><reboot type=\"download\" timeout=\"2\"/></pxml>";
            pxmlComm.Open();

            // Send the download command to the printer. We do not receive an ack for this command.
            // This is because the connection closes and we cannot get data over that connection.
            byte[] commandBytesOut = System.Text.Encoding.ASCII.GetBytes(pxml_command);

            // No reply is read, because the printer closes this connection when it reboots into
            // download mode.
            pxmlComm.Write(commandBytesOut);
            pxmlComm.Close();

            // if the printer stops responding, wait for it start responding again.
            bool success;
            // The printer is given up to 60 seconds to stop answering ping. If it keeps answering,
            // the reboot is taken as not having happened and nothing is sent.
            if (PingStoppedResponding(ip, 60))
            {
                // timeoutMins is turned into seconds for the wait. For example, 5 minutes gives
                // 300 seconds, which is 60 ping rounds 5 seconds apart; 0 waits with no limit.
                if (PingResponded(ip, timeoutMins * SEC_IN_MIN))
                {

                    // The printer is back online - this means the firmware has downloaded and the printer is rebooting.
                    // Time to send the file.

                    // Create the connection to 3010, download (file transfer) port.
                    pxmlComm = new TcpConnection(ip, PXML_DWNL_PORT);
                    pxmlComm.Open();

                    // The download connection is already open before the file is checked, so the
                    // missing-file branch must close it before throwing.
                    if (File.Exists(fileLocation))
                    {
                        // Start sending the file.
                        using (BinaryReader binaryReader = new BinaryReader(File.OpenRead(fileLocation)))
                        {
                            // stream accepts the firmware bytes
                            pxmlComm.Write(binaryReader);
                            // close connection to the printer, allowing it to flash.
                            pxmlComm.Close();
                            System.Console.WriteLine("Firmware file sent to printer. \r\n" +
                            $" file: {fileLocation}");

                            success = true;
                        }
                    }

                    else
                    {
                        pxmlComm.Close();
                        throw new ArgumentException($"Firmware file not found. \r\n file: {fileLocation}");
                    }
                }

                else
                {
                    success = false;
                }
            }
            else
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Pings every 5 seconds until a reply succeeds or about timeoutSecs has passed; a
        /// timeoutSecs of 0 pings until a reply succeeds. Any other timeout under 5 still allows
        /// one ping and one sleep. A PingException ends the wait with false.
        /// </summary>
        private static bool PingResponded(string ip, int timeoutSecs)
        {
            using Ping pingSender = new Ping();
            int increment = 5;
            // Integer division drops any remainder. For example, 62 seconds gives 12 attempts,
            // which is 60 seconds of waiting.
            int totalPingAttempts = timeoutSecs / increment;
            int secondsTimeout = 0;
            try
            {
                while (true)
                {
                    PingReply reply = pingSender.Send(ip);

                    if (reply.Status == IPStatus.Success)
                    {
                        Console.WriteLine($"Ping Response Received after {secondsTimeout} seconds");
                        return true;
                    }
                    Thread.Sleep(increment * 1000);
                    totalPingAttempts--;

                    secondsTimeout += increment;
                    if (reply.Status != IPStatus.Success && timeoutSecs != 0 && totalPingAttempts <= 0)
                    {
                        break;
                    }
                }
            }
            catch (PingException ex)
            {
                Console.WriteLine(ex);
            }
            Console.WriteLine($"Ping Response Failed after {secondsTimeout} seconds");
            return false;
        }

        /// <summary>
        /// This is the mirror of PingResponded. It returns true on the first failed ping, and false
        /// if the host keeps answering for about timeoutSecs.
        /// </summary>
        private static bool PingStoppedResponding(string ip, int timeoutSecs)
        {
            using Ping pingSender = new Ping();
            int increment = 5;
            int totalPingAttempts = timeoutSecs / increment;
            int secondsTimeout = 0;
            try
            {
                while (true)
                {
                    PingReply reply = pingSender.Send(ip);

                    if (reply.Status != IPStatus.Success)
                    {
                        Console.WriteLine($"Ping Response stopped after {secondsTimeout} seconds");
                        return true;
                    }
                    Thread.Sleep(increment * 1000);
                    totalPingAttempts--;
                    secondsTimeout += increment;

                    if (reply.Status == IPStatus.Success && totalPingAttempts <= 0)
                    {
                        break;
                    }
                }
            }
            catch (PingException ex)
            {
                Console.WriteLine(ex);
            }
            Console.WriteLine($"Ping Response Failed to stop after {secondsTimeout} seconds");
            return false;
        }

    }
}
