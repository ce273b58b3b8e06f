/*
 * Serves as both the IWorker of the subscriber's parts and the callback the subscriber publishes
 * to. Log appends timestamped lines to a file beside the executable when file logging is enabled,
 * UIAndLog also writes to the console, and Process reports each routed message's code.
 */
using System;
using System.IO;
using Business.Interface;
using Business.Messages;
using Business.Store;
using FTIL.OMS.Common;

namespace Remote.Subscriber
{
    /// <summary>Logs, shows, holds the database, and takes what the subscriber publishes.</summary>
    public class Worker : IWorker, IFlowMessageCallBack
    {
        #region Variables
        private DbAccessor m_DbAccessor;
        private string m_LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteSubscriber.log");
        private object m_LogLock = new object();
        #endregion Variables

        #region Constructors
        public Worker(string connectionString)
        {
            m_DbAccessor = new DbAccessor(connectionString);
        }
        #endregion Constructors

        #region Properties
        public DbAccessor DbAccessor { get { return m_DbAccessor; } }
        public IStore Store { get { return null; } }   // the stand-alone engine keeps no instrument store
        #endregion Properties

        #region Methods
        public void Log(string message)
        {
            if (!RemoteSubscriberConstants.Instance.EnableLogToFile)
                return;
            // The lock keeps appends from different threads, such as the timer and the receive
            // threads, from interleaving in the file.
            lock (m_LogLock)
                File.AppendAllText(m_LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }

        public void UIAndLog(string message)
        {
            UIChannel.Send(message);
            Log(message);
        }

        public void Process(object sender, IFlowMessage data)
        {
            // The cast means any IFlowMessage other than TagBcastMessageString throws
            // InvalidCastException.
            UIAndLog("Routed from MIS: MsgCode:" + ((TagBcastMessageString)data).MsgHeader.MsgCode);
        }
        #endregion
    }
}
