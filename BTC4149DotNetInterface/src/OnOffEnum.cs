/*
 * On and off values, sent by name in settings and as a number byte in audio-state requests.
 */
namespace BTC4149DotNetInterface
{
    public enum OnOffEnum
    {
        SETTING_INVALID = 0,
        ON = 1,
        OFF = 2
    }
}
