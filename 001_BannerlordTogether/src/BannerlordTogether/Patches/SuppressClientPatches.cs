/*
 * Harmony patches that keep a co-op client, and in places a spectator, from running campaign and
 * battle logic that the host owns. They also hold or block host-side map-event and raid processing
 * for mirrored raids. Most are prefixes whose false result skips the game method, and the
 * RegisterEvents prefixes stop a behavior from hooking its campaign events at all. The raid and
 * map-event prefixes ask ActiveHostSpNativeMapEventUpdateSuppressor, which consults
 * RaidSyncBehavior.Instance and throttles its logs, and they time each decision with PerfProbe.
 * The time-control patches force the campaign speed to follow the session's pause and fast-forward
 * state, and they route map-bar speed clicks through CoopSubModule commands.
 */
using System;
using System.Linq;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.Screens;

namespace BannerlordTogether.Patches;

// Suppress romance, aging, and companion behaviors on client.

[HarmonyPatch(typeof(AgingCampaignBehavior), "RegisterEvents")]
internal static class SuppressClientAgingBehaviorPatch
{
    /// <summary>
    /// Skipping RegisterEvents means none of this behavior's event handlers are subscribed on the
    /// client, so they never fire there.
    /// </summary>
    private static bool Prefix() => !CoopSession.IsClient;
}

[HarmonyPatch(typeof(RomanceCampaignBehavior), "RegisterEvents")]
internal static class SuppressClientRomanceBehaviorPatch
{
    private static bool Prefix() => !CoopSession.IsClient;
}

[HarmonyPatch(typeof(CompanionsCampaignBehavior), "RegisterEvents")]
internal static class SuppressClientCompanionsBehaviorPatch
{
    private static bool Prefix() => !CoopSession.IsClient;
}

[HarmonyPatch(typeof(MarriageOfferCampaignBehavior), "RegisterEvents")]
internal static class SuppressClientMarriageOfferBehaviorPatch
{
    private static bool Prefix() => !CoopSession.IsClient;
}

// Suppress sally-out behavior on client.
[HarmonyPatch(typeof(SallyOutsCampaignBehavior), "RegisterEvents")]
internal static class SuppressClientSallyOutPatch
{
    private static bool Prefix() => !CoopSession.IsClient;
}

// Suppress desertion evaluation on the client.
[HarmonyPatch(typeof(DesertionCampaignBehavior), "DailyTickParty")]
internal static class SuppressClientAiPartyDesertionPatch
{
    /// <summary>
    /// The parameter name must match the original's for Harmony to inject it. On a non-client every
    /// party is evaluated; on a client only the main party is.
    /// </summary>
    private static bool Prefix(MobileParty mobileParty)
    {
        if (!CoopSession.IsClient)
            return true;

        // Keep the local player authoritative; every other party is left alone.
        return mobileParty.IsMainParty;
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.MapEvents.MapEvent), "Update")]
internal static class SuppressMirroredRaidMapEventUpdatePatch
{
    /// <summary>
    /// Despite the class name, this prefix guards every MapEvent.Update, and the suppressor decides
    /// which ones to hold.
    /// </summary>
    private static bool Prefix(TaleWorlds.CampaignSystem.MapEvents.MapEvent __instance)
    {
        // The timestamp is taken before the decision, so PerfProbe records the cost of the check
        // whichever way it goes; the boolean argument records whether the update was suppressed.
        long entryTick = Diagnostics.PerfProbe.StartTimestamp();
        if (!ActiveHostSpNativeMapEventUpdateSuppressor.ShouldSuppressMapEventUpdate(__instance))
        {
            Diagnostics.PerfProbe.RecordSuppression(entryTick, "map-event-guards", "RaidMapEvent.Update", false, "");
            return true;
        }

        Diagnostics.PerfProbe.RecordSuppression(entryTick, "map-event-guards", "RaidMapEvent.Update", true, "");
        return false;
    }
}

