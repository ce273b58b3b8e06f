/*
 * Maintains the TCP session with the MIS distributor: it connects on a thread-pool thread, answers
 * the connection with a framed logon response, drives a keep-alive manager, and stores incoming
 * exchange broadcast messages through the worker's database accessor. Outgoing messages are
 * compressed by the XFragmentor that the packet opener also uses, then prefixed with a five-byte
 * ASCII length. The socket calls back into the IWinSocketDataHandler members; Close restarts the
 * connection when configured, and in UDP mode the connect path sets or resets
 * UDPReceiver.mreTCPConnect. The private helpers further down build paged most-active and top
 * gainers/losers responses from store pages.
 */
using System;
using Business.Interface;
using Business.Store;
using System.Collections;
using Business.Messages;
using System.Text;
using System.Threading;
using System.Diagnostics;
using FTIL.OMS.Common;
using FTIL.Common;
using System.Windows.Forms;
namespace Remote.Subscriber
{
    public class TCPReceiver : Receiver, IWinSocketDataHandler
    {
        /// <summary>
        /// Recreated on every StartInternal pass and null until the first one runs, so Connected
        /// reports false before then.
        /// </summary>
        private TCPWinSocket m_Socket;
        /// <summary>
        /// Carries the bytes of an incomplete packet from one DataReceived call to the next; within
        /// this class only Defragmentation updates it, through its ref argument.
        /// </summary>
        private byte[] m_GlobalPendingBytes;
        /// <summary>
        /// Created in the constructor, started once the logon response is sent, and stopped by
        /// Stop, by Dispose, or by a send attempted while disconnected.
        /// </summary>
        private IKeepAliveManager m_KeepAliveManager;
        private IWorker m_Worker;
        private IRoute m_Router;
        XPacketOpener xpacketOpener;

        /// <summary>
        /// The same instance is handed to the packet opener and used by PackUnderlyingData to
        /// compress, so incoming and outgoing traffic share one fragmentor.
        /// </summary>
        XFragmentor xfragmentor;

        /// <summary>
        /// Only wires up collaborators; no socket exists and nothing connects until Start.
        /// </summary>
        public TCPReceiver(IRoute router, IWorker worker)
        {
            m_Router = router;
            m_Worker = worker;
            m_KeepAliveManager = new KeepAliveManager(this, m_Worker);

            xfragmentor = new XFragmentor();
            xpacketOpener = new XPacketOpener(xfragmentor);
        }

        #region ISubscriber Members
        public bool Connected
        {
            get { return m_Socket != null && m_Socket.Connected; }
        }

