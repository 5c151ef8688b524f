using System;
using System.IO;
using System.Text;
using SylaVex.Sdk.Comm;
using SylaVex.Sdk.Pxml;

namespace SylaVex.Sdk.Utilities
{
    public class Utilities
    {
        public Utilities()
        {
        }

        /// <summary>Sends the prints from the print file.</summary>
        /// <param name="fileName">filename.</param>
        public static void SendPrintFile(String ipAddress, String fileName)
        {

            TcpConnection connection = new TcpConnection(ipAddress, TcpConnection.DEFAULT_DATA_PORT);

            try
            {
                connection.Open();

                // The connection is already open here, so a missing file still costs a connect and
                // close.
                if (File.Exists(fileName))
                {
                    // The file is opened before anything is written, so a file that disappears
                    // after the existence check throws from File.OpenRead and the finally still
                    // closes the connection.
                    using (BinaryReader labelFileStream = new (File.OpenRead(fileName)))
                    {
                        connection.Write(labelFileStream);
                    }
                }
                else
                {
                    throw new ArgumentException("File \"" + fileName + "\" not found");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                connection.Close();
            }
        }


        /// <summary>Sends the prints from the print string.</summary>
        /// <param name="data">print image string.</param>
        public static void SendPrintString(String ipAddress, String data)
        {

            TcpConnection connection = new TcpConnection(ipAddress, TcpConnection.DEFAULT_DATA_PORT);

            try
            {
                connection.Open();
                // Open is not relied on to throw on failure; an unconnected state is turned into
                // an ArgumentException naming the address.
                if (connection.Connected)
                {
                    // ASCII encoding turns any character outside 0-127 into '?', so the string
                    // must already be plain ASCII printer commands.
                    byte[] b = Encoding.ASCII.GetBytes(data);
                    connection.Write(b);
                }
                else
                {
                    throw new ArgumentException("Failed to connect to " + ipAddress);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>Updates printer firmware.</summary>
        /// <param name="commDescriptor">printer communication descriptor.</param>
        /// <param name="fileLocation">The firmware tar file location.</param>
        /// <param name="password">password if required.</param>
        /// <param name="timeoutMins">firmware update time out. If 0, no time limit.</param>
        /// <returns>The firmware update results.</returns>
        public static bool UpdateFirmware(String commDescriptor, String fileLocation, String password, int timeoutMins)
        {
            // A timeoutMins of 0 means no time limit.
            return PrinterUtil.UpdateFirmware(commDescriptor, fileLocation, password, timeoutMins);
        }
    }
}
