using Diagnostics;
using HarmonyLib;
using System;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(LineFormation), "GetLocalPositionOfUnit")]
    internal static class SuppressSpectatorNullFormationLocalPositionPatch
    {
        /// <summary>
        /// The unadjusted variant passes null for the adjustment, which `GetValueOrDefault` turns
        /// into 0 in the spacing formula.
        /// </summary>
        private static bool Prefix(LineFormation __instance, int fileIndex, int rankIndex, ref Vec2 __result)
        {
            return !SpectatorLineFormationTeardownGuard.TryGuardNullFormationSlot(
                __instance,
                fileIndex,
                rankIndex,
                null,
                ref __result,
                "GetLocalPositionOfUnit");
        }
    }

    [HarmonyPatch(typeof(LineFormation), "GetLocalPositionOfUnitWithAdjustment")]
    internal static class SuppressSpectatorNullFormationAdjustedLocalPositionPatch
    {
        private static bool Prefix(
            LineFormation __instance,
            int fileIndex,
            int rankIndex,
            float distanceBetweenAgentsAdjustment,
            ref Vec2 __result)
        {
            return !SpectatorLineFormationTeardownGuard.TryGuardNullFormationSlot(
                __instance,
                fileIndex,
                rankIndex,
                distanceBetweenAgentsAdjustment,
                ref __result,
                "GetLocalPositionOfUnitWithAdjustment");
        }
    }

    internal static class SpectatorLineFormationTeardownGuard
    {
        /// <summary>
        /// Looked up once by name. A missing field leaves null here, and the guard then declines on
        /// every call.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Units2DField =
            AccessTools.Field(typeof(LineFormation), "_units2D");

        private static readonly System.Reflection.FieldInfo OwnerField =
            AccessTools.Field(typeof(LineFormation), "owner");

        /// <summary>
        /// Shared by the success and failure logs, so one message of either kind silences both for
        /// two seconds.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;

        internal static bool TryGuardNullFormationSlot(
            LineFormation lineFormation,
            int fileIndex,
            int rankIndex,
            float? distanceBetweenAgentsAdjustment,
            ref Vec2 result,
            string source)
        {
            // Outside spectator teardown the guard returns false straight away and the vanilla
            // method always runs.
            if (!BannerlordTogether.CoopSession.IsSpectator ||
                !SpNativeEndWaitGate.IsTeardownActive)
                return false;

            try
            {
                if (lineFormation == null || Units2DField == null || OwnerField == null)
                    return false;

                var units = Units2DField.GetValue(lineFormation) as MBList2D<IFormationUnit>;
                var owner = OwnerField.GetValue(lineFormation) as IFormation;
                if (units == null || owner == null)
                    return false;

                // Out-of-range indices are left to the vanilla method rather than indexing the 2D
                // list.
                if (fileIndex < 0 || rankIndex < 0 || fileIndex >= units.Count1 || rankIndex >= units.Count2)
                    return false;

                // Only a slot that holds an `Agent` whose `Formation` is already null is handled
                // here. Empty slots, non-agent units and agents still in a formation all take the
                // vanilla path.
                if (!(units[fileIndex, rankIndex] is Agent agent) || agent.Formation != null)
                    return false;

                // Mirrors TaleWorlds.MountAndBlade.LineFormation.GetLocalPositionOfUnit without trusting
                // agent.Formation, which Bannerlord can null during spectator manual teardown.
                float unitDiameter = owner.UnitDiameter;
                // Example: 5 files, `Interval` 1, no adjustment, `UnitDiameter` 0.5 and `Distance`
                // 2 give 1.5 between agents and 2.5 between ranks. `rowWidth` is 4 × 1.5 = 6, so
                // file 0 sits at x = -3, file 4 at x = 3, and rank 1 at y = -2.5.
                float distanceBetweenAgents = owner.Interval + distanceBetweenAgentsAdjustment.GetValueOrDefault() + unitDiameter;
                float distanceBetweenRanks = owner.Distance + unitDiameter;
                float rowWidth = (units.Count1 - 1) * distanceBetweenAgents;
                result = new Vec2(
                    (fileIndex * distanceBetweenAgents) - (rowWidth / 2f),
                    -(rankIndex * distanceBetweenRanks));

                // Odd ranks of a staggered line shift right by half a spacing. In the example
                // above that is +0.75.
                if (lineFormation.IsStaggered && rankIndex % 2 == 1)
                    result.x += distanceBetweenAgents * 0.5f;

                if (DateTime.UtcNow >= _nextLogUtc)
                {
                    var misEnding = Mission.Current?.MissionIsEnding == true ? 1 : 0;
                    var misEnded = Mission.Current?.MissionEnded == true ? 1 : 0;
                    DiagnosticLog2.Debug(
                        $"[BT SPECTATOR END-GUARD] guarded LineFormation null-formation slot " +
                        $"source={source ?? "(none)"} battleId={SpNativeEndWaitGate.TeardownBattleId ?? "(none)"} " +
                        $"agentIdx={agent.Index} file={fileIndex} rank={rankIndex} " +
                        $"missionEnding={misEnding} missionEnded={misEnded}");
                    _nextLogUtc = DateTime.UtcNow.AddSeconds(2.0);
                }

                // True tells the prefix to return false, so the computed `result` replaces the
                // game's.
                return true;
            }
            catch (Exception ex)
            {
                if (DateTime.UtcNow >= _nextLogUtc)
                {
                    DiagnosticLog2.Debug(
                        $"[BT SPECTATOR END-GUARD] LineFormation guard failed source={source ?? "(none)"} type={ex.GetType().Name}: {ex.Message}");
                    _nextLogUtc = DateTime.UtcNow.AddSeconds(2.0);
                }

                // On failure the vanilla method runs, with whatever `result` held before.
                return false;
            }
        }
    }
}
