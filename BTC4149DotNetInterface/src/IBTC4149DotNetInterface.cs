/*
 * Gives the identify result and serial port behind one instrument control.
 */
using System.IO.Ports;
using PtdCommonDotNet;

namespace BTC4149DotNetInterface
{
    public interface IBTC4149DotNetInterface
    {
        PtdInstrumentInfo getInstrumentInfo();

        SerialPort GetInstrumentSerialPort();
    }
}
