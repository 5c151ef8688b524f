/*
 * Drives OdvMonitor and RfidMonitor end to end against the printer that the PrinterTest base
 * provides at a loopback address. Each test attaches a callback that pushes reports into a
 * BlockingCollection, turns listening on, has the printer emit status XML, and then reads the
 * parsed reports off the queue. The RFID tests also check two things: version 2 chain fragments
 * must reach the callback as one joined report, and a disposed monitor must stop delivering
 * reports.
 */
using System.Collections.Concurrent;
using SylaVex.Sdk.Monitor;
using SylaVex.Sdk.Reports;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    public class OdvMonitorTests : PrinterTest
    {
        /// <summary>
        /// This address differs from those of the other test classes. The same value goes to the
        /// PrinterTest constructor and to the monitor, so both refer to one endpoint.
        /// </summary>
        const string ADDRESS = "127.0.0.4";

        public OdvMonitorTests() : base(ADDRESS) { }

        [Fact]
        public void OdvJobReportReachesTheCallback()
        {
            using OdvMonitor monitor = new OdvMonitor(ADDRESS);
            // A BlockingCollection lets the test block until the callback has handed over a
            // report.
            BlockingCollection<OdvReport> received = new BlockingCollection<OdvReport>();
            monitor.OdvReportCallback = report => received.Add(report);
            monitor.OdvReportListening = true;

            // The status combines an odvCodeDetail attribute (symbology), a property element
            // (gradeOverall) and a data element's ascii text. The asserts check that each of these
            // lands on its own OdvReport member.
            OdvReport odv = ReportUntilHeard("<status><job type=\"ODV\"><odvCodeDetail failure=\"false\" symbology=\"QR\"/>" +
                "<property name=\"gradeOverall\" value=\"B (3.0)\"/><data type=\"ascii\"><ascii>HELLO</ascii></data></job></status>", received);

            Assert.Equal("HELLO", odv.Data);
            Assert.Equal("B (3.0)", odv.OverallGrade);
            Assert.Equal("QR", odv.Symbology);
            Assert.False(odv.Failed);
        }
    }

    public class RfidMonitorTests : PrinterTest
    {
        const string ADDRESS = "127.0.0.5";

        public RfidMonitorTests() : base(ADDRESS) { }

        /// <summary>
        /// Wraps the given attribute text in a complete rfid job status, so each test only spells
        /// out the rfidTagDetail attributes.
        /// </summary>
        static string Rfid(string tagDetail)
        {
            return "<status><job type=\"rfid\"><rfidTagDetail " + tagDetail + "/></job></status>";
        }

        [Fact]
        public void VersionOneComesAloneAndVersionTwoChainsAreJoined()
        {
            using RfidMonitor monitor = new RfidMonitor(ADDRESS);
            BlockingCollection<RfidReport> received = new BlockingCollection<RfidReport>();
            monitor.RfidReportCallback = report => received.Add(report);
            monitor.RfidReportListening = true;

            // A version 1 tag detail is expected to come back on its own, with Data taken from the
            // epc attribute and the type set to EPC.
            RfidReport one = ReportUntilHeard(Rfid("version=\"1\" failure=\"false\" epc=\"3034\""), received);
            Assert.Equal("3034", one.Data);
            Assert.Equal(RfidReport.RfidDataType.EPC, one.DataType);

            // Attributes shared by every fragment; only the chain marker and the data change from
            // one fragment to the next.
            string chainPart = "version=\"2\" failure=\"false\" fieldType=\"USR\" operation=\"read\" ";
            // Four reports are sent back to back. The first, middle and last fragments should
            // arrive as one report with Data AA + BB + CC = AABBCC. The single fragment should
            // follow as its own report carrying DD, in that order.
            Printer.Report(Rfid(chainPart + "chain=\"first\" data=\"AA\""));
            Printer.Report(Rfid(chainPart + "chain=\"middle\" data=\"BB\""));
            Printer.Report(Rfid(chainPart + "chain=\"last\" data=\"CC\""));
            Printer.Report(Rfid(chainPart + "chain=\"single\" data=\"DD\""));

            RfidReport chain = Next(received);
            Assert.Equal("AABBCC", chain.Data);
            Assert.Equal(RfidReport.RfidDataType.USR, chain.DataType);
            // The operation attribute is read, so IsWriteOperation is false.
            Assert.False(chain.IsWriteOperation);
            Assert.Equal("DD", Next(received).Data);
        }

        [Fact]
        public void DisposedMonitorGetsNoMoreReports()
        {
            // A second user keeps the shared connection open after the monitor is disposed.
            using RfidMonitor sharer = new RfidMonitor(ADDRESS);
            // This monitor is not in a using block because the test disposes it partway through
            // and then checks that no more reports arrive.
            RfidMonitor monitor = new RfidMonitor(ADDRESS);
            BlockingCollection<RfidReport> received = new BlockingCollection<RfidReport>();
            monitor.RfidReportCallback = report => received.Add(report);
            monitor.RfidReportListening = true;
            ReportUntilHeard(Rfid("version=\"1\" failure=\"false\" epc=\"3034\""), received);

            monitor.Dispose();
            Printer.Report(Rfid("version=\"1\" failure=\"false\" epc=\"4045\""));

            // The test treats two seconds with nothing taken from the queue as proof that the
            // disposed monitor's callback never saw the epc 4045 report.
            Assert.False(received.TryTake(out _, 2000));
        }
    }
}
