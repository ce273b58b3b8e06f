/*
 * Base class for the receivers: subclasses supply Start and Stop, Send throws unless overridden,
 * and Dispose only calls Stop.
 */
using System;

namespace Remote.Subscriber
{
    public abstract class Receiver : IDisposable
    {
        #region Methods
        public abstract void Start();
        public abstract void Stop();

        public virtual void Send(object data)
        {
            throw new NotSupportedException(GetType().Name + " only receives.");
        }
        #endregion

        #region IDisposable Members
        public virtual void Dispose()
        {
            Stop();
        }
        #endregion
    }
}
