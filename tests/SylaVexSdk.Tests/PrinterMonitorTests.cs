using System.Collections.Concurrent;
using SylaVex.Sdk.Monitor;
using SylaVex.Sdk.Reports;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    public class PrinterMonitorTests : PrinterTest
    {
        const string ADDRESS = "127.0.0.3";

        public PrinterMonitorTests() : base(ADDRESS) { }

        [Fact]
        public void GetPrinterInfoReadsPropertiesAndOptions()
        {
            using PrinterMonitor monitor = new PrinterMonitor(ADDRESS);

            PrinterInfo info = monitor.GetPrinterInfo();

            // The expected values are the StandInPrinter's fixed info reply, with hres read back
            // as the string "300".
            Assert.Equal("SV-StandIn", info.Model);
            Assert.Equal("SI0001", info.SerialNumber);
            Assert.Equal("1.0.0", info.FirmwareVersion);
            Assert.Equal("SI-FW-100", info.FirmwarePartNumber);
            Assert.Equal("300", info.PrintheadResolution);
            Assert.True(info.HasOdvOption && info.HasRfidOption && info.HasClockOption);
        }

        [Fact]
        public void GetEngineStatusGivesTheEngineState()
        {
            using PrinterMonitor monitor = new PrinterMonitor(ADDRESS + ":3007");

            // The StandInPrinter's engine state starts as idle and stays so until a report changes
            // it.
            Assert.Equal("idle", monitor.GetEngineStatus());
        }

        [Fact]
        public void GetFaultStatusLooksUpTheDescriptionAndLeavesAnUnknownCodeNull()
        {
            using PrinterMonitor monitor = new PrinterMonitor(ADDRESS);

            Assert.Equal(new[] { "0000", "No Fault" }, monitor.GetFaultStatus());

            // The report also replaces the StandInPrinter's stored fault, so the next query sees
            // code 9999. That code has no description and gives null.
            Printer.Report("<status><fault alert=\"9999\"/></status>");
            Assert.Equal(new[] { "9999", null }, monitor.GetFaultStatus());
        }

        [Fact]
        public void EngineStatusNoticesReachTheCallback()
        {
            using PrinterMonitor monitor = new PrinterMonitor(ADDRESS);
            BlockingCollection<string> received = new BlockingCollection<string>();
            monitor.EngineStatusCallback = state => received.Add(state);
            monitor.EngineStatusListening = true;

            // A report sent before listening starts can go unheard, so the first one is repeated.
            // Once it is heard, a single report is enough.
            Assert.Equal("printing", ReportUntilHeard("<status><engine state=\"printing\"/></status>", received));
            Printer.Report("<status><engine state=\"paused\"/></status>");
            Assert.Equal("paused", Next(received));
        }

        [Fact]
        public void DisplayNoticeComesOnlyWithRowTwo()
        {
            using PrinterMonitor monitor = new PrinterMonitor(ADDRESS);
            BlockingCollection<string[]> received = new BlockingCollection<string[]>();
            monitor.DisplayStatusCallback = lines => received.Add(lines);
            monitor.DisplayStatusListening = true;
            // The empty row 2 only shows that listening has begun, and its notice is taken and
            // ignored.
            ReportUntilHeard("<status><display row=\"2\" text=\"\"/></status>", received);

            Printer.Report("<status><display row=\"1\" text=\"ONLINE\"/></status>");
            Printer.Report("<status><display row=\"2\" text=\"Ready\"/></status>");
            Printer.Report("<status><display row=\"1\" text=\"PAUSED\"/></status>");
            Printer.Report("<status><display row=\"2\" text=\"Press Feed\"/></status>");
            string[] first = Next(received);
            string[] second = Next(received);

            Assert.Equal(new[] { "ONLINE", "Ready" }, first);
            Assert.Equal(new[] { "PAUSED", "Press Feed" }, second);
            // Row 1 reports alone bring no notice, so after the two pairs nothing more comes
            // within 500 ms.
            Assert.False(received.TryTake(out _, 500));
        }

        [Fact]
        public void FaultNoticesReachTheCallbackWithTheirDescription()
        {
            using PrinterMonitor monitor = new PrinterMonitor(ADDRESS);
            BlockingCollection<string[]> received = new BlockingCollection<string[]>();
            monitor.AlertStatusCallback = alert => received.Add(alert);
            monitor.AlertStatusListening = true;

            Assert.Equal(new[] { "2002", "Paper Jam" }, ReportUntilHeard("<status><fault alert=\"2002\"/></status>", received));

            Printer.Report("<status><fault alert=\"2001\"/></status>");
            Printer.Report("<status><fault alert=\"2418\"/></status>");
            // Two reports sent back to back arrive in order, each with the description for its
            // code.
            string[] first = Next(received);
            string[] second = Next(received);
            Assert.Equal(new[] { "2001", "Paper Out" }, first);
            Assert.Equal(new[] { "2418", "Print Head Open" }, second);
        }
    }
}
