namespace BTC4149DotNetInterface
{
    public class BtDeviceInfo
    {
        // 12 hex digits, no colons
        public string MacAddress { get; set; }

        /// <summary>
        /// May contain spaces; only the address field is fixed length.
        /// </summary>
        public string FriendlyName { get; set; }
    }
}
