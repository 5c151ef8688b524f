/*
 * Sends print data and firmware through Utilities.Utilities to the printer at this class's
 * address, which the PrinterTest base runs, and then checks the bytes saved under Folder.
 * AssertReceived waits until a named file exists and holds exactly the expected bytes. Each test
 * therefore passes once the data has arrived rather than after a fixed delay.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    public class UtilitiesTests : PrinterTest
    {
        const string ADDRESS = "127.0.0.2";

        public UtilitiesTests() : base(ADDRESS) { }

        void AssertReceived(string fileName, byte[] expected)
        {
            string path = Path.Combine(Folder, fileName);
            // The file is read inside the condition, so a file that exists but is still short, or
            // differs, keeps the wait going.
            WaitUntil(() => File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(expected));
        }

        [Fact]
        public void SendPrintStringArrivesOnTheDataPort()
        {
            Utilities.Utilities.SendPrintString(ADDRESS, "LABEL 1\r\n");

            // The first job is saved as job-1.prn and must hold the ASCII bytes of the string, CR
            // LF included.
            AssertReceived("job-1.prn", Encoding.ASCII.GetBytes("LABEL 1\r\n"));
        }

        [Fact]
        public void SendPrintFileSendsTheFileBytes()
        {
            string file = Path.Combine(Folder, "label.bin");
            // 10000 bytes cycling through 0 to 255 include every byte value, so any text
            // conversion or truncation would change the saved file.
            byte[] label = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(file, label);

            Utilities.Utilities.SendPrintFile(ADDRESS, file);

            AssertReceived("job-1.prn", label);
        }

        [Fact]
        public void SendPrintFileOfAMissingFileThrowsNamingIt()
        {
            string file = Path.Combine(Folder, "missing.prn");

            ArgumentException error = Assert.Throws<ArgumentException>(() => Utilities.Utilities.SendPrintFile(ADDRESS, file));

            // The exception message must contain the full path that was given.
            Assert.Contains(file, error.Message);
        }

        /// <summary>
        /// Needs the README's test command: the stand-in stops answering ping only inside a private
        /// network namespace.
        /// </summary>
        [Fact]
        public void UpdateFirmwareStreamsTheFileOnceThePrinterIsBack()
        {
            string file = Path.Combine(Folder, "firmware.tar");
            // The cast keeps i * 7 modulo 256; for example, i = 40 gives 280, which is stored as
            // 24.
            byte[] image = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, image);

            // UpdateFirmware must return true before the saved image is compared.
            Assert.True(Utilities.Utilities.UpdateFirmware(ADDRESS, file, "secret", 1));

            // The streamed image is expected as firmware-1.bin, byte for byte.
            AssertReceived("firmware-1.bin", image);
        }
    }
}
