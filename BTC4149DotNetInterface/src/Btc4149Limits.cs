/*
 * Holds fixed size limits as public constants, read without creating an instance.
 */
using PtdCommonDotNet;

namespace BTC4149DotNetInterface
{

    public class Btc4149Limits
    {
        public const int BT_FRIENDLY_NAME_LENGTH = 32;

        public const int MAX_HOST_PAYLOAD_LEN_BYTES = 35;

        public const int BT_PIN_LENGTH = 4;

        public const int BT_COD_LENGTH = 6;
    }
}
