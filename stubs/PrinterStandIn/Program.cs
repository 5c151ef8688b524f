// Starts the stand-in for the network label printer, which these machines lack:
//   dotnet run --project stubs/PrinterStandIn -- [address] [outputFolder]
// Each non-empty line of standard input is sent to the SDK as a printer report.
using System;
using System.IO;
using System.Threading;
using PrinterStandIn;

string address = args.Length > 0 ? args[0] : "127.0.0.1";
string outputFolder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();

using StandInPrinter printer = new StandInPrinter(address, outputFolder);
Console.WriteLine($"stand-in printer on {address}, saving to {outputFolder}");

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
    {
        printer.Report(line.Trim());
    }
}

Thread.Sleep(Timeout.Infinite);
