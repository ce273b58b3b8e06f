/*
 * Receives broadcast messages over UDP on a background thread that stays blocked until
 * mreTCPConnect is signalled. Datagrams are reassembled into length-prefixed frames, and each
 * frame is marshalled into a TagBcastMessageString and passed to the router. Closing the client
 * ends the loop through its exception handler.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Business.Interface;
using Business.Messages;
using FTIL.Common;
using FTIL.OMS.Common;

namespace Remote.Subscriber
{
    /// <summary>Receives MIS's UDP broadcast once the TCP link is up and routes each message on.</summary>
    public class UDPReceiver : Receiver
    {
        #region Variables
        /// <summary>
        /// Static, so every UDPReceiver waits on the same event; nothing in this class sets or
        /// resets it.
        /// </summary>
        public static ManualResetEvent mreTCPConnect = new ManualResetEvent(false);
        private IRoute m_Router;
        private IWorker m_Worker;
        private UdpClient m_Client;
        private byte[] m_PendingBytes;
        private XPacketOpener m_PacketOpener = new XPacketOpener(new XFragmentor());
        #endregion Variables

        #region Constructors
        public UDPReceiver(IRoute router, IWorker worker)
        {
            m_Router = router;
            m_Worker = worker;
        }
        #endregion Constructors

        #region Methods
        public override void Start()
        {
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start();
        }

        public override void Stop()
        {
            // Closing the client makes the blocked Receive throw, and the catch then logs that the
            // receiver stopped; before the client exists, Stop does nothing.
            if (m_Client != null)
                m_Client.Close();
        }

        private void Receive()
        {
            try
            {
                // This blocks the receive thread until the event is set.
                mreTCPConnect.WaitOne();
                string localIp = RemoteSubscriberConstants.Instance.LocalIp;
                int port = RemoteSubscriberConstants.Instance.UDP_PORT;
                // An empty LocalIp binds to every interface and skips the multicast join.
                IPAddress local = localIp.Length > 0 ? IPAddress.Parse(localIp) : IPAddress.Any;
                m_Client = new UdpClient(new IPEndPoint(local, port));
                if (localIp.Length > 0)
                    m_Client.JoinMulticastGroup(IPAddress.Parse(RemoteSubscriberConstants.Instance.MulticastIp), local);
                m_Worker.UIAndLog("UDPReceiver listening on port " + port + ".");

                IPEndPoint remote = null;
                while (true)
                {
                    // m_PendingBytes carries a partial frame from one datagram to the next; each
                    // complete frame is zero-filled or cut to the 271-byte message layout.
                    foreach (byte[] message in m_PacketOpener.Defragmentation(m_Client.Receive(ref remote), ref m_PendingBytes))
                        m_Router.OnDataReceived((IFlowMessage)Methods.BytesToStruct(message, typeof(TagBcastMessageString)));
                }
            }
            catch (Exception e)
            {
                m_Worker.UIAndLog("UDPReceiver stopped. " + OMSException.Format(e));
            }
        }
        #endregion
    }
}