/// <summary>
/// Makes the suppression decisions for map-event and raid updates. A mirrored-raid check runs first
/// and suppresses without logging; only then is the active host hold checked, and that path logs at
/// most once per second per method.
/// </summary>
internal static class ActiveHostSpNativeMapEventUpdateSuppressor
{
    /// <summary>
    /// Starting at MinValue makes the first suppression log immediately; the two timestamps are
    /// separate, so map-event and raid logs throttle independently.
    /// </summary>
    private static DateTime _nextActiveMapEventUpdateLogUtc = DateTime.MinValue;
    private static DateTime _nextActiveRaidUpdateLogUtc = DateTime.MinValue;

    internal static bool ShouldSuppressMapEventUpdate(TaleWorlds.CampaignSystem.MapEvents.MapEvent mapEvent)
    {
        // Comparing with true treats a missing RaidSyncBehavior instance as "do not suppress".
        if (RaidSyncBehavior.Instance?.ShouldSuppressMirroredHostRaidMapEvent(mapEvent) == true)
            return true;

        // A null instance or a false answer both make the update run.
        if (RaidSyncBehavior.Instance?.ShouldSuppressActiveHostSpNativeMapEventUpdate(mapEvent) != true)
            return false;

        // Throttle example: a suppression at t=0 logs and sets the next log time to t=1s, and one
        // at t=0.5s still returns true but writes nothing.
        if (DateTime.UtcNow >= _nextActiveMapEventUpdateLogUtc)
        {
            _nextActiveMapEventUpdateLogUtc = DateTime.UtcNow.AddSeconds(1);
            // The null-conditional chains write "none" into the log when the map event, its type
            // or its settlement is missing.
            DiagnosticLog2.Raid(
                "[HOST SPNATIVE MAP EVENT HOLD] suppressed active map-event update mapEvent=" +
                (mapEvent?.StringId ?? "none") +
                " type=" + ((mapEvent != null ? mapEvent.EventType.ToString() : null) ?? "none") +
                " settlement=" + (mapEvent?.MapEventSettlement?.StringId ?? "none"));
        }

        return true;
    }

