/*
 * Holds the help text for each command-line option as public constants, grouped by area. Because
 * they are const, each value is fixed at compile time and can be used as an attribute argument.
 * Square brackets name the argument or list its accepted choices separated by "|", and ";" joins
 * the parts of a compound value. The ranges and formats written here are only text; nothing in
 * this class checks them.
 */
using CommandLine;

namespace BTC4149CommandLineUtility
{
    /// <summary>
    /// There is no access modifier, so the class is internal, and its constants are reached through
    /// the type name.
    /// </summary>
    class HelpStrings
    {
        public const string SaveFileHelpString = "Save settings into [filename]";
        public const string LoadFileHelpString = "Load settings from [filename]";
        public const string IdentifyHelpString = "Identifies connected instruments";
        public const string ListHelpString = "List current instrument settings";
        public const string RestoreHelpString = "Restore factory default settings";
        public const string SaveDefaultsHelpString = "Save current settings as power on defaults";
        public const string ScreenCaptureHelpString = "[filename] to save screen bitmap into";

        // Role/FS
        public const string RoleFsFrequencyHelpString = "Sampling frequency (Hz)";
        
        // Audio Source
        public const string AudioSourceHelpString = "Audio source [USB|SPDIF]";

        // Application Note Commands
        public const string BluetoothTerminalModeHelpString = "Connect to Bluetooth terminal";
        public const string BluetoothFileHelpString = "Configure Bluetooth from [filename]";
        public const string BluetoothNameHelpString = "Bluetooth friendly name";
        public const string BtRoleHelpString = "[SOURCE|SINK] Set the role of the instrument. SOURCE=(A2DP source, HFP-AG), SINK=(A2DP sink, HFP-HF)";
        public const string BluetoothAddressHelpString = "Bluetooth address of selected instrument";
        public const string DisconnectHelpString = "Closes all connections and makes instrument discoverable";
        /// <summary>
        /// Two forms are accepted: the A2DP profile with one of three codecs, or the HFP profile
        /// with a band. The ";" joins profile and choice, as in "A2DP;APTX".
        /// </summary>
        public const string ProfileCodecHelpString = "[A2DP;SBC|APTX|APTXHD] or [HFP;NARROW_BAND|WIDE_BAND]";
        /// <summary>
        /// The target is a friendly name or an address, then ";" and a profile. A call to an
        /// address over HFP is written "xx:xx:xx:xx:xx:xx;HFP".
        /// </summary>
        public const string CallHelpString = "Call [<friendly name> or <bt address>];[A2DP|HFP|HSP]. The friendly name must be surrounded with quotes if the name contains spaces.  The bt address must be formatted as xx:xx:xx:xx:xx:xx.";
        public const string ListConnectionsHelpString = "List open Bluetooth connections";
        public const string QueryHelpString = "Search for Bluetooth devices for [1-48] seconds";
        public const string BluetoothUpdateHelpString = "Update bluetooth firmware";
        public const string GetPairedDevicesListHelpString = "Lists the currently paired devices";
        public const string ClearPairedDevicesListHelpString = "Clears the paired devices list";
        public const string A2dpAudioStateHelpString = "[ON|OFF] Set the a2dp audio state";
        public const string HfpAudioStateHelpString = "[ON|OFF] Set the hfp audio state";
        public const string BluetoothResetHelpString = "Reset Bluetooth radio";
        public const string RearPanelSampleRate = "Rear panel sample rate [44100, 48000] Hz";
        public const string BluetoothCommandTimeout = "Bluetooth command timeout [0-120] Seconds";
        /// <summary>
        /// This and the next string both describe the AVRCP absolute volume, on scales of 0-15 and
        /// 0-127, so a change to one range should be checked against the other.
        /// </summary>
        public const string AvrcpVolumeHelpString = "Avrcp absolute volume value [0-15]";
        public const string AvrcpRawVolumeHelpString = "Avrcp absolute volume value [0-127]";
        public const string HfpVolumeHelpString = "Hfp speaker volume value [0-15]";
        public const string HfpMicGainHelpString = "Hfp microphone gain value [0-15]";
        public const string ManInTheMiddleHelpString = "ManInTheMiddle security required [ON|OFF]";
        public const string PairPinHelpString = "Pin to be used for pairing [nnnn].  Must be 4 decimal digits.";
        public const string LinkKeyHelpString = "Get the link key for <bt address>.";
        /// <summary>
        /// The range runs from 20 down to -127, and -127 means disconnected, so higher values are
        /// stronger.
        /// </summary>
        public const string RssiLevelHelpString = "Get the current RSSI level for the current connection. RSSI values range from 20(max) to -127(disconnected).";
        public const string HfpScoRoleHelpString = "Desired Hfp SCO/eSSO timing role. [MASTER|SLAVE]";
        /// <summary>
        /// This needs six decimal digits, unlike the four digits required for the pairing pin
        /// above.
        /// </summary>
        public const string ClassOfDeviceHelpString = "Bluetooth ClassOfDevice. Must be 6 decimal digits.";
    }
}
