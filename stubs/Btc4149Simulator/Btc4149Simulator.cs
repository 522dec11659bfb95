// Stand-in for the BTC-4149 instrument, a USB Bluetooth audio test instrument that these machines do not have.
// It makes a pseudo-terminal pair with socat, links the host end at the path it is given, and answers the
// BTC4149DotNetInterface frames on the other end as the instrument would: settings (factory, power-on and
// current), a search of the devices in its nearby-devices file, connections, pairings, a one bit screen
// and the Bluetooth module's terminal. It prints one line for each request it handles.
//
// Usage: Btc4149Simulator <port path> [--serial 4149-0001] [--devices nearby-devices.txt] [--defaults <port path>.defaults]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BTC4149DotNetInterface;
using PtdCommonDotNet;

namespace Btc4149Simulator
{
    public class Btc4149Simulator
    {
        private const string FIRMWARE_VERSION = "1.00";

        private const int SCREEN_WIDTH_PIXELS = 128;

        private const int SCREEN_HEIGHT_PIXELS = 64;

        private static readonly Dictionary<BluetoothProfile, BluetoothCodec> FactoryCodecs = new Dictionary<BluetoothProfile, BluetoothCodec>
        {
            { BluetoothProfile.A2DP, BluetoothCodec.SBC },
            { BluetoothProfile.HFP, BluetoothCodec.NARROW_BAND }
        };

        private SerialPort _port;

        private string _serialNumber;

        private string _defaultsFilename;

        private Dictionary<BTC4149Setting, string> _factorySettings;

        private Dictionary<BTC4149Setting, string> _settings;

        private Dictionary<BluetoothProfile, BluetoothCodec> _codecs;

        // each device: address, rssi, friendly name
        private List<string[]> _nearbyDevices = new List<string[]>();

        private List<string[]> _detectedDevices = new List<string[]>();

        // each connection: address, profile, codec, sample rate
        private List<string[]> _openConnections = new List<string[]>();

        // each pairing: address, friendly name, link key
        private List<string[]> _pairedDevices = new List<string[]>();

        private BluetoothTerminalModeEnum _terminalMode = BluetoothTerminalModeEnum.OFF;

        private StringBuilder _moduleLine = new StringBuilder();

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Btc4149Simulator <port path> [--serial 4149-0001] [--devices file] [--defaults file]");
                Environment.Exit(1);
            }

            string portPath = args[0];
            string instrumentEnd = portPath + ".instrument";

            // links left by an earlier run may point at a pseudo-terminal that is in use again
            File.Delete(portPath);
            File.Delete(instrumentEnd);

