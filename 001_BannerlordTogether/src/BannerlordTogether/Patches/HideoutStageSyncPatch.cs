using System;
using HarmonyLib;
using Diagnostics;
using TestCommands;
using SandBox.Missions;
using SandBox.Missions.MissionLogics.Hideout;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.SpNativeBattle;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Host-side bridge run when a hideout mission ends; it turns the host's spNative hideout
    /// outcome into the matching hideout deactivation state.
    /// </summary>
    internal static class HideoutResultBridge
    {
        /// <summary>
        /// Does nothing off the host or outside an spNative battle, and nothing unless the
        /// encounter settlement resolves to a hideout with a map event.
        /// </summary>
        public static void OnHostEndedHideoutMission(string source)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;

            // The encounter settlement is tried first; the player map event's settlement is the
            // fallback when the encounter has none.
            Settlement settlement = PlayerEncounter.EncounterSettlement
                                    ?? MapEvent.PlayerMapEvent?.MapEventSettlement;
            if (settlement == null || !settlement.IsHideout)
                return;

            // The same encounter-first, map-event-fallback order is used for the battle, so both
            // lookups agree on one encounter where possible.
            MapEvent mapEvent = PlayerEncounter.Battle ?? MapEvent.PlayerMapEvent;
            if (mapEvent == null)
                return;

            // A confirmed host defeat must surface through the normal native defender-defeat
            // path, so any pending hideout win deactivation is cleared instead of armed.
            if (mapEvent.WinningSide != BattleSideEnum.Attacker)
            {
                // Clearing here also covers a draw or no winner yet, since any side other than
                // Attacker takes this path.
                BanditSyncBehavior.Instance?.ClearPendingSpNativeHideoutWinDeactivation(
                    $"hideout-end-non-win:{source}:winner={mapEvent.WinningSide}");
                return;
            }

            // spNative hideout attacker WIN (host party smashed the bandits): arm the hideout
            // clear+hide deactivation for this settlement and map event.
            if (BanditSyncBehavior.Instance?.ArmSpNativeHideoutWinDeactivation(
                    settlement, mapEvent, "spnative-win:" + source, out var winnerReason) == false)
            {
                // A null BanditSyncBehavior yields null, not false, so a missing instance skips
                // this warning; only an explicit refusal to arm is logged.
                DiagnosticLog2.Warn("[HOST HIDEOUT END] failed to arm hideout deactivation "
                            + $"settlement={settlement.StringId} mapEvent={mapEvent.StringId ?? "(none)"} "
                            + $"winner={mapEvent.WinningSide} reason={winnerReason}");
            }
        }
    }

    // ---- Host -> Client authority broadcasts for the spNative hideout staged mission ----
    // These Postfixes fire on the host ONLY and only inside an spNative battle, and relay the
    // hideout-specific stage transitions so the client follows the host's timing.
    [HarmonyPatch(typeof(HideoutCinematicController), "StartCinematic")]
    // Hideout BOSS cinematic: broadcast the host's cinematic timing to the client.
    internal static class HideoutCinematicControllerStartCinematicAuthorityBroadcast
    {
        /// <summary>
        /// The false flag marks the normal hideout cinematic; the ambush patch sends true through
        /// the same broadcast.
        /// </summary>
        private static void Postfix(float transitionDuration, float stateDuration, float cinematicDuration, bool forceDismountAgents)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastCinematicStart(
                false, transitionDuration, stateDuration, cinematicDuration, forceDismountAgents);
        }
    }

    /// <summary>
    /// Same host-only gate as the normal cinematic, so a client's local cinematic never broadcasts.
    /// </summary>
    [HarmonyPatch(typeof(HideoutAmbushBossFightCinematicController), "StartCinematic")]
    // Ambush variant of the same host->client timing authority.
    internal static class HideoutAmbushBossFightCinematicControllerStartCinematicAuthorityBroadcast
    {
        private static void Postfix(float transitionDuration, float stateDuration, float cinematicDuration, bool forceDismountAgents)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastCinematicStart(
                true, transitionDuration, stateDuration, cinematicDuration, forceDismountAgents);
        }
    }

    [HarmonyPatch(typeof(HideoutMissionController), "SelectBossAgent")]
    // Hideout BOSS boss-dialog start authority. Broadcasting the selected boss lets the client
    // open its copy of the same boss dialog.
    internal static class HideoutMissionControllerSelectBossAgentAuthorityBroadcast
    {
        /// <summary>
        /// __result is the agent the original method picked; it is read after the original runs, so
        /// the broadcast carries the host's actual choice.
        /// </summary>
        private static void Postfix(Agent __result)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;
            // If the host's own hero is dead, the client drives the boss conversation locally,
            // so no boss dialog start is broadcast.
            if (HideoutStageSyncSelectBossGuard.IsLocalHostHeroDead())
            {
                DiagnosticLog2.Info("[HIDEOUT STAGE] SelectBossAgent broadcast skipped: host hero dead -> client will drive boss conversation locally");
                return;
            }
            // -1 is sent when no boss agent was selected, so the client still receives a dialog
            // start with no boss.
            int bossIndex = __result != null ? __result.Index : -1;
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastBossDialogStart(false, bossIndex);
        }
    }

    [HarmonyPatch(typeof(HideoutAmbushMissionController), "SelectBossAgent")]
    internal static class HideoutAmbushMissionControllerSelectBossAgentAuthorityBroadcast
    {
        /// <summary>
        /// Mirrors the non-ambush boss selection broadcast with the ambush flag set to true.
        /// </summary>
        private static void Postfix(Agent __result)
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;
            if (HideoutStageSyncSelectBossGuard.IsLocalHostHeroDead())
            {
                DiagnosticLog2.Info("[HIDEOUT STAGE/AMBUSH] SelectBossAgent broadcast skipped: host hero dead -> client will drive boss conversation locally");
                return;
            }
            int bossIndex = __result != null ? __result.Index : -1;
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastBossDialogStart(true, bossIndex);
        }
    }

    /// <summary>
    /// Shared "is the local host hero dead?" predicate. Used by the SelectBossAgent start-of-
    /// -dialog broadcasts so the host does not push a BossDialogStart while the host's own hero
    /// is dead. A missing main hero, or one without an agent in the mission, counts as dead.
    /// </summary>
    internal static class HideoutStageSyncSelectBossGuard
    {
        /// <summary>
        /// Returns true when there is no main hero, or when no agent in the current mission carries
        /// the main hero. Returns false when there is no mission or when the check throws, so the
        /// broadcast goes ahead in those cases.
        /// </summary>
        public static bool IsLocalHostHeroDead()
        {
            try
            {
                Hero hostHero = Hero.MainHero;
                if (hostHero == null) return true;

                Mission mission = Mission.Current;
                if (mission == null) return false;

                foreach (Agent agent in mission.Agents)
                {
                    // Agents whose character is not a CharacterObject are skipped.
                    CharacterObject character = agent?.Character as CharacterObject;
                    if (character == null || character.HeroObject != hostHero)
                        continue;
                    // The first agent found for the host hero decides the result; an inactive
                    // agent counts as dead.
                    return !agent.IsActive();
                }
                return true;
            }
            catch
            {
                // Any exception is treated as alive, so a failed check does not suppress the
                // host's broadcast.
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(HideoutMissionController), "StartBossFightBattleMode")]
    // Hideout BOSS mode-entry authority: when the host leaves the boss dialog for the battle,
    // the client is told to end its boss dialog as well.
    internal static class HideoutMissionControllerStartBossFightBattleModeAuthorityBroadcast
    {
        private static void Postfix()
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastBossDialogEnd(false);
        }
    }

    [HarmonyPatch(typeof(HideoutAmbushMissionController), "StartBossFightBattleMode")]
    internal static class HideoutAmbushMissionControllerStartBossFightBattleModeAuthorityBroadcast
    {
        /// <summary>
        /// Ambush counterpart of the battle-mode dialog end; the client also closes its boss
        /// dialog.
        /// </summary>
        private static void Postfix()
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastBossDialogEnd(true);
        }
    }

    // Ambush battle-start authority. The host broadcasts which reinforcement area last
    // triggered for the current spNative battle (-1 when none matches) so the client can
    // follow the host's ambush spawn.
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "ChangeHideoutMissionModeToBattle")]
    internal static class HideoutAmbushMissionControllerBattleStartAuthorityBroadcast
    {
        private static void Postfix()
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;

            // A null battle id becomes an empty string so the comparison below stays defined.
            string battleId = CoopSession.SpNativeBattleId ?? "";
            // The recorded area is only trusted when it was stored for this same battle; a stale
            // entry from an earlier battle yields -1.
            int area = HideoutAmbushReinforcementContext.LastTriggeredBattleId == battleId
                ? HideoutAmbushReinforcementContext.LastTriggeredAreaIndex
                : -1;
            DiagnosticLog2.Info("[HOST SPNATIVE HIDEOUT REINF] ambush battle-start broadcast battleId=" + battleId
                    + $" area={area}");
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastAmbushBattleStart(area);
        }
    }

    [HarmonyPatch(typeof(HideoutMissionController), "StartBossFightDuelMode")]
    internal static class HideoutMissionControllerStartBossFightDuelModeAuthorityBroadcast
    {
        private static void Postfix()
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;

            // Reuse the same boss-dialog end marker ONLY (no new wire opcode): the client closes
            // its defeat/boss dialog when the combat-mode transition begins.
            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastBossDialogEnd(false);
        }
    }

    // Ambush variant of the duel-mode host->client authority broadcast.
    [HarmonyPatch(typeof(HideoutAmbushMissionController), "StartBossFightDuelMode")]
    internal static class HideoutAmbushMissionControllerStartBossFightDuelModeAuthorityBroadcast
    {
        /// <summary>
        /// Ambush counterpart: the duel start also reuses the boss-dialog end marker.
        /// </summary>
        private static void Postfix()
        {
            if (!CoopSession.IsHost || !CoopSession.InSpNativeBattle)
                return;

            SpNativeBattle.HideoutStageSyncBehavior.Instance?.BroadcastBossDialogEnd(true);
        }
    }

    // SandBox.Missions.StealthFailCounterMissionLogic ticks on every peer during stealth
    // hideout missions. On a client in a co-op hideout ambush its local stealth read can
    // diverge from the host's and fail the mission on its own, so the client's tick and
    // alarm handling are suppressed there and the host stays the only peer that can detect
    // a stealth failure.
    [HarmonyPatch(typeof(StealthFailCounterMissionLogic), "OnMissionTick")]
    internal static class StealthFailCounterClientSuppressTickPatch
    {
        /// <summary>
        /// Returning false skips the original tick. Only a client in an active hideout ambush is
        /// affected; the host and other missions run normally.
        /// </summary>
        private static bool Prefix()
        {
            if (!CoopSession.IsClient) return true;
            if (!IsCoopAmbushMission()) return true;
            return false;
        }

        /// <summary>
        /// Shared by the tick, alarm and host abort patches, so all three agree on when a co-op
        /// ambush is active.
        /// </summary>
        internal static bool IsCoopAmbushMission()
        {
            return HideoutMissionChecks.IsHideoutAmbushActive();
        }
    }

    [HarmonyPatch(typeof(StealthFailCounterMissionLogic), "OnAgentAlarmedStateChanged")]
    internal static class StealthFailCounterClientSuppressAlarmPatch
    {
        /// <summary>
        /// Alarm changes are dropped on the client for the same reason as the tick, so no local
        /// alarm can start a client-side failure.
        /// </summary>
        private static bool Prefix()
        {
            if (!CoopSession.IsClient) return true;
            if (!StealthFailCounterClientSuppressTickPatch.IsCoopAmbushMission()) return true;

            return false;
        }
    }

    // Host-side counterpart to StealthFailCounterClientSuppressTickPatch. When the host's stealth
    // fail popup is about to show during a co-op hideout ambush, a battle abort is broadcast so
    // the client (whose fail counter is suppressed) tears down in sync.
    [HarmonyPatch(typeof(StealthFailCounterMissionLogic), "ShowMissionFailedPopup")]
    internal static class StealthFailCounterHostAbortBroadcastPatch
    {
        /// <summary>
        /// A prefix, so the abort goes out before the host's popup logic runs.
        /// </summary>
        private static void Prefix()
        {
            if (!CoopSession.IsHost) return;
            if (!StealthFailCounterClientSuppressTickPatch.IsCoopAmbushMission()) return;

            try
            {
                DiagnosticLog2.Info("[HOST SPNATIVE HIDEOUT] stealth compromised (sneak-in failed) -> "
                        + "broadcasting battle abort so the client (its fail counter is "
                        + "suppressed) tears down in sync");
                SpNativeBattle.SpNativeBattleBehavior.BroadcastBattleAbort(
                    CoopSession.SpNativeBattleId, "host stealth compromised (sneak-in failed)");
            }
            catch (Exception e)
            {
                DiagnosticLog2.Info("[HOST SPNATIVE HIDEOUT] stealth compromised abort broadcast failed: "
                        + e.GetBaseException().Message);
                // The exception is logged and then rethrown, so a failed broadcast still
                // propagates out of the popup call rather than being hidden.
                throw;
            }
        }
    }
}