    /// <summary>
    /// Mirrors ShouldSuppressMapEventUpdate for the raid component but asks the consequences-based
    /// and raid-specific questions. A null component gives a null map event, which is passed on to
    /// RaidSyncBehavior as is.
    /// </summary>
    internal static bool ShouldSuppressRaidUpdate(
        TaleWorlds.CampaignSystem.MapEvents.RaidEventComponent component)
    {
        TaleWorlds.CampaignSystem.MapEvents.MapEvent? raidMapEvent =
            component?.MapEvent;
        if (RaidSyncBehavior.Instance?.ShouldSuppressMirroredHostRaidConsequences(
                raidMapEvent) == true)
            return true;

        if (RaidSyncBehavior.Instance?.ShouldSuppressActiveHostSpNativeRaidUpdate(
                raidMapEvent) != true)
            return false;

        // Throttled separately from the map-event log by its own timestamp.
        if (DateTime.UtcNow >= _nextActiveRaidUpdateLogUtc)
        {
            _nextActiveRaidUpdateLogUtc = DateTime.UtcNow.AddSeconds(1);
            DiagnosticLog2.Raid(
                "[HOST SPNATIVE RAID HOLD] suppressed active raid update settlement=" +
                (component?.MapEventSettlement?.StringId ?? "none") +
                " mapEvent=" + (raidMapEvent?.StringId ?? "none"));
        }

        return true;
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.MapEvents.RaidEventComponent), "Update")]
internal static class SuppressMirroredRaidUpdatePatch
{
    /// <summary>
    /// finish is the original's ref parameter, and the name must match for Harmony to bind it.
    /// </summary>
    private static bool Prefix(
        TaleWorlds.CampaignSystem.MapEvents.RaidEventComponent __instance,
        ref bool finish)
    {
        long entryTick = Diagnostics.PerfProbe.StartTimestamp();
        if (!ActiveHostSpNativeMapEventUpdateSuppressor.ShouldSuppressRaidUpdate(__instance))
        {
            Diagnostics.PerfProbe.RecordSuppression(entryTick, "map-event-guards", "RaidEventComponent.Update", false, "");
            return true;
        }

        // The original body does not run, so finish is cleared here to make the caller see the
        // raid as not finished.
        finish = false;
        // This log is written on every suppressed call, in addition to the suppressor's throttled
        // log.
        DiagnosticLog2.Raid("[RAID] Host: suppressed raid update settlement=" +
                        (__instance.MapEventSettlement?.StringId ?? "none") +
                        " mapEvent=" + (((TaleWorlds.CampaignSystem.MapEvents.MapEventComponent)__instance).MapEvent?.StringId ?? "none"));
        Diagnostics.PerfProbe.RecordSuppression(entryTick, "map-event-guards", "RaidEventComponent.Update", true, "");
        return false;
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.MapEvents.RaidEventComponent), "OnBeforeFinalize")]
internal static class SuppressMirroredRaidFinalizePatch
{
    /// <summary>
    /// Finalize is blocked only for mirrored raids; the active host hold does not apply here, so a
    /// held but non-mirrored raid still finalizes.
    /// </summary>
    private static bool Prefix(TaleWorlds.CampaignSystem.MapEvents.RaidEventComponent __instance)
    {
        if (RaidSyncBehavior.Instance?.ShouldSuppressMirroredHostRaidConsequences(__instance.MapEvent) != true)
            return true;

        DiagnosticLog2.Raid("[RAID] Host: suppressed mirrored raid finalize settlement=" +
                        (__instance.MapEventSettlement?.StringId ?? "none") +
                        " mapEvent=" + (__instance.MapEvent?.StringId ?? "none"));
        return false;
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.MapEvents.MapEvent), "FinishBattle")]
internal static class SuppressMirroredRaidFinishBattlePatch
{
    /// <summary>
    /// FinishBattle, FinishBattleAndKeepSiegeEvent and FinalizeEvent share this predicate, so a
    /// mirrored raid map event never finishes or finalizes locally. A null RaidSyncBehavior
    /// instance lets all three run.
    /// </summary>
    private static bool Prefix(TaleWorlds.CampaignSystem.MapEvents.MapEvent __instance)
    {
        return RaidSyncBehavior.Instance?.ShouldSuppressMirroredHostRaidMapEvent(__instance) != true;
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.MapEvents.MapEvent), "FinishBattleAndKeepSiegeEvent")]
internal static class SuppressMirroredRaidFinishBattleAndKeepSiegeEventPatch
{
    private static bool Prefix(TaleWorlds.CampaignSystem.MapEvents.MapEvent __instance)
    {
        return RaidSyncBehavior.Instance?.ShouldSuppressMirroredHostRaidMapEvent(__instance) != true;
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.MapEvents.MapEvent), "FinalizeEvent")]
internal static class SuppressMirroredRaidFinalizeEventPatch
{
    private static bool Prefix(TaleWorlds.CampaignSystem.MapEvents.MapEvent __instance)
    {
        return RaidSyncBehavior.Instance?.ShouldSuppressMirroredHostRaidMapEvent(__instance) != true;
    }
}

/// <summary>
/// Throttles merged-siege defender-drift logs per hook, target and settlement, at most one line
/// every 10 seconds for each key.
/// </summary>
internal static class SuppressClientMergedSiegeDefenderDriftLog
{
    private static readonly System.Collections.Generic.Dictionary<string, DateTime>
        NextLogUtcByKey = new(StringComparer.Ordinal);

    internal static void Log(
        string hook,
        string target,
        string settlementId,
        string reason)
    {
        // The key concatenates the three parts with '|' and is compared ordinally.
        string key = hook + "|" + target + "|" + settlementId;
        DateTime now = DateTime.UtcNow;
        // The check and the update of the next time happen under one lock, so only one concurrent
        // caller per key wins a given window. Example: the same key logs at t=0, is dropped at
        // t=5s and logs again at t=10s.
        lock (NextLogUtcByKey)
        {
            if (NextLogUtcByKey.TryGetValue(key, out DateTime next) &&
                now < next)
                return;

            NextLogUtcByKey[key] = now.AddSeconds(10.0);
        }

        DiagnosticLog2.MergedSiege(
            "[MERGED SIEGE] Client: suppressed defender drift hook=" + hook +
            " target=" + target +
            " settlement=" + settlementId +
            " reason=" + reason);
    }
}

