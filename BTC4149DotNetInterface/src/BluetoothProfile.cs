/*
 * Profile numbers sent as one byte in connect and codec requests.
 */
namespace BTC4149DotNetInterface
{
    public enum BluetoothProfile
    {
        Invalid = 0,
        A2DP = 1,
        HFP = 2,
        HSP = 3
    }
}
