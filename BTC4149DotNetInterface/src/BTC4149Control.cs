/*
 * Turns typed calls for one BTC-4149 into request-and-reply exchanges on a serial port that the
 * caller opens and owns. Every public member ends in sendRequest, which frames a message number
 * and payload through Btc4149MessageLink.Exchange and returns only the reply's payload bytes.
 * Settings travel as ASCII text after a one-byte setting number, through setSetting and
 * querySettingValue, while codec, connect and audio-state requests send enum numbers as raw bytes.
 * Replies that can exceed one payload are fetched chunk by chunk in readMultiMessageReply, and
 * lists are then cut into ';'-separated records by readTextRecords. The constructor already
 * performs the identify exchange, so the port must be open and answering before construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using PtdCommonDotNet;

namespace BTC4149DotNetInterface
{
    /// <summary>
    /// Drives one BTC-4149 through its serial port: each member is one or more Btc4149Message exchanges.
    /// </summary>
    public class BTC4149Control : IBTC4149DotNetInterface
    {
        /// <summary>
        /// Used by every exchange and never opened or closed here; its ReadTimeout bounds each byte
        /// read of a reply and is widened only during ScanForBluetoothDevices.
        /// </summary>
        private SerialPort _instrumentSerialPort;

        /// <summary>
        /// Filled once by the constructor's identify exchange and not refreshed afterwards.
        /// </summary>
        private PtdInstrumentInfo _instrumentInfo;

        /// <summary>
        /// Any failure of the identify exchange propagates out of this constructor, such as a read
        /// TimeoutException or the InvalidDataException that Exchange throws for a bad checksum or
        /// a mismatched reply; instrumentConnectionNumber is only copied into the returned info.
        /// </summary>
        public BTC4149Control(SerialPort instrumentSerialPort, int instrumentConnectionNumber)
        {
            _instrumentSerialPort = instrumentSerialPort;
            _instrumentInfo = PtdInstrumentDetector.IdentifyInstrument(instrumentSerialPort, instrumentConnectionNumber);
        } // End BTC4149Control()

        public PtdInstrumentInfo getInstrumentInfo()
        {
            return (_instrumentInfo);
        }

        public SerialPort GetInstrumentSerialPort()
        {
            return (_instrumentSerialPort);
        }

        public string GetBtModuleFwVerString()
        {
            // The value is the reply decoded as ASCII, with no trimming or parsing.
            return (querySettingValue(BTC4149Setting.SETTING_BT_MODULE_FW_VERSION));
        }

        public void RestoreFactoryDefaults()
        {
            // An empty params array makes a frame with a zero-length payload; the reply payload is
            // discarded, so success means only that a reply with the same message number arrived.
            sendRequest(MessageNumberEnum.MSG_RESTORE_FACTORY_DEFAULTS);
        }

        public void SaveCurrentSettingsAsPowerOnDefaults()
        {
            sendRequest(MessageNumberEnum.MSG_SAVE_POWER_ON_DEFAULTS);
        }

        /// <summary>
        /// Returns NAME=value, the value written the way its command line option takes it.
        /// </summary>
        public string QueryInstrument(BTC4149Setting whichSetting)
        {
            // The name is the enum member's name, so SETTING_BT_ROLE holding SOURCE gives
            // "SETTING_BT_ROLE=SOURCE".
            return (whichSetting.ToString() + "=" + querySettingValue(whichSetting));
        }

        public void SetRearPanelDataSource(RearPanelDataSourceEnum newSource)
        {
            // Settings carry enum values by name as ASCII text, so SPDIF is sent as the five
            // characters SPDIF rather than as 2.
            setSetting(BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE, newSource.ToString());
        }

        public void SetBluetoothRole(BluetoothRole newRole)
        {
            setSetting(BTC4149Setting.SETTING_BT_ROLE, newRole.ToString());
        }

        public void SetBluetoothProfileCodec(BluetoothProfile profile, BluetoothCodec codec)
        {
            // Unlike settings, the profile and codec go as their enum numbers, one byte each: A2DP
            // with AAC is the payload 1, 4.
            sendRequest(MessageNumberEnum.MSG_SET_PROFILE_CODEC, (byte)profile, (byte)codec);
        }

        /// <summary>
        /// One PROFILE;CODEC string a profile, for the codec the instrument holds for it.
        /// </summary>
        public List<string> GetProfileCodecList()
        {
            byte[] profileCodecPairs = sendRequest(MessageNumberEnum.MSG_GET_PROFILE_CODEC_LIST);

            List<string> profileCodecStringList = new List<string>();
            // Bytes come in profile, codec pairs; the index + 1 test drops a lone trailing byte,
            // so a five-byte reply yields two entries.
            for (int index = 0; index + 1 < profileCodecPairs.Length; index += 2)
            {
                // The reply {1, 1, 2, 6} gives "A2DP;SBC" and "HFP;NARROW_BAND"; a number with no
                // enum member prints as the number itself.
                profileCodecStringList.Add((BluetoothProfile)profileCodecPairs[index] + ";" + (BluetoothCodec)profileCodecPairs[index + 1]);
            }

            return (profileCodecStringList);
        } // End GetProfileCodecList()

        public void SetBluetoothName(string newFriendlyName)
        {
            // A longer name is cut to BT_FRIENDLY_NAME_LENGTH characters by setSetting rather than
            // rejected.
            setSetting(BTC4149Setting.SETTING_BT_FRIENDLY_NAME, newFriendlyName, Btc4149Limits.BT_FRIENDLY_NAME_LENGTH);
        }

        public void SetRearPanelSampleRate(SampleRateEnum newSampleRate)
        {
            // SR_44100 is sent as 44100
            setSetting(BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE, newSampleRate.ToString().Substring("SR_".Length));
        }

        public void SetBluetoothCommandTimeout(int newTimeoutSeconds)
        {
            // Numeric settings go as decimal text, 30 as "30"; no range is checked in this class,
            // here or in the volume and gain setters below.
            setSetting(BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT, newTimeoutSeconds.ToString());
        }

        public void SetAvrcpVolume(int newVolume)
        {
            setSetting(BTC4149Setting.SETTING_AVRCP_VOLUME, newVolume.ToString());
        }

        public void SetAvrcpRawVolume(int newVolume)
        {
            setSetting(BTC4149Setting.SETTING_RAW_AVRCP_VOLUME, newVolume.ToString());
        }

        public void SetHfpVolume(int newVolume)
        {
            setSetting(BTC4149Setting.SETTING_HFP_VOLUME, newVolume.ToString());
        }

        public void SetHfpMicGain(int newGain)
        {
            setSetting(BTC4149Setting.SETTING_HFP_MIC_GAIN, newGain.ToString());
        }

        public void SetManInTheMiddleState(OnOffEnum newMitmState)
        {
            // Sent by name, "ON" or "OFF", whereas SetA2dpAudioState and SetHfpAudioState send the
            // same enum as its number byte.
            setSetting(BTC4149Setting.SETTING_MITM_STATE, newMitmState.ToString());
        }

        public void SetBluetoothPairPin(string newPairPin)
        {
            // A longer PIN is cut to BT_PIN_LENGTH characters.
            setSetting(BTC4149Setting.SETTING_BT_PAIR_PIN, newPairPin, Btc4149Limits.BT_PIN_LENGTH);
        }

        public void SetDesiredHfpScoRole(HfpScoRoleEnum newHfpScoRole)
        {
            // HFP_SCO_ROLE_MASTER is sent as MASTER
            setSetting(BTC4149Setting.SETTING_HFP_SCO_ROLE, newHfpScoRole.ToString().Substring("HFP_SCO_ROLE_".Length));
        }

        public void SetBluetoothCOD(string newClassOfDevice)
        {
            // The class of device goes as the text given, cut to BT_COD_LENGTH characters and not
            // checked as hex here.
            setSetting(BTC4149Setting.SETTING_BT_COD, newClassOfDevice, Btc4149Limits.BT_COD_LENGTH);
        }

        /// <summary>
        /// Waits for the instrument's search, which takes up to searchSeconds, and returns the devices it found.
        /// </summary>
        public List<BtDeviceInfo> ScanForBluetoothDevices(int searchSeconds)
        {
            int normalReadTimeout = _instrumentSerialPort.ReadTimeout;
            // The reply arrives only after the search, so the read timeout grows by the search
            // time: a 1000 ms timeout and 10 seconds give 11000 ms.
            _instrumentSerialPort.ReadTimeout = normalReadTimeout + searchSeconds * 1000;
            try
            {
                // The search time is one byte, so values above 255 wrap, 300 being sent as 44,
                // while the timeout above still grows by 300 seconds.
                sendRequest(MessageNumberEnum.MSG_SCAN_FOR_DEVICES, (byte)searchSeconds);
            }
            finally
            {
                // Restored in finally so a timeout or bad reply during the scan does not leave the
                // long timeout on the shared port.
                _instrumentSerialPort.ReadTimeout = normalReadTimeout;
            }

            return (GetDetectedDevicesList());
        } // End ScanForBluetoothDevices()

        public List<BtDeviceInfo> GetDetectedDevicesList()
        {
            return (readDeviceList(MessageNumberEnum.MSG_GET_DETECTED_DEVICES));
        }

        public BluetoothCallStatus ConnectToBluetoothDevice(string macAddress, BluetoothProfile profile)
        {
            byte[] request = new byte[7];
            // The address must be 12 hex digits with no separators, "001a7d000001" becoming bytes
            // 00 1A 7D 00 00 01; colons or an odd digit count make FromHexString throw
            // FormatException.
            Convert.FromHexString(macAddress).CopyTo(request, 0);
            request[6] = (byte)profile;

            // The first reply byte is the status, 0 failed and 1 connected; an empty reply throws
            // IndexOutOfRangeException.
            return ((BluetoothCallStatus)sendRequest(MessageNumberEnum.MSG_CONNECT, request)[0]);
        } // End ConnectToBluetoothDevice()

        public List<BtConnectionInfo> GetOpenBtConnections()
        {
            List<BtConnectionInfo> connections = new List<BtConnectionInfo>();
            // Each line has four fields, as in "001a7d000001;A2DP;SBC;48000"; splitting into at
            // most four keeps any further ';' in the sample rate field.
            foreach (string[] fields in readTextRecords(MessageNumberEnum.MSG_GET_OPEN_CONNECTIONS, 4))
            {
                BtConnectionInfo thisConnection = new BtConnectionInfo();
                thisConnection.RemoteDeviceBtAddress = fields[0];
                // Profile and codec stay as the instrument's text here, unlike
                // GetProfileCodecList, which receives them as numbers.
                thisConnection.ProfileText = fields[1];
                thisConnection.CodecText = fields[2];
                // A record with fewer than four fields throws IndexOutOfRangeException above, and
                // a non-numeric rate throws FormatException here.
                thisConnection.SampleRate = int.Parse(fields[3]);
                connections.Add(thisConnection);
            }

            return (connections);
        } // End GetOpenBtConnections()

        public void CloseAllOpenBtConnections()
        {
            sendRequest(MessageNumberEnum.MSG_CLOSE_ALL_CONNECTIONS);
        }

        public List<BtDeviceInfo> GetPairedDevicesList()
        {
            return (readDeviceList(MessageNumberEnum.MSG_GET_PAIRED_DEVICES));
        }

        public void ClearPairList()
        {
            sendRequest(MessageNumberEnum.MSG_CLEAR_PAIRED_DEVICES);
        }

        /// <summary>
        /// Returns the 16 byte link key of a paired device as 32 hex digits.
        /// </summary>
        public string GetBluetoothLinkKey(string macAddress)
        {
            byte[] linkKey = sendRequest(MessageNumberEnum.MSG_GET_LINK_KEY, Convert.FromHexString(macAddress));
            // The hex text is as long as the reply, two lowercase digits a byte, so bytes 0A FF
            // read "0aff".
            return (Convert.ToHexString(linkKey).ToLower());
        }

        public int GetBluetoothRssiLevel(string macAddress)
        {
            // The first reply byte is read as signed, so 0xC4 gives -60.
            return ((sbyte)sendRequest(MessageNumberEnum.MSG_GET_RSSI_LEVEL, Convert.FromHexString(macAddress))[0]);
        }

        public void SetA2dpAudioState(OnOffEnum newA2dpAudioState)
        {
            // The state goes as its number byte: ON is 1, OFF is 2.
            sendRequest(MessageNumberEnum.MSG_SET_A2DP_AUDIO_STATE, (byte)newA2dpAudioState);
        }

        public void SetHfpAudioState(OnOffEnum newHfpAudioState)
        {
            sendRequest(MessageNumberEnum.MSG_SET_HFP_AUDIO_STATE, (byte)newHfpAudioState);
        }

        public void ResetBluetoothRadio()
        {
            sendRequest(MessageNumberEnum.MSG_RESET_BT_RADIO);
        }

        /// <summary>
        /// ASCII puts the port through to the Bluetooth module, UPDATE leaves it there for a firmware updater,
        /// OFF returns it to messages.
        /// </summary>
        public void SetBluetoothTerminalMode(BluetoothTerminalModeEnum newMode)
        {
            // The mode goes as its number, 0, 1 or 2, and sendRequest still waits for a framed
            // reply before returning.
            sendRequest(MessageNumberEnum.MSG_SET_BT_TERMINAL_MODE, (byte)newMode);
        }

        /// <summary>
        /// Reads the instrument's one bit screen (width, height, then the rows of pixels, 8 a byte)
        /// and writes it to filename as a monochrome .bmp file.
        /// </summary>
        public void SaveScreenCaptureToFile(string filename)
        {
            // Read in chunks because the screen can exceed one payload; bytes 0 and 1 give width
            // and height, so neither can exceed 255.
            byte[] screen = readMultiMessageReply(MessageNumberEnum.MSG_GET_SCREEN);
            int widthPixels = screen[0];
            int heightPixels = screen[1];
            // Rows are whole bytes, rounded up: 128 pixels need 16 bytes, 100 pixels need 13.
            int bytesPerRow = (widthPixels + 7) / 8;
            // BMP rows are padded to a multiple of 4 bytes: 13 becomes 16, 16 stays 16.
            int bmpBytesPerRow = (bytesPerRow + 3) / 4 * 4;
            int pixelDataOffset = 14 + 40 + 8; // file header, info header, 2 colour palette

            using (BinaryWriter bmpFile = new BinaryWriter(File.Create(filename)))
            {
                // BITMAPFILEHEADER
                bmpFile.Write(Encoding.ASCII.GetBytes("BM"));
                // BinaryWriter writes each int as 4 little-endian bytes, the order BMP uses; for
                // 128 by 64 the file size is 62 + 16 * 64 = 1086.
                bmpFile.Write(pixelDataOffset + bmpBytesPerRow * heightPixels);
                // The two reserved 16-bit fields are written together as one zero int.
                bmpFile.Write(0);
                bmpFile.Write(pixelDataOffset);

                // BITMAPINFOHEADER: 1 bit a pixel, no compression, 72 dpi, 2 colours
                bmpFile.Write(40);
                bmpFile.Write(widthPixels);
                // A positive height marks a bottom-up bitmap, which is why the loop below writes
                // the last screen row first.
                bmpFile.Write(heightPixels);
                bmpFile.Write((short)1);
                bmpFile.Write((short)1);
                bmpFile.Write(0);
                // Image size with padding included: 16 * 64 = 1024 bytes for a 128 by 64 screen.
                bmpFile.Write(bmpBytesPerRow * heightPixels);
                // Resolution is in pixels per metre, and 72 dpi is about 2835.
                bmpFile.Write(2835);
                bmpFile.Write(2835);
                bmpFile.Write(2);
                bmpFile.Write(0);

                // palette: 0 = white background, 1 = black pixel
                bmpFile.Write(0x00FFFFFF);
                bmpFile.Write(0x00000000);

                // rows bottom up, each padded to 4 bytes
                for (int row = heightPixels - 1; row >= 0; row--)
                {
                    // Row data starts after the 2 size bytes, so row 63 of a 128-wide screen
                    // starts at 2 + 63 * 16 = 1010; a reply too short for the stated size makes
                    // Write throw ArgumentException.
                    bmpFile.Write(screen, 2 + row * bytesPerRow, bytesPerRow);
                    // Zero padding up to bmpBytesPerRow, a zero-length array when rows are already
                    // a multiple of 4.
                    bmpFile.Write(new byte[bmpBytesPerRow - bytesPerRow]);
                }
            } // End using
        } // End SaveScreenCaptureToFile()

        /// <summary>
        /// Returns the payload of the matching reply; Exchange throws InvalidDataException for a
        /// bad checksum or another message number, and the port's reads throw TimeoutException if
        /// no reply comes.
        /// </summary>
        private byte[] sendRequest(MessageNumberEnum messageNumber, params byte[] payloadBytes)
        {
            Btc4149Message request = new Btc4149Message();
            request.MessageNumber = messageNumber;
            request.PayloadBytes = payloadBytes;

            return (Btc4149MessageLink.Exchange(_instrumentSerialPort, request).PayloadBytes);
        } // End sendRequest()

        private string querySettingValue(BTC4149Setting whichSetting)
        {
            return (Encoding.ASCII.GetString(sendRequest(MessageNumberEnum.MSG_QUERY_SETTING, (byte)whichSetting)));
        }

        /// <summary>
        /// The default leaves room for the setting number byte, so number and value fit one
        /// payload.
        /// </summary>
        private void setSetting(BTC4149Setting whichSetting, string newValue, int maxLength = Btc4149Limits.MAX_HOST_PAYLOAD_LEN_BYTES - 1)
        {
            // Longer values are cut, not rejected: with maxLength 4, "123456" sends "1234"; a null
            // value throws NullReferenceException.
            string valueToSend = newValue.Length > maxLength ? newValue.Substring(0, maxLength) : newValue;

            byte[] payloadBytes = new byte[valueToSend.Length + 1];
            payloadBytes[0] = (byte)whichSetting;
            // ASCII encoding gives one byte a character, turning any above 127 into '?', so the
            // bytes exactly fill the array sized from valueToSend.Length.
            Encoding.ASCII.GetBytes(valueToSend).CopyTo(payloadBytes, 1);
            sendRequest(MessageNumberEnum.MSG_SET_SETTING, payloadBytes);
        } // End setSetting()

        /// <summary>
        /// Reads what does not fit one message: request chunk 0, 1, 2 ... until a reply is shorter than a full payload.
        /// </summary>
        private byte[] readMultiMessageReply(MessageNumberEnum messageNumber)
        {
            List<byte> replyBytes = new List<byte>();
            // Chunk numbers are one byte, starting at 0 and rising by one each request.
            byte chunkNumber = 0;
            byte[] thisChunk;
            do
            {
                thisChunk = sendRequest(messageNumber, chunkNumber++);
                // Only a reply shorter than a full payload ends the loop, so data that fills whole
                // chunks exactly is ended by an empty reply; chunks full, full, short are joined
                // in that order.
                replyBytes.AddRange(thisChunk);
            } while (thisChunk.Length == Btc4149Limits.MAX_HOST_PAYLOAD_LEN_BYTES);

            return (replyBytes.ToArray());
        } // End readMultiMessageReply()

        /// <summary>
        /// Lists come as text, one record a line, fields separated by ';'.
        /// </summary>
        private List<string[]> readTextRecords(MessageNumberEnum messageNumber, int fieldCount)
        {
            List<string[]> records = new List<string[]>();
            // Decoding after all chunks are joined makes a record split across two chunks whole
            // again.
            string listText = Encoding.ASCII.GetString(readMultiMessageReply(messageNumber));
            // Empty entries are dropped, so a trailing newline or blank line makes no record; a
            // '\r' before '\n' would stay on the last field.
            foreach (string line in listText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // At most fieldCount fields, the last keeping any further ';': "aa;Phone;x" with 2
                // gives "aa" and "Phone;x"; a line with fewer separators gives a shorter array.
                records.Add(line.Split(';', fieldCount));
            }

            return (records);
        } // End readTextRecords()

        private List<BtDeviceInfo> readDeviceList(MessageNumberEnum messageNumber)
        {
            List<BtDeviceInfo> devices = new List<BtDeviceInfo>();
            // Each line is address;name, so a friendly name may itself contain ';'; a line with no
            // ';' throws IndexOutOfRangeException at fields[1].
            foreach (string[] fields in readTextRecords(messageNumber, 2))
            {
                BtDeviceInfo thisDevice = new BtDeviceInfo();
                thisDevice.MacAddress = fields[0];
                thisDevice.FriendlyName = fields[1];
                devices.Add(thisDevice);
            }

            return (devices);
        } // End readDeviceList()
    }
}
