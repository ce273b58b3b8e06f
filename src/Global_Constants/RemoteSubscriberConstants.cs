/*
 * Holds the connection, heartbeat, framing and logging settings as public fields of one shared,
 * mutable Instance. Other code reads them at call time and can overwrite them, as the reconnect
 * prompt does with the MIS address and port.
 */
namespace Remote.Subscriber
{
    public class RemoteSubscriberConstants
    {

        public static RemoteSubscriberConstants Instance = new RemoteSubscriberConstants();
        public string MIS_IP = "172.25.102.58";
        public int MIS_PORT = 7013;
        public int MIS_CONNECTION_ATTEMPT = 3;
        public bool MIS_RECONNECT_ON_DISCONNECT = true;
        public short COMPRESSION_ALGORITHM = 2;
        public int HEARTBEAT_IDLE_MIS_POLL_INTERVAL = 1000;
        public int HEARTBEAT_INTERVAL = 10000;
        public int TAG_LOGON_RESPONSE_STRUCTURE_SIZE = 1136;
        public int UDP_PORT = 8013;
        /// <summary>
        /// Compared exactly with "UDP"; any other value leaves only TCP running.
        /// </summary>
        public string DistributorType = "UDP";
        public string MulticastIp = "239.255.255.255";
        public bool EnableLogMsgCode = false;
        public bool EnableIRDChanges = false;
        public bool EnableLogToFile = true;
        public string LocalIp = "";
        public string UDPIp = "";
    }
}
