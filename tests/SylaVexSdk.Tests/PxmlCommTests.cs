using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SylaVex.Sdk.Comm;
using SylaVex.Sdk.Pxml;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    public class PxmlCommTests : PrinterTest
    {
        const string ADDRESS = "127.0.0.6";
        /// <summary>
        /// Channels hold a frame from its &lt;pxml start tag to &lt;/pxml&gt;. The framing tests
        /// send a leading XML declaration and still expect exactly this string.
        /// </summary>
        const string ENGINE_REPORT = "<pxml><status><engine state=\"printing\"/></status></pxml>";

        readonly TcpConnection _connection = new TcpConnection(ADDRESS, 3007);
        readonly PxmlComm _comm;

        public PxmlCommTests() : base(ADDRESS)
        {
            _connection.Open();
            _comm = new PxmlComm(_connection);
            // Once answered, the connection is served and gets the stand-in's reports.
            _comm.SendAndWaitForResponse(EngineRequest(1), 3000);
        }

        public override void Dispose()
        {
            _comm.Dispose();
            _connection.Close();
            base.Dispose();
        }

        static string EngineRequest(int id)
        {
            // The StandInPrinter copies the request's requestID into its reply, and that is how
            // the tests tell which request a frame answers.
            return PxmlStringBuilder.AddRootMsgFrame(id, "", "<status><get type=\"engine\"/></status>");
        }

        /// <summary>
        /// A printer on 127.0.0.7 that accepts one connection and sends only the given parts, a
        /// second apart, and reads until the SDK closes.
        /// </summary>
        static TcpConnection OpenToPrinterSending(params string[] parts)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.7"), 0);
            listener.Start();
            Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                foreach (string part in parts)
                {
                    client.GetStream().Write(Encoding.ASCII.GetBytes(part));
                    Thread.Sleep(1000);
                }
                // Reading to the end keeps the connection open, with nothing more sent, until the
                // SDK side closes it.
                client.GetStream().CopyTo(Stream.Null);
                listener.Stop();
            });

            TcpConnection connection = new TcpConnection("127.0.0.7", ((IPEndPoint)listener.LocalEndpoint).Port);
            connection.Open();
            return connection;
        }

        [Fact]
        public void ReplyIsMatchedByRequestId()
        {
            // Request 11 is never awaited, and its reply also arrives. Waiting for 12 must pass
            // over it and return only the reply carrying 12.
            _comm.Send(EngineRequest(11));

            string reply = _comm.SendAndWaitForResponse(EngineRequest(12), 3000);

            Assert.Equal(12, PxmlStringTokenizer.GetMsgId(reply));
            Assert.Equal("status.engine@state=\"idle\"", PxmlStringTokenizer.GetMsgSignature(reply));
        }

        [Fact]
        public void FramesAreRoutedBySolicitedIdUnsolicitedOrAll()
        {
            Channel<string> solicited = _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.SOLICITED_MSGS_ONLY, 77);
            Channel<string> other = _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.SOLICITED_MSGS_ONLY, 78);
            Channel<string> unsolicited = _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);
            Channel<string> all = _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.ALL_MSGS);

            _comm.Send(EngineRequest(77));
            Assert.Equal(77, PxmlStringTokenizer.GetMsgId(Next(solicited)));
            // The report is sent only after the solicited reply has been taken, so the catch-all
            // channel gets reply 77 first and then the report.
            Printer.Report("<status><engine state=\"printing\"/></status>");
            Assert.Equal(ENGINE_REPORT, Next(unsolicited));

            Assert.Equal(77, PxmlStringTokenizer.GetMsgId(Next(all)));
            Assert.Equal(ENGINE_REPORT, Next(all));
            // Channel 78 got nothing, the solicited channel did not get the report, and the
            // unsolicited channel did not get reply 77.
            Assert.False(solicited.Reader.TryRead(out _) || other.Reader.TryRead(out _) || unsolicited.Reader.TryRead(out _));
        }

        [Fact]
        public void SecondSolicitedChannelForOneIdThrows()
        {
            _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.SOLICITED_MSGS_ONLY, 5);

            Assert.Throws<InvalidOperationException>(() => _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.SOLICITED_MSGS_ONLY, 5));
        }

        [Fact]
        public void DisconnectedChannelGetsNothingUntilReconnected()
        {
            Channel<string> channel = _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);
            Channel<string> witness = _comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);

            _comm.ListenerChannelDisconnect(channel);
            Printer.Report("<status><engine state=\"paused\"/></status>");
            // The witness receiving the report proves it was dispatched, so the disconnected
            // channel being empty is not just a matter of timing.
            Next(witness);
            Assert.False(channel.Reader.TryRead(out _));

            _comm.ListenerChannelReconnect(channel, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY, PxmlComm.DONT_CARE_ID);
            Printer.Report("<status><engine state=\"printing\"/></status>");
            Assert.Equal(ENGINE_REPORT, Next(channel));

            _comm.ListenerChannelDisconnectPermanently(channel);
            // A reader's Completion finishes only when its writer is completed and no items
            // remain, and the one frame was already read above.
            Assert.True(channel.Reader.Completion.IsCompleted);
        }

        [Fact]
        public void FrameSplitOverTwoReadsIsJoined()
        {
            // The frame breaks inside an attribute, with a second between the parts, so it spans
            // two reads that must be joined.
            TcpConnection connection = OpenToPrinterSending("<?xml version=\"1.0\"?><pxml><status><engine sta", "te=\"printing\"/></status></pxml>");
            using PxmlComm comm = new PxmlComm(connection);
            Channel<string> unsolicited = comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);

            Assert.Equal(ENGINE_REPORT, Next(unsolicited));
            connection.Close();
        }

        [Fact]
        public void EndTagWithNoStartTagBeforeItIsDropped()
        {
            string frame = "<?xml version=\"1.0\"?>" + ENGINE_REPORT;
            // The first part opens with an end tag that has no start tag before it, followed by a
            // whole frame. The second part is a tail with no start tag. Only the two whole frames
            // are expected out.
            TcpConnection connection = OpenToPrinterSending("</status></pxml>" + frame, "te=\"idle\"/></status></pxml>", frame);
            using PxmlComm comm = new PxmlComm(connection);
            Channel<string> unsolicited = comm.ListenerChannelGetNew(10, PxmlComm.ChannelType.UNSOLICITED_MSGS_ONLY);

            Assert.Equal(ENGINE_REPORT, Next(unsolicited));
            Assert.Equal(ENGINE_REPORT, Next(unsolicited));
            connection.Close();
        }

        [Fact]
        public void UnansweredRequestGivesEmptyStringEveryTime()
        {
            TcpConnection connection = OpenToPrinterSending();
            using PxmlComm comm = new PxmlComm(connection);

            // The timeout used to race the waiter's cancellation, and lost about one time in three.
            for (int id = 1; id <= 10; id++)
            {
                // No reply ever comes, so each call must give the empty string after its 500 ms
                // wait, ten times in a row.
                Assert.Equal("", comm.SendAndWaitForResponse(EngineRequest(id), 500));
            }
            connection.Close();
        }

        [Fact]
        public void DescriptorGetsTheCommandPortWhenItHasNone()
        {
            // A bare host gets 3007, and a given port from 1 to 65535 is kept. A port of 70000 and
            // an empty host both throw.
            Assert.Equal("printer:3007", TcpConnection.DescriptorValidate("printer", TcpConnection.DescriptorPortType.PORT_PXML_CMD));
            Assert.Equal("printer:4000", TcpConnection.DescriptorValidate("printer:4000", TcpConnection.DescriptorPortType.PORT_PXML_CMD));
            Assert.Throws<ArgumentException>(() => TcpConnection.DescriptorValidate("printer:70000", TcpConnection.DescriptorPortType.PORT_PXML_CMD));
            Assert.Throws<ArgumentException>(() => TcpConnection.DescriptorValidate(":3007", TcpConnection.DescriptorPortType.PORT_PXML_CMD));
        }
    }
}
