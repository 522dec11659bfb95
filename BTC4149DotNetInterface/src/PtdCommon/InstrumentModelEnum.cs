/*
 * Maps an instrument type to its display model name; any type other than BTC_4149, including an
 * undefined number from an identify reply, gives "Unknown".
 */
namespace PtdCommonDotNet
{
    public static class InstrumentModelEnum
    {
        public static string InstrumentTypeToModelString(InstrumentType instrumentType)
        {
            string modelString = "Unknown";

            if (InstrumentType.BTC_4149 == instrumentType)
            {
                modelString = "BTC-4149";
            }

            return (modelString);
        } // End InstrumentTypeToModelString()
    }
}
