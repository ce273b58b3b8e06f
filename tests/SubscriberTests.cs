using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Business.Interface;
using Business.Messages;
using Business.Store;
using FTIL.Common;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Remote.Subscriber.Tests
{
    public class SubscriberTests : IDisposable
    {
        const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=oms;Username=oms;Password=oms";
        readonly RecordingWorker m_Worker = new RecordingWorker(ConnectionString);
        readonly MisServer.MisServer m_Mis;
        RemoteSubscriber m_Subscriber;

        public SubscriberTests()
        {
            // Binding to port 0 lets the system pick a free UDP port; the number is read and the
            // socket released so the MIS and the subscriber can share that port.
            int udpPort;
            using (UdpClient free = new UdpClient(0))
                udpPort = ((System.Net.IPEndPoint)free.Client.LocalEndPoint).Port;
            m_Mis = new MisServer.MisServer(0, udpPort);
            RemoteSubscriberConstants constants = RemoteSubscriberConstants.Instance;
            constants.MIS_IP = "127.0.0.1";
            constants.MIS_PORT = m_Mis.Port;
            // These settings are written again for every test. COMPRESSION_ALGORITHM is not among
            // them, so tests that depend on it set it themselves. The short intervals bring
            // heartbeats well inside Next's wait.
            constants.MIS_RECONNECT_ON_DISCONNECT = true;
            constants.HEARTBEAT_IDLE_MIS_POLL_INTERVAL = 50;
            constants.HEARTBEAT_INTERVAL = 300;
            constants.DistributorType = "TCP";
            constants.UDP_PORT = udpPort;
            constants.LocalIp = "127.0.0.1";
            constants.EnableLogToFile = false;
        }

        public void Dispose()
        {
            if (m_Subscriber != null)
                m_Subscriber.Stop();
        }

        /// <summary>
        /// Publish points at the same worker, so routed messages land in Routed. Each started
        /// subscriber must first send LOGON_RESPONSE, so every such test begins from a logged-on
        /// connection.
        /// </summary>
        void StartSubscriber()
        {
            m_Subscriber = new RemoteSubscriber(m_Worker);
            ((IBridge)m_Subscriber).Publish = m_Worker;
            m_Subscriber.Start();
            Assert.Equal((short)StreamZeroMsg.LOGON_RESPONSE, Next());
        }

        /// <summary>
        /// Returns the MIS's received codes in arrival order, failing the test after 5000 ms
        /// instead of hanging.
        /// </summary>
        short Next()
        {
            short code;
            Assert.True(m_Mis.Received.TryTake(out code, 5000), "MIS received nothing");
            return code;
        }

        [Fact]
        public void ExchangeMessageSplitAcrossReadsIsStoredAsOneRow()
        {
            RemoteSubscriberConstants.Instance.COMPRESSION_ALGORITHM = 2;
            // The unique suffix makes the query match only this run's row, so rows left by earlier
            // runs cannot break the single-row check.
            string text = "Circuit filter revised " + Guid.NewGuid().ToString("N");
            byte[] frame = new XFragmentor().Fragmentation(MisServer.MisServer.BcastMessage(1024, text));
            TCPReceiver receiver = (TCPReceiver)new RemoteSubscriber(new Worker(ConnectionString)).m_TCPReceiver;

            // Cutting after 20 bytes gives the receiver part of the frame first. The test passes
            // only if the receiver carries those bytes over and joins them with the second call
            // into one stored message.
            receiver.ProcessData(frame.Take(20).ToArray());
            receiver.ProcessData(frame.Skip(20).ToArray());

            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT MarketSegmentID, MsgCode, ActionCode, MsgLength FROM BCastExgMessages WHERE Message = @text", connection))
            {
                command.Parameters.AddWithValue("text", text);
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(new object[] { 1024, 6501, "SYS", text.Length }, new object[] { reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2), reader.GetInt32(3) });
                    Assert.False(reader.Read());
                }
            }
        }

        [Fact]
        public void PrebuiltMessagesCarryTheirCodes()
        {
            byte[] logon = StaticMessagesHolder.GetLogonResponse();
            // The name sits two bytes later when OMS_VIRSION_IOB is set, so the expected offset
            // follows that flag.
            int offset = BusinessConstant.Instance.OMS_VIRSION_IOB ? 535 : 533;
            Assert.Equal(1136, logon.Length);
            Assert.Equal("BCastExMsg_OC", Encoding.ASCII.GetString(logon, offset, 13));
            Assert.Equal((short)StreamZeroMsg.LOGON_RESPONSE, BitConverter.ToInt16(logon, 7));
            Assert.Equal((short)StreamZeroMsg.HEART_BEAT, BitConverter.ToInt16(StaticMessagesHolder.GetHeartBeatMessage(), 7));
            Assert.Equal(-10002, BitConverter.ToInt16(StaticMessagesHolder.GetUDPAliveRequest(), 7));
            Assert.Equal((short)StreamZeroMsg.BEST_FIVE_SUBSCRIBE, BitConverter.ToInt16(StaticMessagesHolder.GetSubscribeForAllRequest(), 7));
            Assert.Equal((short)StreamZeroMsg.BEST_FIVE_UNSUBSCRIBE, BitConverter.ToInt16(StaticMessagesHolder.GetUnsubscribeForAllRequest(), 7));
        }

        [Fact]
        public void ConnectsLogsOnAndAsksForUdp()
        {
            RemoteSubscriberConstants.Instance.DistributorType = "UDP";
            StartSubscriber();
            Assert.Equal((short)StreamZeroMsg.UDP_ALIVE_REQUEST, Next());
            Assert.Contains("Successfully connected.", m_Worker.Lines);
            Assert.Contains("UDP Alive Request Sent.", m_Worker.Lines);
            // WaitOne(0) does not block, so this passes only if the static event is already set.
            Assert.True(UDPReceiver.mreTCPConnect.WaitOne(0));
        }

        [Fact]
        public void SendsHeartbeatsWhileMisIsIdle()
        {
            StartSubscriber();
            Assert.Equal((short)StreamZeroMsg.HEART_BEAT, Next());
            Assert.Equal((short)StreamZeroMsg.HEART_BEAT, Next());
        }

        [Fact]
        public void RoutesUdpBroadcastToPublish()
        {
            RemoteSubscriberConstants.Instance.DistributorType = "UDP";
            StartSubscriber();
            // MisServer sets its UDP flag before adding the code to Received. Once Next returns
            // this code, the broadcasts below therefore also go out as datagrams.
            Assert.Equal((short)StreamZeroMsg.UDP_ALIVE_REQUEST, Next());
            IFlowMessage routed = null;
            // Datagrams are not resent and the subscriber may not be listening yet, so the
            // broadcast is repeated up to 20 times at 250 ms each, about 5 s in all.
            for (int tries = 0; routed == null && tries < 20; tries++)
            {
                m_Mis.Broadcast(2, "Trading halted");
                m_Worker.Routed.TryTake(out routed, 250);
            }
            TagBcastMessageString message = Assert.IsType<TagBcastMessageString>(routed);
            Assert.Equal((short)StreamZeroMsg.BCAST_MSG_STRING, message.MsgHeader.MsgCode);
            Assert.Equal("Trading halted", Encoding.ASCII.GetString(message.Message, 0, message.MsgLength));

            // After the pause, the loop drains late copies from the retries without waiting, so
            // only a message from the broadcast after Stop can fail the last check.
            m_Subscriber.Stop();
            System.Threading.Thread.Sleep(300);
            while (m_Worker.Routed.TryTake(out routed)) { }
            m_Mis.Broadcast(2, "After stop");
            Assert.False(m_Worker.Routed.TryTake(out routed, 500), "UDP still routed after Stop");
        }

        [Fact]
        public void ReconnectsAndLogsOnAgainWhenMisCloses()
        {
            StartSubscriber();
            m_Mis.Close();
            while (Next() != (short)StreamZeroMsg.LOGON_RESPONSE) { }
            Assert.Contains("Disconnected from MIS", m_Worker.Lines);
        }

        [Fact]
        public void SendWithoutConnectionLogsAndStopsKeepAlive()
        {
            RemoteSubscriberConstants.Instance.MIS_RECONNECT_ON_DISCONNECT = false;
            StartSubscriber();
            m_Mis.Close();
            // 1500 ms spans five 300 ms heartbeat intervals. Assert.Single with a value demands
            // exactly one matching line, so sending must stop after the first failure instead of
            // logging every interval.
            System.Threading.Thread.Sleep(1500);
            Assert.Single(m_Worker.Lines, "Error in sending data to socket : Socket not connected.");
        }

        [Fact]
        public void FramesAreOpenedWholeAndBadOnesDropped()
        {
            RemoteSubscriberConstants.Instance.COMPRESSION_ALGORITHM = 0;
            XFragmentor fragmentor = new XFragmentor();
            XPacketOpener opener = new XPacketOpener(fragmentor);
            byte[] one = fragmentor.Fragmentation(new byte[] { 1, 2, 3 });
            Assert.Equal("00003", Encoding.ASCII.GetString(one, 0, 5));

            byte[] pending = null;
            // For two whole frames plus the first 6 bytes of a third, the opener returns the two
            // payloads and keeps the 6 incomplete bytes in pending.
            ArrayList messages = opener.Defragmentation(one.Concat(one).Concat(one.Take(6)).ToArray(), ref pending);
            Assert.Equal(2, messages.Count);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])messages[1]);
            Assert.Equal(6, pending.Length);

            // A length header that is not a number throws and leaves pending null, dropping the 6
            // held bytes. The whole frame that follows then opens as exactly one message.
            Assert.Throws<FormatException>(() => opener.Defragmentation(Encoding.ASCII.GetBytes("x0003abc"), ref pending));
            Assert.Null(pending);
            Assert.Single(opener.Defragmentation(one, ref pending));
        }

        [Fact]
        public void BadMessagesAndDatabaseFailuresAreReportedNotThrown()
        {
            RemoteSubscriberConstants.Instance.COMPRESSION_ALGORITHM = 2;
            XFragmentor fragmentor = new XFragmentor();
            RecordingWorker worker = new RecordingWorker("Host=127.0.0.1;Port=1;Database=oms");
            TCPReceiver receiver = new TCPReceiver(null, worker);

            // A 2-byte payload cannot be read as a message, and the valid broadcast fails at the
            // database on port 1. Each must log one exception line, and neither may throw out of
            // ProcessData.
            receiver.ProcessData(fragmentor.Fragmentation(new byte[] { 1, 2 }));
            receiver.ProcessData(fragmentor.Fragmentation(MisServer.MisServer.BcastMessage(1, "lost")));
            Assert.Equal(2, worker.Lines.Count(line => line.StartsWith("Exception while processing data from MIS.")));
        }
    }

    /// <summary>
    /// Stands in for worker and publish callback: Log and UIAndLog both go to Lines, routed
    /// messages go to Routed, and Store gives null.
    /// </summary>
    class RecordingWorker : IWorker, IFlowMessageCallBack
    {
        public BlockingCollection<string> Lines = new BlockingCollection<string>();
        public BlockingCollection<IFlowMessage> Routed = new BlockingCollection<IFlowMessage>();

        public RecordingWorker(string connectionString) { DbAccessor = new DbAccessor(connectionString); }
        public DbAccessor DbAccessor { get; private set; }
        public IStore Store { get { return null; } }
        public void Log(string message) { Lines.Add(message); }
        public void UIAndLog(string message) { Lines.Add(message); }
        public void Process(object sender, IFlowMessage data) { Routed.Add(data); }
    }
}
