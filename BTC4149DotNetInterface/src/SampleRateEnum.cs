/*
 * Sample rates whose names, without SR_, are sent as the rate setting's text.
 */
namespace BTC4149DotNetInterface
{
    public enum SampleRateEnum
    {
        Invalid = 0,
        SR_44100 = 1,
        SR_48000 = 2
    }
}
