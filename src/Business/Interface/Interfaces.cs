/*
 * Declares the contracts that the subscriber's parts talk through. Messages travel as IFlowMessage
 * objects, which are handed to IFlowMessageCallBack.Process or IRoute.OnDataReceived. A bridge
 * exposes the callback it receives on and takes the callback it publishes to. IWorker bundles
 * logging, the database and a store.
 */
using System;
using Business.Store;

namespace Business.Interface
{
    public enum COMPONENT_NUMBER
    {
        REMOTE_SUBSCRIBER = 1
    }

    public interface ICOMPONENT_INFO
    {
        COMPONENT_NUMBER NUMBER { get; }
    }

    /// <summary>A message that flows from one component of the OMS to another.</summary>
    public interface IFlowMessage
    {
    }

    public interface IFlowMessageCallBack
    {
        void Process(object sender, IFlowMessage data);
    }

    public interface IBridge
    {
        IFlowMessageCallBack Subscribe { get; }
        /// <summary>
        /// Write-only: the owner sets where published messages go; Program sets it to its Worker.
        /// </summary>
        IFlowMessageCallBack Publish { set; }
    }

    public interface IRoute
    {
        void OnDataReceived(IFlowMessage data);
    }

    public interface IRemoteSubscriber
    {
        void Start();
        void Stop();
    }

    public interface IKeepAliveManager
    {
        void Start();
        void Stop();
        void DataReceived();
    }

    public interface IWorker
    {
        void Log(string message);
        void UIAndLog(string message);
        DbAccessor DbAccessor { get; }
        IStore Store { get; }
    }
}
