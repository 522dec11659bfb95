/*
 * Codec numbers as exchanged in profile-and-codec byte pairs, 0 meaning Invalid.
 */
namespace BTC4149DotNetInterface
{
    public enum BluetoothCodec
    {
        Invalid = 0,
        SBC = 1,
        APTX = 2,
        APTXHD = 3,
        AAC = 4,
        MP3 = 5,
        NARROW_BAND = 6,
        WIDE_BAND = 7
    }
}
