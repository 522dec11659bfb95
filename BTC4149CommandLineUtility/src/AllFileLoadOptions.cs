/*
 * Declares five options, each marked IsHwSetting and using the same short and long names as the
 * matching AllOptions properties, for the command-line parser to bind to properties. GetUsage
 * turns these attributes into help text and appends any parse errors.
 */
using System.Collections.Generic;
using System.Text;
using BTC4149DotNetInterface;
using CommandLine;
using CommandLine.Text;

namespace BTC4149CommandLineUtility
{
    internal class AllFileLoadOptions : CommandLineOptionsBase
    {
        [Option("as", "audio-source", IsHwSetting = true, Required = false, HelpText = "Audio source [USB|SPDIF]")]
        public RearPanelDataSourceEnum AudioSource { get; set; }

        [Option("ro", "role", IsHwSetting = true, Required = false, HelpText = "[SOURCE|SINK] Set the role of the instrument. SOURCE=(A2DP source, HFP-AG), SINK=(A2DP sink, HFP-HF)")]
        public BluetoothRole BtRole { get; set; }

        /// <summary>
        /// The single argument is split on ':' into the list, so "A2DP:APTX" becomes ["A2DP",
        /// "APTX"].
        /// </summary>
        [OptionList("pc", "profile-codec", Separator = ':', IsHwSetting = true, Required = false, HelpText = "[A2DP;SBC|APTX|APTXHD] or [HFP;NARROW_BAND|WIDE_BAND]")]
        [ValueList(typeof(List<string>))]
        public IList<string> ProfileCodec { get; set; }

        [Option("rs", "rear-panel-fs", IsHwSetting = true, Required = false, HelpText = "Rear panel sample rate [44100, 48000] Hz")]
        public int? RearPanelFs { get; set; }

        [Option("to", "bluetooth-timeout", IsHwSetting = true, Required = false, HelpText = "Bluetooth command timeout [0-120] Seconds")]
        public int? BluetoothCommandTimeout { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            var sb = new StringBuilder();

            sb.Append(HelpText.AutoBuild(this, current => HelpText.DefaultParsingErrorsHandler(this, current)));

            return (sb.ToString());
        }
    }
}
