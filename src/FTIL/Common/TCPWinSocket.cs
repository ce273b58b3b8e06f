/*
 * A TCP client that connects with retries, then reads on a background thread. Every chunk read is
 * handed to the handler as a fresh array, without any framing, so the handler has to reassemble
 * messages itself. Writes are serialised by locking the client. Stop marks the socket as stopped
 * before closing it, so the reader's exit raises neither Close nor ErrorOccured.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace FTIL.Common
{
    public interface IWinSocketDataHandler
    {
        void Connected(object sender);
        void DataSent(object sender);
        void DataReceived(object sender, byte[] data);
        void Close(object sender);
        void ErrorOccured(object sender, Exception e);
    }

    /// <summary>A TCP client that reads on a background thread and reports to its handler.</summary>
    public class TCPWinSocket
    {
        #region Variables
        /// <summary>
        /// Total tries in Connect, first one included; 3 gives up to three attempts with 1 s pauses
        /// between them.
        /// </summary>
        public int ConnectionAttempts = 1;
        private IWinSocketDataHandler m_Handler;
        private TcpClient m_Client;
        private volatile bool m_Connected;
        private volatile bool m_Stopped;
        #endregion Variables

        #region Constructors
        public TCPWinSocket(IWinSocketDataHandler handler)
        {
            m_Handler = handler;
        }
        #endregion Constructors

        #region Properties
        public bool Connected { get { return m_Connected; } }
        #endregion Properties

        #region Methods
        public bool Connect(string ip, int port)
        {
            for (int attempt = 1; attempt <= ConnectionAttempts; attempt++)
            {
                try
                {
                    // A new client is made for each attempt because a failed one is closed and
                    // cannot be reused.
                    m_Client = new TcpClient();
                    m_Client.Connect(ip, port);
                    m_Connected = true;
                    // Connected is raised before the reader starts, so the handler sees it before
                    // any DataReceived.
                    m_Handler.Connected(this);
                    Thread reader = new Thread(Read);
                    reader.IsBackground = true;
                    reader.Start();
                    return true;
                }
                catch (SocketException)
                {
                    m_Client.Close();
                    // There is no pause after the last attempt, so Connect returns false at once.
                    if (attempt < ConnectionAttempts)
                        Thread.Sleep(1000);
                }
            }
            return false;
        }

        public void Send(byte[] data)
        {
            // Locking the client keeps frames sent from different threads from interleaving on the
            // stream.
            lock (m_Client)
            {
                m_Client.GetStream().Write(data, 0, data.Length);
            }
            m_Handler.DataSent(this);
        }

        // Closes without raising Close: the handler reconnects on Close.
        public void Stop()
        {
            m_Stopped = true;
            m_Connected = false;
            if (m_Client != null)
                m_Client.Close();
        }

        private void Read()
        {
            // The buffer is reused for every read, so each chunk is copied before it is handed
            // out.
            byte[] buffer = new byte[8192];
            try
            {
                NetworkStream stream = m_Client.GetStream();
                int read;
                // Read returns 0 when the peer closes, which leads to Close; a thrown exception
                // leads to ErrorOccured instead.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);
                    m_Handler.DataReceived(this, data);
                }
                m_Connected = false;
                if (!m_Stopped)
                    m_Handler.Close(this);
            }
            catch (Exception e)
            {
                m_Connected = false;
                if (!m_Stopped)
                    m_Handler.ErrorOccured(this, e);
            }
        }
        #endregion Methods
    }
}
