// Stand-in for the MIS server of the OMS, which can't be had here; it is not part of Remote Subscriber.
// It listens on 127.0.0.1, prints the code of each message the subscriber sends, and sends each line
// typed on its input, "<segment> <text>", as a BCAST_MSG_STRING frame over TCP and, once a UDP alive
// request came, also as one datagram to 127.0.0.1 on the UDP port. It uses the project's own framing
// and message classes. Usage: MisServer.exe [port, 7013] [udp port, 8013]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Business.Messages;
using FTIL.Common;
using FTIL.OMS.Common;

namespace MisServer
{
    public class MisServer
    {
        #region Variables
        public BlockingCollection<short> Received = new BlockingCollection<short>();
        private TcpListener m_Listener;
        private TcpClient m_Client;
        private volatile bool m_UdpAlive;
        private int m_UdpPort;
        private UdpClient m_Udp = new UdpClient();
        private XFragmentor m_Fragmentor = new XFragmentor();
        #endregion Variables

        public MisServer(int port, int udpPort)
        {
            m_UdpPort = udpPort;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            Thread accept = new Thread(() => { while (true) Read(m_Listener.AcceptTcpClient()); });
            accept.IsBackground = true;
            accept.Start();
        }

        public int Port { get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7013;
            int udpPort = args.Length > 1 ? int.Parse(args[1]) : 8013;
            MisServer mis = new MisServer(port, udpPort);
            Console.WriteLine("MIS stand-in on 127.0.0.1:" + port + ", UDP to 127.0.0.1:" + udpPort + ". Type: <segment> <text>");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ' }, 2);
                int segment;
                if (parts.Length == 2 && int.TryParse(parts[0], out segment))
                    mis.Broadcast(segment, parts[1]);
                else
                    Console.WriteLine("Type: <segment> <text>");
            }
        }

        public static byte[] BcastMessage(int segment, string text)
        {
            TagBcastMessageString message = new TagBcastMessageString();
            message.MsgHeader.MarketSegmentID = segment;
            message.MsgHeader.MsgCode = (short)StreamZeroMsg.BCAST_MSG_STRING;
            message.MsgHeader.TimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Encoding.ASCII.GetBytes("SYS").CopyTo(message.ActionCode, 0);
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            message.MsgLength = (short)Math.Min(bytes.Length, message.Message.Length);
            Array.Copy(bytes, message.Message, message.MsgLength);
            return GenericMethods.ObjectToBytes(message);
        }

        public void Broadcast(int segment, string text)
        {
            byte[] frame = m_Fragmentor.Fragmentation(BcastMessage(segment, text));
            TcpClient client = m_Client;
            if (client == null)
                Console.WriteLine("No subscriber connected.");
            else
            {
                client.GetStream().Write(frame, 0, frame.Length);
                Console.WriteLine("Sent BCAST_MSG_STRING over TCP.");
            }
            if (m_UdpAlive)
            {
                m_Udp.Send(frame, frame.Length, "127.0.0.1", m_UdpPort);
                Console.WriteLine("Sent BCAST_MSG_STRING over UDP.");
            }
        }

        // Closes the subscriber's connection, as MIS does when it drops it.
        public void Close()
        {
            m_Client.Close();
        }

        private void Read(TcpClient client)
        {
            m_Client = client;
            m_UdpAlive = false;
            Console.WriteLine("Subscriber connected.");
            XPacketOpener opener = new XPacketOpener(m_Fragmentor);
            byte[] pending = null;
            byte[] buffer = new byte[8192];
            try
            {
                int read;
                while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);
                    foreach (byte[] message in opener.Defragmentation(data, ref pending))
                    {
                        short code = BitConverter.ToInt16(message, 7);
                        Console.WriteLine("Received MsgCode " + code + " (" + (StreamZeroMsg)code + ")");
                        m_UdpAlive |= code == (short)StreamZeroMsg.UDP_ALIVE_REQUEST;
                        Received.Add(code);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            m_Client = null;
            Console.WriteLine("Subscriber disconnected.");
        }
    }
}
