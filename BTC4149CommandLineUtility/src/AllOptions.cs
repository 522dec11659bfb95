/*
 * Declares every option the command-line utility accepts, so the parser can fill one AllOptions
 * instance from the arguments. The options cover instrument selection, saving and loading settings
 * files, identifying and listing, Bluetooth calls, pairing and connections, and per-setting
 * values. Options typed int?, string or IList stay null when not given, bools stay false, and
 * enum-typed ones keep the enum's zero value. Some options are flagged IsHwSetting and a few are
 * marked IsHidden. GetUsage builds the help screen from the same attributes.
 */
using System.Collections.Generic;
using System.Text;
using BTC4149DotNetInterface;
using CommandLine;
using CommandLine.Text;

namespace BTC4149CommandLineUtility
{
    /// <summary>
    /// Holds no logic besides GetUsage; every property is filled by the parser from its Option or
    /// OptionList attribute.
    /// </summary>
    internal class AllOptions : CommandLineOptionsBase
    {
        /// <summary>
        /// Kept as a string so either an instrument number or a serial number can be given; it is
        /// not interpreted here.
        /// </summary>
        [Option("#", "instrument", Required = false, HelpText = "Specific instrument # or serial number")]
        public string SpecificInstrumentNumberString { get; set; }

        [Option("s", "save", IsHwSetting = false, Required = false, HelpText = "Save settings into [filename]")]
        public string SaveFilename { get; set; }

        [Option("o", "open", IsHwSetting = false, Required = false, HelpText = "Load settings from [filename]")]
        public string OpenFilename { get; set; }

        [Option("i", "identify", IsHwSetting = false, Required = false, HelpText = "Identifies connected instruments")]
        public bool IdentifyConnectedInstruments { get; set; }

        [Option("l", "list", IsHwSetting = false, Required = false, HelpText = "List current instrument settings")]
        public bool ListCurrentSettings { get; set; }

        [Option("r", "restore", IsHwSetting = false, Required = false, HelpText = "Restore factory default settings")]
        public bool RestoreFactoryDefaults { get; set; }

        [Option("sd", "save-defaults", IsHwSetting = false, Required = false, HelpText = "Save current settings as power on defaults")]
        public bool SaveCurrentSettingsAsPowerOnDefaults { get; set; }

        [Option("sc", "screen-capture", IsHwSetting = false, Required = false, HelpText = "[filename] to save screen bitmap into")]
        public string CaptureScreenToFile { get; set; }

        /// <summary>
        /// Enum-typed, so when -as is absent the property holds the enum's zero value, which cannot
        /// be told apart from choosing that value explicitly; the same holds for BtRole,
        /// SetA2dpAudioState, SetHfpAudioState and MitmState.
        /// </summary>
        [Option("as", "audio-source", IsHwSetting = true, Required = false, HelpText = "Audio source [USB|SPDIF]")]
        public RearPanelDataSourceEnum AudioSource { get; set; }

        [Option("ba", "bluetooth-address", IsHwSetting = true, Required = false, HelpText = "Bluetooth address of selected instrument")]
        public string BluetoothAddress { get; set; }

        /// <summary>
        /// The argument is split on ';', so -c xx:xx:xx:xx:xx:xx;A2DP yields a two-item list: the
        /// address first and the profile second.
        /// </summary>
        [OptionList("c", "call", Separator = ';', IsHwSetting = false, Required = false, HelpText = "Call [<friendly name> or <bt address>];[A2DP|HFP|HSP]. The friendly name must be surrounded with quotes if the name contains spaces.  The bt address must be formatted as xx:xx:xx:xx:xx:xx.")]
        public IList<string> Call { get; set; }

        [Option("lc", "list-connections", IsHwSetting = false, Required = false, HelpText = "List open Bluetooth connections")]
        public bool ListConnections { get; set; }

       [Option("d", "disconnect", IsHwSetting = false, Required = false, HelpText = "Closes all connections and makes instrument discoverable")]
        public bool Disconnect { get; set; }

        [Option("ro", "role", IsHwSetting = true, Required = false, HelpText = "[SOURCE|SINK] Set the role of the instrument. SOURCE=(A2DP source, HFP-AG), SINK=(A2DP sink, HFP-HF)")]
        public BluetoothRole BtRole { get; set; }

        /// <summary>
        /// Split on ';' here, so "HFP;WIDE_BAND" becomes ["HFP", "WIDE_BAND"].
        /// </summary>
        [OptionList("pc", "profile-codec", Separator = ';', IsHwSetting = true, Required = false, HelpText = "[A2DP;SBC|APTX|APTXHD] or [HFP;NARROW_BAND|WIDE_BAND]")]
        public IList<string> ProfileCodec { get; set; }

        /// <summary>
        /// Null when not given; the 1–48 second range appears only in the help text, and the
        /// command table has no row for a query.
        /// </summary>
        [Option("q", "query", IsHwSetting = true, Required = false, HelpText = "Search for Bluetooth devices for [1-48] seconds")]
        public int? Query { get; set; }

        [Option("t", "bluetooth-terminal", IsHidden = true, IsHwSetting = true, Required = false, HelpText = "Connect to Bluetooth terminal")]
        public bool BluetoothTerminalMode { get; set; }

