/*
 * Holds what IdentifyInstrument reads from an instrument together with its port and connection
 * number; ModelString is worked out on each read from ModelTypeEnum, and DisplayInfoOnConsole
 * prints the four identifying values one per line.
 */
using System;
using System.IO.Ports;

namespace PtdCommonDotNet
{
    public class PtdInstrumentInfo
    {
        public SerialPort InstrumentSerialPort { get; set; }

        public int InstrumentConnectionNumber { get; set; }

        public InstrumentType ModelTypeEnum { get; set; }

        public string ModelString
        {
            get { return (InstrumentModelEnum.InstrumentTypeToModelString(ModelTypeEnum)); }
        }

        public string SerialNumberString { get; set; }

        /// <summary>
        /// Firmware version text from the identify reply.
        /// </summary>
        public string SwVerString { get; set; }

        public void DisplayInfoOnConsole()
        {
            Console.WriteLine("Instrument #:      " + InstrumentConnectionNumber);
            Console.WriteLine("Model:             " + ModelString);
            Console.WriteLine("Serial Number:     " + SerialNumberString);
            Console.WriteLine("Fw Ver:            " + SwVerString);
        } // End DisplayInfoOnConsole()
    }
}
