/*
 * Terminal mode numbers sent as one byte in the terminal mode request.
 */
namespace BTC4149DotNetInterface
{
    public enum BluetoothTerminalModeEnum
    {
        OFF = 0,
        ASCII = 1,
        UPDATE = 2
    }
}