        public override void Start()
        {
            // Returns at once; the connect attempts, and any prompt or process exit they lead to,
            // happen on a thread-pool thread in StartInternal.
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartInternal));
        }

        public override void Stop()
        {
            m_Socket.Stop();
            m_KeepAliveManager.Stop();
        }

        /// <summary>
        /// Expects a byte[] frame; anything else fails the cast and is logged by the catch rather
        /// than thrown.
        /// </summary>
        public override void Send(object data)
        {
            try
            {
                if (Connected)
                {
                    m_Socket.Send((byte[])data);
                }
                else
                {
                    m_Worker.Log("Error in sending data to socket : Socket not connected.");
                    // A send while disconnected also halts the keep-alive manager, which stays off
                    // until the next Connected callback restarts it.
                    m_KeepAliveManager.Stop();
                }
            }
            catch (Exception ex)
            {
                m_Worker.Log("TCPReceiver: Error while sending. " + Environment.NewLine + ex.ToString());
            }
        }
        #endregion

        #region IWinSocketDataHandler Members

        /// <summary>
        /// Runs when the socket reports a connection. The logon response goes first, then
        /// keep-alive starts, then in UDP mode the UDP alive request is sent and
        /// UDPReceiver.mreTCPConnect is set. A failure at any step is shown and logged, and the
        /// steps after it are skipped.
        /// </summary>
        void IWinSocketDataHandler.Connected(object sender)
        {
            try
            {
                m_Worker.UIAndLog("Successfully connected.");
                // Framed like every outgoing message: compressed, then prefixed with its five-byte
                // length by PackUnderlyingData.
                byte[] byLogonResp = PackUnderlyingData(StaticMessagesHolder.GetLogonResponse());
                m_Socket.Send(byLogonResp);
                m_Worker.UIAndLog("Logon response sent.");
                m_KeepAliveManager.Start();

                if (RemoteSubscriberConstants.Instance.DistributorType == "UDP")
                {
                    byte[] UDPAliveReq = PackUnderlyingData(StaticMessagesHolder.GetUDPAliveRequest());
                    m_Socket.Send(UDPAliveReq);
                    m_Worker.UIAndLog("UDP Alive Request Sent.");
                    UDPReceiver.mreTCPConnect.Set();
                }
            }
            catch (Exception ex)
            {
                m_Worker.UIAndLog("Unable to subscribe with MIS " + OMSException.Format(ex));
            }
        }


        void IWinSocketDataHandler.DataSent(object sender)
        {
            // Nothing to perform
        }

        void IWinSocketDataHandler.DataReceived(object sender, byte[] data)
        {
            // The keep-alive manager is notified before parsing, so it hears of the arrival even
            // when the data later fails to parse.
            m_KeepAliveManager.DataReceived();
            ProcessData(data);
        }

        /// <summary>
        /// With MIS_RECONNECT_ON_DISCONNECT set, Start queues a fresh connect pass that builds a
        /// new socket; otherwise the receiver stays disconnected.
        /// </summary>
        void IWinSocketDataHandler.Close(object sender)
        {
            m_Worker.UIAndLog("Disconnected from MIS");

            if (RemoteSubscriberConstants.Instance.MIS_RECONNECT_ON_DISCONNECT)
            {
                Start();
            }
        }

        void IWinSocketDataHandler.ErrorOccured(object sender, Exception e)
        {
            m_Worker.UIAndLog(e.ToString());
        }
        #endregion

        private void StartInternal(object o)
        {
            try
            {
                m_Socket = new TCPWinSocket(this);
                m_Socket.ConnectionAttempts = RemoteSubscriberConstants.Instance.MIS_CONNECTION_ATTEMPT;
                string remoteIP = RemoteSubscriberConstants.Instance.MIS_IP;
                int remotePort = RemoteSubscriberConstants.Instance.MIS_PORT;
                int attempts = RemoteSubscriberConstants.Instance.MIS_CONNECTION_ATTEMPT;

                m_Worker.UIAndLog("Connecting to " + remoteIP + ":" + remotePort + "....Attempts : " + attempts + " times");

                // On failure, UDP mode first resets the signal on UDPReceiver. Then, if
                // RECONNECT_ENABLE is set, the user is prompted for another address; otherwise the
                // process shuts down.
                if (!m_Socket.Connect(remoteIP, remotePort))
                {
                    if (RemoteSubscriberConstants.Instance.DistributorType == "UDP")
                        UDPReceiver.mreTCPConnect.Reset();

                    if (BusinessConstant.Instance.RECONNECT_ENABLE)
                        ConnectAgain();
                    else
                    {
                        m_Worker.UIAndLog("Invalid MIS  IP " + remoteIP + " Port " + remotePort + " or OMS is not reachable.");
                        // Waits two seconds after reporting, then kills every process named
                        // ReservedFeedHandler and ends this process with exit code 0.
                        Thread.Sleep(2000);
                        KillOtherApp("ReservedFeedHandler");
                        Environment.Exit(0);
                    }
                }

                if (RemoteSubscriberConstants.Instance.DistributorType == "UDP")
                    UDPReceiver.mreTCPConnect.Set();

            }
            catch (Exception e)
            {
                m_Worker.UIAndLog("Error while connecting to MIS " + OMSException.Format(e));
            }
        }

        /// <summary>
        /// Splits the received bytes into complete messages and acts on each. A throw inside
        /// Defragmentation is swallowed, and logged only when EnableLogMsgCode is on. That case,
        /// like a null or empty result, leaves nothing to process. Any later exception is shown and
        /// logged and ends the batch.
        /// </summary>
        public void ProcessData(byte[] data)
        {
            try
            {
                short nMessageCode;
                ArrayList pcMessages = null;

                try { pcMessages = xpacketOpener.Defragmentation(data, ref m_GlobalPendingBytes); }
                catch (Exception ex) { if (RemoteSubscriberConstants.Instance.EnableLogMsgCode) m_Worker.Log("ProcessData Exception:" + ex.Message); }
                               
                if(pcMessages == null || pcMessages.Count == 0) { return; }

                if (RemoteSubscriberConstants.Instance.EnableLogMsgCode && pcMessages.Count > 0)
                    m_Worker.Log("Messages.Count:" + pcMessages.Count);

                byte[] outputByte;
                for (int i = 0; i < pcMessages.Count; i++)
                {
                    outputByte = (byte[])pcMessages[i];
                    // The message code is the Int16 at byte offset 7, read in the machine's byte
                    // order by BitConverter. A message shorter than 9 bytes throws, and the outer
                    // catch abandons the rest of the batch.
                    nMessageCode = BitConverter.ToInt16(outputByte, 7);
                    if (RemoteSubscriberConstants.Instance.EnableLogMsgCode)
                        switch (nMessageCode)
                        {
                            case (int)StreamZeroMsg.BCAST_MSG_STRING:
                                m_Worker.Log("MsgCode:" + nMessageCode + ":BCAST_MSG_STRING");
                                break;
                            default:
                                m_Worker.Log("MsgCode:" + nMessageCode);
                                break;
                        }

                    // Only BCAST_MSG_STRING messages are acted on; every other code is dropped
                    // after the optional log line.
                    switch (nMessageCode)
                    {
                        case (int)StreamZeroMsg.BCAST_MSG_STRING:
                            ProcessExchangeMessage(outputByte);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_Worker.UIAndLog("Exception while processing data from MIS. " + Environment.NewLine + OMSException.Format(ex));
            }
        }

        /// <summary>
        /// Maps the message onto TagBcastMessageString and stores its header fields, action code
        /// and text through the worker's DbAccessor. Both strings are decoded as ASCII without
        /// trimming, so any trailing zero bytes stay in them. When called from ProcessData, any
        /// exception lands in that method's catch.
        /// </summary>
        public void ProcessExchangeMessage(byte[] pcMessage)
        {
            TagBcastMessageString bcastMessageString = (TagBcastMessageString)Methods.BytesToStruct(pcMessage, typeof(TagBcastMessageString));

             m_Worker.DbAccessor.UpdateBCastExgMessages(bcastMessageString.MsgHeader.MarketSegmentID,
                bcastMessageString.MsgHeader.MsgCode, bcastMessageString.MsgHeader.TimeStamp,
                Encoding.ASCII.GetString(bcastMessageString.ActionCode),
                bcastMessageString.MsgLength, Encoding.ASCII.GetString(bcastMessageString.Message));
        }

        /// <summary>
        /// Kills every running process with the given name. Any failure, such as a process that has
        /// already exited, is ignored and ends the loop, so later matches stay alive.
        /// </summary>
        public static void KillOtherApp(string sProcessName)
        {
            try
            {
                Process[] aprocProcess = Process.GetProcessesByName(sProcessName);

                foreach (Process procProcess in aprocProcess)
                {
                    procProcess.Kill();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For builds other than IOB, widens a received message by inserting two zero bytes: at
        /// offset 13 for codes 32504 to 32507, at offset 24 for all others. For example, a 100-byte
        /// message of another code becomes 102 bytes. Bytes 0–23 stay put, two zeros fill 24–25,
        /// and the old bytes 24–99 move to 26–101. A message shorter than the split offset makes
        /// BlockCopy throw.
        /// </summary>
        private void RecieveAsperVersion(ref byte[] obj, int nMessageCode)
        {
            if (!BusinessConstant.Instance.OMS_VIRSION_IOB)
            {
                switch (nMessageCode)
                {
                    case 32504: case 32505: case 32506: case 32507:
                        {
                            int nLength = obj.Length;
                            byte[] Dummy = new byte[2];
                            byte[] byteTemp = new byte[nLength + 2];
                            Buffer.BlockCopy(obj, 0, byteTemp, 0, 13);
                            Buffer.BlockCopy(Dummy, 0, byteTemp, 13, Dummy.Length);
                            Buffer.BlockCopy(obj, 13, byteTemp, 15, nLength - 13);
                            obj = byteTemp;
                        }
                        break;
                    default:
                        {
                            int nLength = obj.Length;
                            byte[] Dummy = new byte[2];
                            byte[] byteTemp = new byte[nLength + 2];
                            Buffer.BlockCopy(obj, 0, byteTemp, 0, 24);
                            Buffer.BlockCopy(Dummy, 0, byteTemp, 24, 2);
                            Buffer.BlockCopy(obj, 24, byteTemp, 26, nLength - 24);
                            obj = byteTemp;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reverse of the default case above: for builds other than IOB it drops the two bytes at
        /// offsets 24–25. A 102-byte message shrinks to 100, with bytes 26–101 moved to 24–99. The
        /// IOB build sends the buffer unchanged.
        /// </summary>
        private void SendAsperVersion(ref byte[] obj)
        {
            if (!BusinessConstant.Instance.OMS_VIRSION_IOB)
            {
                int nLength = obj.Length;
                byte[] byteTemp = new byte[nLength - 2];
                Buffer.BlockCopy(obj, 0, byteTemp, 0, 24);
                Buffer.BlockCopy(obj, 26, byteTemp, 24, nLength - 24 - 2);
                obj = byteTemp;
            }
        }

        /// <summary>
        /// Asks, in a modal box pre-filled with the current address, for a replacement in
        /// IPAddress:Port form. It saves the reply into the shared constants and queues a new
        /// connect pass. Cancel or empty text ends retrying; a missing or non-numeric port throws
        /// inside the try and is only logged.
        /// </summary>
        private void ConnectAgain()
        {
            InputBox inputbox = new InputBox("Please enter a valid IPAddress:Port", "Enter MIS IPAddress", RemoteSubscriberConstants.Instance.MIS_IP + ":" + RemoteSubscriberConstants.Instance.MIS_PORT);
            inputbox.TopLevel = true;
            if (inputbox.ShowDialog() == DialogResult.OK)
            {
                if (inputbox.ReturnText.Length > 0)
                {
                    string input = inputbox.ReturnText;
                    // Splits on every colon and uses only the first two parts, so an IPv6 address
                    // would be cut at its first colon.
                    string[] ip_port = input.Split(':');
                    try
                    {
                        RemoteSubscriberConstants.Instance.MIS_IP = ip_port[0];
                        RemoteSubscriberConstants.Instance.MIS_PORT = Convert.ToInt32(ip_port[1]);
                        Start();
                    }
                    catch (Exception ex)
                    {
                        m_Worker.UIAndLog("Exception while retrying to connect to MIS. " + Environment.NewLine + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Answers a most-active request from the store page that getSegmentId selects. Only codes
        /// 30026, 30027, 30032, 30033, 30044, 30045, 30050 and 30051 are handled; others return at
        /// once. The reply holds 24-byte records from the volume or value list, then a terminator
        /// record whose Token is -1, sent in frames of at most 30 records. If the store lookup
        /// throws or gives another message type, a single frame holding only the terminator is
        /// sent.
        /// </summary>
        private void ProcessMostActiveSecurityRequest(byte[] RawByte, short MessageCode, bool IsVolume)
        {
            IFlowMessage mostActiveMessageByVolumeAndValue;
            switch (MessageCode)
            {
                case 30026: case 30027: case 30032: case 30033:
                case 30044: case 30045: case 30050: case 30051:
                    break;
                default:
                    return;
            }
            TagMostActiveRequest mostActiveRequest = (TagMostActiveRequest)Methods.BytesToStruct(RawByte, typeof(TagMostActiveRequest));

            // The filter bounds are scaled before the store query. MCX uses 10,000,000 when
            // ISRational is off and 10,000 when it is on, INDEX uses 10,000, and every other
            // segment uses 100, so a bound of 5 becomes 500.
            if (mostActiveRequest.MsgHeader.MarketSegmentID == (int)SegmentID.MCX)
                if (!BusinessConstant.Instance.ISRational) { mostActiveRequest.tagMostActiveFilter.nMaxValue *= 1000 * 1000 * 10; mostActiveRequest.tagMostActiveFilter.nMinValue *= 1000 * 1000 * 10; }
                else { mostActiveRequest.tagMostActiveFilter.nMaxValue *= 10000; mostActiveRequest.tagMostActiveFilter.nMinValue *= 10000; }
            else if (mostActiveRequest.MsgHeader.MarketSegmentID == (int)SegmentID.INDEX) { mostActiveRequest.tagMostActiveFilter.nMaxValue *= 10000; mostActiveRequest.tagMostActiveFilter.nMinValue *= 10000; }
            else { mostActiveRequest.tagMostActiveFilter.nMaxValue *= 100; mostActiveRequest.tagMostActiveFilter.nMinValue *= 100; }

            MessageMostActiveByVolumeAndValue mostActive = null;
            try
            {
                mostActiveMessageByVolumeAndValue = m_Worker.Store.GetInstrumentPage((InstrumentNameKey)getSegmentId(mostActiveRequest.nMarketType, mostActiveRequest.MsgHeader.MarketSegmentID)).GetMostActiveVolumeValue(mostActiveRequest.nCount, mostActiveRequest.tagMostActiveFilter.nMinValue, mostActiveRequest.tagMostActiveFilter.nMaxValue, MessageCode, BusinessConstant.Instance.GetSeries(Encoding.ASCII.GetString(mostActiveRequest.GroupId).Trim(new char[] { '\0' }), mostActiveRequest.MsgHeader.MarketSegmentID));
                mostActive = mostActiveMessageByVolumeAndValue as MessageMostActiveByVolumeAndValue;
            }
            catch (Exception) { }
            // The response echoes the request's timestamps, segment, error code and market type;
            // its message code comes from GetResponseCode.
            TagMostActiveResponse mostActiveResponse = new TagMostActiveResponse();
            mostActiveResponse.MsgHeader.TimeStamp = mostActiveRequest.MsgHeader.TimeStamp;
            mostActiveResponse.MsgHeader.TimeStamp1 = mostActiveRequest.MsgHeader.TimeStamp1;
            mostActiveResponse.MsgHeader.MarketSegmentID = mostActiveRequest.MsgHeader.MarketSegmentID;
            mostActiveResponse.MsgHeader.ErrorCode = mostActiveRequest.MsgHeader.ErrorCode;
            mostActiveResponse.MsgHeader.MsgCode = GetResponseCode(MessageCode);
            // One slot more than requested, leaving room for the terminator record;
            // Convert.ToInt16 throws if the sum leaves the short range.
            mostActiveResponse.nCount = (Convert.ToInt16(mostActiveRequest.nCount + 1));
            mostActiveResponse.nMarketType = mostActiveRequest.nMarketType;

            TagMostActiveResponseData tagMostActiveResponseData = new TagMostActiveResponseData();
            tagMostActiveResponseData.Token = -1;
            byte[] EndingPoint;
            Methods.StructToBytes(tagMostActiveResponseData, out EndingPoint);

            byte[] bufferData = new byte[mostActiveResponse.nCount * 24];
            if (mostActive != null)
            {
                int nNumberOfMessages = 0;
                if (IsVolume)
                {
                    // A list shorter than the slots is used whole, plus the terminator. With 11
                    // slots and a 4-entry list, nNumberOfMessages is 5, 4 records (96 bytes) are
                    // copied and the terminator lands at byte 96. With a 20-entry list, 10 records
                    // are copied and the terminator lands at byte 240.
                    if (mostActive.VolumeList.Length < mostActiveResponse.nCount) nNumberOfMessages = mostActive.VolumeList.Length + 1;
                    else nNumberOfMessages = mostActiveResponse.nCount;
                    Buffer.BlockCopy(mostActive.VolumeList.ByteArray, 0, bufferData, 0, (nNumberOfMessages - 1) * 24);
                }
                else
                {
                    if (mostActive.ValueList.Length < mostActiveResponse.nCount) nNumberOfMessages = mostActive.ValueList.Length + 1;
                    else nNumberOfMessages = mostActiveResponse.nCount;
                    Buffer.BlockCopy(mostActive.ValueList.ByteArray, 0, bufferData, 0, (nNumberOfMessages - 1) * 24);
                }
                Buffer.BlockCopy(EndingPoint, 0, bufferData, (nNumberOfMessages - 1) * 24, 24);
                int nTotalSize = nNumberOfMessages * 24;

                int nSingleMessageSize = 0;
                int nCount = mostActiveResponse.nCount;

                if (nCount > nNumberOfMessages)
                    nCount = nNumberOfMessages;


                int k = 0;
                int nActualCount = 0;
                byte[] byteTemp;
                do
                {
                    // 720 is one full frame of 30 records at 24 bytes. Take 50 slots (1200 bytes):
                    // the first pass leaves 480 and sends 30 records, the second drops to -240 and
                    // sends the other 20, and the loop stops.
                    nTotalSize -= 720;

                    if (nCount / 30 > 0)
                    {
                        nSingleMessageSize = 30;
                        nCount -= 30;  
                        nActualCount = 30;
                    }
                    else
                    {
                        nSingleMessageSize = nCount;
                        nActualCount = nCount;
                    }

                    Methods.StructToBytes(mostActiveResponse, out byteTemp);

                    // Each frame is the serialized response struct, with its record slice copied
                    // in at offset 33. The frame's record count is written at offset 28, as the
                    // first two bytes of BitConverter's encoding of the int.
                    Buffer.BlockCopy(bufferData, k, byteTemp, 33, nSingleMessageSize * 24);
                    Buffer.BlockCopy(BitConverter.GetBytes(nActualCount), 0, byteTemp, 28, 2);
                    k += (nSingleMessageSize * 24);

                    SendAsperVersion(ref byteTemp);

                    m_Socket.Send(PackUnderlyingData(byteTemp));
                } while (nTotalSize > 0);
            }
            else
            {
                // Fallback frame: only the terminator record, with the count field set to 1.
                Buffer.BlockCopy(EndingPoint, 0, bufferData, 0, 24);
                byte[] byteTemp;
                Methods.StructToBytes(mostActiveResponse, out byteTemp);
                Buffer.BlockCopy(bufferData, 0, byteTemp, 33, 24);
                Buffer.BlockCopy(BitConverter.GetBytes(1), 0, byteTemp, 28, 2);
                SendAsperVersion(ref byteTemp);
                m_Socket.Send(PackUnderlyingData(byteTemp));
            }
        }

        /// <summary>
        /// Same scheme as the most-active handler, for codes 30035, 30062, 30063, 30068, 30069,
        /// 30080, 30081, 30086 and 30087. Records here are 25 bytes, taken from ListOne when
        /// IsGainer is set and from ListTwo otherwise, and the terminator's Token is -1.
        /// </summary>
        private void ProcessTopGainersLoosersRequest(byte[] RawByte, short MessageCode, bool IsGainer)
        {
            IFlowMessage respTopGainersLosers;
            switch (MessageCode)
            {
                case 30035: case 30062: case 30063:
                case 30068: case 30069: case 30080: case 30081:
                case 30086: case 30087:
                    break;
                default:
                    return;
            }
            TagTopGainersLosersRequest tagTopGainersLosersRequest = (TagTopGainersLosersRequest)Methods.BytesToStruct(RawByte, typeof(TagTopGainersLosersRequest));

            // Bounds are scaled by the same factors as in the most-active handler.
            if (tagTopGainersLosersRequest.MsgHeader.MarketSegmentID == (int)SegmentID.MCX)
                if (!BusinessConstant.Instance.ISRational) { tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMaxValue *= 1000 * 1000 * 10; tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMinValue *= 1000 * 1000 * 10; }
                else { tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMaxValue *= 10000; tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMinValue *= 10000; }
            else if (tagTopGainersLosersRequest.MsgHeader.MarketSegmentID == (int)SegmentID.INDEX) { tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMaxValue *= 10000; tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMinValue *= 10000; }
            else { tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMaxValue *= 100; tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMinValue *= 100; }
            
            MessageTopGainersAndLosersByPrice tggl = null;
            try
            {
                respTopGainersLosers = m_Worker.Store.GetInstrumentPage((InstrumentNameKey)getSegmentId(tagTopGainersLosersRequest.nMarketType, tagTopGainersLosersRequest.MsgHeader.MarketSegmentID)).GetTopGainersAndLosersByPrice(tagTopGainersLosersRequest.nCount, tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMinValue, tagTopGainersLosersRequest.tagTopGainersLosersFilter.nMaxValue, MessageCode, BusinessConstant.Instance.GetSeries(Encoding.ASCII.GetString(tagTopGainersLosersRequest.GroupId).Trim(new char[] { '\0' }), tagTopGainersLosersRequest.MsgHeader.MarketSegmentID));
                tggl = respTopGainersLosers as MessageTopGainersAndLosersByPrice;
            }
            catch (Exception) { }
            TagTopGainersLosersResponse topGainersLosersResponse = new TagTopGainersLosersResponse();
            topGainersLosersResponse.MsgHeader.TimeStamp = tagTopGainersLosersRequest.MsgHeader.TimeStamp;
            topGainersLosersResponse.MsgHeader.TimeStamp1 = tagTopGainersLosersRequest.MsgHeader.TimeStamp1;
            topGainersLosersResponse.MsgHeader.MarketSegmentID = tagTopGainersLosersRequest.MsgHeader.MarketSegmentID;
            topGainersLosersResponse.MsgHeader.MsgCode = GetResponseCode(MessageCode);
            topGainersLosersResponse.MsgHeader.ErrorCode = tagTopGainersLosersRequest.MsgHeader.ErrorCode;
            topGainersLosersResponse.nCount = (Convert.ToInt16(tagTopGainersLosersRequest.nCount + 1));
            topGainersLosersResponse.nMarketType = tagTopGainersLosersRequest.nMarketType;
            TagTopGainersLosersResponseData tagTopGainersLosersResponseData = new TagTopGainersLosersResponseData();
            tagTopGainersLosersResponseData.Token = -1;
            byte[] EndingPoint;
            Methods.StructToBytes(tagTopGainersLosersResponseData, out EndingPoint);

            // Sized for nCount slots of 25 bytes: the requested count plus the terminator.
            byte[] bufferData = new byte[topGainersLosersResponse.nCount * 25];
            if (tggl != null)
            {
                int nNumberOfMessages = 0;
                if (IsGainer)
                {
                    if (tggl.ListOne.Length < topGainersLosersResponse.nCount) nNumberOfMessages = tggl.ListOne.Length + 1;
                    else nNumberOfMessages = topGainersLosersResponse.nCount;
                    Buffer.BlockCopy(tggl.ListOne.ByteArray, 0, bufferData, 0, (nNumberOfMessages - 1) * 25);
                }
                else
                {
                    if (tggl.ListTwo.Length < topGainersLosersResponse.nCount) nNumberOfMessages = tggl.ListTwo.Length + 1;
                    else nNumberOfMessages = topGainersLosersResponse.nCount;
                    Buffer.BlockCopy(tggl.ListTwo.ByteArray, 0, bufferData, 0, (nNumberOfMessages - 1) * 25);
                }
                Buffer.BlockCopy(EndingPoint, 0, bufferData, (nNumberOfMessages - 1) * 25, 25);
                int nTotalSize = nNumberOfMessages * 25;

                int nSingleMessageSize = 0;
                int nCount = topGainersLosersResponse.nCount;

                if (nCount > nNumberOfMessages)
                    nCount = nNumberOfMessages;


                int k = 0;
                int nActualCount = 0;
                byte[] byteTemp;
                do
                {
                    // 750 is one full frame of 30 records at 25 bytes, so 50 slots (1250 bytes) go
                    // out as 30 records and then 20.
                    nTotalSize -= 750;

                    if (nCount / 30 > 0)
                    {
                        nSingleMessageSize = 30;
                        nCount -= 30;
                        nActualCount = 30;
                    }
                    else
                    {
                        nSingleMessageSize = nCount;
                        nActualCount = nCount;
                    }

                    Methods.StructToBytes(topGainersLosersResponse, out byteTemp);

                    Buffer.BlockCopy(bufferData, k, byteTemp, 33, nSingleMessageSize * 25);
                    Buffer.BlockCopy(BitConverter.GetBytes(nActualCount), 0, byteTemp, 28, 2);
                    k += (nSingleMessageSize * 25);

                    SendAsperVersion(ref byteTemp);

                    m_Socket.Send(PackUnderlyingData(byteTemp));
                } while (nTotalSize > 0);
            }
            else
            {
                Buffer.BlockCopy(EndingPoint, 0, bufferData, 0, 25);
                byte[] byteTemp;
                Methods.StructToBytes(topGainersLosersResponse, out byteTemp);
                Buffer.BlockCopy(bufferData, 0, byteTemp, 33, 25);
                Buffer.BlockCopy(BitConverter.GetBytes(1), 0, byteTemp, 28, 2);
                SendAsperVersion(ref byteTemp);

                m_Socket.Send(PackUnderlyingData(byteTemp));
            }
        }

        /// <summary>
        /// Frames a message for the socket: the bytes are compressed, and the first five ASCII
        /// bytes of Methods.PadLeft's rendering of the compressed length go in front. A 312-byte
        /// compressed body yields a 317-byte frame. An argument that is not a byte[] reaches
        /// Compress as null.
        /// </summary>
        private byte[] PackUnderlyingData(object o)
        {
            byte[] responseBytes = o as byte[];
            byte[] Compressed = xfragmentor.Compress(responseBytes);

            string Length = Methods.PadLeft(Compressed.Length);
            byte[] byLength = Encoding.ASCII.GetBytes(Length);

            byte[] byMessage = new byte[Compressed.Length + 5];
            // Copying five bytes throws if PadLeft returned fewer than five characters; longer
            // text is cut to its first five.
            Buffer.BlockCopy(byLength, 0, byMessage, 0, 5);
            Buffer.BlockCopy(Compressed, 0, byMessage, 5, Compressed.Length);

            return byMessage;
        }

        /// <summary>
        /// Picks the store page key for a request. For OPTIDX, OPTIVX, FUTIRT, INDEX and MCX, the
        /// OPEN and CLOSE market types map to fixed keys (OPTIDX gives 21 or 22, MCX gives 2048 or
        /// 20481). NORMAL keeps the segment ID, as does any segment outside the listed group.
        /// FUTIDX and FUTIVX with OPEN or CLOSE, and any other market type inside the group, leave
        /// the result at 0.
        /// </summary>
        private int getSegmentId(short MType, int MSegId)
        {
            int result = 0;
            if (MSegId == (int)SegmentID.FUTIDX || MSegId == (int)SegmentID.OPTIDX || MSegId == (int)SegmentID.FUTIVX || MSegId == (int)SegmentID.OPTIVX || MSegId == (int)SegmentID.FUTIRT || MSegId == (int)SegmentID.INDEX || MSegId == (int)SegmentID.MCX)
            {
                if (MType == (int)MarketTypePrice.OPEN)
                {
                    if (MSegId == (int)SegmentID.OPTIDX)
                        result = 21;
                    else if (MSegId == (int)SegmentID.OPTIVX)
                        result = 41;
                    else if (MSegId == (int)SegmentID.FUTIRT)
                        result = 4961;
                    else if (MSegId == (int)SegmentID.INDEX)
                        result = 1024;
                    else if (MSegId == (int)SegmentID.MCX)
                        result = 2048;
                }
                else if (MType == (int)MarketTypePrice.CLOSE)
                {
                    if (MSegId == (int)SegmentID.OPTIDX)
                        result = 22;
                    else if (MSegId == (int)SegmentID.OPTIVX)
                        result = 42;
                    else if (MSegId == (int)SegmentID.FUTIRT)
                        result = 4962;
                    else if (MSegId == (int)SegmentID.INDEX)
                        result = 10241;
                    else if (MSegId == (int)SegmentID.MCX)
                        result = 20481;
                }
                else if (MType == (int)MarketTypePrice.NORMAL)
                {
                    result = MSegId;
                }
            }
            else
                result = MSegId;
            return result;
        }

        /// <summary>
        /// Maps each of the 16 listed request codes to its response code, for example 30026 to
        /// 30038 and 30087 to 30096; any unlisted code returns 0.
        /// </summary>
        private short GetResponseCode(short RequestMessageCode)
        {
            short code = 0;
            switch (RequestMessageCode)
            {
                case 30026:
                    code = 30038;
                    break;
                case 30027:
                    code = 30039;
                    break;
                case 30032:
                    code = 30041;
                    break;
                case 30033:
                    code = 30042;
                    break;
                case 30044:
                    code = 30056;
                    break;
                case 30045:
                    code = 30057;
                    break;
                case 30050:
                    code = 30059;
                    break;
                case 30051:
                    code = 30060;
                    break;
                case 30062:
                    code = 30074;
                    break;
                case 30063:
                    code = 30075;
                    break;
                case 30068:
                    code = 30077;
                    break;
                case 30069:
                    code = 30078;
                    break;
                case 30080:
                    code = 30092;
                    break;
                case 30081:
                    code = 30093;
                    break;
                case 30086:
                    code = 30095;
                    break;
                case 30087:
                    code = 30096;
                    break;
            }
            return code;
        }

        /// <summary>
        /// Runs the base disposal first, then stops the keep-alive manager and drops it; a second
        /// call skips that part because the field is then null.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (m_KeepAliveManager != null)
            {
                m_KeepAliveManager.Stop();
                m_KeepAliveManager = null;
            }
        }
    }
}
