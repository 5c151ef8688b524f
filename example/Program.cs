// The SDK's one short example: a caller's program that drives the printer at the address given
// on the command line (default 127.0.0.1).
using System;
using SylaVex.Sdk.Monitor;
using SylaVex.Sdk.Reports;
using SylaVex.Sdk.Utilities;

string address = args.Length > 0 ? args[0] : "127.0.0.1";

// The monitor is given the bare address, while a test in this project passes an address with
// ":3007" instead, so both forms are accepted.
PrinterMonitor printerMonitor = new PrinterMonitor(address);
PrinterInfo info = printerMonitor.GetPrinterInfo();
Console.WriteLine($"Model {info.Model}, serial {info.SerialNumber}, firmware {info.FirmwareVersion} ({info.FirmwarePartNumber}), " +
                  $"{info.PrintheadResolution} dpi, ODV {info.HasOdvOption}, RFID {info.HasRfidOption}, clock {info.HasClockOption}");
Console.WriteLine($"Engine: {printerMonitor.GetEngineStatus()}");
// Element 0 is the alert code and element 1 is its description, which is null for a code with no
// known description and then prints as nothing here.
string[] fault = printerMonitor.GetFaultStatus();
Console.WriteLine($"Fault: {fault[0]} {fault[1]}");

printerMonitor.EngineStatusCallback = state => Console.WriteLine($"Engine: {state}");
// lines holds display rows 1 and 2. The tests show that a notice comes only once row 2 arrives,
// paired with the latest row 1.
printerMonitor.DisplayStatusCallback = lines => Console.WriteLine($"Display: {lines[0]} | {lines[1]}");
printerMonitor.AlertStatusCallback = alert => Console.WriteLine($"Fault: {alert[0]} {alert[1]}");
printerMonitor.EngineStatusListening = true;
printerMonitor.DisplayStatusListening = true;
printerMonitor.AlertStatusListening = true;

OdvMonitor odvMonitor = new OdvMonitor(address);
odvMonitor.OdvReportCallback = report =>
    Console.WriteLine($"ODV: {report.Data}, grade {report.OverallGrade}, {report.Symbology}, failed {report.Failed}");
odvMonitor.OdvReportListening = true;

RfidMonitor rfidMonitor = new RfidMonitor(address);
rfidMonitor.RfidReportCallback = report =>
    Console.WriteLine($"RFID: {report.Data}, {report.DataType}, write {report.IsWriteOperation}, failed {report.Failed}");
rfidMonitor.RfidReportListening = true;

Utilities.SendPrintString(address, "SylaVex SDK example label\r\n\f");
Console.WriteLine("Label sent. Press Enter to stop.");
// Blocking here keeps the process alive, so the callbacks above go on printing until Enter is
// pressed.
Console.ReadLine();

rfidMonitor.Dispose();
odvMonitor.Dispose();
printerMonitor.Dispose();
