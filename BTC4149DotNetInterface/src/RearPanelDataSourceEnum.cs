/*
 * Rear-panel data sources, sent by name in the rear-panel source setting.
 */
namespace BTC4149DotNetInterface
{
    public enum RearPanelDataSourceEnum
    {
        SETTING_INVALID = 0,
        USB = 1,
        SPDIF = 2
    }
}
