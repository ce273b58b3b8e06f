/*
 * Builds, once, the fixed byte images that the receivers send to the distributor: a logon
 * response, subscribe-all and unsubscribe-all best-five requests, a heartbeat and a UDP alive
 * request. The static constructor runs before the first getter call and serializes each message
 * through GenericMethods.ObjectToBytes. It stores the results in static fields shared by every
 * later caller, and the getters return those same arrays.
 */
using System;
using System.Text;
using Business.Messages;
using Business.Interface;
using Business.Store;
using FTIL.OMS.Common;

namespace Remote.Subscriber
{
    public static class StaticMessagesHolder
    {
        public static byte[] m_LogonResponse;
        private static byte[] m_SubscribeForAllRequest;
        private static byte[] m_UnsubscribeForAllRequest;
        private static byte[] m_HeartBeatMessage;
        private static byte[] m_UDPAliveRequest;

        public static byte[] GetLogonResponse() { return m_LogonResponse; }
        public static byte[] GetSubscribeForAllRequest() { return m_SubscribeForAllRequest; }
        public static byte[] GetUnsubscribeForAllRequest() { return m_UnsubscribeForAllRequest; }
        public static byte[] GetHeartBeatMessage() { return m_HeartBeatMessage; }
        public static byte[] GetUDPAliveRequest() { return m_UDPAliveRequest; }

        /// <summary>
        /// The steps run in order inside one try, so if any of them throws, the error goes to the
        /// UI, and that field and every field after it stay null, making their getters return null.
        /// </summary>
        static StaticMessagesHolder()
        {
            try
            {
                // The buffer has the configured fixed size, 1136 bytes by default. The serialized
                // header fills its front, and the ASCII tag goes at offset 535 for the IOB build
                // or 533 otherwise. If the header serializes longer than the buffer, Array.Copy
                // throws and the catch below applies.
                byte[] byte_LogOnResp = new byte[RemoteSubscriberConstants.Instance.TAG_LOGON_RESPONSE_STRUCTURE_SIZE];
                byte[] temp = GenericMethods.ObjectToBytes(MessageFactory.Instance.GetLogonResponseMessageHeader());
                Array.Copy(temp, 0, byte_LogOnResp, 0, temp.Length);
                byte[] ExType = Encoding.ASCII.GetBytes("BCastExMsg_OC");
                if (BusinessConstant.Instance.OMS_VIRSION_IOB)
                    Array.Copy(ExType, 0, byte_LogOnResp, 535, ExType.Length);
                else
                    Array.Copy(ExType, 0, byte_LogOnResp, 533, ExType.Length);
                m_LogonResponse = byte_LogOnResp;

                TagBestFiveRequest tagBestFiveSubscribeRequestInstance = MessageFactory.Instance.GetTagBestFiveRequest(false);
                // Token and MarketSegmentID are both set to -1; the unsubscribe request below does
                // the same with the factory flag passed as true.
                tagBestFiveSubscribeRequestInstance.Token = -1;
                tagBestFiveSubscribeRequestInstance.tMsgHeader.MarketSegmentID = -1;
                m_SubscribeForAllRequest = GenericMethods.ObjectToBytes(tagBestFiveSubscribeRequestInstance);

                TagBestFiveRequest tagBestFiveUnsubscribeRequestInstance = MessageFactory.Instance.GetTagBestFiveRequest(true);
                tagBestFiveUnsubscribeRequestInstance.Token = -1;
                tagBestFiveUnsubscribeRequestInstance.tMsgHeader.MarketSegmentID = -1;
                m_UnsubscribeForAllRequest = GenericMethods.ObjectToBytes(tagBestFiveUnsubscribeRequestInstance);

                TagBcastHeartBeat heartBeat = MessageFactory.Instance.GetTagBcastHeartBeat();
                m_HeartBeatMessage = GenericMethods.ObjectToBytes(heartBeat);

                TagBcastHeartBeat udpAliveRequest = MessageFactory.Instance.GetTagBcastHeartBeat();
                // Built from a fresh heartbeat template with only MsgCode overwritten.
                udpAliveRequest.tMsgHeader.MsgCode = (short)StreamZeroMsg.UDP_ALIVE_REQUEST;
                m_UDPAliveRequest = GenericMethods.ObjectToBytes(udpAliveRequest);
            }
            catch (Exception ex)
            {
                UIChannel.Send("Error in StaticMessageHolder: " + Environment.NewLine + ex.ToString());
            }
        }
    }
}