            ProcessStartInfo socatStart = new ProcessStartInfo("socat");
            socatStart.ArgumentList.Add("pty,raw,echo=0,link=" + portPath);
            socatStart.ArgumentList.Add("pty,raw,echo=0,link=" + instrumentEnd);
            Process socat = Process.Start(socatStart);
            using PosixSignalRegistration stopping = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => socat.Kill());

            while (!File.Exists(portPath) || !File.Exists(instrumentEnd))
            {
                if (socat.HasExited)
                {
                    Console.WriteLine("ERROR: socat could not make the pseudo-terminal pair.");
                    Environment.Exit(1);
                }
                Thread.Sleep(20);
            }

            Btc4149Simulator instrument = new Btc4149Simulator(optionValue(args, "--serial", "4149-0001"),
                optionValue(args, "--devices", Path.Combine(AppContext.BaseDirectory, "nearby-devices.txt")),
                optionValue(args, "--defaults", portPath + ".defaults"));
            instrument.run(instrumentEnd, portPath);
        } // End Main()

        private static string optionValue(string[] args, string optionName, string defaultValue)
        {
            int index = Array.IndexOf(args, optionName);
            return (index > 0 && index + 1 < args.Length ? args[index + 1] : defaultValue);
        }

        public Btc4149Simulator(string serialNumber, string nearbyDevicesFilename, string defaultsFilename)
        {
            _serialNumber = serialNumber;
            _defaultsFilename = defaultsFilename;

            // the Bluetooth address is made from the last 6 digits of the serial number
            string serialDigits = new string(serialNumber.Where(char.IsDigit).ToArray()).PadLeft(6, '0');

            _factorySettings = new Dictionary<BTC4149Setting, string>
            {
                { BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE, "USB" },
                { BTC4149Setting.SETTING_BT_FRIENDLY_NAME, "BTC-4149" },
                { BTC4149Setting.SETTING_BT_ADDRESS, "001a7d" + serialDigits.Substring(serialDigits.Length - 6) },
                { BTC4149Setting.SETTING_BT_ROLE, "SOURCE" },
                { BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE, "48000" },
                { BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT, "30" },
                { BTC4149Setting.SETTING_AVRCP_VOLUME, "10" },
                { BTC4149Setting.SETTING_RAW_AVRCP_VOLUME, "80" },
                { BTC4149Setting.SETTING_HFP_VOLUME, "10" },
                { BTC4149Setting.SETTING_HFP_MIC_GAIN, "10" },
                { BTC4149Setting.SETTING_MITM_STATE, "OFF" },
                { BTC4149Setting.SETTING_BT_PAIR_PIN, "0000" },
                { BTC4149Setting.SETTING_HFP_SCO_ROLE, "MASTER" },
                { BTC4149Setting.SETTING_BT_COD, "240404" },
                { BTC4149Setting.SETTING_BT_MODULE_FW_VERSION, "7.3.1" }
            };
            _settings = new Dictionary<BTC4149Setting, string>(_factorySettings);
            _codecs = new Dictionary<BluetoothProfile, BluetoothCodec>(FactoryCodecs);

            // power-on defaults: NAME=value lines, a setting or a profile's codec
            if (File.Exists(_defaultsFilename))
            {
                foreach (string line in File.ReadAllLines(_defaultsFilename))
                {
                    string[] nameAndValue = line.Split('=', 2);
                    BTC4149Setting setting;
                    if (Enum.TryParse(nameAndValue[0], out setting))
                    {
                        _settings[setting] = nameAndValue[1];
                    }
                    else
                    {
                        _codecs[Enum.Parse<BluetoothProfile>(nameAndValue[0])] = Enum.Parse<BluetoothCodec>(nameAndValue[1]);
                    }
                }
            }

            foreach (string line in File.ReadAllLines(nearbyDevicesFilename))
            {
                if (line.Trim().Length > 0)
                {
                    _nearbyDevices.Add(line.Trim().Split(' ', 3));
                }
            }
        } // End Btc4149Simulator()

        private void run(string instrumentEnd, string portPath)
        {
            _port = new SerialPort(instrumentEnd, 115200, Parity.None, 8, StopBits.One);
            _port.Open();
            Console.WriteLine("BTC-4149 stand-in " + _serialNumber + " is on " + portPath);

            while (true)
            {
                Btc4149Message request = Btc4149MessageLink.ReceiveMessage(_port, handleByteOutsideFrame);
                if (BluetoothTerminalModeEnum.UPDATE == _terminalMode)
                {
                    continue; // the Bluetooth module is being updated: nothing more is answered until restart
                }

                string requestText = request.MessageNumber + " " + Convert.ToHexString(request.PayloadBytes);
                Btc4149Message reply = new Btc4149Message();
                reply.MessageNumber = request.MessageNumber;
                reply.PayloadBytes = handleRequest(request.MessageNumber, request.PayloadBytes, ref requestText);
                Console.WriteLine(_serialNumber + ": " + requestText);
                Btc4149MessageLink.SendMessage(_port, reply);
            }
        } // End run()

        /// <summary>
        /// In terminal mode the port reaches the Bluetooth module: a bare CR is answered ERROR, any other line OK.
        /// </summary>
        private void handleByteOutsideFrame(int thisByte)
        {
            if (BluetoothTerminalModeEnum.ASCII != _terminalMode)
            {
                return;
            }

            if ('\r' == thisByte)
            {
                string answer = _moduleLine.Length == 0 ? "ERROR" : "OK";
                Console.WriteLine(_serialNumber + ": Bluetooth module " + _moduleLine + " -> " + answer);
                _port.Write(answer + "\n");
                _moduleLine.Clear();
            }
            else
            {
                _moduleLine.Append((char)thisByte);
            }
        } // End handleByteOutsideFrame()

        private byte[] handleRequest(MessageNumberEnum messageNumber, byte[] payload, ref string requestText)
        {
            switch (messageNumber)
            {
                case MessageNumberEnum.MSG_IDENTIFY:
                    return (new byte[] { (byte)InstrumentType.BTC_4149 }.Concat(Encoding.ASCII.GetBytes(_serialNumber + ";" + FIRMWARE_VERSION)).ToArray());

                case MessageNumberEnum.MSG_QUERY_SETTING:
                    requestText = messageNumber + " " + (BTC4149Setting)payload[0];
                    return (Encoding.ASCII.GetBytes(_settings[(BTC4149Setting)payload[0]]));

                case MessageNumberEnum.MSG_SET_SETTING:
                    _settings[(BTC4149Setting)payload[0]] = Encoding.ASCII.GetString(payload, 1, payload.Length - 1);
                    requestText = messageNumber + " " + (BTC4149Setting)payload[0] + "=" + _settings[(BTC4149Setting)payload[0]];
                    break;

                case MessageNumberEnum.MSG_RESTORE_FACTORY_DEFAULTS:
                    _settings = new Dictionary<BTC4149Setting, string>(_factorySettings);
                    _codecs = new Dictionary<BluetoothProfile, BluetoothCodec>(FactoryCodecs);
                    break;

                case MessageNumberEnum.MSG_SAVE_POWER_ON_DEFAULTS:
                    File.WriteAllLines(_defaultsFilename, _settings.Select(setting => setting.Key + "=" + setting.Value)
                        .Concat(_codecs.Select(codec => codec.Key + "=" + codec.Value)));
                    break;

                case MessageNumberEnum.MSG_SET_PROFILE_CODEC:
                    _codecs[(BluetoothProfile)payload[0]] = (BluetoothCodec)payload[1];
                    requestText = messageNumber + " " + (BluetoothProfile)payload[0] + ";" + (BluetoothCodec)payload[1];
                    break;

                case MessageNumberEnum.MSG_GET_PROFILE_CODEC_LIST:
                    return (_codecs.SelectMany(codec => new byte[] { (byte)codec.Key, (byte)codec.Value }).ToArray());

                case MessageNumberEnum.MSG_SCAN_FOR_DEVICES:
                    Thread.Sleep(payload[0] * 1000);
                    _detectedDevices = new List<string[]>(_nearbyDevices);
                    break;

                case MessageNumberEnum.MSG_GET_DETECTED_DEVICES:
                    return (chunkOf(_detectedDevices.Select(device => device[0] + ";" + device[2]), payload[0]));

                case MessageNumberEnum.MSG_CONNECT:
                    string callAddress = Convert.ToHexString(payload, 0, 6).ToLower();
                    requestText = messageNumber + " " + callAddress + " " + (BluetoothProfile)payload[6];
                    return (new byte[] { (byte)connect(callAddress, (BluetoothProfile)payload[6]) });

                case MessageNumberEnum.MSG_GET_OPEN_CONNECTIONS:
                    return (chunkOf(_openConnections.Select(connection => string.Join(";", connection)), payload[0]));

                case MessageNumberEnum.MSG_CLOSE_ALL_CONNECTIONS:
                case MessageNumberEnum.MSG_RESET_BT_RADIO:
                    _openConnections.Clear();
                    break;

                case MessageNumberEnum.MSG_GET_PAIRED_DEVICES:
                    return (chunkOf(_pairedDevices.Select(pairing => pairing[0] + ";" + pairing[1]), payload[0]));

                case MessageNumberEnum.MSG_CLEAR_PAIRED_DEVICES:
                    _pairedDevices.Clear();
                    break;

                case MessageNumberEnum.MSG_GET_LINK_KEY:
                    string[] pairedDevice = _pairedDevices.Find(pairing => pairing[0] == Convert.ToHexString(payload).ToLower());
                    return (pairedDevice != null ? Convert.FromHexString(pairedDevice[2]) : new byte[16]);

                case MessageNumberEnum.MSG_GET_RSSI_LEVEL:
                    string address = Convert.ToHexString(payload).ToLower();
                    bool isConnected = _openConnections.Exists(connection => connection[0] == address);
                    return (new byte[] { (byte)(isConnected ? sbyte.Parse(_nearbyDevices.Find(device => device[0] == address)[1]) : (sbyte)-127) });

                case MessageNumberEnum.MSG_SET_A2DP_AUDIO_STATE:
                case MessageNumberEnum.MSG_SET_HFP_AUDIO_STATE:
                    requestText = messageNumber + " " + (OnOffEnum)payload[0];
                    break;

                case MessageNumberEnum.MSG_SET_BT_TERMINAL_MODE:
                    _terminalMode = (BluetoothTerminalModeEnum)payload[0];
                    requestText = messageNumber + " " + _terminalMode;
                    break;

                case MessageNumberEnum.MSG_GET_SCREEN:
                    return (chunkOf(drawScreen(), payload[0]));
            } // End switch

            return (new byte[0]);
        } // End handleRequest()

        /// <summary>
        /// Connects only to a nearby device: the connection takes the codec held for the profile, and the device
        /// is paired with a new random link key unless it is paired already.
        /// </summary>
        private BluetoothCallStatus connect(string address, BluetoothProfile profile)
        {
            string[] device = _nearbyDevices.Find(nearbyDevice => nearbyDevice[0] == address);
            if (device == null)
            {
                return (BluetoothCallStatus.CALL_STATUS_FAILED);
            }

            BluetoothCodec codec = _codecs.ContainsKey(profile) ? _codecs[profile] : BluetoothCodec.NARROW_BAND;
            string sampleRate = BluetoothProfile.A2DP == profile ? _settings[BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE]
                : BluetoothCodec.WIDE_BAND == codec ? "16000" : "8000";
            _openConnections.RemoveAll(connection => connection[0] == address && connection[1] == profile.ToString());
            _openConnections.Add(new string[] { address, profile.ToString(), codec.ToString(), sampleRate });

            if (!_pairedDevices.Exists(pairing => pairing[0] == address))
            {
                _pairedDevices.Add(new string[] { address, device[2], Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) });
            }

            return (BluetoothCallStatus.CALL_STATUS_CONNECTED);
        } // End connect()

        private static byte[] chunkOf(IEnumerable<string> lines, int chunkNumber)
        {
            return (chunkOf(Encoding.ASCII.GetBytes(string.Concat(lines.Select(line => line + "\n"))), chunkNumber));
        }

        private static byte[] chunkOf(byte[] data, int chunkNumber)
        {
            int start = Math.Min(chunkNumber * Btc4149Limits.MAX_HOST_PAYLOAD_LEN_BYTES, data.Length);
            return (data.Skip(start).Take(Btc4149Limits.MAX_HOST_PAYLOAD_LEN_BYTES).ToArray());
        }

        /// <summary>
        /// The screen: width, height, then rows of pixels, 8 a byte, left pixel in the high bit.
        /// A border, and a bar for each volume setting as long as its value.
        /// </summary>
        private byte[] drawScreen()
        {
            int bytesPerRow = SCREEN_WIDTH_PIXELS / 8;
            byte[] screen = new byte[2 + bytesPerRow * SCREEN_HEIGHT_PIXELS];
            screen[0] = SCREEN_WIDTH_PIXELS;
            screen[1] = SCREEN_HEIGHT_PIXELS;
            Action<int, int> setPixel = (x, y) => screen[2 + y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));

            for (int x = 0; x < SCREEN_WIDTH_PIXELS; x++)
            {
                setPixel(x, 0);
                setPixel(x, SCREEN_HEIGHT_PIXELS - 1);
            }
            for (int y = 0; y < SCREEN_HEIGHT_PIXELS; y++)
            {
                setPixel(0, y);
                setPixel(SCREEN_WIDTH_PIXELS - 1, y);
            }

            int barTop = 6;
            foreach (KeyValuePair<BTC4149Setting, int> volume in new Dictionary<BTC4149Setting, int> {
                { BTC4149Setting.SETTING_AVRCP_VOLUME, 15 }, { BTC4149Setting.SETTING_RAW_AVRCP_VOLUME, 127 },
                { BTC4149Setting.SETTING_HFP_VOLUME, 15 }, { BTC4149Setting.SETTING_HFP_MIC_GAIN, 15 } })
            {
                int barLength = int.Parse(_settings[volume.Key]) * (SCREEN_WIDTH_PIXELS - 8) / volume.Value;
                for (int y = barTop; y < barTop + 8; y++)
                {
                    for (int x = 4; x < 4 + barLength; x++)
                    {
                        setPixel(x, y);
                    }
                }
                barTop += 14;
            }

            return (screen);
        } // End drawScreen()
    }
}