// Siege start/end events are not dispatched on the client, nor for ghost besieger parties.
[HarmonyPatch(typeof(CampaignEventDispatcher), "OnSiegeEventStarted")]
internal static class SuppressClientSiegeEventBehaviorPatch
{
    /// <summary>
    /// On a client the dispatch is always skipped. Elsewhere it is skipped only when the besieger's
    /// leader party is listed in CoopSession.GhostPartyIds. A null siege event or leader lets it
    /// through.
    /// </summary>
    private static bool Prefix(TaleWorlds.CampaignSystem.Siege.SiegeEvent siegeEvent)
    {
        if (CoopSession.IsClient) return false;

        TaleWorlds.CampaignSystem.Party.MobileParty? besiegerParty =
            siegeEvent?.BesiegerCamp?.LeaderParty;
        return besiegerParty == null ||
               !CoopSession.GhostPartyIds.Contains(besiegerParty.StringId);
    }
}

[HarmonyPatch(typeof(CampaignEventDispatcher), "OnSiegeEventEnded")]
internal static class SuppressClientSiegeEventEndedPatch
{
    /// <summary>
    /// Uses the same rule as the started event, so start and end dispatch stay paired for any given
    /// siege.
    /// </summary>
    private static bool Prefix(TaleWorlds.CampaignSystem.Siege.SiegeEvent siegeEvent)
    {
        if (CoopSession.IsClient) return false;

        TaleWorlds.CampaignSystem.Party.MobileParty? besiegerParty =
            siegeEvent?.BesiegerCamp?.LeaderParty;
        return besiegerParty == null ||
               !CoopSession.GhostPartyIds.Contains(besiegerParty.StringId);
    }
}

[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Siege.SiegeEvent), "Tick")]
internal static class SuppressNonOwnerSiegeTickPatch
{
    /// <summary>
    /// SiegeEvent.Tick rules: with no leader, only a non-client ticks. A host skips sieges led by
    /// ghost parties. A client skips while its merged siege for that settlement is waiting, and
    /// otherwise runs only the siege its own main party leads. Example: a client besieging with its
    /// main party and not waiting ticks; a client beside another party's siege does not.
    /// </summary>
    private static bool Prefix(TaleWorlds.CampaignSystem.Siege.SiegeEvent __instance)
    {
        var besiegerParty = __instance?.BesiegerCamp?.LeaderParty;
        if (besiegerParty == null)
        {
            return !CoopSession.IsClient;
        }

        if (CoopSession.IsHost &&
            CoopSession.GhostPartyIds.Contains(besiegerParty.StringId))
        {
            return false;
        }

        if (CoopSession.IsClient)
        {
            string settlementId =
                __instance?.BesiegedSettlement?.StringId ?? string.Empty;
            if (SiegeSyncBehavior.Instance?.IsClientMergedSiegeWaiting(
                    settlementId) == true)
                return false;

            if (!ReferenceEquals(besiegerParty, MobileParty.MainParty))
                return false;
        }

        return true;
    }
}

