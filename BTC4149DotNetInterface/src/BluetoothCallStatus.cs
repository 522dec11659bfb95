/*
 * Names the status byte a connect reply returns: 0 failed, 1 connected.
 */
namespace BTC4149DotNetInterface
{
    public enum BluetoothCallStatus
    {
        CALL_STATUS_FAILED = 0,
        CALL_STATUS_CONNECTED = 1
    }
}
