/*
 * Numbers SCO roles, with zero held for the invalid case.
 */
namespace BTC4149DotNetInterface
{
    public enum HfpScoRoleEnum
    {
        HFP_SCO_ROLE_INVALID = 0,
        HFP_SCO_ROLE_MASTER = 1,
        HFP_SCO_ROLE_SLAVE = 2
    }
}
