/*
 * Holds one open connection parsed from a text record, with profile and codec kept as the
 * instrument's text.
 */
namespace BTC4149DotNetInterface
{
    public class BtConnectionInfo
    {
        // 12 hex digits, no colons
        public string RemoteDeviceBtAddress { get; set; }

        public string ProfileText { get; set; }

        public string CodecText { get; set; }

        public int SampleRate { get; set; }
    }
}
