/*
 * Defines the exchange message layouts that are marshalled to and from bytes, the codes they
 * carry, and the message objects that flow between components. Every wire type is laid out
 * sequentially with Pack = 1, so field order and declared sizes fix the byte offsets exactly.
 * Derived request and response classes place their base-class fields first. MessageFactory builds
 * outgoing messages whose header carries only a message code.
 */
using System;
using System.Runtime.InteropServices;
using Business.Interface;

namespace Business.Messages
{
    /// <summary>
    /// Each value is written into MessageHeader.MsgCode as a short, so every code must fit in 16
    /// bits.
    /// </summary>
    public enum StreamZeroMsg : short
    {
        UDP_ALIVE_REQUEST = -10002,
        LOGON_RESPONSE = 2301,
        BCAST_MSG_STRING = 6501,
        HEART_BEAT = 23506,
        BEST_FIVE_SUBSCRIBE = 30001,
        BEST_FIVE_UNSUBSCRIBE = 30002
    }

    public enum SegmentID
    {
        FUTIDX = 1,
        OPTIDX = 2,
        FUTIVX = 3,
        OPTIVX = 4,
        FUTIRT = 496,
        INDEX = 1024,
        MCX = 2048
    }

    public enum MarketTypePrice
    {
        NORMAL,
        OPEN,
        CLOSE
    }

    /// <summary>
    /// Because of Pack = 1 there is no padding: 4 + 1 + 2 + 2 + 2 + 8 + 8 = 27 bytes, and every
    /// message below starts with these 27 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MessageHeader
    {
        public Int32 MarketSegmentID;
        public byte Reserved1;
        public Int16 Reserved2;
        public Int16 MsgCode;   // byte 7, where TCPReceiver.ProcessData reads it
        public Int16 ErrorCode;
        public Int64 TimeStamp;
        public Int64 TimeStamp1;
    }

    /// <summary>
    /// This is the type that each UDP payload is marshalled into, at 27 + 3 + 2 + 239 = 271 bytes;
    /// ByValArray makes the two arrays inline fixed-size blocks rather than pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagBcastMessageString : IFlowMessage
    {
        public MessageHeader MsgHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] ActionCode = new byte[3];
        public Int16 MsgLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 239)]
        public byte[] Message = new byte[239];
    }

    /// <summary>
    /// At 27 + 4 = 31 bytes, the Token follows the header directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagBestFiveRequest
    {
        public MessageHeader tMsgHeader;
        public Int32 Token;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagBcastHeartBeat
    {
        public MessageHeader tMsgHeader;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TagValueFilter
    {
        public Int32 nMinValue;
        public Int32 nMaxValue;
    }

    /// <summary>The part that the market-picture requests (most active, top gainers and losers) share.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagMarketPictureRequest
    {
        public MessageHeader MsgHeader;
        public Int16 nMarketType;
        public Int16 nCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] GroupId = new byte[2];
    }

    /// <summary>
    /// The filter follows the inherited fields at offset 33, making 41 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagMostActiveRequest : TagMarketPictureRequest
    {
        public TagValueFilter tagMostActiveFilter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagTopGainersLosersRequest : TagMarketPictureRequest
    {
        public TagValueFilter tagTopGainersLosersFilter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagMarketPictureResponse
    {
        public MessageHeader MsgHeader;
        public Int16 nMarketType;
        public Int16 nCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagMostActiveResponse : TagMarketPictureResponse
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagTopGainersLosersResponse : TagMarketPictureResponse
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagMostActiveResponseData
    {
        public Int32 Token;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagTopGainersLosersResponseData
    {
        public Int32 Token;
    }

    /// <summary>Records of one kind, back to back, as the store keeps them.</summary>
    public class RecordList
    {
        public int Length;
        public byte[] ByteArray;
    }

    public class MessageMostActiveByVolumeAndValue : IFlowMessage
    {
        public RecordList VolumeList;
        public RecordList ValueList;
    }

    public class MessageTopGainersAndLosersByPrice : IFlowMessage
    {
        public RecordList ListOne;
        public RecordList ListTwo;
    }

    /// <summary>
    /// A single shared instance; each method returns a new object whose header is zero except for
    /// MsgCode.
    /// </summary>
    public class MessageFactory
    {
        public static MessageFactory Instance = new MessageFactory();

        public MessageHeader GetLogonResponseMessageHeader()
        {
            MessageHeader header = new MessageHeader();
            header.MsgCode = (short)StreamZeroMsg.LOGON_RESPONSE;
            return header;
        }

        public TagBestFiveRequest GetTagBestFiveRequest(bool unsubscribe)
        {
            TagBestFiveRequest request = new TagBestFiveRequest();
            // true selects BEST_FIVE_UNSUBSCRIBE and false selects BEST_FIVE_SUBSCRIBE; Token is
            // left at 0.
            request.tMsgHeader.MsgCode = (short)(unsubscribe ? StreamZeroMsg.BEST_FIVE_UNSUBSCRIBE : StreamZeroMsg.BEST_FIVE_SUBSCRIBE);
            return request;
        }

        public TagBcastHeartBeat GetTagBcastHeartBeat()
        {
            TagBcastHeartBeat heartBeat = new TagBcastHeartBeat();
            heartBeat.tMsgHeader.MsgCode = (short)StreamZeroMsg.HEART_BEAT;
            return heartBeat;
        }
    }
}