// Suppress ranged siege projectile spawning on the client.
[HarmonyPatch(typeof(TaleWorlds.MountAndBlade.RangedSiegeWeapon), "ShootProjectile")]
internal static class SuppressClientSiegeProjectilePatch
{
    /// <summary>
    /// Looked up once by reflection as a non-public instance field. If it is not found this stays
    /// null, and the clear below is skipped.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? LastShooterAgentField =
        typeof(TaleWorlds.MountAndBlade.RangedSiegeWeapon)
            .GetField("LastShooterAgent",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// Counts suppressed shots so that the first 20 are logged and after that only every 60th (60,
    /// 120, ...), leaving shots 21 to 59 silent.
    /// </summary>
    private static int _logCount;

    private static bool Prefix(TaleWorlds.MountAndBlade.RangedSiegeWeapon? __instance)
    {
        // Suppression needs all three conditions: an SP-native battle, a client or spectator, and
        // a mission that has either siege-engine logic or a siege deployment controller.
        if (!CoopSession.InSpNativeBattle) return true;
        if (!CoopSession.IsClient && !CoopSession.IsSpectator) return true;
        if (TaleWorlds.MountAndBlade.Mission.Current?.GetMissionBehavior<
                TaleWorlds.MountAndBlade.MissionSiegeEnginesLogic>() == null &&
            TaleWorlds.MountAndBlade.Mission.Current?.GetMissionBehavior<
                TaleWorlds.MountAndBlade.SiegeDeploymentMissionController>() == null)
            return true;

        _logCount++;
        if (_logCount <= 20 || _logCount % 60 == 0)
        {
            DiagnosticLog2.File(
                "[CLIENT SPNATIVE SIEGE PROJECTILE] suppressed local ShootProjectile " +
                $"id={__instance?.Id.Id ?? -1} createdAtRuntime={(__instance?.Id.CreatedAtRuntime.ToString() ?? "?")} " +
                $"state={(__instance?.State.ToString() ?? "?")}");
        }

        // The weapon's last shooter is cleared before the shot is skipped. A reflection exception
        // is caught and logged, so the prefix still returns false.
        try { LastShooterAgentField?.SetValue(__instance, null); } catch (System.Exception debugEx)
        {
            DiagnosticLog2.File("[CLIENT SPNATIVE SIEGE PROJECTILE] failed clearing LastShooterAgent " +
                     $"id={__instance?.Id.Id ?? -1}: {debugEx.GetType().Name}: {debugEx.Message}");
        }
        return false;
    }
}

[HarmonyPatch(typeof(TaleWorlds.MountAndBlade.Mission), "OnAgentShootMissile")]
internal static class SuppressClientMissilePatch
{
    /// <summary>
    /// For a client or spectator in an SP-native battle, only the local main agent's missiles go
    /// through, and even those are dropped while it is pseudo-dead. Every other agent's missile is
    /// skipped. A null shooter is let through.
    /// </summary>
    private static bool Prefix(TaleWorlds.MountAndBlade.Agent shooterAgent)
    {
        if (!CoopSession.IsClient && !CoopSession.IsSpectator) return true;

        if (!CoopSession.InSpNativeBattle) return true;

        if (shooterAgent == null) return true;

        // Allow the local player's own missiles (arrows from player).
        var mission = TaleWorlds.MountAndBlade.Mission.Current;
        if (mission != null && mission.MainAgent == shooterAgent)
        {
            if (BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior
                    .Instance?.IsLocalMainPseudoDead == true)
            {
                // While the local main agent is pseudo-dead its missiles are dropped.
                return false;
            }

            return true;
        }

        return false;
    }
}

// Coerce the campaign time control mode to the session's pause/fast-forward state.
[HarmonyPatch(typeof(Campaign), "TimeControlMode", MethodType.Setter)]
internal class TimeControlModePatch
{
    /// <summary>
    /// A setter prefix with a ref value rewrites what is assigned, and it returns nothing, so the
    /// setter always runs with the coerced value. A pending battle link forces Stop before any
    /// other rule.
    /// </summary>
    private static void Prefix(ref CampaignTimeControlMode value)
    {
        if (CoopSession.BattleLinkPending)
        {
            value = CampaignTimeControlMode.Stop;
            return;
        }

        if (CoopSession.IsHost)
        {
            if (CoopSession.IsPaused)
                value = CampaignTimeControlMode.Stop;
            else if (CoopSession.IsFastForward)
                value = CampaignTimeControlMode.UnstoppableFastForward;
            else
                value = CampaignTimeControlMode.UnstoppablePlay;
            return;
        }

        // This branch applies to every caller that isn't the host, including when neither session
        // flag is set. It maps the modes the same way as the host branch: a request such as Stop
        // while the session isn't paused becomes UnstoppablePlay.
        if (CoopSession.IsPaused)
            value = CampaignTimeControlMode.Stop;
        else if (CoopSession.IsFastForward)
            value = CampaignTimeControlMode.UnstoppableFastForward;
        else if (value != CampaignTimeControlMode.UnstoppablePlay)
            value = CampaignTimeControlMode.UnstoppablePlay;
    }
}

// Map-bar time speed changes go through the co-op time control commands.
[HarmonyPatch(typeof(TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapBar.MapTimeControlVM), "ExecuteTimeControlChange")]
internal class MapTimeControlVMExecuteTimeControlChangePatch
{
    /// <summary>
    /// On a client the speed is sent as a command, and the local change is always skipped. On the
    /// host the original runs only if TryApplyHostTimeControlCommand returns false. Outside a
    /// session the original runs untouched.
    /// </summary>
    private static bool Prefix(int selectedTimeSpeed)
    {
        if (CoopSession.IsClient)
        {
            CoopSubModule.TrySendClientTimeControlCommand(selectedTimeSpeed, "ClientMapBar", false, false, false);
            return false;
        }

        if (!CoopSession.IsHost)
            return true;

        return !CoopSubModule.TryApplyHostTimeControlCommand(selectedTimeSpeed, "Host", false, false, true);
    }
}

internal static class WorldPartySuppressionHelper
{
    /// <summary>
    /// Shared predicate for the villager and patrol patches; currently it is just the client flag.
    /// </summary>
    internal static bool ShouldSuppressAllClientWorldPartyMutation() =>
        CoopSession.IsClient;

