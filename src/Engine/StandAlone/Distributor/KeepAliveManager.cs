/*
 * Sends a heartbeat frame over the receiver whenever nothing has arrived for HEARTBEAT_INTERVAL
 * milliseconds. A thread-pool timer polls at HEARTBEAT_IDLE_MIS_POLL_INTERVAL, and DataReceived
 * pushes the idle clock forward each time data arrives.
 */
using System;
using System.Threading;
using Business.Interface;
using FTIL.Common;

namespace Remote.Subscriber
{
    public class KeepAliveManager : IKeepAliveManager
    {
        #region Variables
        private Receiver m_Receiver;
        private IWorker m_Worker;
        private Timer m_Timer;
        private DateTime m_LastReceived;
        private byte[] m_HeartBeat;
        #endregion Variables

        #region Constructors
        public KeepAliveManager(Receiver receiver, IWorker worker)
        {
            m_Receiver = receiver;
            m_Worker = worker;
            // The heartbeat frame is built once and reused for every send.
            m_HeartBeat = new XFragmentor().Fragmentation(StaticMessagesHolder.GetHeartBeatMessage());
        }
        #endregion Constructors

        #region IKeepAliveManager Members
        public void Start()
        {
            // Stopping first ensures a repeated Start never leaves two timers running.
            Stop();
            m_LastReceived = DateTime.UtcNow;
            int poll = RemoteSubscriberConstants.Instance.HEARTBEAT_IDLE_MIS_POLL_INTERVAL;
            m_Timer = new Timer(Poll, null, poll, poll);
        }

        public void Stop()
        {
            // The exchange lets only one of two concurrent Stop calls obtain the timer and dispose
            // it.
            Timer timer = Interlocked.Exchange(ref m_Timer, null);
            if (timer != null)
                timer.Dispose();
        }

        public void DataReceived()
        {
            m_LastReceived = DateTime.UtcNow;
        }
        #endregion

        #region Methods
        private void Poll(object state)
        {
            // For example, with an interval of 5000 and the last data 3 s ago, Poll returns
            // without sending; at 5 s or more it sends.
            if ((DateTime.UtcNow - m_LastReceived).TotalMilliseconds < RemoteSubscriberConstants.Instance.HEARTBEAT_INTERVAL)
                return;
            // Resetting the clock here means the next heartbeat waits another full interval even
            // when no data arrives.
            m_LastReceived = DateTime.UtcNow;
            m_Receiver.Send(m_HeartBeat);
            m_Worker.Log("Heartbeat sent to MIS.");
        }
        #endregion
    }
}
