using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using PrinterStandIn;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    /// <summary>
    /// Starts a stand-in printer for each test on the test class's own loopback address, so that
    /// the printer's fixed ports don't clash between classes running in parallel.
    /// </summary>
    public abstract class PrinterTest : IDisposable
    {
        protected const int TIMEOUT_MS = 5000;
        protected readonly string Folder = Directory.CreateTempSubdirectory("standin-").FullName;
        protected readonly StandInPrinter Printer;

        /// <summary>
        /// The stand-in's connection loops and each PxmlComm's transceiver block a pool thread for
        /// as long as a connection is open. On a 2-core machine the pool starts with 2 threads and
        /// adds more slowly, so a callback could wait seconds for one.
        /// </summary>
        static PrinterTest()
        {
            ThreadPool.SetMinThreads(64, 64);
        }

        protected PrinterTest(string address)
        {
            Printer = new StandInPrinter(address, Folder);
        }

        public virtual void Dispose()
        {
            Printer.Dispose();
            Directory.Delete(Folder, true);
        }

        protected static string Next(Channel<string> channel)
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TIMEOUT_MS);
            return channel.Reader.ReadAsync(timeout.Token).AsTask().GetAwaiter().GetResult();
        }

        protected static T Next<T>(BlockingCollection<T> received)
        {
            Assert.True(received.TryTake(out T item, TIMEOUT_MS), "no callback came");
            return item;
        }

        protected static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < TIMEOUT_MS, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Reports body again every 2 s, up to 5 times, until a callback shows that the monitor is
        /// listening, and gives what that callback got.
        /// </summary>
        protected T ReportUntilHeard<T>(string body, BlockingCollection<T> received)
        {
            for (int i = 0; i < 5; i++)
            {
                Printer.Report(body);
                if (received.TryTake(out T item, 2000))
                {
                    return item;
                }
            }

            throw new TimeoutException("no callback came");
        }
    }
}
