using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using BTC4149DotNetInterface;

namespace PtdCommonDotNet
{
    public class PtdInstrumentDetector
    {
        // Setting that names the ports to scan, separated by commas. Where it is unset, every serial port is scanned.
        private const string SERIAL_PORT_LIST_SETTING = "PTD_SERIAL_PORTS";

        /// <summary>
        /// A port that never answers fails the identify in about one second.
        /// </summary>
        private const int READ_TIMEOUT_MS = 1000;

        /// <summary>
        /// Opens each candidate port and keeps those where an instrument of the wanted type answers the identify request.
        /// Instruments are numbered 0, 1, 2 ... in the order found.
        /// </summary>
        public List<PtdInstrumentInfo> ScanForPtdInstruments(InstrumentType wantedInstrumentType)
        {
            List<PtdInstrumentInfo> foundInstruments = new List<PtdInstrumentInfo>();

            // Ports are tried one at a time, so the scan takes up to one timeout per silent port.
            foreach (string portName in getCandidatePortNames())
            {
                // 115200 baud, 8 data bits, no parity and one stop bit, the settings the simulator
                // also uses.
                SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                port.ReadTimeout = READ_TIMEOUT_MS;
                port.WriteTimeout = READ_TIMEOUT_MS;

                PtdInstrumentInfo instInfo = null;
                try
                {
                    port.Open();
                    // The count of matches so far gives the number. A port that does not match
                    // uses no number, so the numbers stay 0, 1, 2 with no gaps.
                    instInfo = IdentifyInstrument(port, foundInstruments.Count);
                }
                catch (Exception)
                {
                    // not an instrument, or not one that can be opened
                } // end try {} catch {}

                // A matching port stays open and passes to the returned info. Every other port,
                // including one that failed or threw, is closed here.
                if (instInfo != null && instInfo.ModelTypeEnum == wantedInstrumentType)
                {
                    foundInstruments.Add(instInfo);
                }
                else
                {
                    port.Close();
                }
            } // End foreach

            return (foundInstruments);
        } // End ScanForPtdInstruments()

        /// <summary>
        /// Sends the identify request on an open port and reads the instrument type, serial number and firmware version.
        /// </summary>
        public static PtdInstrumentInfo IdentifyInstrument(SerialPort port, int instrumentConnectionNumber)
        {
            Btc4149Message request = new Btc4149Message();
            request.MessageNumber = MessageNumberEnum.MSG_IDENTIFY;
            request.PayloadBytes = new byte[0];

            // Throws on timeout, checksum error or mismatched reply. The scan treats each of these
            // as no instrument.
            Btc4149Message reply = Btc4149MessageLink.Exchange(port, request);
            string[] serialNumberAndVersion = Encoding.ASCII.GetString(reply.PayloadBytes, 1, reply.PayloadBytes.Length - 1).Split(';');

            PtdInstrumentInfo instInfo = new PtdInstrumentInfo();
            instInfo.InstrumentSerialPort = port;
            instInfo.InstrumentConnectionNumber = instrumentConnectionNumber;
            instInfo.ModelTypeEnum = (InstrumentType)reply.PayloadBytes[0];
            instInfo.SerialNumberString = serialNumberAndVersion[0];
            instInfo.SwVerString = serialNumberAndVersion[1];
            return (instInfo);
        } // End IdentifyInstrument()

        private static string[] getCandidatePortNames()
        {
            string portListSetting = Environment.GetEnvironmentVariable(SERIAL_PORT_LIST_SETTING);
            // An empty value counts as unset, so every port is scanned.
            if (string.IsNullOrEmpty(portListSetting))
            {
                return (SerialPort.GetPortNames());
            }

            // Names are trimmed and empty entries dropped, so "COM3, ,COM4" gives COM3 and COM4.
            return (portListSetting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        } // End getCandidatePortNames()
    }
}