        [Option("bu", "bluetooth-update", IsHidden = true, IsHwSetting = true, Required = false, HelpText = "Update bluetooth firmware")]
        public bool BluetoothUpdate { get; set; }

        [Option("tf", "bluetooth-file", IsHidden = true, IsHwSetting = true, Required = false, HelpText = "Configure Bluetooth from [filename]")]
        public string BluetoothFile { get; set; }

        [Option("bn", "bluetooth-name", IsHwSetting = true, Required = false, HelpText = "Bluetooth friendly name")]
        public string BluetoothName { get; set; }

        [Option("lp", "list-paired", IsHwSetting = false, Required = false, HelpText = "Lists the currently paired devices")]
        public bool GetPairedListFlag { get; set; }

        [Option("cp", "clear-paired", IsHwSetting = false, Required = false, HelpText = "Clears the paired devices list")]
        public bool ClearPairedListFlag { get; set; }
 
        [Option("aa", "a2dp-audio", IsHwSetting = true, Required = false, HelpText = "[ON|OFF] Set the a2dp audio state")]
        public OnOffEnum SetA2dpAudioState { get; set; }

        [Option("ha", "hfp-audio", IsHwSetting = true, Required = false, HelpText = "[ON|OFF] Set the hfp audio state")]
        public OnOffEnum SetHfpAudioState { get; set; }

        [Option("br", "bluetooth-reset", IsHwSetting = false, Required = false, HelpText = "Reset Bluetooth radio")]
        public bool ResetBluetooth { get; set; }

        /// <summary>
        /// Like the other int? options, null means the option was not supplied, so an explicit 0
        /// stays distinguishable.
        /// </summary>
        [Option("rs", "rear-panel-fs", IsHwSetting = true, Required = false, HelpText = "Rear panel sample rate [44100, 48000] Hz")]
        public int? RearPanelFs { get; set; }

        /// <summary>
        /// The 0–120 range matches the --bluetooth-timeout row in the command table, where
        /// isLegalValue accepts 120 and rejects 121.
        /// </summary>
        [Option("to", "bluetooth-timeout", IsHwSetting = true, Required = false, HelpText = "Bluetooth command timeout [0-120] Seconds")]
        public int? BluetoothCommandTimeout { get; set; }

        /// <summary>
        /// This is the scaled volume, bounded at 0–15 in the command table; AvrcpRawVolume below
        /// uses the 0–127 SETTING_RAW_AVRCP_VOLUME row.
        /// </summary>
        [Option("av", "avrcp-volume", IsHwSetting = true, Required = false, HelpText = "Avrcp absolute volume value [0-15]")]
        public int? AvrcpVolume { get; set; }

        [Option("ar", "avrcp-raw-volume", IsHwSetting = true, Required = false, HelpText = "Avrcp absolute volume value [0-127]")]
        public int? AvrcpRawVolume { get; set; }

        [Option("hv", "hfp-volume", IsHwSetting = true, Required = false, HelpText = "Hfp speaker volume value [0-15]")]
        public int? HfpVolume { get; set; }

        [Option("hg", "hfp-mic-gain", IsHwSetting = true, Required = false, HelpText = "Hfp microphone gain value [0-15]")]
        public int? HfpMicGain { get; set; }

        [Option("mm", "man-in-the-middle", IsHwSetting = true, Required = false, HelpText = "ManInTheMiddle security required [ON|OFF]")]
        public OnOffEnum MitmState { get; set; }

        /// <summary>
        /// Typed as string so leading zeros survive, e.g. "0042" keeps four digits; the four-digit
        /// rule is not checked by the parser.
        /// </summary>
        [Option("pp", "pair-pin", IsHwSetting = true, Required = false, HelpText = "Pin to be used for pairing [nnnn].  Must be 4 decimal digits.")]
        public string PairPin { get; set; }

        [Option("lk", "link-key", IsHwSetting = false, Required = false, HelpText = "Get the link key for <bt address>.")]
        public string LinkKey { get; set; }

        [Option("rl", "rssi-level", IsHwSetting = false, Required = false, HelpText = "Get the current RSSI level for the current connection. RSSI values range from 20(max) to -127(disconnected).")]
        public bool RssiLevel { get; set; }

        /// <summary>
        /// Typed as string, so the parser accepts any text; MASTER and SLAVE are only named in the
        /// help.
        /// </summary>
        [Option("hr", "hfp-sco-role", IsHwSetting = true, Required = false, HelpText = "Desired Hfp SCO/eSSO timing role. [MASTER|SLAVE]")]
        public string HfpScoRole { get; set; }

        /// <summary>
        /// Also a string, so a six-digit value with leading zeros keeps its width.
        /// </summary>
        [Option("cd", "class-of-device", IsHwSetting = true, Required = false, HelpText = "Bluetooth ClassOfDevice. Must be 6 decimal digits.")]
        public string ClassOfDevice { get; set; }

        /// <summary>
        /// AutoBuild reads the option attributes to produce the usage text, and
        /// DefaultParsingErrorsHandler adds any parse errors to it.
        /// </summary>
        [HelpOption]
        public string GetUsage()
        {
            var sb = new StringBuilder();

            sb.Append(HelpText.AutoBuild(this, current => HelpText.DefaultParsingErrorsHandler(this, current)));

            return (sb.ToString());
        }
    }
}
