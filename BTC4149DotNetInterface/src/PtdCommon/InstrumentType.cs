namespace PtdCommonDotNet
{
    // The instrument type that an instrument reports in its identify reply.
    public enum InstrumentType
    {
        /// <summary>
        /// Other type bytes cast to unnamed values, which never equal BTC_4149.
        /// </summary>
        BTC_4149 = 1
    }
}
