/*
 * Answers whether the current mission is a hideout fight, and packs formation indices into a
 * bitmask. Both checks first require CoopSession.InSpNativeBattle and a current mission.
 */
using BannerlordTogether;
using SandBox.Missions.MissionLogics;
using SandBox.Missions.MissionLogics.Hideout;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.LinQuick;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static class HideoutMissionChecks
    {
        public static bool IsHideoutBattleActive()
        {
            if (!CoopSession.InSpNativeBattle) return false;

            var mb = Mission.Current;
            if (mb == null) return false;

            // Either hideout controller counts, so an ambush also reports as a hideout battle.
            return mb.GetMissionBehavior<HideoutMissionController>() != null
                || mb.GetMissionBehavior<HideoutAmbushMissionController>() != null;
        }

        public static bool IsHideoutAmbushActive()
        {
            if (!CoopSession.InSpNativeBattle) return false;

            var mb = Mission.Current;
            return mb != null && mb.GetMissionBehavior<HideoutAmbushMissionController>() != null;
        }

        public static bool CanUseFormationIndex(int formationIndex, bool isPlayerTeam)
        {
            return true;
        }

        /// <summary>
        /// Sets bit i for each non-null formation whose index i lies in 0..15, so the result fits a
        /// ushort, and drops indices outside that range. CanUseFormationIndex returns true for
        /// every index, so only the range test filters. Example: indices 0 and 2 give 1 | 4 = 5,
        /// and a null list gives 0.
        /// </summary>
        public static ushort BuildFormationMask(MBReadOnlyList<Formation> formations, bool isPlayerTeam)
        {
            ushort mask = 0;
            if (formations == null) return mask;
            foreach (Formation f in formations)
            {
                if (f == null) continue;
                int i = (int)f.FormationIndex;
                if (i >= 0 && i < 16 && CanUseFormationIndex(i, isPlayerTeam))
                    mask |= (ushort)(1 << i);
            }
            return mask;
        }

        public static void SyncFormations(MBReadOnlyList<Formation> formations, bool isPlayerTeam) { }
        public static void ResetHideoutState() { }
    }
}
