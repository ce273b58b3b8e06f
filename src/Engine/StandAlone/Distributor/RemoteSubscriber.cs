/*
 * Connects a worker to the remote distributor through a TCP receiver and, when DistributorType is
 * exactly "UDP", a UDP receiver too, then passes on whatever they route back. The constructor
 * builds both receivers with this object as their IRoute, so received flow messages return through
 * OnDataReceived. OnDataReceived forwards them to the callback set through IBridge.Publish, and
 * drops any message that arrives before that callback is set.
 */
using System;
using Business.Interface;
using FTIL.OMS.Common;

namespace Remote.Subscriber
{
    public class RemoteSubscriber : IBridge, ICOMPONENT_INFO, IRemoteSubscriber, IRoute, IDisposable
    {
        #region Variables
        public IWorker m_Worker;
        public Receiver m_TCPReceiver;
        public Receiver m_UDPReceiver;
        IFlowMessageCallBack publish;
        #endregion Variables

        #region Constructors
        public RemoteSubscriber(IWorker worker)
        {
            m_Worker = worker;
            m_TCPReceiver = new TCPReceiver(this, m_Worker);
            m_UDPReceiver = new UDPReceiver(this, m_Worker);
        }
        #endregion Constructors

        #region Properties
        public COMPONENT_NUMBER NUMBER { get { return COMPONENT_NUMBER.REMOTE_SUBSCRIBER; } }
        /// <summary>
        /// Returns null, so nothing can be pushed into this component through the bridge; it only
        /// publishes.
        /// </summary>
        IFlowMessageCallBack IBridge.Subscribe { get { return null; } }
        IFlowMessageCallBack IBridge.Publish { set { publish = value; } }
        #endregion Properties

        #region Methods
        public void Start()
        {
            UIChannel.Send("TCPReceiver starting...");
            m_TCPReceiver.Start();
            UIChannel.Send("TCPReceiver started.");
            
            if (RemoteSubscriberConstants.Instance.DistributorType == "UDP")
                m_UDPReceiver.Start();
        }
        public void Stop()
        {
            m_TCPReceiver.Stop();
            m_UDPReceiver.Stop();
        }
        #endregion

        #region IRoute Members
        public void OnDataReceived(IFlowMessage data)
        {
            if (publish != null)
                publish.Process(this, data);
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            if (m_TCPReceiver != null)
                m_TCPReceiver.Dispose();
        }
        #endregion
    }
}
