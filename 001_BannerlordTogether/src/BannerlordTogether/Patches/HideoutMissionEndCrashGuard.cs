/*
 * Contains NullReferenceExceptions from hideout controller methods during SP-native battles. Each
 * Harmony finalizer below passes the thrown exception to Swallow, which returns null to suppress
 * it only on a non-host client. On the host the exception is rethrown after a battle-abort
 * broadcast, and it also passes through untouched outside SP-native battles or when it is not a
 * null-reference. A separate prefix and finalizer skip BattleAgentLogic.OnAgentBuild in an
 * SP-native hideout mission that keeps ticking after PlayerMapEvent is gone. Counters record how
 * many exceptions were suppressed.
 */
using System;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using SandBox.Missions.MissionLogics.Hideout;
using TaleWorlds.CampaignSystem.MapEvents;
using BannerlordTogether.Patches;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Swallows NullReferenceExceptions thrown by hideout mission controller callbacks on SP-native clients.
    /// On the host the exception propagates and the battle is aborted for peers.
    /// </summary>
    internal static class HideoutMissionEndCrashGuard
    {
        /// <summary>
        /// Throttles for the two log paths are kept apart, so one path's logging does not silence
        /// the other.
        /// </summary>
        private static DateTime _nextLogUtc = DateTime.MinValue;
        private static DateTime _nextBattleAgentBuildLogUtc = DateTime.MinValue;
        /// <summary>
        /// Incremented for every exception suppressed on a client.
        /// </summary>
        internal static int SwallowedCount;
        /// <summary>
        /// Counts only suppressions from three assault-controller callbacks, matched by the where
        /// label.
        /// </summary>
        internal static int ClientAssaultNativeBossCallbackNreSuppressions;

        /// <summary>
        /// Follows Harmony finalizer semantics: returning null suppresses the exception, and
        /// returning it rethrows. A null input yields null.
        /// </summary>
        internal static Exception Swallow(Exception ex, string where)
        {
            if (ex == null)
                return null;
            if (!CoopSession.InSpNativeBattle)
                return ex;
            // GetBaseException unwraps inner exceptions, so a null-reference exception wrapped in
            // another exception still matches.
            if (!(ex.GetBaseException() is NullReferenceException))
                return ex;
            // A peer that is neither client nor host gets the exception back without a broadcast;
            // a peer flagged as both takes the host branch.
            if (!CoopSession.IsClient || CoopSession.IsHost)
            {
                if (CoopSession.IsHost)
                {
                    DiagnosticLog2.WriteLine(
                        "[HOST SPNATIVE HIDEOUT END-GUARD] host NRE in " + where +
                        "; propagating and broadcasting abort ex=" + ex.GetBaseException().Message);
                    try
                    {
                        BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.BroadcastBattleAbort(
                            CoopSession.SpNativeBattleId ?? "",
                            "host hideout controller NRE: " + where);
                    }
                    catch (Exception e)
                    {
                        DiagnosticLog2.WriteLine(
                            "[HOST SPNATIVE HIDEOUT END-GUARD] abort broadcast failed after " + where +
                            ": " + e.GetBaseException().Message);
                    }
                }
                return ex;
            }

            SwallowedCount++;
            // Ordinal prefix match on the label: "HideoutMissionController.OnCutSceneOver" is
            // counted, but "HideoutAmbushMissionController.OnCutSceneOver" starts differently and
            // is not.
            if (where.StartsWith("HideoutMissionController.OnInitialFadeOutOver", StringComparison.Ordinal)
                || where.StartsWith("HideoutMissionController.SpawnBossAndBodyguards", StringComparison.Ordinal)
                || where.StartsWith("HideoutMissionController.OnCutSceneOver", StringComparison.Ordinal))
            {
                ClientAssaultNativeBossCallbackNreSuppressions++;
            }
            if (DateTime.UtcNow >= _nextLogUtc)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE HIDEOUT END-GUARD] swallowed " + where +
                    " NRE on client synthetic encounter " +
                    $"count={SwallowedCount} assaultBossCallbacks={ClientAssaultNativeBossCallbackNreSuppressions} " +
                    "ex=" + ex.GetBaseException().Message);
                _nextLogUtc = DateTime.UtcNow.AddSeconds(3);
            }
            return null;
        }

        /// <summary>
        /// True only when all of these hold: a hideout controller is present, the mission is
        /// SP-native (shown by either mission behavior or the session flag), and PlayerMapEvent is
        /// null. Any missing condition returns false.
        /// </summary>
        internal static bool ShouldSkipBattleAgentBuildWithoutPlayerMapEvent(string where)
        {
            Mission mission = Mission.Current;
            if (mission == null)
                return false;
            bool hideoutMission =
                mission.GetMissionBehavior<HideoutMissionController>() != null
                || mission.GetMissionBehavior<HideoutAmbushMissionController>() != null;
            if (!hideoutMission)
                return false;
            bool spNative =
                mission.GetMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeBattleHostMissionBehavior>() != null
                || mission.GetMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior>() != null
                || CoopSession.InSpNativeBattle;
            if (!spNative)
                return false;
            // While a player map event still exists, agent building runs normally.
            if (MapEvent.PlayerMapEvent != null)
                return false;
            if (DateTime.UtcNow >= _nextBattleAgentBuildLogUtc)
            {
                DiagnosticLog2.WriteLine(
                    "[SPNATIVE HIDEOUT END-GUARD] suppressed " + where +
                    "; mission still ticking after PlayerMapEvent teardown");
                _nextBattleAgentBuildLogUtc = DateTime.UtcNow.AddSeconds(3);
            }
            return true;
        }
    }

    /// <summary>
    /// The prefix and finalizer both ask ShouldSkipBattleAgentBuildWithoutPlayerMapEvent, so
    /// skipping and suppressing follow the same conditions.
    /// </summary>
    [HarmonyPatch(typeof(SandBox.Missions.MissionLogics.BattleAgentLogic), "OnAgentBuild")]
    internal static class BattleAgentLogicOnAgentBuildHideoutTeardownGuardPatch
    {
        /// <summary>
        /// Returning false skips OnAgentBuild during the teardown window.
        /// </summary>
        private static bool Prefix()
        {
            return !HideoutMissionEndCrashGuard.ShouldSkipBattleAgentBuildWithoutPlayerMapEvent(
                "BattleAgentLogic.OnAgentBuild");
        }

        /// <summary>
        /// A null-reference exception is suppressed only if the teardown conditions hold when the
        /// exception is handled; anything else is rethrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null)
                return null;
            if (__exception.GetBaseException() is NullReferenceException
                && HideoutMissionEndCrashGuard.ShouldSkipBattleAgentBuildWithoutPlayerMapEvent(
                    "BattleAgentLogic.OnAgentBuild NRE"))
            {
                return null;
            }
            return __exception;
        }
    }

    /// <summary>
    /// Each patch below resolves one controller method by name and routes its exception through
    /// Swallow with a label naming that method. The labels feed the log and the boss-callback
    /// counter, so they must match the method names exactly.
    /// </summary>
    [HarmonyPatch]
    internal static class HideoutMissionControllerOnEndMissionCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutMissionController), "OnEndMission");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutMissionController.OnEndMission");
        }
    }

    [HarmonyPatch]
    internal static class HideoutAmbushMissionControllerOnEndMissionCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutAmbushMissionController), "OnEndMission");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutAmbushMissionController.OnEndMission");
        }
    }

    /// <summary>
    /// The assault controller's CheckBattleResolved is also skipped on some clients by the prefix
    /// in the selection registry; this finalizer covers the calls that still run.
    /// </summary>
    [HarmonyPatch]
    internal static class HideoutMissionControllerCheckBattleResolvedCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutMissionController), "CheckBattleResolved");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutMissionController.CheckBattleResolved");
        }
    }

    [HarmonyPatch]
    internal static class HideoutAmbushMissionControllerCheckBattleResolvedCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutAmbushMissionController), "CheckBattleResolved");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutAmbushMissionController.CheckBattleResolved");
        }
    }

    /// <summary>
    /// Ambush labels never match the boss-callback prefixes, so their suppressions raise only
    /// SwallowedCount.
    /// </summary>
    [HarmonyPatch]
    internal static class HideoutAmbushOnCutSceneOverCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutAmbushMissionController), "OnCutSceneOver");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutAmbushMissionController.OnCutSceneOver");
        }
    }

    [HarmonyPatch]
    internal static class HideoutAmbushOnInitialFadeOutOverCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutAmbushMissionController), "OnInitialFadeOutOver");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception,
                "HideoutAmbushMissionController.OnInitialFadeOutOver");
        }
    }

    /// <summary>
    /// Guards the ambush controller's switch from its opening mode into battle.
    /// </summary>
    [HarmonyPatch]
    internal static class HideoutAmbushChangeModeToBattleCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutAmbushMissionController), "ChangeHideoutMissionModeToBattle");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception,
                "HideoutAmbushMissionController.ChangeHideoutMissionModeToBattle");
        }
    }

    [HarmonyPatch]
    internal static class HideoutMissionControllerOnInitialFadeOutOverCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutMissionController), "OnInitialFadeOutOver");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutMissionController.OnInitialFadeOutOver");
        }
    }

    /// <summary>
    /// This label is one of the three counted as an assault boss-callback suppression.
    /// </summary>
    [HarmonyPatch]
    internal static class HideoutMissionControllerSpawnBossAndBodyguardsCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutMissionController), "SpawnBossAndBodyguards");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutMissionController.SpawnBossAndBodyguards");
        }
    }

    [HarmonyPatch]
    internal static class HideoutMissionControllerOnCutSceneOverCrashGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HideoutMissionController), "OnCutSceneOver");
        }

        private static Exception Finalizer(Exception __exception)
        {
            return HideoutMissionEndCrashGuard.Swallow(__exception, "HideoutMissionController.OnCutSceneOver");
        }
    }
}
