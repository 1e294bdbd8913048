/*
 * Registers an empty submodule whose behavior comes entirely from MBSubModuleBase.
 */
using TaleWorlds.MountAndBlade;

namespace BattleLinkCommonSvMp
{
    public class BattleLinkCommonSubModule : MBSubModuleBase
    {
    }
}
