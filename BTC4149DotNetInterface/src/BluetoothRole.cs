/*
 * Role names sent as text in the Bluetooth role setting.
 */
namespace BTC4149DotNetInterface
{
    public enum BluetoothRole
    {
        Invalid = 0,
        SOURCE = 1,
        SINK = 2
    }
}