    /// <summary>
    /// True only for a party whose component is a caravan with a non-null owner other than the main
    /// hero. A null party, a caravan with no owner or the player's own caravan all give false.
    /// </summary>
    internal static bool IsNpcCaravan(MobileParty? party) =>
        party?.PartyComponent is TaleWorlds.CampaignSystem.Party.PartyComponents.CaravanPartyComponent
        {
            Owner: not null
        } caravan &&
        caravan.Owner != TaleWorlds.CampaignSystem.Hero.MainHero;

    internal static bool MapEventHasNpcCaravan(
        TaleWorlds.CampaignSystem.MapEvents.MapEvent? mapEvent)
    {
        // Comparing with true makes a null event or a null party list count as having no NPC
        // caravan. Only mobile parties are checked.
        return mapEvent?.InvolvedParties?.Any(
            p => p.IsMobile && IsNpcCaravan(p.MobileParty)) == true;
    }
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "DailyTickSettlement")]
internal static class SuppressClientPatrolDailyTickSettlementPatch
{
    /// <summary>
    /// Each PatrolPartiesCampaignBehavior handler patched below is skipped on a client through the
    /// same helper.
    /// </summary>
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "OnSettlementOwnerChangedEvent")]
internal static class SuppressClientPatrolOwnerChangedPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "OnNewGameCreated")]
internal static class SuppressClientPatrolNewGamePatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "AiHourlyTick")]
internal static class SuppressClientPatrolAiHourlyPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "SettlementEntered")]
internal static class SuppressClientPatrolSettlementEnteredPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "OnSettlementLeft")]
internal static class SuppressClientPatrolSettlementLeftPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "MobilePartyDestroyed")]
internal static class SuppressClientPatrolPartyDestroyedPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "MobilePartyCreated")]
internal static class SuppressClientPatrolPartyCreatedPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "HourlyTickParty")]
internal static class SuppressClientPatrolHourlyTickPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(PatrolPartiesCampaignBehavior), "OnBuildingLevelChanged")]
internal static class SuppressClientPatrolBuildingChangedPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

/// <summary>
/// These two hourly villager handlers complete the client suppression of VillagerCampaignBehavior
/// together with the villager patches defined elsewhere.
/// </summary>
[HarmonyPatch(typeof(VillagerCampaignBehavior), "HourlyTickSettlement")]
internal static class SuppressClientVillagerHourlySettlementPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}

[HarmonyPatch(typeof(VillagerCampaignBehavior), "HourlyTickParty")]
internal static class SuppressClientVillagerHourlyPartyPatch
{
    private static bool Prefix() => !WorldPartySuppressionHelper.ShouldSuppressAllClientWorldPartyMutation();
}
