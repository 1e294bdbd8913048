using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Marriage;
using BannerlordTogether.Packets;
using BannerlordTogether.Testing;
using BannerlordTogether.Patches;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.Missions.Handlers;
using TaleWorlds.MountAndBlade.Source.Missions.Handlers;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        private static bool HandleCommand(TestCommandPacket request, out OperationStatus result)
        {
            var campaign = TaleWorlds.CampaignSystem.Campaign.Current;
            if (campaign == null)
            {
                result = Fail("campaign not loaded");
                return false;
            }

            switch (request.Key)
            {
                case "time_hours":
                    var campaignTime = TaleWorlds.CampaignSystem.CampaignTime.Now;
                    result = Ok((float)campaignTime.ToHours);
                    return true;
                case "time_control_mode":
                    TaleWorlds.CampaignSystem.CampaignTimeControlMode mode = campaign.TimeControlMode;
                    result = Ok((int)mode, mode.ToString());
                    return true;
                case "save_resync_completed":
                    var checkDepth = SaveTransferCoordinator.GetLastCompletedEpoch();
                    result = Ok(checkDepth > 0 ? 1 : 0, checkDepth.ToString(CultureInfo.InvariantCulture));
                    return true;
                case "battle_out_of_order_observed":
                    if (!BattleSyncBehavior.TryGetLifecycleDiagnostics(
                        out int outOfOrderObserved,
                        out _,
                        out _))
                    {
                        result = Fail("battle sync behavior not active");
                        return false;
                    }

                    result = Ok(outOfOrderObserved);
                    return true;
                case "battle_out_of_order_recovered":
                    if (!BattleSyncBehavior.TryGetLifecycleDiagnostics(
                        out _,
                        out int outOfOrderRecovered,
                        out _))
                    {
                        result = Fail("battle sync behavior not active");
                        return false;
                    }

                    result = Ok(outOfOrderRecovered);
                    return true;
                case "battle_out_of_order_pending":
                    if (!BattleSyncBehavior.TryGetLifecycleDiagnostics(
                        out _,
                        out _,
                        out int outOfOrderPending))
                    {
                        result = Fail("battle sync behavior not active");
                        return false;
                    }

                    result = Ok(outOfOrderPending);
                    return true;
                case "battle_join_state_snapshot":
                    result = CompareBattleJoinSnapshot(request, false);
                    return result.Success;
                case "battle_join_state_verdict":
                    result = CompareBattleJoinSnapshot(request, true);
                    return result.Success;
                case "battle_join_state_takeover_result_status":
                    result = ResolveTakeoverResultStatus(request);
                    return result.Success;
                case "battle_join_state_ai_army_fixture_status":
                    result = ProbeBattleJoinState();
                    return result.Success;
                case "party_map_all_health_snapshot":
                    result = BuildComparisonResult(request, false);
                    return result.Success;
                case "party_map_all_health_verdict":
                    result = BuildComparisonResult(request, true);
                    return result.Success;
                case "realtime_pause_observed":
                    result = Ok(RealtimePauseTimer.IsRealtimePending() ? 1 : 0);
                    return true;
                case "e2e_unplanned_encounter_suppressions":
                    result = Ok(StartPartyEncounterPatch.E2EUnplannedEncounterSuppressions);
                    return true;
                case "e2e_unplanned_encounter_suppressions_nonzero":
                    var initSuppressions = StartPartyEncounterPatch.E2EUnplannedEncounterSuppressions;
                    result = Ok(initSuppressions > 0 ? 1 : 0, initSuppressions.ToString(CultureInfo.InvariantCulture));
                    return true;
                case "e2e_player_encounter_clear_after_unplanned_probe":
                    var currentPlayerEncounter = TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current;
                    result = Ok(currentPlayerEncounter == null && TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent == null ? 1 : 0);
                    return true;
                case "finance_caravan_split_send_count":
                    result = Ok(CoopFinanceSplitDiagnostics.CaravanSplitSendCount);
                    return true;
                case "finance_workshop_split_correction_count":
                    result = Ok(CoopFinanceSplitDiagnostics.WorkshopSplitCorrectionCount);
                    return true;
                case "harmony_bootstrap_complete":
                    result = Ok(CoopSubModule.HarmonyPatchBootstrapComplete ? 1 : 0);
                    return true;
                case "harmony_failed_patch_classes":
                    result = Ok(CoopSubModule.HarmonyFailedPatchClasses);
                    return true;
                case "harmony_failed_manual_patches":
                    result = Ok(CoopSubModule.HarmonyFailedManualPatches);
                    return true;
                case "harmony_focus_patch_applied":
                    result = Ok(CoopSubModule.HarmonyFocusPatchApplied ? 1 : 0);
                    return true;
                case "harmony_patched_patch_classes_nonzero":
                    var harmonyPatchedPatchClasses = CoopSubModule.HarmonyPatchedPatchClasses;
                    result = Ok(harmonyPatchedPatchClasses > 0 ? 1 : 0, harmonyPatchedPatchClasses.ToString(CultureInfo.InvariantCulture));
                    return true;
                case "harmony_replacement_methods_nonzero":
                    var harmonyReplacementMethods = CoopSubModule.HarmonyReplacementMethods;
                    result = Ok(harmonyReplacementMethods > 0 ? 1 : 0, harmonyReplacementMethods.ToString(CultureInfo.InvariantCulture));
                    return true;
                case "loading_window_guard_patch_applied":
                    result = Ok(LoadingWindowCrashGuard.IsInitializeFinalizerApplied() ? 1 : 0);
                    return true;
                case "loading_window_guard_swallow_count":
                    result = Ok(LoadingWindowCrashGuard.SwallowedCount);
                    return true;
                case "crafting_daily_order_maintenance_safe":
                    return ProbeDailyCraftingTick(out result);
                case "smithing_unlock_state":
                    return ProbeSmithingUnlockState(out result);
                case "smithing_primary_piece_state":
                    return ProbePrimaryPieceState(out result);
                case "smithing_reconstruct_crafted_item_probe":
                    return ProbeCraftedItemReplication(out result);
                case "smithing_resolves_test_craft":
                    return ResolveTestCraft(out result);
                case "settlement_claimant_no_mid_safe":
                    return ProbeRemoteClanSettlement(out result);
                case "lord_party_stale_shell_cleanup_safe":
                    return RunStaleEntityProbe(out result);
                case "lord_party_mirror_state":
                    result = ResolvePartyProbe(request.TargetId, request.AuxValue);
                    return true;
                case "player_encounter_active":
                    result = Ok(TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current == null ? 0 : 1);
                    return true;
                case "main_party_map_event":
                    result = Ok(TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent == null ? 0 : 1);
                    return true;
                case "local_village_raid_settlement_id":
                    result = Text(GetActiveRaidSettlementId());
                    return true;
                case "local_village_raid_side":
                    result = Text(MobileParty.MainParty?.Party?.MapEventSide?.MissionSide.ToString() ?? "");
                    return true;
                case "host_remote_client_raid_settlement_id":
                    result = Text(global::BannerlordTogether.CoopSession.IsHost
                        ? RaidSyncBehavior.Instance?.GetRemoteClientRaidSettlementIdForDebug() ?? ""
                        : "");
                    return true;
                case "host_remote_client_raid_role":
                    result = Text(global::BannerlordTogether.CoopSession.IsHost
                        ? RaidSyncBehavior.Instance?.GetRemoteClientRaidParticipantRoleForDebug() ?? ""
                        : "");
                    return true;
                case "ghost_raid_settlement_id":
                    result = Text(GetGhostRaidSettlementId());
                    return true;
                case "spnative_playerencounter_defeat_hazard":
                    result = Ok(IsEncounterBattleDecided(out var hazardReason) ? 1 : 0, hazardReason);
                    return true;
                case "spnative_client_mission_end_suppression":
                    var suppArmed = SpNativeEndWaitGate.AllFlags(true, true, false);
                    var suppAfterResult = SpNativeEndWaitGate.AllFlags(true, true, true);
                    var suppHost = SpNativeEndWaitGate.AllFlags(true, false, false);
                    var suppressionProved = suppArmed && suppAfterResult && !suppHost;
                    result = Ok(suppressionProved ? 1 : 0, $"preResult={suppArmed};afterResult={suppAfterResult};host={suppHost}");
                    return true;
                case "spnative_reward_reconciliation_final_counts":
                    result = ReportTroopCounts();
                    return result.Success;
                case "spnative_live_pending_ghost_merge":
                    result = Ok(BattleSyncBehavior.Instance?.HasPendingGhostMerge == true ? 1 : 0);
                    return true;
                case "spnative_live_merged_client_participating":
                    result = Ok(BattleSyncBehavior.Instance?.IsMergedClientParticipating == true ? 1 : 0);
                    return true;
                case "spnative_live_pending_or_merged_client":
                    var pending = BattleSyncBehavior.Instance?.HasPendingGhostMerge == true;
                    var merged = BattleSyncBehavior.Instance?.IsMergedClientParticipating == true;
                    result = Ok(pending || merged ? 1 : 0, $"pending={(pending ? 1 : 0)};merged={(merged ? 1 : 0)}");
                    return true;
                case "spnative_live_scene_active":
                    var sceneMission = Mission.Current;
                    var sceneInSpNative = CoopSession.InSpNativeBattle;
                    result = Ok(
                        sceneInSpNative && sceneMission != null ? 1 : 0,
                        $"inSpNative={(sceneInSpNative ? 1 : 0)};mission={(sceneMission != null ? 1 : 0)};missionName={sceneMission?.SceneName ?? ""}");
                    return true;
                case "spnative_live_deployment_started":
                    var deployMission = Mission.Current;
                    var deployInSpNative = CoopSession.InSpNativeBattle;
                    var deploymentStarted = deployInSpNative
                        && deployMission != null
                        && deployMission.Mode != MissionMode.Deployment;
                    result = Ok(
                        deploymentStarted ? 1 : 0,
                        $"role={(CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo")};"
                        + $"inSpNative={(deployInSpNative ? 1 : 0)};mission={(deployMission != null ? 1 : 0)};"
                        + $"mode={deployMission?.Mode.ToString() ?? "none"};scene={deployMission?.SceneName}");
                    return true;
                case "spnative_live_reinforcement_wave_count_at_least":
                    {
                        var minWaves = Math.Max(0, request.ExpectedInt);
                        var reinforcementBehavior = SpNativeBattleHostMissionBehavior.Instance;
                        var waveCount = reinforcementBehavior?.NativeReinforcementWaveCount
                            ?? SpNativeBattleHostMissionBehavior.LastObservedNativeReinforcementWaveCount;
                        var troopCount = reinforcementBehavior?.NativeReinforcementTroopCount
                            ?? SpNativeBattleHostMissionBehavior.LastObservedNativeReinforcementTroopCount;
                        var reinforcementDetail = reinforcementBehavior?.LastNativeReinforcementDetail;
                        if (string.IsNullOrWhiteSpace(reinforcementDetail))
                        {
                            reinforcementDetail = string.IsNullOrWhiteSpace(
                                SpNativeBattleHostMissionBehavior.LastObservedNativeReinforcementDetail)
                                ? "behavior=null"
                                : "lastObserved;" + SpNativeBattleHostMissionBehavior.LastObservedNativeReinforcementDetail;
                        }
                        result = Ok(
                            waveCount >= minWaves ? 1 : 0,
                            $"waves={waveCount};expected>={minWaves};troops={troopCount};{reinforcementDetail}");
                        return true;
                    }
                case "spnative_live_last_mission_open_guard_rejection":
                    result = Ok(
                        SpNativeBattleBehavior.E2ELastMissionOpenGuardRejected ? 1 : 0,
                        $"rejected={(SpNativeBattleBehavior.E2ELastMissionOpenGuardRejected ? 1 : 0)};"
                        + $"detail={SpNativeBattleBehavior.E2ELastMissionOpenGuardRejectionDetail}");
                    return true;
                case "spnative_client_live_siege_state_clear":
                    result = CaptureSpNativeState();
                    return true;
                case "spnative_client_keep_preflight_cleanup_observed":
                    result = VerifyKeepDefenderCleanup();
                    return true;
                case "spnative_live_siege_deployment_scene_active":
                    var siegeMission = Mission.Current;
                    var siegeInSpNative = CoopSession.InSpNativeBattle;
                    var siegeScene = siegeMission?.SceneName ?? "";
                    var hasSiegeDeploymentController = siegeMission?.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
                    var hasSiegeDeploymentHandler = siegeMission?.GetMissionBehavior<SiegeDeploymentHandler>() != null;
                    var hasSiegeEngines = siegeMission?.GetMissionBehavior<MissionSiegeEnginesLogic>() != null;
                    var fieldScene = siegeScene.StartsWith("battle_terrain", StringComparison.OrdinalIgnoreCase);
                    var proved = siegeInSpNative
                        && siegeMission != null
                        && hasSiegeDeploymentController
                        && hasSiegeDeploymentHandler
                        && hasSiegeEngines
                        && !fieldScene;
                    result = Ok(
                        proved ? 1 : 0,
                        $"inSpNative={(siegeInSpNative ? 1 : 0)};mission={(siegeMission != null ? 1 : 0)};"
                        + $"scene={siegeScene};fieldScene={(fieldScene ? 1 : 0)};"
                        + $"siegeDeployment={(hasSiegeDeploymentController ? 1 : 0)};"
                        + $"siegeDeploymentHandler={(hasSiegeDeploymentHandler ? 1 : 0)};"
                        + $"siegeEngines={(hasSiegeEngines ? 1 : 0)}");
                    return true;
                case "spnative_live_siege_deployment_preflight_status":
                    result = Text(SpNativeSiegeObjectSyncBehavior.E2ELastDeploymentPreflightStatus ?? "");
                    result.ObservedValue = SpNativeSiegeObjectSyncBehavior.E2ELastDeploymentPreflightDetail ?? "";
                    return true;
                case "spnative_live_siege_lords_hall_scene_active":
                    var lordsHallMission = Mission.Current;
                    var lordsHallInSpNative = CoopSession.InSpNativeBattle;
                    var lordsHallScene = lordsHallMission?.SceneName ?? "";
                    var hasLordsHallSiegeDeploymentController = lordsHallMission?.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
                    var hasLordsHallSiegeDeploymentHandler = lordsHallMission?.GetMissionBehavior<SiegeDeploymentHandler>() != null;
                    var hasLordsHallSiegeEngines = lordsHallMission?.GetMissionBehavior<MissionSiegeEnginesLogic>() != null;
                    var hasLordsHallController = lordsHallMission?.GetMissionBehavior<LordsHallFightMissionController>() != null;
                    var lordsHallFieldScene = lordsHallScene.StartsWith("battle_terrain", StringComparison.OrdinalIgnoreCase);
                    var lordsHallProved = lordsHallInSpNative
                        && lordsHallMission != null
                        && !hasLordsHallSiegeDeploymentController
                        && !hasLordsHallSiegeDeploymentHandler
                        && !lordsHallFieldScene
                        && (hasLordsHallController
                            || lordsHallScene.IndexOf("lord", StringComparison.OrdinalIgnoreCase) >= 0
                            || lordsHallScene.IndexOf("hall", StringComparison.OrdinalIgnoreCase) >= 0
                            || lordsHallScene.IndexOf("keep", StringComparison.OrdinalIgnoreCase) >= 0);
                    result = Ok(
                        lordsHallProved ? 1 : 0,
                        $"inSpNative={(lordsHallInSpNative ? 1 : 0)};mission={(lordsHallMission != null ? 1 : 0)};"
                        + $"scene={lordsHallScene};fieldScene={(lordsHallFieldScene ? 1 : 0)};"
                        + $"siegeDeployment={(hasLordsHallSiegeDeploymentController ? 1 : 0)};"
                        + $"siegeDeploymentHandler={(hasLordsHallSiegeDeploymentHandler ? 1 : 0)};"
                        + $"siegeEngines={(hasLordsHallSiegeEngines ? 1 : 0)};"
                        + $"lordsHallController={(hasLordsHallController ? 1 : 0)}");
                    return true;
                case "spnative_live_player_mount_pair_active":
                    var mountMission = Mission.Current;
                    var hostMounted = mountMission?.MainAgent;
                    Agent remoteMounted = null;
                    ushort remoteHostPartyId = 0;
                    if (CoopSession.IsHost)
                    {
                        remoteMounted = SpNativeBattleHostMissionBehavior.Instance?.ClientControlledAgent;
                    }
                    else if (CoopSession.IsClient)
                    {
                        SpNativeBattleClientMissionBehavior.Instance?.TryGetRemotePlayerAgent(out remoteMounted, out remoteHostPartyId);
                    }
                    var hostParts = hostMounted != null
                        && hostMounted.IsActive()
                        && hostMounted.HasMount
                        && hostMounted.MountAgent != null
                        && hostMounted.MountAgent.IsActive();
                    var remoteParts = remoteMounted != null
                        && remoteMounted.IsActive()
                        && remoteMounted.HasMount
                        && remoteMounted.MountAgent != null
                        && remoteMounted.MountAgent.IsActive();
                    var role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo";
                    result = Ok(
                        CoopSession.InSpNativeBattle && hostParts && remoteParts ? 1 : 0,
                        $"role={role};inSpNative={(CoopSession.InSpNativeBattle ? 1 : 0)};"
                        + $"localIdx={hostMounted?.Index.ToString(CultureInfo.InvariantCulture)};"
                        + $"localMounted={(hostParts ? 1 : 0)};localMountIdx={hostMounted?.MountAgent?.Index.ToString(CultureInfo.InvariantCulture) ?? ""};"
                        + $"remoteIdx={remoteMounted?.Index.ToString(CultureInfo.InvariantCulture)};"
                        + $"remoteHostIdx={remoteHostPartyId};remoteMounted={(remoteParts ? 1 : 0)};"
                        + $"remoteMountIdx={remoteMounted?.MountAgent?.Index.ToString(CultureInfo.InvariantCulture)}");
                    return true;
                case "spnative_hideout_scene_observed":
                    result = Ok(
                        SpNativeBattleBehavior.ClientHideoutSceneObserved ? 1 : 0,
                        $"observed={(SpNativeBattleBehavior.ClientHideoutSceneObserved ? 1 : 0)};scene={SpNativeBattleBehavior.ClientHideoutSceneObservedName}");
                    return true;
                case "spnative_hideout_client_hero_present":
                    {
                        var expectedGhostClientHeroId = CoopSession.GhostHeroStringId ?? "";
                        var hideoutClientHeroMission = Mission.Current;
                        var heroAgents = 0;
                        var heroMatches = 0;
                        if (hideoutClientHeroMission != null)
                        {
                            foreach (var a in (System.Collections.Generic.List<Agent>)hideoutClientHeroMission.Agents)
                            {
                                if (a == null || !a.IsHuman) continue;
                                var heroId = (a.Character as TaleWorlds.CampaignSystem.CharacterObject)?.HeroObject?.StringId;
                                if (string.IsNullOrEmpty(heroId)) continue;
                                heroAgents++;
                                if (!string.IsNullOrEmpty(expectedGhostClientHeroId) && heroId == expectedGhostClientHeroId) heroMatches++;
                            }
                        }
                        result = Ok(heroMatches > 0 ? 1 : 0, $"ghostHero={expectedGhostClientHeroId};mission={(hideoutClientHeroMission != null ? 1 : 0)};heroAgents={heroAgents};matches={heroMatches}");
                        return true;
                    }
                case "spnative_hideout_client_composition_clean":
                    {
                        var cleanOk = SpNativeBattleBehavior.ClientHideoutCompCaptured
                            && SpNativeBattleBehavior.ClientHideoutCompHostHeroes >= 1
                            && SpNativeBattleBehavior.ClientHideoutCompClientHeroes >= 1;
                        result = Ok(cleanOk ? 1 : 0,
                            $"captured={(SpNativeBattleBehavior.ClientHideoutCompCaptured ? 1 : 0)};"
                            + $"hostHeroes={SpNativeBattleBehavior.ClientHideoutCompHostHeroes};"
                            + $"clientHeroes={SpNativeBattleBehavior.ClientHideoutCompClientHeroes};"
                            + $"hostAgents={SpNativeBattleBehavior.ClientHideoutCompHostAgents};"
                            + $"clientAgents={SpNativeBattleBehavior.ClientHideoutCompClientAgents};"
                            + $"attackers={SpNativeBattleBehavior.ClientHideoutCompAttackers}");
                        return true;
                    }
                case "spnative_hideout_client_composition_loaded":
                    ParseIntPair(request.ExpectedString, out var minHostAgents, out var minHostHeroes);
                    ParseIntPair(request.AuxValue, out var minClientAgents, out var minClientHeroes);
                    var maxAttackersLoaded = minHostAgents + minClientAgents;
                    var loadedOk = SpNativeBattleBehavior.ClientHideoutCompCaptured
                        && SpNativeBattleBehavior.ClientHideoutCompHostAgents >= minHostAgents
                        && SpNativeBattleBehavior.ClientHideoutCompClientAgents >= minClientAgents
                        && SpNativeBattleBehavior.ClientHideoutCompHostHeroes >= minHostHeroes
                        && SpNativeBattleBehavior.ClientHideoutCompClientHeroes >= minClientHeroes
                        && SpNativeBattleBehavior.ClientHideoutCompAttackers <= maxAttackersLoaded;
                    result = Ok(loadedOk ? 1 : 0,
                        $"captured={(SpNativeBattleBehavior.ClientHideoutCompCaptured ? 1 : 0)};"
                        + $"hostAgents={SpNativeBattleBehavior.ClientHideoutCompHostAgents}(min{minHostAgents});"
                        + $"clientAgents={SpNativeBattleBehavior.ClientHideoutCompClientAgents}(min{minClientAgents});"
                        + $"hostHeroes={SpNativeBattleBehavior.ClientHideoutCompHostHeroes}(min{minHostHeroes});"
                        + $"clientHeroes={SpNativeBattleBehavior.ClientHideoutCompClientHeroes}(min{minClientHeroes});"
                        + $"attackers={SpNativeBattleBehavior.ClientHideoutCompAttackers}(max{maxAttackersLoaded})");
                    return true;
                case "spnative_hideout_stage_count":
                    var clientStages = HideoutStageSyncBehavior.ClientStagesApplied;
                    var hostStages = HideoutStageSyncBehavior.HostStagesBroadcast;
                    var stageMeasured = global::BannerlordTogether.CoopSession.IsHost ? hostStages : clientStages;
                    result = Ok(
                        stageMeasured,
                        $"role={(global::BannerlordTogether.CoopSession.IsHost ? "host" : "client")};"
                        + $"hostBroadcast={hostStages};clientApplied={clientStages};"
                        + $"observedCin={(HideoutStageSyncBehavior.ClientObservedCinematicStart ? 1 : 0)};"
                        + $"observedBossStart={(HideoutStageSyncBehavior.ClientObservedBossDialogStart ? 1 : 0)};"
                        + $"observedBossEnd={(HideoutStageSyncBehavior.ClientObservedBossDialogEnd ? 1 : 0)}");
                    return true;
                case "spnative_hideout_stage_kinds_observed":
                    var kindsOk = HideoutStageSyncBehavior.ClientObservedCinematicStart
                        && HideoutStageSyncBehavior.ClientObservedBossDialogStart
                        && HideoutStageSyncBehavior.ClientObservedBossDialogEnd;
                    result = Ok(
                        kindsOk ? 1 : 0,
                        $"cin={(HideoutStageSyncBehavior.ClientObservedCinematicStart ? 1 : 0)};"
                        + $"bossStart={(HideoutStageSyncBehavior.ClientObservedBossDialogStart ? 1 : 0)};"
                        + $"bossEnd={(HideoutStageSyncBehavior.ClientObservedBossDialogEnd ? 1 : 0)};"
                        + $"lastKind={HideoutStageSyncBehavior.ClientLastStageKind};"
                        + $"lastBossIdx={HideoutStageSyncBehavior.ClientLastBossAgentIndex};"
                        + $"lastAmbush={HideoutStageSyncBehavior.ClientLastIsAmbush};"
                        + $"regularCinematicStarts={HideoutStageSyncBehavior.ClientRegularAssaultCinematicStarts};"
                        + $"regularCinematicCallbacks={HideoutStageSyncBehavior.ClientRegularAssaultCinematicCallbacks};"
                        + $"regularCinematicFinishes={HideoutStageSyncBehavior.ClientRegularAssaultCinematicFinishes};"
                        + $"regularCinematicFailures={HideoutStageSyncBehavior.ClientRegularAssaultCinematicStartFailures}");
                    return true;
                case "spnative_hideout_regular_assault_cinematic_started":
                    {
                        var starts = HideoutStageSyncBehavior.ClientRegularAssaultCinematicStarts;
                        var callbacks = HideoutStageSyncBehavior.ClientRegularAssaultCinematicCallbacks;
                        var finishes = HideoutStageSyncBehavior.ClientRegularAssaultCinematicFinishes;
                        var failures = HideoutStageSyncBehavior.ClientRegularAssaultCinematicStartFailures;
                        var started = starts > 0 && callbacks > 0 && failures == 0;
                        result = Ok(
                            started ? 1 : 0,
                            $"starts={starts};callbacks={callbacks};finishes={finishes};failures={failures};"
                            + $"lastBossIdx={HideoutStageSyncBehavior.ClientLastBossAgentIndex};"
                            + $"lastAmbush={HideoutStageSyncBehavior.ClientLastIsAmbush};"
                            + $"stageApplied={HideoutStageSyncBehavior.ClientStagesApplied}");
                        return true;
                    }
                case "spnative_hideout_stage_lag_within_budget":
                    {
                        var lagSeconds = HideoutStageSyncBehavior.ClientLastLagCompensationSeconds;
                        var applied = HideoutStageSyncBehavior.ClientStagesApplied;
                        var lagOk = applied > 0 && lagSeconds >= 0f && lagSeconds <= 5f;
                        result = Ok(
                            lagOk ? 1 : 0,
                            $"lagSeconds={lagSeconds:F3};applied={applied};"
                            + $"lastTrans={HideoutStageSyncBehavior.ClientLastTransitionDuration:F2};"
                            + $"lastState={HideoutStageSyncBehavior.ClientLastStateDuration:F2};"
                            + $"lastCin={HideoutStageSyncBehavior.ClientLastCinematicDuration:F2};"
                            + $"hostUtc={HideoutStageSyncBehavior.ClientLastHostUtcTicks};"
                            + $"appliedUtc={HideoutStageSyncBehavior.ClientLastAppliedUtcTicks}");
                        return true;
                    }
                case "spnative_hideout_follower_suppressions":
                    var followerSuppressedTicks = HideoutStageSyncBehavior.ClientFollowerMissionTickSuppressions;
                    result = Ok(
                        followerSuppressedTicks > 0 ? 1 : 0,
                        $"role={(global::BannerlordTogether.CoopSession.IsHost ? "host" : "client")};"
                        + $"suppressed={followerSuppressedTicks};"
                        + $"assaultCheckResolved={HideoutStageSyncBehavior.ClientAssaultCheckBattleResolvedSuppressions};"
                        + $"unexpectedLocalAssaultBossSync={HideoutStageSyncBehavior.ClientUnexpectedLocalAssaultBossBattleSyncs}");
                    return true;
                case "spnative_hideout_win_settlement_id_present":
                    var winSettlementId = BanditSyncBehavior.LastSpNativeWinSettlementId ?? "";
                    var winSettlementLatched = !string.IsNullOrEmpty(winSettlementId);
                    result = Ok(
                        winSettlementLatched ? 1 : 0,
                        $"role={(global::BannerlordTogether.CoopSession.IsHost ? "host" : "client")};"
                        + $"settlement='{winSettlementId}';"
                        + $"reason='{BanditSyncBehavior.LastSpNativeWinReason}'");
                    return true;
                case "spnative_hideout_win_settlement_deactivated":
                    var deactivatedSettlementId = BanditSyncBehavior.LastSpNativeWinSettlementId ?? "";
                    if (string.IsNullOrEmpty(deactivatedSettlementId))
                    {
                        result = Ok(0, "no-settlement-latched");
                        return true;
                    }
                    var deactivatedSettlement = TaleWorlds.CampaignSystem.Settlements.Settlement.Find(deactivatedSettlementId);
                    if (deactivatedSettlement == null || !deactivatedSettlement.IsHideout || deactivatedSettlement.Hideout == null)
                    {
                        result = Ok(0, $"settlement={deactivatedSettlementId};missing-or-not-hideout");
                        return true;
                    }
                    var defendersCount = CountLocalDefenders(deactivatedSettlement);
                    var deactivationOk = defendersCount == 0
                        && !deactivatedSettlement.IsVisible
                        && !deactivatedSettlement.Hideout.IsSpotted;
                    result = Ok(
                        deactivationOk ? 1 : 0,
                        $"settlement={deactivatedSettlementId};defenders={defendersCount};"
                        + $"isVisible={deactivatedSettlement.IsVisible};"
                        + $"isSpotted={deactivatedSettlement.Hideout.IsSpotted};"
                        + $"reason='{BanditSyncBehavior.LastSpNativeWinReason}'");
                    return true;
                case "request_hideout_stage_test_broadcast":
                    if (!global::BannerlordTogether.CoopSession.IsHost)
                    {
                        result = Ok(0, "role=not-host");
                        return true;
                    }
                    var stageInstance = HideoutStageSyncBehavior.Instance;
                    if (stageInstance == null)
                    {
                        result = Ok(0, "behavior=null");
                        return true;
                    }
                    if (!global::BannerlordTogether.CoopSession.InSpNativeBattle)
                    {
                        result = Ok(0, "inSpNative=0");
                        return true;
                    }
                    try
                    {
                        if (HideoutStageSyncBehavior.HostStagesBroadcast == 0)
                        {
                            var bossIndex = FindHideoutBossAgentIndex();
                            if (bossIndex < 0)
                            {
                                result = Ok(0, "bossAgentIndex=missing");
                                break;
                            }
                            stageInstance.BroadcastCinematicStart(isAmbush: false, transitionDuration: 0.4f, stateDuration: 0.2f, cinematicDuration: 8.0f, forceDismountAgents: false);
                            stageInstance.BroadcastBossDialogStart(isAmbush: false, bossAgentIndex: bossIndex);
                            stageInstance.BroadcastBossDialogEnd(isAmbush: false);
                        }
                        result = Ok(
                            HideoutStageSyncBehavior.HostStagesBroadcast >= 3 ? 1 : 0,
                            $"hostBroadcast={HideoutStageSyncBehavior.HostStagesBroadcast};battleId={(global::BannerlordTogether.CoopSession.SpNativeBattleId)}");
                    }
                    catch (Exception sex)
                    {
                        result = Ok(0, $"exception={sex.GetBaseException().Message}");
                    }
                    return true;
                case "spnative_live_preflight_composition":
                    var preflightStatus = AgentSpawnBinder.Evaluate(out var preflightDetail);
                    result = Ok(preflightStatus ? 1 : 0, preflightDetail);
                    return true;
                case "spnative_live_host_spawn_composition":
                    ParseIntPair(request.ExpectedString, out var expectedHostTroops, out var expectedHostHeroes);
                    ParseIntPair(request.AuxValue, out var expectedClientTroops, out var expectedClientHeroes);
                    var compositionStatus = AgentSpawnBinder.MatchesExpected(expectedHostTroops, expectedClientTroops, expectedHostHeroes, expectedClientHeroes, out var compositionDetail);
                    result = Ok(compositionStatus ? 1 : 0, compositionDetail);
                    return true;
                case "spnative_hideout_player_side_troop_composition":
                    {
                        var hideoutCompMission = Mission.Current;
                        if (hideoutCompMission == null)
                        {
                            result = Ok(0, "no-mission");
                            return true;
                        }
                        var playerTeam = hideoutCompMission.PlayerTeam;
                        if (playerTeam == null)
                        {
                            result = Ok(0, "no-player-team");
                            return true;
                        }

                        var playerSideTroopCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                        foreach (var agent in (System.Collections.Generic.List<Agent>)hideoutCompMission.Agents)
                        {
                            if (agent == null || !agent.IsActive() || agent.IsMount || !agent.IsHuman) continue;
                            if (agent.Team != playerTeam) continue;
                            if (!(agent.Character is TaleWorlds.CampaignSystem.CharacterObject troop) || troop.IsHero) continue;
                            playerSideTroopCounts.TryGetValue(troop.StringId, out var cnt);
                            playerSideTroopCounts[troop.StringId] = cnt + 1;
                        }

                        var sig = playerSideTroopCounts.Count == 0
                            ? "(none)"
                            : string.Join(",", playerSideTroopCounts
                                .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                                .Select(kvp => $"{kvp.Key}:{kvp.Value}"));
                        var matches = string.Equals(sig, request.ExpectedString ?? "", StringComparison.Ordinal);
                        result = Ok(matches ? 1 : 0, $"actual={sig};expected={request.ExpectedString}");
                        return true;
                    }
                case "spnative_live_client_spawn_composition":
                    ParseIntPair(request.ExpectedString, out var expectedClientSideTroops, out var expectedClientSideHeroes);
                    ParseIntPair(request.AuxValue, out var expectedHostSideTroops, out var expectedHostSideHeroes);
                    var clientCompositionStatus = AgentSpawnBinder.MatchesExpectedFromClient(
                        expectedClientSideTroops,
                        expectedHostSideTroops,
                        expectedClientSideHeroes,
                        expectedHostSideHeroes,
                        out var clientCompositionDetail);
                    result = Ok(clientCompositionStatus ? 1 : 0, clientCompositionDetail);
                    return true;
                case "spnative_live_no_early_result":
                    var hostResult = SpNativeBattleHostMissionBehavior.Instance?.AuthoritativeResultBroadcast == true;
                    var clientResult = SpNativeBattleClientMissionBehavior.Instance?.AuthoritativeResultReceived == true;
                    var invalidSpawn = AgentSpawnBinder.GetInvalidHostNeutralAgentSpawnCount();
                    result = Ok(hostResult || clientResult || invalidSpawn != 0 ? 0 : 1, $"hostResult={(hostResult ? 1 : 0)};clientResult={(clientResult ? 1 : 0)};invalidHostSpawn={invalidSpawn}");
                    return true;
                case "spnative_live_invalid_host_spawn_count":
                    result = Ok(AgentSpawnBinder.GetInvalidHostNeutralAgentSpawnCount(), AgentSpawnBinder.GetInvalidHostNeutralAgentSpawnSignature());
                    return true;
                case "spnative_live_host_neutral_agent_count_at_least":
                    var minNeutral = Math.Max(0, request.ExpectedInt);
                    var hostNeutralComposition = AgentSpawnBinder.DescribeHostSpawnComposition();
                    result = Ok(hostNeutralComposition.Troops >= minNeutral ? 1 : 0, $"neutral={hostNeutralComposition.Troops};expected>={minNeutral};" + AgentSpawnBinder.GetHostNeutralAgentSignature());
                    return true;
                case "spnative_live_client_neutral_agent_count_at_least":
                    var minClientNeutral = Math.Max(0, request.ExpectedInt);
                    var clientNeutralComposition = AgentSpawnBinder.DescribeClientSpawnComposition();
                    result = Ok(clientNeutralComposition.Troops >= minClientNeutral ? 1 : 0, $"neutral={clientNeutralComposition.Troops};expected>={minClientNeutral};" + AgentSpawnBinder.GetClientNeutralAgentSignature());
                    return true;
                case "spnative_live_client_owned_companion_agent_count":
                    var clientOwnedCompanions = GetClientOwnedCompanions(out var clientOwnedCompanionSignature);
                    result = Ok(clientOwnedCompanions.Count, clientOwnedCompanionSignature);
                    return true;
                case "spnative_live_client_owned_companion_distinct_hero_count":
                    var clientOwnedCompanions2 = GetClientOwnedCompanions(out var clientOwnedCompanionSignature2);
                    var distinctClientOwnedCompanionIds = clientOwnedCompanions2
                        .Select(AgentSpawnBinder.GetCompanionIdForEvidence)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.Ordinal)
                        .Count();
                    result = Ok(distinctClientOwnedCompanionIds, clientOwnedCompanionSignature2);
                    return true;
                case "spnative_live_client_owned_companion_raw_display_name_count":
                    var rawClientOwnedCompanions = GetClientOwnedCompanions(out var rawClientOwnedCompanionSignature);
                    var rawClientOwnedCompanionNames = rawClientOwnedCompanions.Count(IsCharacterObjectAgent);
                    result = Ok(rawClientOwnedCompanionNames, rawClientOwnedCompanionSignature);
                    return true;
                case "spnative_live_client_owned_companion_duplicate_character_id_count":
                    var allClientOwnedCompanions = GetClientOwnedCompanions(out var duplicateClientOwnedCompanionSignature);
                    var duplicateClientOwnedCompanionCount = allClientOwnedCompanions.Count
                        - allClientOwnedCompanions
                            .Select(AgentSpawnBinder.GetCharacterIdForEvidence)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Distinct(StringComparer.Ordinal)
                            .Count();
                    result = Ok(duplicateClientOwnedCompanionCount, duplicateClientOwnedCompanionSignature);
                    return true;
                case "spnative_live_host_owned_companion_agent_count":
                    var hostOwnedCompanions = GetHostOwnedCompanions(out var hostOwnedCompanionSignature);
                    result = Ok(hostOwnedCompanions.Count, hostOwnedCompanionSignature);
                    return true;
                case "spnative_live_host_owned_companion_distinct_hero_count":
                    var hostOwnedCompanions2 = GetHostOwnedCompanions(out var hostOwnedCompanionSignature2);
                    var distinctHostOwnedCompanionIds = hostOwnedCompanions2
                        .Select(AgentSpawnBinder.GetCompanionIdForEvidence)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.Ordinal)
                        .Count();
                    result = Ok(distinctHostOwnedCompanionIds, hostOwnedCompanionSignature2);
                    return true;
                case "spnative_live_host_owned_companion_raw_display_name_count":
                    var rawHostOwnedCompanions = GetHostOwnedCompanions(out var rawHostOwnedCompanionSignature);
                    var rawHostOwnedCompanionNames = rawHostOwnedCompanions.Count(IsCharacterObjectAgent);
                    result = Ok(rawHostOwnedCompanionNames, rawHostOwnedCompanionSignature);
                    return true;
                case "spnative_live_host_owned_companion_duplicate_character_id_count":
                    var allHostOwnedCompanions = GetHostOwnedCompanions(out var duplicateHostOwnedCompanionSignature);
                    var duplicateHostOwnedCompanionCount = allHostOwnedCompanions.Count
                        - allHostOwnedCompanions
                            .Select(AgentSpawnBinder.GetCharacterIdForEvidence)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Distinct(StringComparer.Ordinal)
                            .Count();
                    result = Ok(duplicateHostOwnedCompanionCount, duplicateHostOwnedCompanionSignature);
                    return true;
                case "spnative_live_client_mission_end_suppression_count":
                    var clientMissionEndSuppressions = AgentSpawnBinder.GetClientAuthoritativeMissionEndSuppressionCount();
                    result = Ok(clientMissionEndSuppressions, AgentSpawnBinder.GetClientAuthoritativeMissionEndSuppressionSignature());
                    return true;
                case "spnative_live_scoreboard_suppression_count":
                    var scoreboardSuppressions = AgentSpawnBinder.GetScoreboardSuppressionCount();
                    result = Ok(scoreboardSuppressions, AgentSpawnBinder.GetClientAuthoritativeMissionEndSuppressionSignature());
                    return true;
                case "spnative_live_oob_suppression_count":
                    result = Ok(0, "obsolete: SP-native order-of-battle is now enabled and synchronized by the deployment ready gate");
                    return true;
                case "local_player_main_party_in_army":
                    var mainPartyArmy = MobileParty.MainParty?.Army;
                    result = Ok(
                        mainPartyArmy != null ? 1 : 0,
                        mainPartyArmy?.LeaderParty?.StringId ?? "");
                    return true;
                case "local_player_main_party_army_member_count":
                    var mainPartyMemberArmy = MobileParty.MainParty?.Army;
                    result = Ok(
                        mainPartyMemberArmy?.Parties.Count ?? 0,
                        mainPartyMemberArmy?.LeaderParty?.StringId ?? "");
                    return true;
                case "player_army_last_result_accepted":
                    var armySyncForResult = ArmySyncBehavior.Instance;
                    result = Ok(
                        armySyncForResult?.HasLastPlayerArmyResult == true
                        && armySyncForResult.LastPlayerArmyResult.Accepted
                        ? 1
                        : 0,
                        armySyncForResult?.HasLastPlayerArmyResult == true
                            ? armySyncForResult.LastPlayerArmyResult.Reason
                            : "none");
                    return true;
                case "player_army_last_result_reason":
                    var armySyncForReason = ArmySyncBehavior.Instance;
                    result = Text(
                        armySyncForReason?.HasLastPlayerArmyResult == true
                            ? armySyncForReason.LastPlayerArmyResult.Reason
                            : "");
                    return true;
                case "player_army_last_result_signature":
                    var armySyncForSignature = ArmySyncBehavior.Instance;
                    if (armySyncForSignature?.HasLastPlayerArmyResult != true)
                    {
                        result = Text("");
                        return true;
                    }
                    var armyResult = armySyncForSignature.LastPlayerArmyResult;
                    result = Text(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}:{1}:{2}:{3}:{4}",
                        armyResult.ActionKind,
                        armyResult.LeaderKind,
                        armyResult.MemberKind,
                        armyResult.Merge ? 1 : 0,
                        armyResult.Accepted ? 1 : 0));
                    return true;
                case "clan_screen_active":
                    result = Ok(
                        TaleWorlds.Core.Game.Current?.GameStateManager?.ActiveState is ClanState ? 1 : 0,
                        TaleWorlds.Core.Game.Current?.GameStateManager?.ActiveState?.GetType().Name ?? "");
                    return true;
                case "current_menu_id":
                    result = Text(campaign.CurrentMenuContext?.GameMenu?.StringId ?? "");
                    return true;
                case "bt_log_marker_count_after":
                    var countAfterMarkerPrefix = request.AuxValue ?? "";
                    var countAfterRoleToken = request.TargetId ?? "";
                    result = ReadLoggedMarkerCountAfter(countAfterMarkerPrefix, countAfterRoleToken);
                    return true;
                case "bt_log_marker_count_after_at_least":
                    var atLeastMarkerPrefix = request.AuxValue ?? "";
                    var atLeastRoleToken = request.TargetId ?? "";
                    result = ReadLoggedMarkerCountAfterAtLeast(
                        atLeastMarkerPrefix,
                        atLeastRoleToken,
                        request.ExpectedInt);
                    return true;
                case "current_settlement_id":
                    result = Text(Settlement.CurrentSettlement?.StringId ?? "");
                    return true;
                case "main_party_current_settlement_id":
                    result = Text(MobileParty.MainParty?.CurrentSettlement?.StringId ?? "");
                    return true;
                case "local_player_main_party_army_leader_id":
                    result = Text(MobileParty.MainParty?.Army?.LeaderParty?.StringId ?? "");
                    return true;
                case "local_player_army_siege_settlement_id":
                    var playerArmyParty = MobileParty.MainParty;
                    var playerArmySiegeId = playerArmyParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    if (string.IsNullOrEmpty(playerArmySiegeId))
                    {
                        playerArmySiegeId = playerArmyParty?.AttachedTo?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    }
                    if (string.IsNullOrEmpty(playerArmySiegeId))
                    {
                        playerArmySiegeId = playerArmyParty?.Army?.LeaderParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    }
                    if (string.IsNullOrEmpty(playerArmySiegeId))
                    {
                        foreach (var partyInArmy in playerArmyParty?.Army?.Parties ?? Enumerable.Empty<MobileParty>())
                        {
                            playerArmySiegeId = partyInArmy?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                            if (!string.IsNullOrEmpty(playerArmySiegeId))
                            {
                                break;
                            }
                        }
                    }
                    result = Text(playerArmySiegeId);
                    return true;
                case "local_player_army_siege_menu_invariant":
                    var invariantMainParty = MobileParty.MainParty;
                    var invariantArmy = invariantMainParty?.Army;
                    var invariantLeader = invariantArmy?.LeaderParty;
                    var invariantLeaderCampId = invariantLeader?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    var invariantPlayerCampId = invariantMainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    var invariantAiBehavior = (invariantArmy?.AiBehaviorObject as Settlement)?.StringId ?? "";
                    var invariantTargetId = invariantLeader?.TargetSettlement?.StringId ?? "";
                    var invariantLeaderSiegeId = PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement?.StringId ?? "";
                    var invariantSiegeId = !string.IsNullOrEmpty(invariantLeaderCampId)
                        ? invariantLeaderCampId
                        : invariantPlayerCampId;
                    if (string.IsNullOrEmpty(invariantSiegeId))
                    {
                        foreach (var partyInArmy in invariantArmy?.Parties ?? Enumerable.Empty<MobileParty>())
                        {
                            invariantSiegeId = partyInArmy?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "";
                            if (!string.IsNullOrEmpty(invariantSiegeId))
                            {
                                break;
                            }
                        }
                    }
                    var invariantLeaderIsGhost = invariantLeader != null
                        && invariantLeader != invariantMainParty
                        && CoopSession.GhostPartyIds.Contains(invariantLeader.StringId);
                    var invariantLeaderIsMain = invariantLeader == invariantMainParty;
                    var menuInvariantOk = (invariantLeaderIsGhost || invariantLeaderIsMain)
                        && !string.IsNullOrEmpty(invariantSiegeId)
                        && string.Equals(invariantAiBehavior, invariantSiegeId, StringComparison.Ordinal);
                    if (!menuInvariantOk)
                    {
                        var now = DateTime.UtcNow;
                        if ((now - _localArmySiegeMenuInvariantDataLoggedUtc).TotalSeconds >= 1.0)
                        {
                            _localArmySiegeMenuInvariantDataLoggedUtc = now;
                            var menuId = campaign.CurrentMenuContext?.GameMenu?.StringId ?? "none";
                            var generatedMenuId = campaign.Models?.EncounterGameMenuModel?.GetGenericStateMenu() ?? "none";
                            DiagnosticLog2.Log(
                                "[BT TEST] local_player_army_siege_menu_invariant invalid leader="
                                + (invariantLeader?.StringId ?? "none")
                                + " behavior=" + (invariantLeader?.DefaultBehavior.ToString() ?? "none")
                                + " armyAi=" + ShortenNonBlankForDebugLog(invariantAiBehavior)
                                + " target=" + ShortenNonBlankForDebugLog(invariantTargetId)
                                + " leaderCamp=" + ShortenNonBlankForDebugLog(invariantLeaderCampId)
                                + " mainCamp=" + ShortenNonBlankForDebugLog(invariantPlayerCampId)
                                + " playerSiege=" + ShortenNonBlankForDebugLog(invariantLeaderSiegeId)
                                + " menu=" + menuId
                                + " generic=" + generatedMenuId);
                        }
                    }
                    result = Text(menuInvariantOk ? invariantSiegeId : "");
                    return true;
                case "main_party_inside_settlement":
                    result = Ok(MobileParty.MainParty?.CurrentSettlement != null ? 1 : 0);
                    return true;
                case "player_encounter_settlement_id":
                    result = Text(TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.EncounterSettlement?.StringId ?? "");
                    return true;
                case "player_map_event_type":
                    var mapEvent = TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent;
                    result = Text(mapEvent?.EventType.ToString() ?? "");
                    return true;
                case "clan_mode":
                    var clanSync = ClanModeSyncBehavior.Instance;
                    result = Text(clanSync?.CurrentMode.ToString() ?? "");
                    return true;
                case "main_party_troop_count":
                    result = Ok(MobileParty.MainParty?.MemberRoster.TotalManCount ?? 0);
                    return true;
                case "local_main_party_troop_count_by_id":
                    var expectedTroop = FindTroop(request.AuxValue);
                    var expectedTroopCount = expectedTroop == null
                        ? 0
                        : (MobileParty.MainParty?.MemberRoster?.GetTroopCount(expectedTroop) ?? 0);
                    result = Ok(expectedTroopCount,
                        $"troop={expectedTroop?.StringId ?? request.AuxValue};count={expectedTroopCount}");
                    return true;
                case "local_main_party_troop_xp_by_id":
                    var expectedXpTroop = FindTroop(request.AuxValue);
                    var expectedXpTroopXp = 0;
                    if (expectedXpTroop != null && MobileParty.MainParty?.MemberRoster != null)
                    {
                        var troopIndex = MobileParty.MainParty.MemberRoster.FindIndexOfTroop(expectedXpTroop);
                        if (troopIndex >= 0)
                        {
                            expectedXpTroopXp = MobileParty.MainParty.MemberRoster.GetElementXp(troopIndex);
                        }
                    }
                    result = Ok(expectedXpTroopXp,
                        $"troop={expectedXpTroop?.StringId ?? request.AuxValue};xp={expectedXpTroopXp}");
                    return true;
                case "local_main_party_roster_observation":
                    var observation = DescribePartyState(
                        MobileParty.MainParty,
                        Hero.MainHero,
                        request.AuxValue);
                    result = LocalMainPartyRosterObservationText("observed", observation);
                    DiagnosticLog2.Log($"[BT TEST CAPTURE OBSERVE] local_main_party {observation}");
                    return true;
                case "shared_clan_preflight_last_outcome":
                    var preflightSync = ClanModeSyncBehavior.Instance;
                    if (preflightSync?.HasSharedClanPreflightResult != true)
                    {
                        result = Fail("no shared-clan preflight result");
                        return false;
                    }
                    result = Text(((PreflightOutcome)preflightSync.LastSharedClanPreflightResult.Outcome).ToString());
                    return true;
                case "shared_clan_preflight_last_blockers":
                    var preflightBlockersSync = ClanModeSyncBehavior.Instance;
                    if (preflightBlockersSync?.HasSharedClanPreflightResult != true)
                    {
                        result = Fail("no shared-clan preflight result");
                        return false;
                    }
                    result = Ok(preflightBlockersSync.LastSharedClanPreflightResult.BlockingReasonCount);
                    return true;
                case "shared_clan_preflight_last_cleanup":
                    var preflightCleanupSync = ClanModeSyncBehavior.Instance;
                    if (preflightCleanupSync?.HasSharedClanPreflightResult != true)
                    {
                        result = Fail("no shared-clan preflight result");
                        return false;
                    }
                    result = Ok(preflightCleanupSync.LastSharedClanPreflightResult.CleanupCandidateCount);
                    return true;
                case "shared_clan_preflight_has_result":
                    result = Ok(ClanModeSyncBehavior.Instance?.HasSharedClanPreflightResult == true ? 1 : 0);
                    return true;
                case "shared_clan_preflight_has_presentation":
                    result = Ok(ClanModeSyncBehavior.Instance?.HasSharedClanPreflightPresentation == true ? 1 : 0);
                    return true;
                case "shared_clan_preflight_ui_targeted":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastSharedClanPreflightUiTargeted == true ? 1 : 0);
                    return true;
                case "shared_clan_preflight_last_request_assets":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastSharedClanPreflightRequestAssetCount ?? 0);
                    return true;
                case "shared_clan_preflight_last_request_asset_kind_count":
                    var preflightRequestKindSync = ClanModeSyncBehavior.Instance;
                    if (preflightRequestKindSync == null)
                    {
                        result = Fail("clan mode behavior not active");
                        return false;
                    }
                    if (!Enum.TryParse(request.AuxValue ?? "", out AssetKind preflightRequestAssetKind))
                    {
                        result = Fail($"invalid shared-clan asset kind '{request.AuxValue}'");
                        return false;
                    }
                    result = Ok(preflightRequestKindSync.CountLastSharedClanPreflightRequestAssetsForTest(preflightRequestAssetKind));
                    return true;
                case "shared_clan_host_known_client_asset_kind_count":
                    var hostKnownClientKindSync = ClanModeSyncBehavior.Instance;
                    if (hostKnownClientKindSync == null)
                    {
                        result = Fail("clan mode behavior not active");
                        return false;
                    }
                    if (!Enum.TryParse(request.AuxValue ?? "", out AssetKind hostKnownClientAssetKind))
                    {
                        result = Fail($"invalid shared-clan asset kind '{request.AuxValue}'");
                        return false;
                    }
                    result = Ok(hostKnownClientKindSync.CountHostKnownClientSharedClanPreflightAssetsForTest(hostKnownClientAssetKind));
                    return true;
                case "shared_clan_preflight_local_asset_count":
                    var localPreflightAssetCountSync = ClanModeSyncBehavior.Instance;
                    if (localPreflightAssetCountSync == null)
                    {
                        result = Fail("clan mode behavior not active");
                        return false;
                    }
                    result = Ok(localPreflightAssetCountSync.BuildLocalSharedClanPreflightAssets().Length);
                    return true;
                case "shared_clan_preflight_local_asset_kind_count":
                    AssetKind localPreflightAssetKind;
                    var localPreflightAssetKindSync = ClanModeSyncBehavior.Instance;
                    if (localPreflightAssetKindSync == null)
                    {
                        result = Fail("clan mode behavior not active");
                        return false;
                    }
                    if (!Enum.TryParse(request.AuxValue ?? "", out localPreflightAssetKind))
                    {
                        result = Fail($"invalid shared-clan asset kind '{request.AuxValue}'");
                        return false;
                    }
                    var localAssetMatchingKind = localPreflightAssetKindSync.BuildLocalSharedClanPreflightAssets()
                        .Count(asset => asset.Scope == localPreflightAssetKind);
                    result = Ok(localAssetMatchingKind);
                    return true;
                case "local_player_workshop_count":
                    var workshopCountHero = Hero.MainHero;
                    result = Ok(workshopCountHero?.OwnedWorkshops?.Count() ?? 0);
                    return true;
                case "local_player_first_workshop_capital":
                    var workshopCapitalHero = Hero.MainHero;
                    var workshopCapital = workshopCapitalHero?.OwnedWorkshops?.FirstOrDefault();
                    if (workshopCapital == null)
                    {
                        result = Fail("main hero owns no workshop");
                        return false;
                    }
                    result = Ok(workshopCapital.Capital, BuildWorkshopKey(workshopCapital, -1));
                    return true;
                case "local_player_first_workshop_type_id":
                    var workshopTypeHero = Hero.MainHero;
                    var workshopType = workshopTypeHero?.OwnedWorkshops?.FirstOrDefault();
                    if (workshopType == null)
                    {
                        result = Fail("main hero owns no workshop");
                        return false;
                    }
                    result = Text(workshopType.WorkshopType?.StringId ?? "");
                    return true;
                case "local_player_first_workshop_warehouse_input_active":
                    if (!FindMainHeroWorkshop(out var localWarehouseInputWorkshop, out var localWarehouseInputBehavior, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        localWarehouseInputBehavior.IsGettingInputsFromWarehouse(localWarehouseInputWorkshop) ? 1 : 0,
                        DescribeWorkshop(localWarehouseInputWorkshop, localWarehouseInputBehavior));
                    return true;
                case "local_player_first_workshop_warehouse_ratio":
                    if (!FindMainHeroWorkshop(out var localWarehouseRatioWorkshop, out var localWarehouseRatioBehavior, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        localWarehouseRatioBehavior.GetStockProductionInWarehouseRatio(localWarehouseRatioWorkshop),
                        DescribeWorkshop(localWarehouseRatioWorkshop, localWarehouseRatioBehavior));
                    return true;
                case "local_player_first_workshop_warehouse_roster_available":
                    if (!GetMainHeroWarehouseRoster(out _, out result))
                    {
                        return false;
                    }
                    result = Ok(1, result.ObservedValue);
                    return true;
                case "local_player_first_workshop_warehouse_roster_item_count":
                    if (!GetMainHeroWarehouseRoster(out var localWarehouseRosterItemWorkshop, out result))
                    {
                        return false;
                    }
                    var localWarehouseRosterItemCount = localWarehouseRosterItemWorkshop.Sum(element => element.Amount);
                    result = Ok(localWarehouseRosterItemCount, BuildRosterHash(localWarehouseRosterItemWorkshop));
                    return true;
                case "local_player_first_workshop_warehouse_roster_item_count_positive":
                    if (!GetMainHeroWarehouseRoster(out var localWarehouseRosterWorkshop, out result))
                    {
                        return false;
                    }
                    var localWarehouseRosterCount = localWarehouseRosterWorkshop.Sum(element => element.Amount);
                    result = Ok(localWarehouseRosterCount > 0 ? 1 : 0, $"{localWarehouseRosterCount};{BuildRosterHash(localWarehouseRosterWorkshop)}");
                    return true;
                case "local_player_first_workshop_warehouse_roster_weight_positive":
                    if (!FindMainHeroWorkshop(out var localWarehouseWeightWorkshop, out var localWarehouseWeightBehavior, out result))
                    {
                        return false;
                    }
                    var localWarehouseWeight = localWarehouseWeightBehavior.GetWarehouseItemRosterWeight(localWarehouseWeightWorkshop.Settlement);
                    result = Ok(localWarehouseWeight > 0f ? 1 : 0, localWarehouseWeight.ToString("0.###", CultureInfo.InvariantCulture));
                    return true;
                case "local_player_first_workshop_warehouse_roster_hash":
                    if (!GetMainHeroWarehouseRoster(out var localWarehouseHashWorkshop, out result))
                    {
                        return false;
                    }
                    result = Text(BuildRosterHash(localWarehouseHashWorkshop));
                    return true;
                case "local_player_first_workshop_warehouse_roster_hash_nonempty":
                    if (!GetMainHeroWarehouseRoster(out var localWarehouseHashNonemptyWorkshop, out result))
                    {
                        return false;
                    }
                    var localWarehouseHashNonempty = BuildRosterHash(localWarehouseHashNonemptyWorkshop);
                    result = Ok(localWarehouseHashNonempty != "empty" ? 1 : 0, localWarehouseHashNonempty);
                    return true;
                case "local_player_first_workshop_capital_greater_than":
                    var workshopCapitalMinHero = Hero.MainHero;
                    var workshopCapitalMin = workshopCapitalMinHero?.OwnedWorkshops?.FirstOrDefault();
                    if (workshopCapitalMin == null)
                    {
                        result = Fail("main hero owns no workshop");
                        return false;
                    }
                    result = Ok(
                        workshopCapitalMin.Capital > request.ExpectedInt ? 1 : 0,
                        $"{workshopCapitalMin.Capital}>{request.ExpectedInt};{BuildWorkshopKey(workshopCapitalMin, -1)}");
                    return true;
                case "local_player_fief_count":
                    result = Ok(Clan.PlayerClan?.Fiefs?.Count ?? 0);
                    return true;
                case "local_player_clan_kingdom_bound":
                    result = Ok(
                        Clan.PlayerClan?.Kingdom != null ? 1 : 0,
                        Clan.PlayerClan?.Kingdom?.StringId ?? "");
                    return true;
                case "local_player_clan_under_mercenary_service":
                    result = Ok(
                        Clan.PlayerClan?.IsUnderMercenaryService == true ? 1 : 0,
                        Clan.PlayerClan?.Kingdom?.StringId ?? "");
                    return true;
                case "local_player_clan_is_ruling_clan":
                    result = Ok(
                        Clan.PlayerClan?.Kingdom != null
                        && Clan.PlayerClan.Kingdom.RulingClan == Clan.PlayerClan ? 1 : 0,
                        Clan.PlayerClan?.Kingdom?.StringId ?? "");
                    return true;
                case "local_player_kingdom_service_last_restore_state_matches":
                    result = Ok(
                        kingdomStateMatches ? 1 : 0,
                        fixtureStatus);
                    return true;
                case "local_player_kingdom_service_last_restore_ruling_matches":
                    result = Ok(
                        kingdomRulingMatches ? 1 : 0,
                        fixtureStatus);
                    return true;
                case "local_player_clan_kingdom_id":
                    result = Text(Clan.PlayerClan?.Kingdom?.StringId ?? "");
                    return true;
                case "local_player_clan_kingdom_service_state":
                    result = Text(GetPlayerClanRole());
                    result.ObservedValue = "kingdom=" + Clan.PlayerClan?.Kingdom?.StringId + ";fixture=" + fixtureRole;
                    return true;
                case "shared_clan_fief_fixture_asset_id":
                    result = Text(fiefFixtureSummary);
                    return true;
                case "shared_clan_fief_fixture_owner_clan_id":
                    result = Text(fiefSettlement?.OwnerClan?.StringId ?? "");
                    return true;
                case "shared_clan_fief_fixture_cache_snapshot":
                    result = Text(DescribeSettlementState(
                        fiefSettlement,
                        Clan.PlayerClan,
                        clan,
                        fiefPreviousGovernor));
                    return true;
                case "shared_clan_fief_fixture_last_restore_snapshot":
                    result = Text(DescribeSettlementState(
                        lastSettlement,
                        previousClan,
                        Clan.PlayerClan,
                        previousOwner));
                    return true;
                case "shared_clan_fief_fixture_owned_by_player":
                    result = Ok(fiefSettlement?.OwnerClan == Clan.PlayerClan ? 1 : 0,
                        fiefSettlement?.OwnerClan?.StringId ?? "");
                    return true;
                case "shared_clan_fief_fixture_owner_cache_matches":
                    if (fiefSettlement == null || Clan.PlayerClan == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureFiefCacheContainsTown = fiefSettlement.Town != null
                        && Clan.PlayerClan.Fiefs.Contains(fiefSettlement.Town);
                    result = Ok(fixtureFiefCacheContainsTown ? 1 : 0,
                        fiefSettlement.StringId);
                    return true;
                case "shared_clan_fief_fixture_deep_cache_matches":
                    if (fiefSettlement == null || Clan.PlayerClan == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureFiefDeepCacheMatches = IsFiefConsistent(
                        Clan.PlayerClan,
                        fiefSettlement);
                    result = Ok(fixtureFiefDeepCacheMatches ? 1 : 0,
                        DescribeSettlementState(
                            fiefSettlement,
                            Clan.PlayerClan,
                            clan,
                            fiefPreviousGovernor));
                    return true;
                case "shared_clan_fief_fixture_previous_owner_cache_excludes":
                    if (fiefSettlement == null || clan == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixturePreviousOwnerCacheExcludesTown = !IsFiefConsistent(
                        clan,
                        fiefSettlement);
                    result = Ok(fixturePreviousOwnerCacheExcludesTown ? 1 : 0,
                        DescribeSettlementState(
                            fiefSettlement,
                            Clan.PlayerClan,
                            clan,
                            fiefPreviousGovernor));
                    return true;
                case "shared_clan_fief_fixture_governor_matches_previous":
                    if (fiefSettlement?.Town == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureGovernorMatchesPrevious = fiefSettlement.Town.Governor == fiefPreviousGovernor;
                    result = Ok(fixtureGovernorMatchesPrevious ? 1 : 0,
                        fiefSettlement.Town.Governor?.StringId ?? "");
                    return true;
                case "shared_clan_fief_fixture_governor_present":
                    if (fiefSettlement?.Town == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureGovernor = fiefSettlement.Town.Governor;
                    result = Ok(fixtureGovernor != null ? 1 : 0,
                        $"governor={fixtureGovernor?.StringId ?? "none"};settlement={fiefSettlement.StringId}");
                    return true;
                case "shared_clan_fief_fixture_player_governor_assignment":
                    if (fiefSettlement?.Town == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureAssignedGovernor = fiefSettlement.Town.Governor;
                    var fixtureGovernorPlayerClan = fixtureAssignedGovernor != null
                        && (fixtureAssignedGovernor.Clan == Clan.PlayerClan
                            || fixtureAssignedGovernor.CompanionOf == Clan.PlayerClan);
                    var fixtureGovernorBacklink = fixtureAssignedGovernor?.GovernorOf == fiefSettlement.Town;
                    result = Ok(
                        fixtureGovernorPlayerClan && fixtureGovernorBacklink ? 1 : 0,
                        $"governor={fixtureAssignedGovernor?.StringId ?? "none"};clan={fixtureAssignedGovernor?.Clan?.StringId ?? "none"};companionOf={fixtureAssignedGovernor?.CompanionOf?.StringId ?? "none"};backlink={(fixtureGovernorBacklink ? 1 : 0)};settlement={fiefSettlement.StringId}");
                    return true;
                case "shared_clan_fief_fixture_governor_removed_by_native":
                    if (fiefSettlement?.Town == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    if (!fiefNativeAction || fiefPreviousGovernor == null)
                    {
                        result = Fail("native fief fixture with previous governor is not active");
                        return false;
                    }
                    var fixtureGovernorRemovedByNative = fiefSettlement.Town.Governor == null;
                    result = Ok(fixtureGovernorRemovedByNative ? 1 : 0,
                        fiefPreviousGovernor.StringId);
                    return true;
                case "shared_clan_fief_fixture_garrison_present":
                    if (fiefSettlement?.Town == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureGarrisonPresent = fiefSettlement.Town.GarrisonParty != null;
                    result = Ok(fixtureGarrisonPresent ? 1 : 0,
                        fiefSettlement.Town.GarrisonParty?.StringId ?? "");
                    return true;
                case "shared_clan_fief_fixture_map_faction_matches_player":
                    if (fiefSettlement == null || Clan.PlayerClan == null)
                    {
                        result = Fail("fief fixture is not active");
                        return false;
                    }
                    var fixtureMapFactionMatchesPlayer = fiefSettlement.MapFaction == Clan.PlayerClan.MapFaction;
                    result = Ok(fixtureMapFactionMatchesPlayer ? 1 : 0,
                        fiefSettlement.MapFaction?.StringId ?? "");
                    return true;
                case "shared_clan_fief_fixture_last_restore_cache_matches":
                    if (lastSettlement == null
                        || previousClan == null
                        || Clan.PlayerClan == null)
                    {
                        result = Fail("fief fixture restore snapshot is not available");
                        return false;
                    }
                    var fixtureLastRestoredOwnerMatches = lastSettlement.OwnerClan == previousClan;
                    var fixtureLastRestoredOwnerCacheContainsTown = IsFiefConsistent(
                        previousClan,
                        lastSettlement);
                    var fixtureLastRestoredExcludesRulingCache = !IsFiefConsistent(
                        Clan.PlayerClan,
                        lastSettlement);
                    result = Ok(
                        fixtureLastRestoredOwnerMatches
                        && fixtureLastRestoredOwnerCacheContainsTown
                        && fixtureLastRestoredExcludesRulingCache ? 1 : 0,
                        DescribeSettlementState(
                            lastSettlement,
                            previousClan,
                            Clan.PlayerClan,
                            previousOwner));
                    return true;
                case "shared_clan_fief_fixture_last_restore_governor_matches":
                    if (lastSettlement?.Town == null)
                    {
                        result = Fail("fief fixture restore snapshot is not available");
                        return false;
                    }
                    var fixtureLastRestoredGovernorMatches = lastSettlement.Town.Governor == previousOwner;
                    result = Ok(fixtureLastRestoredGovernorMatches ? 1 : 0,
                        lastSettlement.Town.Governor?.StringId ?? "");
                    return true;
                case "shared_clan_workshop_fixture_asset_id":
                    result = Text(workshopFixtureSummary);
                    return true;
                case "shared_clan_workshop_fixture_type_id":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForType, out result))
                    {
                        return false;
                    }
                    result = Text(fixtureWorkshopForType.WorkshopType?.StringId ?? "");
                    return true;
                case "shared_clan_workshop_fixture_owned_by_main":
                    result = Ok(
                        fixtureWorkshop != null
                        && fixtureWorkshop.Owner == Hero.MainHero
                            ? 1
                            : 0,
                        fixtureWorkshop?.Owner?.StringId ?? "");
                    return true;
                case "shared_clan_workshop_fixture_capital_at_least_initial":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForCapital, out result))
                    {
                        return false;
                    }
                    var initialCapital = Campaign.Current.Models.WorkshopModel.InitialCapital;
                    result = Ok(
                        fixtureWorkshopForCapital.Capital >= initialCapital ? 1 : 0,
                        $"{fixtureWorkshopForCapital.Capital}/{fixtureWorkshopForCapital.InitialCapital}/{initialCapital}");
                    return true;
                case "shared_clan_workshop_fixture_sale_value_positive":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForSale, out result))
                    {
                        return false;
                    }
                    var fixtureWorkshopSaleValue = Campaign.Current.Models.WorkshopModel.GetCostForNotable(fixtureWorkshopForSale);
                    result = Ok(fixtureWorkshopSaleValue > 0 ? 1 : 0,
                        fixtureWorkshopSaleValue.ToString(CultureInfo.InvariantCulture));
                    return true;
                case "shared_clan_workshop_fixture_owner_income_matches_formula":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForIncome, out result))
                    {
                        return false;
                    }
                    var actualOwnerIncome = Campaign.Current.Models.ClanFinanceModel.CalculateOwnerIncomeFromWorkshop(fixtureWorkshopForIncome);
                    var expectedOwnerIncome = (int)(Math.Max(0, fixtureWorkshopForIncome.ProfitMade) / Campaign.Current.Models.ClanFinanceModel.RevenueSmoothenFraction());
                    result = Ok(
                        actualOwnerIncome == expectedOwnerIncome ? 1 : 0,
                        $"{actualOwnerIncome}/{expectedOwnerIncome};profit={fixtureWorkshopForIncome.ProfitMade};capital={fixtureWorkshopForIncome.Capital}");
                    return true;
                case "shared_clan_workshop_fixture_warehouse_behavior_present":
                    var warehouseBehaviorForPresence = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
                    result = Ok(warehouseBehaviorForPresence != null ? 1 : 0);
                    return true;
                case "shared_clan_workshop_fixture_warehouse_snapshot_available":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForWarehouseSnapshot, out result))
                    {
                        return false;
                    }
                    var warehouseBehaviorForSnapshot = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
                    if (warehouseBehaviorForSnapshot == null)
                    {
                        result = Fail("workshop warehouse behavior not active");
                        return false;
                    }
                    try
                    {
                        var warehouseInputActive = warehouseBehaviorForSnapshot.IsGettingInputsFromWarehouse(fixtureWorkshopForWarehouseSnapshot);
                        var warehouseRatio = warehouseBehaviorForSnapshot.GetStockProductionInWarehouseRatio(fixtureWorkshopForWarehouseSnapshot);
                        var warehouseItemRosterWeight = warehouseBehaviorForSnapshot.GetWarehouseItemRosterWeight(fixtureWorkshopForWarehouseSnapshot.Settlement);
                        var inputCount = warehouseBehaviorForSnapshot.GetInputCount(fixtureWorkshopForWarehouseSnapshot);
                        var outputCount = warehouseBehaviorForSnapshot.GetOutputCount(fixtureWorkshopForWarehouseSnapshot);
                        var inputDaily = warehouseBehaviorForSnapshot.GetInputDailyChange(fixtureWorkshopForWarehouseSnapshot).ResultNumber;
                        var outputDaily = warehouseBehaviorForSnapshot.GetOutputDailyChange(fixtureWorkshopForWarehouseSnapshot).ResultNumber;
                        result = Ok(
                            1,
                            $"input={warehouseInputActive};ratio={warehouseRatio.ToString("0.###", CultureInfo.InvariantCulture)};weight={warehouseItemRosterWeight.ToString("0.###", CultureInfo.InvariantCulture)};counts={inputCount}/{outputCount};daily={inputDaily.ToString("0.###", CultureInfo.InvariantCulture)}/{outputDaily.ToString("0.###", CultureInfo.InvariantCulture)}");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        result = Fail(ex.GetBaseException().Message);
                        return false;
                    }
                case "shared_clan_workshop_fixture_warehouse_input_active":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForWarehouseInput, out result))
                    {
                        return false;
                    }
                    var warehouseBehaviorForInput = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
                    if (warehouseBehaviorForInput == null)
                    {
                        result = Fail("workshop warehouse behavior not active");
                        return false;
                    }
                    result = Ok(warehouseBehaviorForInput.IsGettingInputsFromWarehouse(fixtureWorkshopForWarehouseInput) ? 1 : 0);
                    return true;
                case "shared_clan_workshop_fixture_warehouse_ratio":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForWarehouseRatio, out result))
                    {
                        return false;
                    }
                    var warehouseBehaviorForRatio = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
                    if (warehouseBehaviorForRatio == null)
                    {
                        result = Fail("workshop warehouse behavior not active");
                        return false;
                    }
                    var warehouseRatioValue = warehouseBehaviorForRatio.GetStockProductionInWarehouseRatio(fixtureWorkshopForWarehouseRatio);
                    result = Ok(warehouseRatioValue);
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_available":
                    if (!GetWorkshopWarehouseRoster(out _, out result))
                    {
                        return false;
                    }
                    result = Ok(1, result.ObservedValue);
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_stack_count":
                    if (!GetWorkshopWarehouseRoster(out var fixtureWorkshopForWarehouseRoster, out result))
                    {
                        return false;
                    }
                    result = Ok(fixtureWorkshopForWarehouseRoster.Count, BuildRosterHash(fixtureWorkshopForWarehouseRoster));
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_item_count":
                    if (!GetWorkshopWarehouseRoster(out var fixtureWorkshopForWarehouseRosterItems, out result))
                    {
                        return false;
                    }
                    var fixtureWarehouseRosterItemCount = fixtureWorkshopForWarehouseRosterItems.Sum(element => element.Amount);
                    result = Ok(fixtureWarehouseRosterItemCount, BuildRosterHash(fixtureWorkshopForWarehouseRosterItems));
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_item_count_positive":
                    if (!GetWorkshopWarehouseRoster(out var fixtureWorkshopForWarehouseRosterPositive, out result))
                    {
                        return false;
                    }
                    var fixtureWarehouseRosterPositiveCount = fixtureWorkshopForWarehouseRosterPositive.Sum(element => element.Amount);
                    result = Ok(fixtureWarehouseRosterPositiveCount > 0 ? 1 : 0, $"{fixtureWarehouseRosterPositiveCount};{BuildRosterHash(fixtureWorkshopForWarehouseRosterPositive)}");
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_weight":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForWarehouseRosterWeight, out result))
                    {
                        return false;
                    }
                    var warehouseRosterWeightBehavior = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
                    if (warehouseRosterWeightBehavior == null)
                    {
                        result = Fail("workshop warehouse behavior not active");
                        return false;
                    }
                    var warehouseRosterWeight = warehouseRosterWeightBehavior.GetWarehouseItemRosterWeight(fixtureWorkshopForWarehouseRosterWeight.Settlement);
                    result = Ok(warehouseRosterWeight);
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_weight_positive":
                    if (!GetWorkshopFixture(out var fixtureWorkshopForWarehouseRosterWeightPositive, out result))
                    {
                        return false;
                    }
                    var warehouseRosterWeightPositiveBehavior = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
                    if (warehouseRosterWeightPositiveBehavior == null)
                    {
                        result = Fail("workshop warehouse behavior not active");
                        return false;
                    }
                    var warehouseRosterWeightPositive = warehouseRosterWeightPositiveBehavior.GetWarehouseItemRosterWeight(fixtureWorkshopForWarehouseRosterWeightPositive.Settlement);
                    result = Ok(warehouseRosterWeightPositive > 0f ? 1 : 0, warehouseRosterWeightPositive.ToString("0.###", CultureInfo.InvariantCulture));
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_hash":
                    if (!GetWorkshopWarehouseRoster(out var fixtureWorkshopForWarehouseRosterHash, out result))
                    {
                        return false;
                    }
                    result = Text(BuildRosterHash(fixtureWorkshopForWarehouseRosterHash));
                    return true;
                case "shared_clan_workshop_fixture_warehouse_roster_hash_nonempty":
                    if (!GetWorkshopWarehouseRoster(out var fixtureWorkshopForWarehouseRosterHashNonempty, out result))
                    {
                        return false;
                    }
                    var fixtureWarehouseRosterHashNonempty = BuildRosterHash(fixtureWorkshopForWarehouseRosterHashNonempty);
                    result = Ok(fixtureWarehouseRosterHashNonempty != "empty" ? 1 : 0, fixtureWarehouseRosterHashNonempty);
                    return true;
                case "shared_clan_workshop_fixture_daily_tick_observed":
                    result = Ok(
                        hasBuyer ? 1 : 0,
                        tickSummary);
                    return true;
                case "shared_clan_workshop_fixture_daily_tick_capital_changed":
                    result = Ok(
                        hasBuyer
                        && capitalAfter != capacity
                            ? 1
                            : 0,
                        tickSummary);
                    return true;
                case "shared_clan_workshop_fixture_sale_gold_delta_nonzero":
                    var fixtureSaleGoldDeltaNonzero = (goldAfterSale - goldBeforeSale);
                    result = Ok(
                        fixtureSaleGoldDeltaNonzero > 0 ? 1 : 0,
                        fixtureSaleGoldDeltaNonzero.ToString(CultureInfo.InvariantCulture));
                    return true;
                case "shared_clan_workshop_fixture_sale_gold_delta_matches_expected":
                    var fixtureSaleGoldDelta = (goldAfterSale - goldBeforeSale);
                    result = Ok(
                        fixtureSaleGoldDelta == queueLength ? 1 : 0,
                        $"{fixtureSaleGoldDelta}/{queueLength}");
                    return true;
                case "shared_clan_preflight_presentation_title":
                    var preflightPresentationSync = ClanModeSyncBehavior.Instance;
                    if (preflightPresentationSync?.HasSharedClanPreflightPresentation != true)
                    {
                        result = Fail("no shared-clan preflight presentation");
                        return false;
                    }
                    var preflightPresentation = preflightPresentationSync.LastSharedClanPreflightPresentation;
                    result = Text(preflightPresentation.Title);
                    return true;
                case "shared_clan_preflight_presentation_blocked":
                    var preflightPresentationBlockedSync = ClanModeSyncBehavior.Instance;
                    if (preflightPresentationBlockedSync?.HasSharedClanPreflightPresentation != true)
                    {
                        result = Fail("no shared-clan preflight presentation");
                        return false;
                    }
                    preflightPresentation = preflightPresentationBlockedSync.LastSharedClanPreflightPresentation;
                    result = Ok(preflightPresentation.IsRequired ? 1 : 0);
                    return true;
                case "shared_clan_preflight_presentation_primary_enabled":
                    var preflightPresentationPrimarySync = ClanModeSyncBehavior.Instance;
                    if (preflightPresentationPrimarySync?.HasSharedClanPreflightPresentation != true)
                    {
                        result = Fail("no shared-clan preflight presentation");
                        return false;
                    }
                    preflightPresentation = preflightPresentationPrimarySync.LastSharedClanPreflightPresentation;
                    result = Ok(preflightPresentation.IsBlocking ? 1 : 0);
                    return true;
                case "shared_clan_preflight_blocker_code_count":
                    var preflightCodeSync = ClanModeSyncBehavior.Instance;
                    if (preflightCodeSync?.HasSharedClanPreflightResult != true)
                    {
                        result = Fail("no shared-clan preflight result");
                        return false;
                    }
                    var expectedPreflightCode = request.AuxValue ?? "";
                    result = Ok((preflightCodeSync.LastSharedClanPreflightResult.BlockingReasons ?? Array.Empty<SharedClanPreflightBlockingReasonPacket>())
                        .Count(reason => string.Equals(reason.Code ?? "", expectedPreflightCode, StringComparison.Ordinal)));
                    return true;
                case "shared_clan_preflight_blocker_kind_count":
                    var preflightKindSync = ClanModeSyncBehavior.Instance;
                    if (preflightKindSync?.HasSharedClanPreflightResult != true)
                    {
                        result = Fail("no shared-clan preflight result");
                        return false;
                    }
                    if (!Enum.TryParse(request.AuxValue ?? "", out AssetKind expectedPreflightKind))
                    {
                        result = Fail($"invalid shared-clan asset kind '{request.AuxValue}'");
                        return false;
                    }
                    result = Ok((preflightKindSync.LastSharedClanPreflightResult.BlockingReasons ?? Array.Empty<SharedClanPreflightBlockingReasonPacket>())
                        .Count(reason => reason.AssetKind == (byte)expectedPreflightKind));
                    return true;
                case "shared_clan_preflight_presentation_body_contains":
                    var preflightBodySync = ClanModeSyncBehavior.Instance;
                    if (preflightBodySync?.HasSharedClanPreflightPresentation != true)
                    {
                        result = Fail("no shared-clan preflight presentation");
                        return false;
                    }
                    var expectedPreflightText = request.AuxValue ?? "";
                    var preflightBody = string.Join("\n", preflightBodySync.LastSharedClanPreflightPresentation.Items ?? Array.Empty<string>());
                    var preflightContained = preflightBody.IndexOf(expectedPreflightText, StringComparison.OrdinalIgnoreCase) >= 0;
                    result = Ok(preflightContained ? 1 : 0, preflightContained ? expectedPreflightText : preflightBody);
                    return true;
                case "shared_clan_leave_preview_last_outcome":
                    var leavePreviewSync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewSync?.HasSharedClanLeavePreviewResult != true)
                    {
                        result = Fail("no shared-clan leave preview result");
                        return false;
                    }
                    result = Text(((LeaveOutcome)leavePreviewSync.LastSharedClanLeavePreviewResult.Outcome).ToString());
                    return true;
                case "shared_clan_leave_preview_last_blockers":
                    var leavePreviewBlockersSync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewBlockersSync?.HasSharedClanLeavePreviewResult != true)
                    {
                        result = Fail("no shared-clan leave preview result");
                        return false;
                    }
                    result = Ok(leavePreviewBlockersSync.LastSharedClanLeavePreviewResult.BlockingReasonCount);
                    return true;
                case "shared_clan_leave_preview_has_result":
                    result = Ok(ClanModeSyncBehavior.Instance?.HasSharedClanLeavePreviewResult == true ? 1 : 0);
                    return true;
                case "shared_clan_leave_preview_has_presentation":
                    result = Ok(ClanModeSyncBehavior.Instance?.HasSharedClanLeavePreviewPresentation == true ? 1 : 0);
                    return true;
                case "shared_clan_leave_preview_ui_targeted":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastSharedClanLeavePreviewUiTargeted == true ? 1 : 0);
                    return true;
                case "shared_clan_leave_preview_presentation_title":
                    var leavePreviewPresentationSync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewPresentationSync?.HasSharedClanLeavePreviewPresentation != true)
                    {
                        result = Fail("no shared-clan leave preview presentation");
                        return false;
                    }
                    var leavePreviewPresentation = leavePreviewPresentationSync.LastSharedClanLeavePreviewPresentation;
                    result = Text(leavePreviewPresentation.Title);
                    return true;
                case "shared_clan_leave_preview_presentation_blocked":
                    var leavePreviewPresentationBlockedSync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewPresentationBlockedSync?.HasSharedClanLeavePreviewPresentation != true)
                    {
                        result = Fail("no shared-clan leave preview presentation");
                        return false;
                    }
                    leavePreviewPresentation = leavePreviewPresentationBlockedSync.LastSharedClanLeavePreviewPresentation;
                    result = Ok(leavePreviewPresentation.IsBlocked ? 1 : 0);
                    return true;
                case "shared_clan_leave_preview_presentation_primary_enabled":
                    var leavePreviewPresentationPrimarySync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewPresentationPrimarySync?.HasSharedClanLeavePreviewPresentation != true)
                    {
                        result = Fail("no shared-clan leave preview presentation");
                        return false;
                    }
                    leavePreviewPresentation = leavePreviewPresentationPrimarySync.LastSharedClanLeavePreviewPresentation;
                    result = Ok(leavePreviewPresentation.CanApply ? 1 : 0);
                    return true;
                case "shared_clan_leave_preview_presentation_body_contains":
                    var leavePreviewPresentationBodySync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewPresentationBodySync?.HasSharedClanLeavePreviewPresentation != true)
                    {
                        result = Fail("no shared-clan leave preview presentation");
                        return false;
                    }
                    var expectedLeavePreviewText = request.AuxValue ?? "";
                    var leavePreviewBody = string.Join("\n", leavePreviewPresentationBodySync.LastSharedClanLeavePreviewPresentation.Lines ?? Array.Empty<string>());
                    var leavePreviewContained = leavePreviewBody.IndexOf(expectedLeavePreviewText, StringComparison.OrdinalIgnoreCase) >= 0;
                    result = Ok(leavePreviewContained ? 1 : 0, leavePreviewContained ? expectedLeavePreviewText : leavePreviewBody);
                    return true;
                case "shared_clan_leave_preview_last_dormant_state":
                    var leavePreviewStateSync = ClanModeSyncBehavior.Instance;
                    if (leavePreviewStateSync?.HasSharedClanLeavePreviewResult != true)
                    {
                        result = Fail("no shared-clan leave preview result");
                        return false;
                    }
                    result = Text(((FormKind)leavePreviewStateSync.LastSharedClanLeavePreviewResult.DormantState).ToString());
                    return true;
                case "shared_clan_leave_apply_last_outcome":
                    var leaveApplySync = ClanModeSyncBehavior.Instance;
                    if (leaveApplySync?.HasSharedClanLeaveApplyResult != true)
                    {
                        result = Fail("no shared-clan leave apply result");
                        return false;
                    }
                    result = Text(((LeaveApplyOutcome)leaveApplySync.LastSharedClanLeaveApplyResult.Outcome).ToString());
                    return true;
                case "shared_clan_leave_apply_last_blockers":
                    var leaveApplyBlockersSync = ClanModeSyncBehavior.Instance;
                    if (leaveApplyBlockersSync?.HasSharedClanLeaveApplyResult != true)
                    {
                        result = Fail("no shared-clan leave apply result");
                        return false;
                    }
                    result = Ok(leaveApplyBlockersSync.LastSharedClanLeaveApplyResult.BlockingReasonCount);
                    return true;
                case "shared_clan_leave_apply_spouse_migration_outcome":
                    var leaveSpouseMigrationSync = ClanModeSyncBehavior.Instance;
                    if (leaveSpouseMigrationSync?.HasSharedClanLeaveApplyResult != true)
                    {
                        result = Fail("no shared-clan leave apply result");
                        return false;
                    }
                    result = Text(((SpouseMigrationOutcome)leaveSpouseMigrationSync.LastSharedClanLeaveApplyResult.SpouseMigrationOutcome).ToString());
                    return true;
                case "shared_clan_leave_apply_spouse_migration_spouse_id":
                    var leaveSpouseMigrationSpouseSync = ClanModeSyncBehavior.Instance;
                    if (leaveSpouseMigrationSpouseSync?.HasSharedClanLeaveApplyResult != true)
                    {
                        result = Fail("no shared-clan leave apply result");
                        return false;
                    }
                    result = Text(leaveSpouseMigrationSpouseSync.LastSharedClanLeaveApplyResult.SpouseMigrationSpouseHeroId ?? "");
                    return true;
                case "shared_clan_leave_spouse_migration_applied":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastSharedClanLeaveSpouseMigrationApplied == true ? 1 : 0);
                    return true;
                case "shared_clan_leave_spouse_migration_reason":
                    result = Text(ClanModeSyncBehavior.Instance?.LastSharedClanLeaveSpouseMigrationReason ?? "");
                    return true;
                case "shared_clan_leave_apply_has_result":
                    result = Ok(ClanModeSyncBehavior.Instance?.HasSharedClanLeaveApplyResult == true ? 1 : 0);
                    return true;
                case "shared_clan_native_leave_restore_probe_applied":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastNativeLeaveRestoreProbeApplied == true ? 1 : 0);
                    return true;
                case "shared_clan_native_leave_restore_probe_reason":
                    result = Text(ClanModeSyncBehavior.Instance?.LastNativeLeaveRestoreProbeReason ?? "");
                    return true;
                case "bt_action_menu_has_opened":
                    result = Ok(PlayerTradeBehavior.Instance?.HasLastBtActionMenu == true ? 1 : 0);
                    return true;
                case "bt_action_menu_shared_join_enabled":
                    var btActionMenuSharedJoinSync = PlayerTradeBehavior.Instance;
                    if (btActionMenuSharedJoinSync == null
                        || !btActionMenuSharedJoinSync.TryGetLastBtActionMenuOption(
                            ModuleKind.Value4,
                            out var btActionMenuSharedJoinOption))
                    {
                        result = Fail("no BT action menu shared-clan join option");
                        return false;
                    }
                    result = Ok(btActionMenuSharedJoinOption.IsEnabled() ? 1 : 0);
                    return true;
                case "bt_action_menu_shared_join_disabled_reason":
                    var btActionMenuSharedJoinReasonSync = PlayerTradeBehavior.Instance;
                    if (btActionMenuSharedJoinReasonSync == null
                        || !btActionMenuSharedJoinReasonSync.TryGetLastBtActionMenuOption(
                            ModuleKind.Value4,
                            out var btActionMenuSharedJoinReasonOption))
                    {
                        result = Fail("no BT action menu shared-clan join option");
                        return false;
                    }
                    result = Text(btActionMenuSharedJoinReasonOption.DisabledReason());
                    return true;
                case "bt_action_menu_shared_leave_enabled":
                    var btActionMenuSharedLeaveSync = PlayerTradeBehavior.Instance;
                    if (btActionMenuSharedLeaveSync == null
                        || !btActionMenuSharedLeaveSync.TryGetLastBtActionMenuOption(
                            ModuleKind.Value5,
                            out var btActionMenuSharedLeaveOption))
                    {
                        result = Fail("no BT action menu shared-clan leave option");
                        return false;
                    }
                    result = Ok(btActionMenuSharedLeaveOption.IsEnabled() ? 1 : 0);
                    return true;
                case "bt_action_menu_shared_leave_disabled_reason":
                    var btActionMenuSharedLeaveReasonSync = PlayerTradeBehavior.Instance;
                    if (btActionMenuSharedLeaveReasonSync == null
                        || !btActionMenuSharedLeaveReasonSync.TryGetLastBtActionMenuOption(
                            ModuleKind.Value5,
                            out var btActionMenuSharedLeaveReasonOption))
                    {
                        result = Fail("no BT action menu shared-clan leave option");
                        return false;
                    }
                    result = Text(btActionMenuSharedLeaveReasonOption.DisabledReason());
                    return true;
                case "bt_action_menu_resync_enabled":
                    var btActionMenuResyncSync = PlayerTradeBehavior.Instance;
                    if (btActionMenuResyncSync == null
                        || !btActionMenuResyncSync.TryGetLastBtActionMenuOption(
                            ModuleKind.Value1,
                            out var btActionMenuResyncOption))
                    {
                        result = Fail("no BT action menu resync option");
                        return false;
                    }
                    result = Ok(btActionMenuResyncOption.IsEnabled() ? 1 : 0);
                    return true;
                case "bt_action_menu_resync_disabled_reason":
                    var btActionMenuResyncReasonSync = PlayerTradeBehavior.Instance;
                    if (btActionMenuResyncReasonSync == null
                        || !btActionMenuResyncReasonSync.TryGetLastBtActionMenuOption(
                            ModuleKind.Value1,
                            out var btActionMenuResyncReasonOption))
                    {
                        result = Fail("no BT action menu resync option");
                        return false;
                    }
                    result = Text(btActionMenuResyncReasonOption.DisabledReason());
                    return true;
                case "local_player_clan_name":
                    result = Text(Clan.PlayerClan?.Name?.ToString() ?? "");
                    return true;
                case "local_player_clan_tier":
                    result = Ok(Clan.PlayerClan?.Tier ?? 0);
                    return true;
                case "local_main_hero_gold":
                    result = Ok(Hero.MainHero?.Gold ?? 0);
                    return true;
                case "local_main_hero_gold_delta_negative":
                    var goldKey = NormalizeOrDefault(request.AuxValue);
                    var goldBaseline = maxLevel;
                    var hasGoldBaseline = canSell;
                    if (!string.IsNullOrWhiteSpace(request.AuxValue))
                    {
                        hasGoldBaseline = _localMainHeroGoldBaselineOverrides.TryGetValue(goldKey, out goldBaseline);
                    }
                    if (!hasGoldBaseline)
                    {
                        result = Fail($"no local main hero gold baseline key={goldKey}");
                        return false;
                    }
                    var currentGold = Hero.MainHero?.Gold ?? 0;
                    var goldDelta = currentGold - goldBaseline;
                    result = Ok(goldDelta < 0 ? 1 : 0);
                    result.ObservedValue = $"key={goldKey};baseline={goldBaseline};current={currentGold};delta={goldDelta}";
                    return true;
                case "local_player_clan_renown":
                    result = Ok(Clan.PlayerClan?.Renown ?? 0f);
                    return true;
                case "local_player_clan_influence":
                    result = Ok(Clan.PlayerClan?.Influence ?? 0f);
                    return true;
                case "local_player_clan_name_matches_remote_snapshot":
                    var nameSync = ClanModeSyncBehavior.Instance;
                    if (nameSync == null || !nameSync.HasRemoteSnapshot)
                    {
                        result = Fail("no remote clan snapshot");
                        return false;
                    }
                    var localName = Clan.PlayerClan?.Name?.ToString() ?? "";
                    result = Ok(string.Equals(localName, nameSync.RemoteSnapshot.ClanName, StringComparison.Ordinal) ? 1 : 0);
                    result.ObservedValue = localName + "|expected:" + nameSync.RemoteSnapshot.ClanName;
                    return true;
                case "local_player_clan_tier_matches_remote_snapshot":
                    var tierSync = ClanModeSyncBehavior.Instance;
                    if (tierSync == null || !tierSync.HasRemoteSnapshot)
                    {
                        result = Fail("no remote clan snapshot");
                        return false;
                    }
                    var localTier = Clan.PlayerClan?.Tier ?? 0;
                    var expectedTier = tierSync.RemoteSnapshot.ClanTier;
                    result = Ok(localTier == expectedTier ? 1 : 0);
                    result.ObservedValue = localTier.ToString(CultureInfo.InvariantCulture) + "|expected:" + expectedTier.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "local_player_clan_renown_matches_remote_snapshot":
                    var renownSync = ClanModeSyncBehavior.Instance;
                    if (renownSync == null || !renownSync.HasRemoteSnapshot)
                    {
                        result = Fail("no remote clan snapshot");
                        return false;
                    }
                    var localRenown = Clan.PlayerClan?.Renown ?? 0f;
                    var expectedRenown = renownSync.RemoteSnapshot.ClanRenown;
                    var renownMatches = Math.Abs(localRenown - expectedRenown) <= Math.Max(request.Tolerance, 0.01f);
                    result = Ok(renownMatches ? 1 : 0);
                    result.ObservedValue = localRenown.ToString("0.###", CultureInfo.InvariantCulture) + "|expected:" + expectedRenown.ToString("0.###", CultureInfo.InvariantCulture);
                    return true;
                case "local_player_clan_name_matches_dormant_baseline":
                    var nameBaselineSync = ClanModeSyncBehavior.Instance;
                    if (nameBaselineSync == null || !nameBaselineSync.HasLocalSnapshot)
                    {
                        result = Fail("no local clan snapshot");
                        return false;
                    }
                    if (!nameBaselineSync.TryGetDormantClanRestoreBaseline(
                        nameBaselineSync.LocalSnapshot.Side,
                        out ClanSnapshot nameBaseline))
                    {
                        result = Fail("no dormant clan baseline");
                        return false;
                    }
                    var localNameNow = Clan.PlayerClan?.Name?.ToString() ?? "";
                    result = Ok(string.Equals(localNameNow, nameBaseline.ClanName, StringComparison.Ordinal) ? 1 : 0);
                    result.ObservedValue = localNameNow + "|expected:" + nameBaseline.ClanName;
                    return true;
                case "local_player_clan_tier_matches_dormant_baseline":
                    var tierBaselineSync = ClanModeSyncBehavior.Instance;
                    if (tierBaselineSync == null || !tierBaselineSync.HasLocalSnapshot)
                    {
                        result = Fail("no local clan snapshot");
                        return false;
                    }
                    if (!tierBaselineSync.TryGetDormantClanRestoreBaseline(
                        tierBaselineSync.LocalSnapshot.Side,
                        out ClanSnapshot tierBaseline))
                    {
                        result = Fail("no dormant clan baseline");
                        return false;
                    }
                    var localTierNow = Clan.PlayerClan?.Tier ?? 0;
                    result = Ok(localTierNow == tierBaseline.Tier ? 1 : 0);
                    result.ObservedValue = localTierNow.ToString(CultureInfo.InvariantCulture)
                        + "|expected:" + tierBaseline.Tier.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "local_player_clan_renown_matches_dormant_baseline":
                    var renownBaselineSync = ClanModeSyncBehavior.Instance;
                    if (renownBaselineSync == null || !renownBaselineSync.HasLocalSnapshot)
                    {
                        result = Fail("no local clan snapshot");
                        return false;
                    }
                    if (!renownBaselineSync.TryGetDormantClanRestoreBaseline(
                        renownBaselineSync.LocalSnapshot.Side,
                        out ClanSnapshot renownBaseline))
                    {
                        result = Fail("no dormant clan baseline");
                        return false;
                    }
                    var localRenownNow = Clan.PlayerClan?.Renown ?? 0f;
                    var expectedRenownBaseline = renownBaseline.Renown;
                    var renownBaselineMatches = Math.Abs(localRenownNow - expectedRenownBaseline)
                        <= Math.Max(request.Tolerance, 0.01f);
                    result = Ok(renownBaselineMatches ? 1 : 0);
                    result.ObservedValue = localRenownNow.ToString("0.###", CultureInfo.InvariantCulture)
                        + "|expected:" + expectedRenownBaseline.ToString("0.###", CultureInfo.InvariantCulture);
                    return true;
                case "local_player_clan_leader_id":
                    result = Text(Clan.PlayerClan?.Leader?.StringId ?? "");
                    return true;
                case "local_player_clan_leader_is_main":
                    result = Ok(Clan.PlayerClan?.Leader == Hero.MainHero ? 1 : 0);
                    return true;
                case "local_player_clan_family_count":
                    result = Ok(Clan.PlayerClan?.AliveLords?.Count ?? 0);
                    return true;
                case "local_player_clan_dead_lord_count":
                    result = Ok(Clan.PlayerClan?.DeadLords?.Count ?? 0);
                    return true;
                case "local_player_clan_alive_lord_duplicate_id_count":
                    {
                        IEnumerable<Hero> aliveLords = Clan.PlayerClan?.AliveLords;
                        result = Ok(CountHeroGroups(aliveLords ?? Enumerable.Empty<Hero>(), out var aliveDuplicateDetail), aliveDuplicateDetail);
                        return true;
                    }
                case "local_player_clan_dead_lord_duplicate_id_count":
                    {
                        IEnumerable<Hero> deadLords = Clan.PlayerClan?.DeadLords;
                        result = Ok(CountHeroGroups(deadLords ?? Enumerable.Empty<Hero>(), out var deadDuplicateDetail), deadDuplicateDetail);
                        return true;
                    }
                case "local_player_clan_alive_dead_overlap_count":
                    {
                        var playerClan = Clan.PlayerClan;
                        if (playerClan == null)
                        {
                            result = Ok(0, "clan=none");
                            return true;
                        }
                        var aliveHeroes = playerClan.AliveLords
                            .Where(h => h != null)
                            .ToHashSet();
                        var overlap = playerClan.DeadLords
                            .Where(h => aliveHeroes.Contains(h))
                            .Select(h => h.StringId)
                            .OrderBy(id => id, StringComparer.Ordinal)
                            .ToList();
                        result = Ok(overlap.Count, string.Join(",", overlap));
                        return true;
                    }
                case "local_player_clan_hero_duplicate_id_count":
                    {
                        IEnumerable<Hero> heroes = Clan.PlayerClan?.Heroes;
                        result = Ok(CountHeroGroups(heroes ?? Enumerable.Empty<Hero>(), out var heroDuplicateDetail), heroDuplicateDetail);
                        return true;
                    }
                case "local_player_clan_commander_limit":
                    result = Ok(Clan.PlayerClan?.CommanderLimit ?? 0);
                    return true;
                case "local_player_clan_warparty_count":
                    result = Ok(
                        Clan.PlayerClan?.WarPartyComponents?.Count ?? 0,
                        DescribeWarParties(Clan.PlayerClan));
                    return true;
                case "local_player_clan_party_slots_not_overdrawn":
                    var partySlotsClan = Clan.PlayerClan;
                    var partySlotLimit = partySlotsClan?.CommanderLimit ?? 0;
                    var ownedPartyCount = partySlotsClan?.WarPartyComponents?.Count ?? 0;
                    var remainingSlots = partySlotLimit - ownedPartyCount;
                    result = Ok(
                        remainingSlots >= 0 ? 1 : 0,
                        $"slots={remainingSlots};limit={partySlotLimit};count={ownedPartyCount};parties={DescribeWarParties(partySlotsClan)}");
                    return true;
                case "local_player_clan_remote_owned_warparty_component_count":
                    var remoteOwnedPartyCount = ListUnsyncedParties(
                        Clan.PlayerClan,
                        out string remoteOwnedPartyDetail);
                    result = Ok(remoteOwnedPartyCount, remoteOwnedPartyDetail);
                    return true;
                case "local_player_clan_empty_party_slots":
                    var emptyPartySlotsClan = Clan.PlayerClan;
                    var emptyPartySlotLimit = emptyPartySlotsClan?.CommanderLimit ?? 0;
                    var emptyPartyCount = emptyPartySlotsClan?.WarPartyComponents?.Count ?? 0;
                    var emptyPartySlots = emptyPartySlotLimit - emptyPartyCount;
                    result = Ok(
                        emptyPartySlots >= request.ExpectedInt ? 1 : 0,
                        $"slots={emptyPartySlots};minimum={request.ExpectedInt};limit={emptyPartySlotLimit};count={emptyPartyCount};parties={DescribeWarParties(emptyPartySlotsClan)}");
                    return true;
                case "local_player_clan_create_party_candidate_count":
                    var createPartyCandidateIds = GetClanHeroes(Clan.PlayerClan)
                        .Select(hero => hero?.StringId ?? "")
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList();
                    var createPartyCandidateCount = createPartyCandidateIds.Count;
                    result = Ok(
                        createPartyCandidateCount >= request.ExpectedInt ? 1 : 0,
                        $"count={createPartyCandidateCount};minimum={request.ExpectedInt};{string.Join(",", createPartyCandidateIds)}");
                    return true;
                case "local_player_clan_can_create_new_party_engine":
                    var canCreate = CheckPartyCapacity(out var canCreateDetail);
                    result = Ok(canCreate ? 1 : 0, canCreateDetail);
                    return true;
                case "local_player_main_hero_is_dead":
                    result = Ok(
                        Hero.MainHero?.IsDead == true ? 1 : 0,
                        $"hero={Hero.MainHero?.StringId ?? "none"};state={Hero.MainHero?.HeroState.ToString() ?? "none"}");
                    return true;
                case "remote_player_hero_is_dead":
                    var remoteHero = CoopCampaignBehavior.Instance?.RemoteGhostHero;
                    result = Ok(
                        remoteHero?.IsDead == true ? 1 : 0,
                        $"hero={remoteHero?.StringId ?? "none"};state={remoteHero?.HeroState.ToString() ?? "none"};clan={remoteHero?.Clan?.StringId ?? "none"}");
                    return true;
                case "local_player_main_hero_all_alive_count":
                    var mainHeroForAlive = Hero.MainHero;
                    var localAliveCount = CountHeroesMatchingId(Hero.AllAliveHeroes, mainHeroForAlive?.StringId ?? "", out var localAliveDetail);
                    result = Ok(localAliveCount, localAliveDetail);
                    return true;
                case "local_player_main_hero_dead_or_disabled_count":
                    var mainHeroForDead = Hero.MainHero;
                    var localDeadCount = CountHeroesMatchingId(Hero.DeadOrDisabledHeroes, mainHeroForDead?.StringId ?? "", out var localDeadDetail);
                    result = Ok(localDeadCount, localDeadDetail);
                    return true;
                case "local_player_main_hero_disabled_or_notspawned":
                    var mainHeroDisState = Hero.MainHero;
                    var mainHeroIsDisabledOrNotSpawned = mainHeroDisState != null
                        && (mainHeroDisState.IsDisabled || mainHeroDisState.IsNotSpawned);
                    result = Ok(mainHeroIsDisabledOrNotSpawned ? 1 : 0,
                        $"hero={mainHeroDisState?.StringId ?? "none"};state={mainHeroDisState?.HeroState.ToString() ?? "none"};notSpawned={mainHeroDisState?.IsNotSpawned.ToString() ?? "none"}");
                    return true;
                case "remote_player_hero_all_alive_count":
                    var remoteHeroId = ResolveGhostHeroId();
                    var remoteAliveCount = CountHeroesMatchingId(Hero.AllAliveHeroes, remoteHeroId, out var remoteAliveDetail);
                    result = Ok(remoteAliveCount, remoteAliveDetail);
                    return true;
                case "remote_player_hero_dead_or_disabled_count":
                    var remoteHeroIdForDead = ResolveGhostHeroId();
                    var remoteDeadCount = CountHeroesMatchingId(Hero.DeadOrDisabledHeroes, remoteHeroIdForDead, out var remoteDeadDetail);
                    result = Ok(remoteDeadCount, remoteDeadDetail);
                    return true;
                case "remote_player_hero_disabled_or_notspawned":
                    var remoteHeroForDis = ResolveGhostHero();
                    var remoteHeroIsDisabledOrNotSpawned = remoteHeroForDis != null
                        && (remoteHeroForDis.IsDisabled || remoteHeroForDis.IsNotSpawned);
                    result = Ok(remoteHeroIsDisabledOrNotSpawned ? 1 : 0,
                        $"hero={remoteHeroForDis?.StringId ?? "none"};state={remoteHeroForDis?.HeroState.ToString() ?? "none"};notSpawned={remoteHeroForDis?.IsNotSpawned.ToString() ?? "none"};clan={remoteHeroForDis?.Clan?.StringId ?? "none"}");
                    return true;
                case "global_alive_dead_disabled_overlap_count":
                    var aliveHeroIds = new HashSet<string>(
                        Hero.AllAliveHeroes.Where(h => h != null && !string.IsNullOrWhiteSpace(h.StringId)).Select(h => h.StringId),
                        StringComparer.Ordinal);
                    var globalOverlap = Hero.DeadOrDisabledHeroes
                        .Where(h => h != null && !string.IsNullOrWhiteSpace(h.StringId))
                        .Select(h => h.StringId)
                        .Where(id => aliveHeroIds.Contains(id))
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                    result = Ok(globalOverlap.Count, string.Join(",", globalOverlap.OrderBy(s => s, StringComparer.Ordinal)));
                    return true;
                case "kingdom_clan_note_local_main_hero_member_count":
                    var mainHeroNote = Hero.MainHero;
                    var localNoteCount = CountHeroesMatchingId(GetLivingClanHeroes(Clan.PlayerClan), mainHeroNote?.StringId ?? "", out var localNoteDetail);
                    result = Ok(localNoteCount, localNoteDetail);
                    return true;
                case "kingdom_clan_note_remote_player_local_clan_member_count":
                    var remoteHeroIdForNote = ResolveGhostHeroId();
                    var remoteNoteCount = CountHeroesMatchingId(GetLivingClanHeroes(Clan.PlayerClan), remoteHeroIdForNote, out var remoteNoteDetail);
                    result = Ok(remoteNoteCount, remoteNoteDetail);
                    return true;
                case "remote_clan_kingdom_note_remote_player_member_count":
                    var remoteHeroIdForRemoteClanNote = ResolveGhostHeroId();
                    var remoteClanNoteCount = CountHeroesMatchingId(GetLivingClanHeroes(RemoteClanSync.FindRemoteClan()), remoteHeroIdForRemoteClanNote, out var remoteClanNoteDetail);
                    result = Ok(remoteClanNoteCount, remoteClanNoteDetail);
                    return true;
                case "encyclopedia_clan_leader_source_main_hero_count":
                    var clanForLeaderSource = Clan.PlayerClan;
                    var mainHeroForLeaderSource = Hero.MainHero;
                    result = Ok(
                        clanForLeaderSource?.Leader != null
                        && mainHeroForLeaderSource != null
                        && string.Equals(clanForLeaderSource.Leader.StringId ?? "", mainHeroForLeaderSource.StringId ?? "", StringComparison.Ordinal)
                            ? 1
                            : 0,
                        $"leader={clanForLeaderSource?.Leader?.StringId ?? "none"};main={mainHeroForLeaderSource?.StringId ?? "none"}");
                    return true;
                case "encyclopedia_clan_member_source_main_hero_count":
                    var mainHeroForMemberSource = Hero.MainHero;
                    var localClanMembers = GetClanHeroesWithCompanions(Clan.PlayerClan);
                    var localClanMemberCount = CountHeroesMatchingId(localClanMembers, mainHeroForMemberSource?.StringId ?? "", out var localClanMemberDetail);
                    result = Ok(localClanMemberCount, localClanMemberDetail);
                    return true;
                case "encyclopedia_clan_member_source_remote_player_count":
                    var remoteHeroIdForClanMemberSource = ResolveGhostHeroId();
                    var localClanMembersForRemote = GetClanHeroesWithCompanions(Clan.PlayerClan);
                    var localClanMembersRemoteCount = CountHeroesMatchingId(localClanMembersForRemote, remoteHeroIdForClanMemberSource, out var localClanMembersRemoteDetail);
                    result = Ok(localClanMembersRemoteCount, localClanMembersRemoteDetail);
                    return true;
                case "encyclopedia_clan_member_source_duplicate_id_count":
                    var localClanMembersForDuplicates = GetClanHeroesWithCompanions(Clan.PlayerClan);
                    result = Ok(CountHeroGroups(localClanMembersForDuplicates, out var localClanMemberDuplicateDetail), localClanMemberDuplicateDetail);
                    return true;
                case "remote_clan_encyclopedia_leader_source_remote_player_count":
                    var remoteHeroIdForClanLeaderSource = ResolveGhostHeroId();
                    var remoteVirtualClan = RemoteClanSync.FindRemoteClan();
                    result = Ok(
                        remoteVirtualClan?.Leader != null
                        && string.Equals(remoteVirtualClan.Leader.StringId ?? "", remoteHeroIdForClanLeaderSource, StringComparison.Ordinal)
                            ? 1
                            : 0,
                        $"leader={remoteVirtualClan?.Leader?.StringId ?? "none"};remote={remoteHeroIdForClanLeaderSource}");
                    return true;
                case "remote_clan_encyclopedia_member_source_remote_player_count":
                    var remoteHeroIdForRemoteClanMemberSource = ResolveGhostHeroId();
                    var remoteClanMembers = GetClanHeroesWithCompanions(RemoteClanSync.FindRemoteClan());
                    var remoteClanMembersRemoteCount = CountHeroesMatchingId(remoteClanMembers, remoteHeroIdForRemoteClanMemberSource, out var remoteClanMembersRemoteDetail);
                    result = Ok(remoteClanMembersRemoteCount, remoteClanMembersRemoteDetail);
                    return true;
                case "remote_clan_encyclopedia_member_source_duplicate_id_count":
                    var remoteClanMembersForDuplicates = GetClanHeroesWithCompanions(RemoteClanSync.FindRemoteClan());
                    result = Ok(CountHeroGroups(remoteClanMembersForDuplicates, out var remoteClanMemberDuplicateDetail), remoteClanMemberDuplicateDetail);
                    return true;
                case "local_player_clan_remote_player_alive_lord_count":
                    var remoteHeroIdForClanAlive = ResolveGhostHeroId();
                    var remoteClanAlive = Clan.PlayerClan?.AliveLords ?? null;
                    var remoteClanAliveIds = remoteClanAlive?
                        .Where(h => h != null && !string.IsNullOrWhiteSpace(h.StringId) && string.Equals(h.StringId, remoteHeroIdForClanAlive, StringComparison.Ordinal))
                        .Select(h => h.StringId)
                        .ToList() ?? new System.Collections.Generic.List<string>();
                    result = Ok(remoteClanAliveIds.Count, string.Join(",", remoteClanAliveIds));
                    return true;
                case "local_player_clan_remote_player_dead_lord_count":
                    var remoteHeroIdForClanDead = ResolveGhostHeroId();
                    var remoteClanDead = Clan.PlayerClan?.DeadLords ?? null;
                    var remoteClanDeadIds = remoteClanDead?
                        .Where(h => h != null && !string.IsNullOrWhiteSpace(h.StringId) && string.Equals(h.StringId, remoteHeroIdForClanDead, StringComparison.Ordinal))
                        .Select(h => h.StringId)
                        .ToList() ?? new System.Collections.Generic.List<string>();
                    result = Ok(remoteClanDeadIds.Count, string.Join(",", remoteClanDeadIds));
                    return true;
                case "local_player_clan_companion_count":
                    result = Ok(Clan.PlayerClan?.Companions?.Count ?? 0);
                    return true;
                case "local_player_clan_companion_name_count":
                    var companionRosterName = request.AuxValue ?? "";
                    var matchingCompanions = Clan.PlayerClan?.Companions?
                        .Where(h => h != null && !string.IsNullOrWhiteSpace(h.StringId))
                        .Where(h => MatchesLocalCompanionRosterName(h, companionRosterName))
                        .Select(h => h.StringId)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList() ?? new System.Collections.Generic.List<string>();
                    result = Ok(matchingCompanions.Count, string.Join(",", matchingCompanions));
                    return true;
                case "local_player_clan_companion_count_at_least":
                    var localCompanionCount = Clan.PlayerClan?.Companions?.Count ?? 0;
                    result = Ok(localCompanionCount >= request.ExpectedInt ? 1 : 0,
                        $"count={localCompanionCount.ToString(CultureInfo.InvariantCulture)};minimum={request.ExpectedInt.ToString(CultureInfo.InvariantCulture)}");
                    return true;
                case "local_player_clan_companion_family_overlap_count":
                    var localClanForCompanionOverlap = Clan.PlayerClan;
                    result = Ok(localClanForCompanionOverlap == null
                        ? 0
                        : localClanForCompanionOverlap.Companions
                            .Count(hero => hero?.Clan == localClanForCompanionOverlap && hero.IsAlive));
                    return true;
                case "local_player_clan_companion_duplicate_id_count":
                    var companionsByStringId = (Clan.PlayerClan?.Companions ?? new System.Collections.Generic.List<Hero>())
                        .Where(hero => hero != null && !string.IsNullOrWhiteSpace(hero.StringId))
                        .GroupBy(hero => hero.StringId, StringComparer.Ordinal)
                        .Where(group => group.Count() > 1)
                        .Select(group => group.Key + "x" + group.Count().ToString(CultureInfo.InvariantCulture))
                        .OrderBy(text => text, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(
                        companionsByStringId.Sum(text => int.Parse(text.Substring(text.LastIndexOf('x') + 1), CultureInfo.InvariantCulture)),
                        string.Join(",", companionsByStringId));
                    return true;
                case "local_player_clan_companion_duplicate_name_count":
                    var companionIdsByName = (Clan.PlayerClan?.Companions ?? new System.Collections.Generic.List<Hero>())
                        .Where(hero => hero != null && !string.IsNullOrWhiteSpace(hero.StringId))
                        .GroupBy(hero => hero.Name?.ToString() ?? "", StringComparer.Ordinal)
                        .Where(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1)
                        .Select(group => group.Key
                            + "=["
                            + string.Join(",", group.Select(hero => hero.StringId).OrderBy(id => id, StringComparer.Ordinal))
                            + "]")
                        .OrderBy(text => text, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(
                        companionIdsByName.Sum(text =>
                        {
                            int open = text.LastIndexOf('[');
                            int close = text.LastIndexOf(']');
                            return text.Substring(open + 1, close - open - 1).Split(',').Length;
                        }),
                        string.Join(",", companionIdsByName));
                    return true;
                case "local_player_clan_remote_asset_leader_pollution_count":
                    var localClanForPollution = Clan.PlayerClan;
                    if (localClanForPollution == null)
                    {
                        result = Ok(0);
                        return true;
                    }
                    var localClanMemberIdsForPollution = localClanForPollution.Companions
                        .Concat(localClanForPollution.AliveLords)
                        .Where(hero => hero != null && !string.IsNullOrWhiteSpace(hero.StringId))
                        .Distinct()
                        .ToHashSet();
                    var pollutedRemoteAssetLeaderTitles = WorldPartyRegistry.Entries()
                        .Select(entry => WorldPartyRegistry.FindRegisteredParty(entry.SyncId, entry.Kind))
                        .Where(party => party != null
                            && party.IsActive
                            && CoopSession.GhostPartyIds.Contains(party.StringId))
                        .Where(party => party.LeaderHero != null
                            && localClanMemberIdsForPollution.Contains(party.LeaderHero))
                        .Select(party => party.StringId)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(pollutedRemoteAssetLeaderTitles.Count, string.Join(",", pollutedRemoteAssetLeaderTitles));
                    return true;
                case "local_player_clan_remote_player_companion_count":
                    var remoteHeroIdForClanCompanion = ResolveGhostHeroId();
                    if (string.IsNullOrWhiteSpace(remoteHeroIdForClanCompanion))
                    {
                        result = Ok(0, "ghost=none");
                        return true;
                    }
                    var remoteClanCompanions = Clan.PlayerClan?.Companions;
                    var remoteClanCompanionIds = remoteClanCompanions?
                        .Where(h => h != null && !string.IsNullOrWhiteSpace(h.StringId) && string.Equals(h.StringId, remoteHeroIdForClanCompanion, StringComparison.Ordinal))
                        .Select(h => h.StringId)
                        .ToList() ?? new System.Collections.Generic.List<string>();
                    result = Ok(remoteClanCompanionIds.Count, string.Join(",", remoteClanCompanionIds));
                    return true;
                case "local_player_companion_roster_matches_baseline":
                    var expectedCompanionRoster = _localCompanionRosterBaselineSignature;
                    var localCompanionRosterKey = request.AuxValue ?? "";
                    if (!string.IsNullOrWhiteSpace(localCompanionRosterKey)
                        && !_localCompanionRosterBaselineOverrides.TryGetValue(localCompanionRosterKey, out expectedCompanionRoster))
                    {
                        result = Fail($"local companion roster baseline '{localCompanionRosterKey}' not recorded");
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(localCompanionRosterKey) && !canBuild)
                    {
                        result = Fail("local companion roster baseline not recorded");
                        return false;
                    }
                    var localCompanionRosterSignature = GetPlayerCompanionNames(true);
                    var localCompanionRosterMatches = string.Equals(
                        localCompanionRosterSignature,
                        expectedCompanionRoster,
                        StringComparison.Ordinal);
                    result = Ok(localCompanionRosterMatches ? 1 : 0, localCompanionRosterSignature + "|expected:" + expectedCompanionRoster);
                    return true;
                case "local_player_companion_roster_status_matches_baseline":
                    var expectedCompanionStatus = _localCompanionRosterStatusBaselineSignature;
                    var localCompanionStatusKey = request.AuxValue ?? "";
                    if (!string.IsNullOrWhiteSpace(localCompanionStatusKey)
                        && !_localCompanionRosterStatusBaselineOverrides.TryGetValue(localCompanionStatusKey, out expectedCompanionStatus))
                    {
                        result = Fail($"local companion roster status baseline '{localCompanionStatusKey}' not recorded");
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(localCompanionStatusKey) && !canBuild)
                    {
                        result = Fail("local companion roster baseline not recorded");
                        return false;
                    }
                    var localCompanionStatusOnlySignature = GetPlayerCompanionNames(false);
                    var localCompanionStatusMatches = string.Equals(
                        localCompanionStatusOnlySignature,
                        expectedCompanionStatus,
                        StringComparison.Ordinal);
                    result = Ok(localCompanionStatusMatches ? 1 : 0, localCompanionStatusOnlySignature + "|expected:" + expectedCompanionStatus);
                    return true;
                case "ghost_worldparty_registry_binding_count":
                    var ghostPartyRegistryIds = (TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties ?? Enumerable.Empty<MobileParty>())
                        .Where(IsGhostParty)
                        .Where(party => WorldPartyRegistry.TryGetRegisteredParty(party, out _, out _))
                        .Select(party => party.StringId)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(
                        ghostPartyRegistryIds.Count,
                        string.Join(",", ghostPartyRegistryIds));
                    return true;
                case "local_player_main_hero_in_family":
                    var localFamilyClan = Clan.PlayerClan;
                    result = Ok(
                        localFamilyClan != null && Hero.MainHero != null && localFamilyClan.AliveLords.Contains(Hero.MainHero)
                            ? 1
                            : 0);
                    return true;
                case "local_player_main_hero_in_companions":
                    var localCompanionClan = Clan.PlayerClan;
                    result = Ok(
                        localCompanionClan != null && Hero.MainHero != null && localCompanionClan.Companions.Contains(Hero.MainHero)
                            ? 1
                            : 0);
                    return true;
                case "shared_clan_join_apply_last_outcome":
                    var joinApplySync = ClanModeSyncBehavior.Instance;
                    if (joinApplySync?.HasSharedClanJoinApplyResult != true)
                    {
                        result = Fail("no shared-clan join apply result");
                        return false;
                    }
                    result = Text(((JoinApplyOutcome)joinApplySync.LastSharedClanJoinApplyResult.Outcome).ToString());
                    return true;
                case "shared_clan_join_apply_last_blockers":
                    var joinApplyBlockersSync = ClanModeSyncBehavior.Instance;
                    if (joinApplyBlockersSync?.HasSharedClanJoinApplyResult != true)
                    {
                        result = Fail("no shared-clan join apply result");
                        return false;
                    }
                    result = Ok(joinApplyBlockersSync.LastSharedClanJoinApplyResult.BlockingReasonCount);
                    return true;
                case "shared_clan_join_apply_last_cleanup":
                    var joinCleanupSync = ClanModeSyncBehavior.Instance;
                    if (joinCleanupSync?.HasSharedClanJoinApplyResult != true)
                    {
                        result = Fail("no shared-clan join apply result");
                        return false;
                    }
                    result = Ok(joinCleanupSync.LastSharedClanJoinApplyResult.CleanupCandidateCount);
                    return true;
                case "shared_clan_join_apply_spouse_migration_outcome":
                    var joinSpouseMigrationSync = ClanModeSyncBehavior.Instance;
                    if (joinSpouseMigrationSync?.HasSharedClanJoinApplyResult != true)
                    {
                        result = Fail("no shared-clan join apply result");
                        return false;
                    }
                    result = Text(((SpouseMigrationOutcome)joinSpouseMigrationSync.LastSharedClanJoinApplyResult.SpouseMigrationOutcome).ToString());
                    return true;
                case "shared_clan_join_apply_spouse_migration_spouse_id":
                    var joinSpouseMigrationSpouseSync = ClanModeSyncBehavior.Instance;
                    if (joinSpouseMigrationSpouseSync?.HasSharedClanJoinApplyResult != true)
                    {
                        result = Fail("no shared-clan join apply result");
                        return false;
                    }
                    result = Text(joinSpouseMigrationSpouseSync.LastSharedClanJoinApplyResult.SpouseMigrationSpouseHeroId ?? "");
                    return true;
                case "shared_clan_join_spouse_migration_applied":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastSharedClanJoinSpouseMigrationApplied == true ? 1 : 0);
                    return true;
                case "shared_clan_join_spouse_migration_reason":
                    result = Text(ClanModeSyncBehavior.Instance?.LastSharedClanJoinSpouseMigrationReason ?? "");
                    return true;
                case "shared_clan_join_apply_has_result":
                    result = Ok(ClanModeSyncBehavior.Instance?.HasSharedClanJoinApplyResult == true ? 1 : 0);
                    return true;
                case "shared_clan_preflight_synthetic_last_outcome":
                    if (!isInitialized)
                    {
                        result = Fail("no synthetic shared-clan preflight plan");
                        return false;
                    }
                    result = Text(context.Outcome.ToString());
                    return true;
                case "shared_clan_preflight_synthetic_last_blockers":
                    if (!isInitialized)
                    {
                        result = Fail("no synthetic shared-clan preflight plan");
                        return false;
                    }
                    result = Ok(context.BlockingReasons.Count);
                    return true;
                case "shared_clan_preflight_synthetic_blocker_code_count":
                    if (!isInitialized)
                    {
                        result = Fail("no synthetic shared-clan preflight plan");
                        return false;
                    }
                    var expectedSyntheticPreflightCode = request.AuxValue ?? "";
                    result = Ok(context.BlockingReasons
                        .Count(reason => string.Equals(reason.Code ?? "", expectedSyntheticPreflightCode, StringComparison.Ordinal)));
                    return true;
                case "shared_clan_preflight_synthetic_blocker_kind_count":
                    if (!isInitialized)
                    {
                        result = Fail("no synthetic shared-clan preflight plan");
                        return false;
                    }
                    if (!Enum.TryParse(request.AuxValue ?? "", out AssetKind expectedSyntheticPreflightKind))
                    {
                        result = Fail($"invalid shared-clan asset kind '{request.AuxValue}'");
                        return false;
                    }
                    result = Ok(context.BlockingReasons
                        .Count(reason => reason.AssetKind == expectedSyntheticPreflightKind));
                    return true;
                case "shared_clan_preflight_synthetic_presentation_body_contains":
                    if (!isInitialized)
                    {
                        result = Fail("no synthetic shared-clan preflight plan");
                        return false;
                    }
                    var expectedSyntheticPreflightText = request.AuxValue ?? "";
                    var syntheticPreflightBody = string.Join("\n", handler.Items ?? Array.Empty<string>());
                    var syntheticPreflightContained = syntheticPreflightBody.IndexOf(expectedSyntheticPreflightText, StringComparison.OrdinalIgnoreCase) >= 0;
                    result = Ok(syntheticPreflightContained ? 1 : 0, syntheticPreflightContained ? expectedSyntheticPreflightText : syntheticPreflightBody);
                    return true;
                case "shared_clan_preflight_synthetic_presentation_primary_enabled":
                    if (!isInitialized)
                    {
                        result = Fail("no synthetic shared-clan preflight plan");
                        return false;
                    }
                    result = Ok(handler.IsBlocking ? 1 : 0);
                    return true;
                case "shared_clan_leave_preview_synthetic_last_outcome":
                    if (!isPaused)
                    {
                        result = Fail("no synthetic shared-clan leave preview plan");
                        return false;
                    }
                    result = Text(productionData.Outcome.ToString());
                    return true;
                case "shared_clan_leave_preview_synthetic_last_blockers":
                    if (!isPaused)
                    {
                        result = Fail("no synthetic shared-clan leave preview plan");
                        return false;
                    }
                    result = Ok(productionData.BlockingReasons.Count);
                    return true;
                case "shared_clan_leave_preview_synthetic_blocker_code_count":
                    if (!isPaused)
                    {
                        result = Fail("no synthetic shared-clan leave preview plan");
                        return false;
                    }
                    var expectedSyntheticLeavePreviewCode = request.AuxValue ?? "";
                    result = Ok(productionData.BlockingReasons
                        .Count(reason => string.Equals(reason ?? "", expectedSyntheticLeavePreviewCode, StringComparison.Ordinal)));
                    return true;
                case "shared_clan_leave_preview_synthetic_presentation_body_contains":
                    if (!isPaused)
                    {
                        result = Fail("no synthetic shared-clan leave preview plan");
                        return false;
                    }
                    var expectedSyntheticLeavePreviewText = request.AuxValue ?? "";
                    var syntheticLeavePreviewBody = string.Join("\n", orderData.Lines ?? Array.Empty<string>());
                    var syntheticLeavePreviewContained = syntheticLeavePreviewBody.IndexOf(expectedSyntheticLeavePreviewText, StringComparison.OrdinalIgnoreCase) >= 0;
                    result = Ok(syntheticLeavePreviewContained ? 1 : 0, syntheticLeavePreviewContained ? expectedSyntheticLeavePreviewText : syntheticLeavePreviewBody);
                    return true;
                case "shared_clan_leave_preview_synthetic_presentation_primary_enabled":
                    if (!isPaused)
                    {
                        result = Fail("no synthetic shared-clan leave preview plan");
                        return false;
                    }
                    result = Ok(orderData.CanApply ? 1 : 0);
                    return true;
                case "shared_clan_spouse_migration_last_outcome":
                    if (!hasPendingUpdate)
                    {
                        result = Fail("no shared-clan spouse migration plan");
                        return false;
                    }
                    result = Text(stockData.Outcome.ToString());
                    return true;
                case "shared_clan_spouse_migration_last_spouse_id":
                    if (!hasPendingUpdate)
                    {
                        result = Fail("no shared-clan spouse migration plan");
                        return false;
                    }
                    result = Text(stockData.SpouseHeroId);
                    return true;
                case "shared_clan_spouse_migration_last_blockers":
                    if (!hasPendingUpdate)
                    {
                        result = Fail("no shared-clan spouse migration plan");
                        return false;
                    }
                    result = Ok((int)stockData.BlockingReasons);
                    return true;
                case "shared_clan_spouse_migration_last_spouse_id_present":
                    if (!hasPendingUpdate)
                    {
                        result = Fail("no shared-clan spouse migration plan");
                        return false;
                    }
                    result = Ok(string.IsNullOrWhiteSpace(stockData.SpouseHeroId) ? 0 : 1);
                    return true;
                case "shared_clan_spouse_migration_has_blocker":
                    if (!hasPendingUpdate)
                    {
                        result = Fail("no shared-clan spouse migration plan");
                        return false;
                    }
                    if (!Enum.TryParse(request.AuxValue ?? "", out JoinReasonCode expectedSpouseMigrationReason))
                    {
                        result = Fail($"invalid spouse migration blocker '{request.AuxValue}'");
                        return false;
                    }
                    result = Ok(stockData.BlockingReasons.HasFlag(expectedSpouseMigrationReason) ? 1 : 0);
                    return true;
                case "shared_clan_spouse_migration_blocker_message_contains":
                    if (!hasPendingUpdate)
                    {
                        result = Fail("no shared-clan spouse migration plan");
                        return false;
                    }
                    var expectedSpouseMigrationMessage = request.AuxValue ?? "";
                    var actualSpouseMigrationMessage = string.Join(
                        "\n",
                        stockData.BlockingMessages ?? Array.Empty<string>());
                    var spouseMigrationMessageContained = actualSpouseMigrationMessage.IndexOf(
                        expectedSpouseMigrationMessage,
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    result = Ok(
                        spouseMigrationMessageContained ? 1 : 0,
                        spouseMigrationMessageContained ? expectedSpouseMigrationMessage : actualSpouseMigrationMessage);
                    return true;
                case "local_player_spouse_id_present":
                    result = Ok(Hero.MainHero?.Spouse != null ? 1 : 0, Hero.MainHero?.Spouse?.StringId ?? "");
                    return true;
                case "shared_clan_dormant_baseline_count":
                    result = Ok(ClanModeSyncBehavior.Instance?.DormantClanBaselineCount ?? 0);
                    return true;
                case "shared_clan_dormant_baseline_count_at_least":
                    var observedDormantCount = ClanModeSyncBehavior.Instance?.DormantClanBaselineCount ?? 0;
                    var expectedDormantCount = Math.Max(0, request.ExpectedInt);
                    result = Ok(observedDormantCount >= expectedDormantCount ? 1 : 0,
                        $"count={observedDormantCount};minimum={expectedDormantCount}");
                    return true;
                case "shared_clan_dormant_baseline_state":
                    var dormantStateSync = ClanModeSyncBehavior.Instance;
                    var dormantOwnerId = dormantStateSync?.LocalSnapshot.Side ?? LayerKind.Value0;
                    if (dormantStateSync == null
                        || !dormantStateSync.TryGetDormantClanRestoreBaseline(dormantOwnerId, out var dormantStateBaseline))
                    {
                        result = Fail("no dormant clan baseline");
                        return false;
                    }
                    result = Text(dormantStateBaseline.SessionMode.ToString());
                    return true;
                case "shared_clan_dormant_baseline_owner":
                    var dormantOwnerSync = ClanModeSyncBehavior.Instance;
                    var dormantOwnerIdForOwner = dormantOwnerSync?.LocalSnapshot.Side ?? LayerKind.Value0;
                    if (dormantOwnerSync == null
                        || !dormantOwnerSync.TryGetDormantClanRestoreBaseline(dormantOwnerIdForOwner, out var dormantOwnerBaseline))
                    {
                        result = Fail("no dormant clan baseline");
                        return false;
                    }
                    result = Text(dormantOwnerBaseline.Slot.ToString());
                    return true;
                case "shared_clan_native_probe_applied":
                    result = Ok(ClanModeSyncBehavior.Instance?.LastNativeJoinApplyProbeApplied == true ? 1 : 0);
                    return true;
                case "shared_clan_native_probe_reason":
                    result = Text(ClanModeSyncBehavior.Instance?.LastNativeJoinApplyProbeReason ?? "");
                    return true;
                case "marriage_action_last_outcome":
                    var marriageActionSync = MarriageSyncBehavior.Instance;
                    if (marriageActionSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(((MarriageOutcome)marriageActionSync.LastResult.Outcome).ToString());
                    return true;
                case "marriage_action_last_context":
                    var marriageActionContextSync = MarriageSyncBehavior.Instance;
                    if (marriageActionContextSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionContextSync.LastResult.Context ?? "");
                    return true;
                case "marriage_action_last_blockers":
                    var marriageActionBlockersSync = MarriageSyncBehavior.Instance;
                    if (marriageActionBlockersSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionBlockersSync.LastResult.BlockingReasonCount);
                    return true;
                case "marriage_action_last_error":
                    var marriageActionErrorSync = MarriageSyncBehavior.Instance;
                    if (marriageActionErrorSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionErrorSync.LastResult.ShowAsError ? 1 : 0);
                    return true;
                case "marriage_action_native_applied":
                    var marriageActionNativeSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeSync.LastResult.NativeApplied ? 1 : 0);
                    return true;
                case "marriage_action_native_preflight_evaluated":
                    var marriageActionPreflightEvaluatedSync = MarriageSyncBehavior.Instance;
                    if (marriageActionPreflightEvaluatedSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionPreflightEvaluatedSync.LastResult.NativePreflightEvaluated ? 1 : 0);
                    return true;
                case "marriage_action_native_preflight_passed":
                    var marriageActionPreflightPassedSync = MarriageSyncBehavior.Instance;
                    if (marriageActionPreflightPassedSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionPreflightPassedSync.LastResult.NativePreflightPassed ? 1 : 0);
                    return true;
                case "marriage_action_clan_after_present":
                    var marriageActionClanAfterSync = MarriageSyncBehavior.Instance;
                    if (marriageActionClanAfterSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(
                        string.IsNullOrWhiteSpace(marriageActionClanAfterSync.LastResult.ClanAfterMarriageId) ? 0 : 1,
                        marriageActionClanAfterSync.LastResult.ClanAfterMarriageId ?? "");
                    return true;
                case "marriage_action_native_preflight_proposer":
                    var marriageActionPreflightProposerSync = MarriageSyncBehavior.Instance;
                    if (marriageActionPreflightProposerSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionPreflightProposerSync.LastResult.NativePreflightProposerHeroId ?? "");
                    return true;
                case "marriage_action_native_preflight_spouse":
                    var marriageActionPreflightSpouseSync = MarriageSyncBehavior.Instance;
                    if (marriageActionPreflightSpouseSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionPreflightSpouseSync.LastResult.NativePreflightProposedSpouseHeroId ?? "");
                    return true;
                case "marriage_action_native_preflight_proposer_is_remote_ghost":
                    var marriageActionPreflightGhostSync = MarriageSyncBehavior.Instance;
                    if (marriageActionPreflightGhostSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    var remoteGhostHeroForMarriageMenu = CoopCampaignBehavior.Instance?.RemoteGhostHero;
                    result = Ok(remoteGhostHeroForMarriageMenu != null
                        && string.Equals(
                            marriageActionPreflightGhostSync.LastResult.NativePreflightProposerHeroId,
                            remoteGhostHeroForMarriageMenu.StringId,
                            StringComparison.Ordinal)
                        ? 1
                        : 0,
                        marriageActionPreflightGhostSync.LastResult.NativePreflightProposerHeroId ?? "");
                    return true;
                case "marriage_action_native_repair_plan_captured":
                    var marriageActionRepairCapturedSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRepairCapturedSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRepairCapturedSync.LastResult.NativeRepairPlanCaptured ? 1 : 0);
                    return true;
                case "marriage_action_native_repair_ready":
                    var marriageActionRepairReadySync = MarriageSyncBehavior.Instance;
                    if (marriageActionRepairReadySync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRepairReadySync.LastResult.NativeRepairProductionReady ? 1 : 0);
                    return true;
                case "marriage_action_native_repair_steps":
                    var marriageActionRepairStepsSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRepairStepsSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRepairStepsSync.LastResult.NativeRepairRequiredSteps);
                    return true;
                case "marriage_action_native_repair_completed_steps":
                    var marriageActionRepairCompletedStepsSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRepairCompletedStepsSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRepairCompletedStepsSync.LastResult.NativeRepairCompletedSteps);
                    return true;
                case "marriage_action_native_repair_blockers":
                    var marriageActionRepairBlockersSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRepairBlockersSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRepairBlockersSync.LastResult.NativeRepairBlockingReasonCount);
                    return true;
                case "marriage_action_native_repair_first_blocker":
                    var marriageActionRepairFirstBlockerSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRepairFirstBlockerSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    var firstRepairBlocker = marriageActionRepairFirstBlockerSync.LastResult.NativeRepairBlockingReasons;
                    result = Text(firstRepairBlocker == null || firstRepairBlocker.Length == 0
                        ? ""
                        : firstRepairBlocker[0] ?? "");
                    return true;
                case "marriage_action_native_repair_requires_spouse":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.SpouseAssignmentReconciliation,
                        out result);
                case "marriage_action_native_repair_requires_clan_after":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.ClanAfterReconciliation,
                        out result);
                case "marriage_action_native_repair_requires_relation":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.RelationReconciliation,
                        out result);
                case "marriage_action_native_repair_requires_courtship_cleanup":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.NativeCourtshipCleanup,
                        out result);
                case "marriage_action_native_repair_requires_mirror_snapshot":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.NativeSelfMirrorSnapshot,
                        out result);
                case "marriage_action_native_repair_requires_player_hero":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.PlayerHeroAssignmentReconciliation,
                        out result);
                case "marriage_action_native_repair_requires_governor_cleanup":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.GovernorCleanupAudit,
                        out result);
                case "marriage_action_native_repair_requires_party_army_cleanup":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.PartyAndArmyCleanupAudit,
                        out result);
                case "marriage_action_native_repair_requires_prisoner_cleanup":
                    return VerifyNativeRepairRequired(
                        MarriageApplyFlags.PrisonerCleanupAudit,
                        out result);
                case "marriage_action_native_repair_completed_spouse":
                    return VerifyNativeRepairCompleted(
                        MarriageApplyFlags.SpouseAssignmentReconciliation,
                        out result);
                case "marriage_action_native_repair_completed_clan_after":
                    return VerifyNativeRepairCompleted(
                        MarriageApplyFlags.ClanAfterReconciliation,
                        out result);
                case "marriage_action_native_repair_completed_relation":
                    return VerifyNativeRepairCompleted(
                        MarriageApplyFlags.RelationReconciliation,
                        out result);
                case "marriage_action_native_repair_completed_courtship_cleanup":
                    return VerifyNativeRepairCompleted(
                        MarriageApplyFlags.NativeCourtshipCleanup,
                        out result);
                case "marriage_action_native_repair_completed_mirror_snapshot":
                    return VerifyNativeRepairCompleted(
                        MarriageApplyFlags.NativeSelfMirrorSnapshot,
                        out result);
                case "marriage_action_romance_state_applied":
                    var marriageActionRomanceAppliedSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRomanceAppliedSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRomanceAppliedSync.LastResult.RomanceStateApplied ? 1 : 0);
                    return true;
                case "marriage_action_romance_state_matches":
                    var marriageActionRomanceMatchesSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRomanceMatchesSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionRomanceMatchesSync.LastResult.RomanceStateMatchesResult ? 1 : 0);
                    return true;
                case "marriage_action_romance_level":
                    var marriageActionRomanceLevelSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRomanceLevelSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok((int)marriageActionRomanceLevelSync.LastResult.RomanceLevelApplied);
                    return true;
                case "marriage_action_romance_state_proposer":
                    var marriageActionRomanceProposerSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRomanceProposerSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionRomanceProposerSync.LastResult.RomanceStateProposerHeroId ?? "");
                    return true;
                case "marriage_action_romance_state_spouse":
                    var marriageActionRomanceSpouseSync = MarriageSyncBehavior.Instance;
                    if (marriageActionRomanceSpouseSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionRomanceSpouseSync.LastResult.RomanceStateProposedSpouseHeroId ?? "");
                    return true;
                case "marriage_action_native_state_applied":
                    var marriageActionNativeStateSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeStateSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(MarriageApplier.IsResultFullyApplied(marriageActionNativeStateSync.LastResult) ? 1 : 0);
                    return true;
                case "marriage_action_native_snapshot_present":
                    var marriageActionNativeSnapshotSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeSnapshotSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeSnapshotSync.LastResult.NativeStateSnapshotCaptured ? 1 : 0);
                    return true;
                case "marriage_action_native_snapshot_matches":
                    var marriageActionNativeSnapshotMatchesSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeSnapshotMatchesSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeSnapshotMatchesSync.LastResult.NativeStateMatchesResult ? 1 : 0);
                    return true;
                case "marriage_action_native_romance_snapshot_present":
                    var marriageActionNativeRomanceSnapshotSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeRomanceSnapshotSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeRomanceSnapshotSync.LastResult.NativeRomanceSnapshotCaptured ? 1 : 0);
                    return true;
                case "marriage_action_native_romance_level":
                    var marriageActionNativeRomanceLevelSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeRomanceLevelSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok((int)marriageActionNativeRomanceLevelSync.LastResult.NativeRomanceLevelAfter);
                    return true;
                case "marriage_action_native_romance_marriage_matches":
                    var marriageActionNativeRomanceMarriageSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeRomanceMarriageSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeRomanceMarriageSync.LastResult.NativeRomanceMarriageLevelMatches ? 1 : 0);
                    return true;
                case "marriage_action_native_relation_snapshot_present":
                    var marriageActionNativeRelationSnapshotSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeRelationSnapshotSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeRelationSnapshotSync.LastResult.NativeRelationSnapshotCaptured ? 1 : 0);
                    return true;
                case "marriage_action_native_relation_delta":
                    var marriageActionNativeRelationSync = MarriageSyncBehavior.Instance;
                    if (marriageActionNativeRelationSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionNativeRelationSync.LastResult.NativeRelationDelta);
                    return true;
                case "marriage_action_completion_applied":
                    var marriageActionCompletionAppliedSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionAppliedSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionCompletionAppliedSync.LastResult.MarriageCompletionApplied ? 1 : 0);
                    return true;
                case "marriage_action_completion_matches":
                    var marriageActionCompletionMatchesSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionMatchesSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionCompletionMatchesSync.LastResult.MarriageCompletionMatchesResult ? 1 : 0);
                    return true;
                case "marriage_action_completion_proposer":
                    var marriageActionCompletionProposerSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionProposerSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionCompletionProposerSync.LastResult.MarriageCompletionProposerHeroId ?? "");
                    return true;
                case "marriage_action_completion_spouse":
                    var marriageActionCompletionSpouseSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionSpouseSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionCompletionSpouseSync.LastResult.MarriageCompletionProposedSpouseHeroId ?? "");
                    return true;
                case "marriage_action_completion_known_desyncs":
                    var marriageActionCompletionKnownDesyncsSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionKnownDesyncsSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionCompletionKnownDesyncsSync.LastResult.MarriageCompletionKnownDesyncs ?? "");
                    return true;
                case "marriage_action_completion_has_known_desyncs":
                    var marriageActionCompletionHasKnownDesyncsSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionHasKnownDesyncsSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(
                        string.IsNullOrWhiteSpace(marriageActionCompletionHasKnownDesyncsSync.LastResult.MarriageCompletionKnownDesyncs) ? 0 : 1,
                        marriageActionCompletionHasKnownDesyncsSync.LastResult.MarriageCompletionKnownDesyncs ?? "");
                    return true;
                case "marriage_action_completion_clan_after_cleanup_steps":
                    var marriageActionCompletionCleanupStepsSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionCleanupStepsSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionCompletionCleanupStepsSync.LastResult.MarriageCompletionClanAfterCleanupSteps);
                    return true;
                case "marriage_action_completion_clan_after_cleanup_blockers":
                    var marriageActionCompletionCleanupBlockersSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionCleanupBlockersSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Ok(marriageActionCompletionCleanupBlockersSync.LastResult.MarriageCompletionClanAfterCleanupBlockerCount);
                    return true;
                case "marriage_action_completion_clan_after_cleanup_first_blocker":
                    var marriageActionCompletionCleanupBlockersInspectSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionCleanupBlockersInspectSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    var firstCleanupBlocker = marriageActionCompletionCleanupBlockersInspectSync.LastResult
                        .MarriageCompletionClanAfterCleanupBlockers;
                    result = Text(firstCleanupBlocker == null || firstCleanupBlocker.Length == 0
                        ? ""
                        : firstCleanupBlocker[0] ?? "");
                    return true;
                case "marriage_action_completion_requires_party_cleanup":
                    return VerifyClanCleanupStep(
                        ClanCleanupStep.CompletionPartyCleanupAudit,
                        out result);
                case "marriage_action_completion_requires_human_player_cleanup":
                    return VerifyClanCleanupStep(
                        ClanCleanupStep.InfluencePiggyBankRoutingAudit,
                        out result);
                case "marriage_action_completion_requires_governor_cleanup":
                    return VerifyClanCleanupStep(
                        ClanCleanupStep.GovernorCleanupAudit,
                        out result);
                case "marriage_action_completion_requires_prisoner_cleanup":
                    return VerifyClanCleanupStep(
                        ClanCleanupStep.PartyPrisonerCleanupAudit,
                        out result);
                case "marriage_action_completion_spouse_has_party":
                    if (!ResolveCompletionSpouse(out var marriageActionCompletionSpouseWithParty, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        marriageActionCompletionSpouseWithParty.PartyBelongedTo != null ? 1 : 0,
                        marriageActionCompletionSpouseWithParty.PartyBelongedTo?.StringId ?? "");
                    return true;
                case "marriage_action_completion_spouse_party_leader_matches":
                    if (!ResolveCompletionSpouse(out var marriageActionSpouseForLeader, out result))
                    {
                        return false;
                    }
                    var marriageActionSpouseLeaderParty = marriageActionSpouseForLeader.PartyBelongedTo;
                    result = Ok(
                        marriageActionSpouseLeaderParty?.LeaderHero == marriageActionSpouseForLeader ? 1 : 0,
                        marriageActionSpouseLeaderParty?.LeaderHero?.StringId ?? "");
                    return true;
                case "marriage_action_completion_spouse_party_in_army":
                    if (!ResolveCompletionSpouse(out var marriageActionSpouseForArmy, out result))
                    {
                        return false;
                    }
                    var marriageActionSpouseArmy = marriageActionSpouseForArmy.PartyBelongedTo?.Army;
                    result = Ok(
                        marriageActionSpouseArmy != null ? 1 : 0,
                        marriageActionSpouseArmy?.LeaderParty?.StringId ?? "");
                    return true;
                case "marriage_action_completion_spouse_party_army_reference_present":
                    if (!ResolveCompletionSpouse(out var marriageActionSpouseForArmyReference, out result))
                    {
                        return false;
                    }
                    var marriageActionSpouseArmyReference = marriageActionSpouseForArmyReference.PartyBelongedTo?.Army;
                    result = Ok(
                        marriageActionSpouseArmyReference != null ? 1 : 0,
                        marriageActionSpouseArmyReference?.LeaderParty?.StringId ?? "");
                    return true;
                case "marriage_action_completion_spouse_is_fugitive":
                    if (!ResolveCompletionSpouse(out var marriageActionSpouseForFugitive, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        marriageActionSpouseForFugitive.IsFugitive ? 1 : 0,
                        marriageActionSpouseForFugitive.CharacterObject?.StringId ?? "");
                    return true;
                case "marriage_cleanup_fixture_spouse_has_party":
                    if (!ResolveCleanupFixtureSpouse(request, out var fixtureSpouseWithParty, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        fixtureSpouseWithParty.PartyBelongedTo != null ? 1 : 0,
                        fixtureSpouseWithParty.PartyBelongedTo?.StringId ?? "");
                    return true;
                case "marriage_cleanup_fixture_spouse_is_fugitive":
                    if (!ResolveCleanupFixtureSpouse(request, out var fixtureSpouseForFugitive, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        fixtureSpouseForFugitive.IsFugitive ? 1 : 0,
                        fixtureSpouseForFugitive.CharacterObject?.StringId ?? "");
                    return true;
                case "marriage_cleanup_fixture_spouse_clan_id":
                    if (!ResolveCleanupFixtureSpouse(request, out var fixtureSpouseForClan, out result))
                    {
                        return false;
                    }
                    result = Text(fixtureSpouseForClan.Clan?.StringId ?? "");
                    return true;
                case "marriage_cleanup_fixture_spouse_has_spouse":
                    if (!ResolveCleanupFixtureSpouse(request, out var fixtureSpouseForSpouse, out result))
                    {
                        return false;
                    }
                    result = Ok(
                        fixtureSpouseForSpouse.Spouse != null ? 1 : 0,
                        fixtureSpouseForSpouse.Spouse?.StringId ?? "");
                    return true;
                case "marriage_cleanup_fixture_spouse_spouse_id":
                    if (!ResolveCleanupFixtureSpouse(request, out var fixtureSpouseForSpouseId, out result))
                    {
                        return false;
                    }
                    result = Text(fixtureSpouseForSpouseId.Spouse?.StringId ?? "");
                    return true;
                case "marriage_action_completion_clan_after_matches":
                    var marriageActionCompletionClanSync = MarriageSyncBehavior.Instance;
                    if (marriageActionCompletionClanSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    var marriageActionCompletionClanResult = marriageActionCompletionClanSync.LastResult;
                    var completionClanMatches = !string.IsNullOrWhiteSpace(marriageActionCompletionClanResult.ClanAfterMarriageId)
                        && string.Equals(
                            marriageActionCompletionClanResult.ProposerClanIdAfter ?? "",
                            marriageActionCompletionClanResult.ClanAfterMarriageId,
                            StringComparison.Ordinal)
                        && string.Equals(
                            marriageActionCompletionClanResult.ProposedSpouseClanIdAfter ?? "",
                            marriageActionCompletionClanResult.ClanAfterMarriageId,
                            StringComparison.Ordinal);
                    result = Ok(
                        completionClanMatches ? 1 : 0,
                        marriageActionCompletionClanResult.ClanAfterMarriageId ?? "");
                    return true;
                case "marriage_action_last_message":
                    var marriageActionMessageSync = MarriageSyncBehavior.Instance;
                    if (marriageActionMessageSync?.HasLastResult != true)
                    {
                        result = Fail("no marriage action result");
                        return false;
                    }
                    result = Text(marriageActionMessageSync.LastResult.UserMessage ?? "");
                    return true;
                case "marriage_action_has_result":
                    result = Ok(MarriageSyncBehavior.Instance?.HasLastResult == true ? 1 : 0);
                    return true;
                case "main_party_siege_settlement_id":
                    result = Text(MobileParty.MainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "");
                    return true;
                case "worldparty_owner_slot":
                    if (!TryParseNonZeroULong(request.TargetId, out var ownerSlotSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    if (!WorldPartyRegistry.TryGetEntry(ownerSlotSyncId, out var ownerSlotBinding))
                    {
                        result = Fail($"world-party registry entry missing syncId={ownerSlotSyncId}");
                        return false;
                    }
                    result = Text(ownerSlotBinding.Authority.ToString());
                    return true;
                case "worldparty_actual_clan_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var actualClanSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    if (!WorldPartyRegistry.TryGetEntry(actualClanSyncId, out var actualClanBinding))
                    {
                        result = Fail($"world-party registry entry missing syncId={actualClanSyncId}");
                        return false;
                    }
                    var actualClanParty = WorldPartyRegistry.FindRegisteredParty(actualClanSyncId, actualClanBinding.Kind);
                    if (actualClanParty == null)
                    {
                        result = Fail($"world-party missing syncId={actualClanSyncId}");
                        return false;
                    }
                    result = Text(actualClanParty.ActualClan?.StringId ?? "");
                    return true;
                case "worldparty_native_clan_visible":
                    if (!TryParseNonZeroULong(request.TargetId, out var nativeVisibleSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    if (!WorldPartyRegistry.TryGetEntry(nativeVisibleSyncId, out var nativeVisibleBinding))
                    {
                        result = Fail($"world-party registry entry missing syncId={nativeVisibleSyncId}");
                        return false;
                    }
                    var nativeVisibleParty = WorldPartyRegistry.FindRegisteredParty(nativeVisibleSyncId, nativeVisibleBinding.Kind);
                    if (nativeVisibleParty == null)
                    {
                        result = Fail($"world-party missing syncId={nativeVisibleSyncId}");
                        return false;
                    }
                    var nativeVisible = DescribePartyKind(
                        nativeVisibleBinding.Kind,
                        nativeVisibleParty,
                        out var nativeVisibleDetail);
                    result = Ok(nativeVisible ? 1 : 0, nativeVisibleDetail);
                    return true;
                case "worldparty_caravan_count_for_owner_slot_at_least":
                    if (!TryParseOwnerSlot(request.AuxValue, out var caravanOwnerSlot, out var caravanOwnerSlotError))
                    {
                        result = Fail(caravanOwnerSlotError);
                        return false;
                    }
                    var caravanCountForOwnerSlot = GetPartiesForOwner(caravanOwnerSlot).Count();
                    result = Ok(
                        caravanCountForOwnerSlot >= request.ExpectedInt ? 1 : 0,
                        $"slot={caravanOwnerSlot};count={caravanCountForOwnerSlot};minimum={request.ExpectedInt}");
                    return true;
                case "worldparty_caravan_native_visibility_mismatch_count":
                    if (!TryParseOwnerSlot(request.AuxValue, out var caravanVisibilityOwnerSlot, out var caravanVisibilityOwnerSlotError))
                    {
                        result = Fail(caravanVisibilityOwnerSlotError);
                        return false;
                    }
                    var caravanNativeVisibilityMismatches = GetPartiesForOwner(caravanVisibilityOwnerSlot)
                        .Select(entry =>
                        {
                            var nativeVisibleCaravan = DescribePartyKind(
                                entry.Binding.Kind,
                                entry.Party,
                                out var nativeVisibleDetailForCaravan);
                            var expectedVisible = ClanModeSyncBehavior.Instance?.CurrentMode
                                == ScopeKind.Value3
                                && CoopSession.IsHost;
                            var expectedDetail = expectedVisible
                                ? "visible-by-host-trade-dormant-worldmap-awareness"
                                : "cosmetic-bt-worldmap-hidden";
                            return new
                            {
                                PartySyncId = entry.Binding.SyncId,
                                PartyId = entry.Party.StringId ?? "",
                                NativeVisible = nativeVisibleCaravan,
                                ExpectedVisible = expectedVisible,
                                NativeDetail = nativeVisibleDetailForCaravan,
                                ExpectedDetail = expectedDetail,
                            };
                        })
                        .Where(entry => entry.NativeVisible != entry.ExpectedVisible)
                        .Select(entry =>
                            $"PartySyncId={entry.PartySyncId},PartyId={entry.PartyId},"
                            + $"nativeVisible={(entry.NativeVisible ? 1 : 0)},expectedVisible={(entry.ExpectedVisible ? 1 : 0)},"
                            + $"nativeDetail={entry.NativeDetail},expectedDetail={entry.ExpectedDetail}")
                        .OrderBy(value => value, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(
                        caravanNativeVisibilityMismatches.Count,
                        $"slot={caravanVisibilityOwnerSlot};mode={(ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0)};role={(CoopSession.IsHost ? "Host" : "Client")};" + string.Join("|", caravanNativeVisibilityMismatches));
                    return true;
                case "worldparty_warparty_count_for_owner_slot_at_least":
                    if (!TryParseOwnerSlot(request.AuxValue, out var warPartyOwnerSlot, out var warPartyOwnerSlotError))
                    {
                        result = Fail(warPartyOwnerSlotError);
                        return false;
                    }
                    var warPartyCountForOwnerSlot = GetPartiesForOwnerFiltered(warPartyOwnerSlot).Count();
                    result = Ok(
                        warPartyCountForOwnerSlot >= request.ExpectedInt ? 1 : 0,
                        $"slot={warPartyOwnerSlot};count={warPartyCountForOwnerSlot};minimum={request.ExpectedInt}");
                    return true;
                case "worldparty_warparty_native_visibility_mismatch_count":
                    if (!TryParseOwnerSlot(request.AuxValue, out var warPartyVisibilityOwnerSlot, out var warPartyVisibilityOwnerSlotError))
                    {
                        result = Fail(warPartyVisibilityOwnerSlotError);
                        return false;
                    }
                    var warPartyNativeVisibilityMismatches = GetPartiesForOwnerFiltered(warPartyVisibilityOwnerSlot)
                        .Select(entry =>
                        {
                            var nativeVisibleWarParty = DescribePartyKind(
                                entry.Binding.Kind,
                                entry.Party,
                                out var nativeVisibleDetailForWarParty);
                            var expectedVisible = ClanModeSyncBehavior.Instance?.CurrentMode
                                == ScopeKind.Value3
                                && CoopSession.IsHost;
                            var expectedDetail = expectedVisible
                                ? "visible-by-host-trade-dormant-worldmap-awareness"
                                : "cosmetic-bt-worldmap-hidden";
                            return new
                            {
                                PartySyncId = entry.Binding.SyncId,
                                PartyId = entry.Party.StringId ?? "",
                                NativeVisible = nativeVisibleWarParty,
                                ExpectedVisible = expectedVisible,
                                NativeDetail = nativeVisibleDetailForWarParty,
                                ExpectedDetail = expectedDetail,
                            };
                        })
                        .Where(entry => entry.NativeVisible != entry.ExpectedVisible)
                        .Select(entry =>
                            $"PartySyncId={entry.PartySyncId},PartyId={entry.PartyId},"
                            + $"nativeVisible={(entry.NativeVisible ? 1 : 0)},expectedVisible={(entry.ExpectedVisible ? 1 : 0)},"
                            + $"nativeDetail={entry.NativeDetail},expectedDetail={entry.ExpectedDetail}")
                        .OrderBy(value => value, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(
                        warPartyNativeVisibilityMismatches.Count,
                        $"slot={warPartyVisibilityOwnerSlot};mode={(ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0)};role={(CoopSession.IsHost ? "Host" : "Client")};" + string.Join("|", warPartyNativeVisibilityMismatches));
                    return true;
                case "local_player_clan_native_caravan_count":
                    result = Ok(
                        CountCaravanOwners(out var localClanCaravanCountDetail),
                        localClanCaravanCountDetail);
                    return true;
                case "local_player_clan_native_caravan_count_at_least":
                    var localClanCaravanCount = CountCaravanOwners(out var localClanCaravanCountAtLeastDetail);
                    result = Ok(
                        localClanCaravanCount >= request.ExpectedInt ? 1 : 0,
                        $"count={localClanCaravanCount};minimum={request.ExpectedInt};{localClanCaravanCountAtLeastDetail}");
                    return true;
                case "worldparty_army_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var armyLeaderSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    if (!WorldPartyRegistry.TryGetEntry(armyLeaderSyncId, out var armyLeaderBinding))
                    {
                        result = Fail($"world-party registry entry missing syncId={armyLeaderSyncId}");
                        return false;
                    }
                    var armyLeaderParty = WorldPartyRegistry.FindRegisteredParty(armyLeaderSyncId, armyLeaderBinding.Kind);
                    if (armyLeaderParty == null)
                    {
                        result = Fail($"world-party missing syncId={armyLeaderSyncId}");
                        return false;
                    }
                    result = Text(armyLeaderParty.Army?.LeaderParty?.StringId ?? "");
                    return true;
                case "client_warparty_present":
                    if (!TryParseNonZeroULong(request.TargetId, out var clientWarPartySyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientWarParty = WorldPartyRegistry.FindRegisteredParty(
                        clientWarPartySyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    result = Ok(clientWarParty?.IsActive == true ? 1 : 0, clientWarParty?.StringId ?? "");
                    return true;
                case "client_warparty_matching_leader_count":
                    SplitPipePair(
                        request.AuxValue,
                        out var clientWarPartyOwnerSlotSignature,
                        out var clientWarPartyNameSignature);
                    var matchingClientWarParties = FindOwnedSyncParties(
                        clientWarPartyOwnerSlotSignature,
                        clientWarPartyNameSignature);
                    result = Ok(
                        matchingClientWarParties.Count,
                        string.Join(",", matchingClientWarParties));
                    return true;
                case "client_warparty_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartySyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientLeaderWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartySyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientLeaderWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartySyncId}");
                        return false;
                    }
                    result = Text(clientLeaderWarParty.LeaderHero?.StringId ?? "");
                    return true;
                case "client_warparty_canonical_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyCanonicalSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCanonicalWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyCanonicalSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientCanonicalWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartyCanonicalSyncId}");
                        return false;
                    }
                    var clientCanonicalWarPartyLeader = clientCanonicalWarParty.LeaderHero;
                    result = Text(
                        CompanionMirror.TryFindMirrorKey(
                            clientCanonicalWarPartyLeader,
                            out var wantedClientCanonicalLeaderId)
                        ? wantedClientCanonicalLeaderId
                        : clientCanonicalWarPartyLeader?.StringId ?? "");
                    return true;
                case "client_warparty_leader_name":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyNameSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientNameWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyNameSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientNameWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartyNameSyncId}");
                        return false;
                    }
                    result = Text(clientNameWarParty.LeaderHero?.Name?.ToString() ?? "");
                    return true;
                case "client_warparty_leader_name_not_raw_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyDisplaySyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientDisplayWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyDisplaySyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientDisplayWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartyDisplaySyncId}");
                        return false;
                    }
                    var clientDisplayWarPartyLeaderId = clientDisplayWarParty.LeaderHero?.StringId ?? "";
                    var clientDisplayWarPartyLeaderName = clientDisplayWarParty.LeaderHero?.Name?.ToString() ?? "";
                    var clientDisplayWarPartyNameOk = !string.IsNullOrWhiteSpace(clientDisplayWarPartyLeaderName)
                        && !IsCharacterObjectName(clientDisplayWarPartyLeaderName)
                        && !string.Equals(clientDisplayWarPartyLeaderName, clientDisplayWarPartyLeaderId, StringComparison.OrdinalIgnoreCase);
                    result = Ok(
                        clientDisplayWarPartyNameOk ? 1 : 0,
                        $"leaderId={clientDisplayWarPartyLeaderId};leaderName={clientDisplayWarPartyLeaderName}");
                    return true;
                case "client_warparty_client_visible_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyVisibleSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientVisibleWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyVisibleSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientVisibleWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartyVisibleSyncId}");
                        return false;
                    }
                    result = Text(PartyIdResolver.ResolveLeaderHeroId(clientVisibleWarParty));
                    return true;
                case "client_warparty_actual_clan_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyActualSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientActualWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyActualSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientActualWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartyActualSyncId}");
                        return false;
                    }
                    result = Text(clientActualWarParty.ActualClan?.StringId ?? "");
                    return true;
                case "client_warparty_companion_of_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyCompanionSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCompanionWarParty = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyCompanionSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientCompanionWarParty == null)
                    {
                        result = Fail($"client war-party missing syncId={wantedClientWarPartyCompanionSyncId}");
                        return false;
                    }
                    result = Text(clientCompanionWarParty.LeaderHero?.CompanionOf?.StringId ?? "");
                    return true;
                case "client_warparty_registry_debug_label":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyLabelSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    if (!WorldPartyRegistry.TryGetEntry(wantedClientWarPartyLabelSyncId, out var clientWarPartyBinding))
                    {
                        result = Fail($"client war-party registry entry missing syncId={wantedClientWarPartyLabelSyncId}");
                        return false;
                    }
                    result = Text(clientWarPartyBinding.DebugLabel ?? "");
                    return true;
                case "client_warparty_registry_client_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyHostSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientWarPartyForMetadata = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyHostSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (!PartyRegistry.TryGetRecord(
                        clientWarPartyForMetadata,
                        out var clientWarPartyHostMetadata))
                    {
                        result = Fail($"client war-party host metadata missing syncId={wantedClientWarPartyHostSyncId}");
                        return false;
                    }
                    result = Text(clientWarPartyHostMetadata.ClientLeader());
                    return true;
                case "client_warparty_registry_host_proxy_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyProxySyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientWarPartyForProxy = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyProxySyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (!PartyRegistry.TryGetRecord(
                        clientWarPartyForProxy,
                        out var clientWarPartyProxyMetadata))
                    {
                        result = Fail($"client war-party host metadata missing syncId={wantedClientWarPartyProxySyncId}");
                        return false;
                    }
                    result = Text(clientWarPartyProxyMetadata.HostProxy());
                    return true;
                case "client_warparty_finance_cached":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyFinanceSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientWarPartyForFinance = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyFinanceSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    var clientWarPartyFinanceCached = clientWarPartyForFinance != null
                        && (WarPartyFinanceBridge.TryGetWage(clientWarPartyForFinance, out _)
                            || WarPartyFinanceBridge.TryGetIncome(clientWarPartyForFinance, false, out _)
                            || WarPartyFinanceBridge.TryGetExpense(clientWarPartyForFinance, false, out _));
                    result = Ok(clientWarPartyFinanceCached ? 1 : 0, clientWarPartyForFinance?.StringId ?? "");
                    return true;
                case "client_warparty_finance_income":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyFinanceIncomeSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientWarPartyForIncome = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyFinanceIncomeSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientWarPartyForIncome == null)
                    {
                        result = Fail($"client war-party mirror missing syncId={wantedClientWarPartyFinanceIncomeSyncId}");
                        return false;
                    }
                    WarPartyFinanceBridge.TryGetIncome(clientWarPartyForIncome, false, out var warPartyDailyIncome);
                    result = Ok(warPartyDailyIncome, clientWarPartyForIncome.StringId);
                    return true;
                case "client_warparty_finance_pending_income":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientWarPartyPendingFinanceSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientWarPartyForPendingIncome = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientWarPartyPendingFinanceSyncId,
                        BannerlordTogether.WorldPartyKind.WarParty);
                    if (clientWarPartyForPendingIncome == null)
                    {
                        result = Fail($"client war-party mirror missing syncId={wantedClientWarPartyPendingFinanceSyncId}");
                        return false;
                    }
                    WarPartyFinanceBridge.TryGetIncome(clientWarPartyForPendingIncome, true, out var warPartyPendingIncome);
                    result = Ok(warPartyPendingIncome, clientWarPartyForPendingIncome.StringId);
                    return true;
                case "client_caravan_present":
                    if (!TryParseNonZeroULong(request.TargetId, out var clientCaravanSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCaravan = WorldPartyRegistry.FindRegisteredParty(
                        clientCaravanSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    result = Ok(clientCaravan?.IsActive == true ? 1 : 0, clientCaravan?.StringId ?? "");
                    return true;
                case "client_caravan_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientLeaderCaravan = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientLeaderCaravan == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanSyncId}");
                        return false;
                    }
                    result = Text(clientLeaderCaravan.LeaderHero?.StringId ?? "");
                    return true;
                case "client_caravan_canonical_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanCanonicalSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCanonicalCaravan = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanCanonicalSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientCanonicalCaravan == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanCanonicalSyncId}");
                        return false;
                    }
                    var clientCanonicalCaravanLeader = clientCanonicalCaravan.LeaderHero;
                    result = Text(
                        CompanionMirror.TryFindMirrorKey(
                            clientCanonicalCaravanLeader,
                            out var wantedClientCanonicalCaravanLeaderId)
                        ? wantedClientCanonicalCaravanLeaderId
                        : clientCanonicalCaravanLeader?.StringId ?? "");
                    return true;
                case "client_caravan_leader_name":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanNameSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientNameCaravan = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanNameSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientNameCaravan == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanNameSyncId}");
                        return false;
                    }
                    result = Text(clientNameCaravan.LeaderHero?.Name?.ToString() ?? "");
                    return true;
                case "client_caravan_leader_name_not_raw_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanDisplaySyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientDisplayCaravan = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanDisplaySyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientDisplayCaravan == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanDisplaySyncId}");
                        return false;
                    }
                    var clientDisplayCaravanLeaderId = clientDisplayCaravan.LeaderHero?.StringId ?? "";
                    var clientDisplayCaravanLeaderName = clientDisplayCaravan.LeaderHero?.Name?.ToString() ?? "";
                    var clientDisplayCaravanNameOk = !string.IsNullOrWhiteSpace(clientDisplayCaravanLeaderName)
                        && !IsCharacterObjectName(clientDisplayCaravanLeaderName)
                        && !string.Equals(clientDisplayCaravanLeaderName, clientDisplayCaravanLeaderId, StringComparison.OrdinalIgnoreCase);
                    result = Ok(
                        clientDisplayCaravanNameOk ? 1 : 0,
                        $"leaderId={clientDisplayCaravanLeaderId};leaderName={clientDisplayCaravanLeaderName}");
                    return true;
                case "client_caravan_owner_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanOwnerSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCaravanForOwner = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanOwnerSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientCaravanForOwner == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanOwnerSyncId}");
                        return false;
                    }
                    var clientCaravanOwnerComponent = clientCaravanForOwner.PartyComponent as CaravanPartyComponent;
                    result = Text(clientCaravanOwnerComponent?.Owner?.StringId ?? "");
                    return true;
                case "client_caravan_actual_clan_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanActualSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCaravanForActualClan = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanActualSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientCaravanForActualClan == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanActualSyncId}");
                        return false;
                    }
                    result = Text(clientCaravanForActualClan.ActualClan?.StringId ?? "");
                    return true;
                case "client_caravan_companion_of_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanCompanionSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCaravanForCompanion = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanCompanionSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (clientCaravanForCompanion == null)
                    {
                        result = Fail($"client caravan missing syncId={wantedClientCaravanCompanionSyncId}");
                        return false;
                    }
                    result = Text(clientCaravanForCompanion.LeaderHero?.CompanionOf?.StringId ?? "");
                    return true;
                case "client_caravan_registry_debug_label":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanLabelSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    if (!WorldPartyRegistry.TryGetEntry(wantedClientCaravanLabelSyncId, out var clientCaravanBinding))
                    {
                        result = Fail($"client caravan registry entry missing syncId={wantedClientCaravanLabelSyncId}");
                        return false;
                    }
                    result = Text(clientCaravanBinding.DebugLabel ?? "");
                    return true;
                case "client_caravan_registry_client_leader_id":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanHostSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCaravanForMetadata = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanHostSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    if (!PartyLookup.TryGetClientSpawnedHostMetadata(
                        clientCaravanForMetadata,
                        out var clientCaravanHostMetadata))
                    {
                        result = Fail($"client caravan host metadata missing syncId={wantedClientCaravanHostSyncId}");
                        return false;
                    }
                    result = Text(clientCaravanHostMetadata.ClientLeaderHeroId);
                    return true;
                case "client_caravan_finance_cached":
                    if (!TryParseNonZeroULong(request.TargetId, out var wantedClientCaravanFinanceSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var clientCaravanForFinance = WorldPartyRegistry.FindRegisteredParty(
                        wantedClientCaravanFinanceSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    var clientCaravanFinanceCached = clientCaravanForFinance != null
                        && (CaravanFinanceCache.GetWage(clientCaravanForFinance, out _)
                            || CaravanFinanceCache.ConsumeIncome(clientCaravanForFinance, false, out _)
                            || CaravanFinanceCache.ConsumeExpense(clientCaravanForFinance, false, out _)
                            || CaravanFinanceCache.GetOwnerIncome(clientCaravanForFinance, out _));
                    result = Ok(clientCaravanFinanceCached ? 1 : 0, clientCaravanForFinance?.StringId ?? "");
                    return true;
                case "client_caravan_unsynced_same_home_count":
                    if (!TryParseNonZeroULong(request.TargetId, out var referenceCaravanSyncId))
                    {
                        result = Fail($"invalid world-party sync id '{request.TargetId}'");
                        return false;
                    }
                    var referenceCaravan = WorldPartyRegistry.FindRegisteredParty(
                        referenceCaravanSyncId,
                        BannerlordTogether.WorldPartyKind.Caravan);
                    var referenceComponent = referenceCaravan?.PartyComponent as CaravanPartyComponent;
                    if (referenceComponent == null)
                    {
                        result = Fail($"client caravan missing syncId={referenceCaravanSyncId}");
                        return false;
                    }
                    var referenceHomeId = referenceComponent.HomeSettlement?.StringId ?? "";
                    var remoteGhostHero = CoopCampaignBehavior.Instance?.RemoteGhostHero;
                    var unsyncedCaravanIds = (MobileParty.All ?? Enumerable.Empty<MobileParty>())
                        .Where(candidate =>
                        {
                            if (candidate == null
                                || !candidate.IsActive
                                || candidate.IsMilitia
                                || candidate.IsVillager
                                || string.Equals(candidate.StringId, referenceCaravan?.StringId, StringComparison.Ordinal))
                            {
                                return false;
                            }

                            var candidateMetadata = GetClientSpawnedHostMetadataOrDefault(candidate);
                            if (candidateMetadata.IsAuthoritativeMirror)
                            {
                                return false;
                            }

                            if (!candidateMetadata.ContainsRemoteHeroIdentity(remoteGhostHero))
                            {
                                return false;
                            }

                            return candidate.PartyComponent is CaravanPartyComponent candidateComponent
                                && string.Equals(candidateComponent.HomeSettlement?.StringId, referenceHomeId, StringComparison.Ordinal);
                        })
                        .Select(candidate => candidate.StringId)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList();
                    result = Ok(
                        unsyncedCaravanIds.Count,
                        string.Join(",", unsyncedCaravanIds));
                    return true;
                case "client_caravan_matching_leader_home_count":
                    SplitPipePair(
                        request.AuxValue,
                        out var clientCaravanOwnerSlotSignature,
                        out var clientCaravanNameSignature);
                    var matchingClientCaravans = FindOwnedWarParties(
                        clientCaravanOwnerSlotSignature,
                        clientCaravanNameSignature);
                    result = Ok(
                        matchingClientCaravans.Count,
                        string.Join(",", matchingClientCaravans));
                    return true;
                case "merged_siege_waiting_mode":
                    result = Text(
                        BannerlordTogether.SiegeSyncBehavior.Instance?.IsClientMergedSiegeWaiting(request.TargetId) == true
                            ? BannerlordTogether.SiegeSyncBehavior.Instance.GetClientMergedSiegeWaitingMode().ToString()
                            : "");
                    return true;
                case "host_merged_siege_active_mode":
                    result = Text(
                        BannerlordTogether.SiegeSyncBehavior.Instance?.IsHostMergedSiegeActive(request.TargetId) == true
                            ? BannerlordTogether.SiegeSyncBehavior.Instance.GetHostMergedSiegeActiveMode().ToString()
                            : "");
                    return true;
                case "host_merged_siege_ai_led_waiting":
                    result = Ok(
                        BannerlordTogether.SiegeSyncBehavior.Instance?.IsHostWaitingInAiLedMergedAttackerSiege(request.TargetId) == true ? 1 : 0);
                    return true;
                default:
                    result = Fail($"unsupported campaign key '{request.Key}'");
                    return false;
            }

            return true;
        }
    }
}
