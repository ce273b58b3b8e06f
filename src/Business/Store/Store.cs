/*
 * Declares the keys that name instrument pages and two contracts: a store that returns the page
 * for a key, and a page that builds ranked market-statistics messages (most active by volume, top
 * gainers and losers by price), filtered by count, value range, message code and series.
 */
using System;
using Business.Interface;

namespace Business.Store
{
    /// <summary>Instrument pages of the OMS, keyed by segment and market type (TCPReceiver.getSegmentId).</summary>
    public enum InstrumentNameKey
    {
        OPTIDX_OPEN = 21,
        OPTIDX_CLOSE = 22,
        OPTIVX_OPEN = 41,
        OPTIVX_CLOSE = 42,
        INDEX = 1024,
        MCX = 2048,
        FUTIRT_OPEN = 4961,
        FUTIRT_CLOSE = 4962,
        INDEX_CLOSE = 10241,
        MCX_CLOSE = 20481
    }

    public interface IStore
    {
        IInstrumentPage GetInstrumentPage(InstrumentNameKey key);
    }

    public interface IInstrumentPage
    {
        IFlowMessage GetMostActiveVolumeValue(short count, int minValue, int maxValue, short msgCode, string series);
        IFlowMessage GetTopGainersAndLosersByPrice(short count, int minValue, int maxValue, short msgCode, string series);
    }
}
