using System;
using BannerlordTogether;
using BannerlordTogether.Testing;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Campaign mutations: the command's key picks the fixture action. A key with no action
        /// here fails with the key named, so the report says which mutation is missing.
        /// </summary>
        private static bool DispatchTestCommand(TestCommandPacket packet, out OperationStatus observed, out string error)
        {
            observed = Fail("");
            error = "";
            string message;
            string detail;
            switch (packet.Key)
            {
                case "write_bt_log_marker":
                    observed = WriteLogMarker(packet.AuxValue);
                    error = observed.FailureReason;
                    return observed.Success;
                case "cleanup_player_map_event":
                    CleanupPlayerMapEvent();
                    return Done(true, "", "", "", out observed, out error);
                case "record_local_companion_roster_baseline":
                    return Done(true, "recorded", "", RecordCompanionRosterBaseline(packet.AuxValue), out observed, out error);
                case "record_local_main_hero_gold_baseline":
                    return Done(true, "recorded", "", RecordMainHeroGoldBaseline(packet.AuxValue), out observed, out error);
                case "open_bt_action_menu":
                    message = "BT action menu is not available";
                    return Done(PlayerTradeBehavior.Instance?.ShowBtActionMenuFromInteraction(CoopSession.IsHost ? BannerlordTogether.Packets.TradePeerSide.Client : BannerlordTogether.Packets.TradePeerSide.Host, out message) == true, "opened", message, "", out observed, out error);
                case "select_bt_action_resync":
                    message = "BT action menu is not available";
                    return Done(PlayerTradeBehavior.Instance?.TrySelectBtActionForTest(Authority.ModuleKind.Value1, out message) == true, "selected", message, "", out observed, out error);
                case "join_siege_as_attacker":
                    return JoinSiegeAsAttacker(packet.TargetId, out observed, out error);
                case "break_in_to_siege_defense":
                    return BreakInToSiegeDefense(packet.TargetId, out observed, out error);
                case "leave_siege":
                case "leave_siege_defense":
                    return LeaveSiegeForTest(out observed, out error);
                case "try_leave_merged_defender_wait":
                    // The defender wait menu offers no leave, so the attempt is expected to change nothing.
                    BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById("bt_merged_siege_wait_leave", out detail);
                    return Done(true, SiegeSyncBehavior.Instance?.IsClientMergedSiegeWaiting(packet.TargetId) == true ? SiegeSyncBehavior.Instance.GetClientMergedSiegeWaitingMode().ToString() : "", "", detail, out observed, out error);
                case "request_spnative_live_abort":
                    // Ending the host mission before a result broadcasts the abort to the client;
                    // with no mission open yet, the abort is sent and handled here.
                    bool aborting = CoopSession.IsHost && CoopSession.InSpNativeBattle;
                    detail = CoopSession.SpNativeBattleId ?? "";
                    if (aborting && TaleWorlds.MountAndBlade.Mission.Current != null)
                        TaleWorlds.MountAndBlade.Mission.Current.EndMission();
                    else if (aborting)
                    {
                        BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.BroadcastBattleAbort(detail, packet.Key);
                        BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.Instance?.HandleAbort(new BannerlordTogether.SpNativeBattle.BattleAbortPacket { BattleId = detail, Reason = packet.Key });
                    }
                    return Done(aborting, "aborted", "no live SP-native battle on the host to abort", detail, out observed, out error);
                case "request_spnative_live_next_lords_hall_empty_defenders":
                    BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.ArmE2ENextLordsHallEmptyDefenderRoster();
                    return Done(CoopSession.IsTestMode, "armed", "not in test mode", "", out observed, out error);
                case "request_spnative_live_arm_siege_open_guard_bad_map_state":
                    BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.ArmE2ENextSiegeMissionOpenBadMapState();
                    return Done(CoopSession.IsTestMode, "armed", "not in test mode", "", out observed, out error);
                case "request_spnative_live_arm_empty_lords_hall_owner_not_attacker":
                    return Done(SiegeSyncBehavior.ArmE2EHostEmptyLordsHallOwnerNotAttackerBlock(), "armed", "requires the host in test mode", "", out observed, out error);
                case "request_spnative_hideout_force_win_deactivate":
                    detail = "no hideout encounter";
                    return Done(BanditSyncBehavior.Instance?.DeactivateHideoutAfterSpNativeWin((TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.EncounterSettlement ?? TaleWorlds.CampaignSystem.Party.MobileParty.MainParty?.CurrentSettlement)?.StringId, "e2e-spnative-win", out detail) == true, "deactivated", detail, detail, out observed, out error);
                case "request_spnative_live_preencounter_merge":
                    detail = "no battle sync";
                    return Done(BattleSyncBehavior.Instance?.RequestPreEncounterMergeForE2E(packet.TargetId, out detail) == true, "requested", detail, detail, out observed, out error);
                case "request_spnative_deployment_force_start":
                    return Done(DeploymentGate.TryE2EForceStart(out detail), "started", detail, detail, out observed, out error);
                case "request_loading_window_forced_failure_probe":
                    var probe = BannerlordTogether.Patches.LoadingWindowCrashGuardE2EProbe.RunForcedInitializeFailureProbe();
                    return Done(probe.Safe, "safe", "unsafe " + probe.Detail, probe.Detail, out observed, out error);
                case "set_host_stored_client_active_state_for_preflight_synthetic":
                case "clear_host_stored_client_active_state_for_preflight_synthetic":
                    bool storing = packet.Key.StartsWith("set_", StringComparison.Ordinal);
                    var stateBehavior = CoopSession.IsHost ? TaleWorlds.CampaignSystem.Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>() : null;
                    stateBehavior?.SetPlayerState(BuildPlayerState(storing));
                    return Done(stateBehavior != null, storing ? "stored" : "cleared", "no host client player-state behavior", "", out observed, out error);
                case "send_client_player_state_now":
                    return Done(TaleWorlds.CampaignSystem.Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>()?.TrySendCurrentPlayerState(false) == true, "sent", "client player state not sent", "", out observed, out error);
                case "request_worldparty_full_sync":
                    WorldPartySyncBehavior.Instance?.SendFullSync();
                    return Done(CoopSession.IsHost && WorldPartySyncBehavior.Instance != null, "sent", "no host world-party sync", "", out observed, out error);
                case "invoke_current_menu_option":
                    return Done(BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById(packet.AuxValue, out detail), "invoked", detail, detail, out observed, out error);
                case "request_battle_join_state_fixture":
                    return StageBattleJoinFixture(false, out observed, out error);
                case "request_battle_join_state_lord_fixture":
                    return StageBattleJoinFixture(true, out observed, out error);
                case "request_battle_join_state_ctrl_a_fixture":
                    return StageCtrlABattleJoinFixture(out observed, out error);
                case "request_battle_join_state_ctrl_a_ai_army_fixture":
                    return StageCtrlAAiArmyFixture(out observed, out error);
                case "request_battle_join_state_host_attrition":
                    return ApplyHostAttrition(out observed, out error);
                case "request_battle_join_state_host_expansion":
                    return ExpandHostBattle(out observed, out error);
                case "request_battle_join_state_client_join":
                case "request_battle_join_state_client_join_reverse":
                case "request_battle_join_state_client_contact_loop":
                case "request_battle_join_state_client_enemy_contact_loop":
                    return JoinClientBattle(packet, out observed, out error);
                case "request_battle_join_state_join_surface_leave":
                    return LeaveJoinSurface(packet, out observed, out error);
                case "request_battle_join_state_join_surface_help_attackers":
                case "request_battle_join_state_join_surface_help_defenders":
                    return HelpJoinSurface(packet, out observed, out error);
                case "request_battle_join_state_encounter_send_troops":
                    return SendTroopsOrder(packet, out observed, out error);
                case "request_battle_join_state_client_fast_outcome_bias":
                    return TryApplyFastOutcomeBias(out observed, out error);
                case "request_battle_join_state_result_menu_continue":
                    return TryContinueResultMenu(packet, out observed, out error);
                case "clear_battle_join_state_fixture":
                    return TryClearBattleJoinFixture(packet, out observed, out error);
                case "request_party_sync_stale_guard_fixture":
                    return ApplyStaleGuardFixture(packet, true, out observed, out error);
                case "clear_party_sync_stale_guard_fixture":
                    return ApplyStaleGuardFixture(packet, false, out observed, out error);
                case "request_party_sync_stale_map_event_side_fixture":
                    return ApplyStaleMapEventSideFixture(packet, true, out observed, out error);
                case "clear_party_sync_stale_map_event_side_fixture":
                    return ApplyStaleMapEventSideFixture(packet, false, out observed, out error);
                case "request_party_map_bad_state_fixture":
                    return ApplyBadStateFixture(packet, true, out observed, out error);
                case "clear_party_map_bad_state_fixture":
                    return ApplyBadStateFixture(packet, false, out observed, out error);
                case "request_client_native_settlement_authority_guard_probe":
                    return RunNativeSettlementGuardProbe(packet, out observed, out error);
                case "force_missing_lord_party_mirror":
                    return TryForceMissingLordMirror(packet, out observed, out error);
                case "request_player_army_host_leads_join":
                    return RequestPlayerArmyAction(PlayerArmyActionKind.Join, PlayerArmyPlayerKind.HostPlayer, PlayerArmyPlayerKind.ClientPlayer, true, packet.AuxValue, out observed, out error);
                case "request_player_army_host_leads_leave":
                    return RequestPlayerArmyAction(PlayerArmyActionKind.Leave, PlayerArmyPlayerKind.HostPlayer, PlayerArmyPlayerKind.ClientPlayer, false, packet.AuxValue, out observed, out error);
                case "request_player_army_client_leads_join":
                    return RequestPlayerArmyAction(PlayerArmyActionKind.Join, PlayerArmyPlayerKind.ClientPlayer, PlayerArmyPlayerKind.HostPlayer, true, packet.AuxValue, out observed, out error);
                case "request_player_army_client_leads_leave":
                    return RequestPlayerArmyAction(PlayerArmyActionKind.Leave, PlayerArmyPlayerKind.ClientPlayer, PlayerArmyPlayerKind.HostPlayer, false, packet.AuxValue, out observed, out error);
                case "request_village_raid_war_fixture":
                    return PrepareGhostRaidWar(packet.TargetId, out observed, out error);
                case "request_local_village_raid_fixture":
                    return StartVillageRaidAsClient(packet.TargetId, out observed, out error);
                case "request_local_village_raid_defense_fixture":
                    return StartVillageRaidDefense(packet.TargetId, out observed, out error);
                case "clear_local_village_raid_fixture":
                    return ClearVillageRaid(packet.TargetId, out observed, out error);
                case "request_spnative_stale_playerencounter_fixture":
                    return StartStaleEncounterSmoke(out observed, out error);
                case "request_spnative_shadow_entry_cleanup_probe":
                    return ProbeShadowBattleScene(out observed, out error);
                case "request_spnative_close_party_loot_screen":
                    return TryCloseActiveStateScreen(out observed, out error);
                case "request_spnative_advance_post_battle_screen":
                    return TryCloseAnyPostBattleScreen(out observed, out error);
                case "request_spnative_random_battle_order":
                    return TryApplyRandomOrder(packet.AuxValue, out observed, out error);
                case "request_spnative_random_battle_order_driver":
                    return ArmOrderDriver(packet.AuxValue, out observed, out error);
                case "request_spnative_host_kill_enemy_cheat":
                    return TryRunHostKillProbe(packet.ExpectedInt, out observed, out error);
                case "request_spnative_reward_reconciliation_fixture":
                    return StartRewardReconciliationFixture(out observed, out error);
                case "request_spnative_reward_reconciliation_transfer_selection":
                    return VerifyRewardReconciliation(out observed, out error);
                case "request_spnative_live_field_player_defeat":
                    return TriggerFieldDefeat(out observed, out error);
                case "request_spnative_live_field_player_defeat_campaign_finalize":
                    return FinalizeFieldDefeat(out observed, out error);
                case "request_spnative_live_wall_attacker_victory_empty_keep":
                case "request_spnative_live_wall_attacker_victory_keep_defenders":
                case "request_spnative_live_keep_attacker_victory":
                case "request_spnative_live_wall_attacker_retreat":
                case "request_spnative_live_keep_attacker_retreat":
                    return TriggerSiegeResult(packet.Key, out observed, out error);
                case "request_spnative_arm_live_wall_attacker_victory_empty_keep":
                    return ArmSiegeResult("request_spnative_live_wall_attacker_victory_empty_keep", out observed, out error);
                case "request_spnative_deployment_ready_click":
                    return ClickDeploymentReady(out observed, out error);
                case "smithing_seed_open_part":
                    return SeedSmithingOpenPart(out observed, out error);
                case "smithing_seed_open_part_alt":
                    return SeedSmithingOpenPartAlt(out observed, out error);
                case "smithing_replicate_test_craft":
                    return ReplicateCraftedItem(out observed, out error);
                case "request_client_caravan_create_intent":
                    return TrySendCaravanIntent(out observed, out error);
                case "request_client_warparty_create_intent":
                    return TrySendWarPartyIntent(out observed, out error);
                case "request_local_hideout_deactivate_for_test":
                    return ClearHideoutDefenders(packet.TargetId, out observed, out error);
                case "enter_hideout_menu_for_test":
                    return EnterHideoutMenuProbe(packet.TargetId, out observed, out error);
                case "request_finance_workshop_clan_gold_probe":
                    return ProbeClanGoldChange(out error, out observed);
                case "request_local_clan_daily_finance_apply_probe":
                    return ApplyClanGoldChange(out error, out observed);
                case "request_finance_bare_caravan_income_packet_probe":
                    return ProbeCaravanIncomeIgnored(packet.ExpectedInt, out error, out observed);
                case "request_finance_syncid_caravan_income_packet_probe":
                    return ProbeSyncIdCaravanFinance(out error, out observed);
                case "request_client_caravan_finance_snapshot_payable_probe":
                    return ProbeClientCaravanPayout(packet.TargetId, out error, out observed);
                // The client's own destroy and disband of its asset, as the patched native actions route them to the host.
                case "destroy_client_caravan":
                case "disband_client_warparty":
                    var caravan = packet.Key == "destroy_client_caravan";
                    var clientParty = ulong.TryParse(packet.TargetId, out var clientPartySyncId)
                        ? WorldPartyRegistry.FindRegisteredParty(clientPartySyncId, caravan ? BannerlordTogether.WorldPartyKind.Caravan : BannerlordTogether.WorldPartyKind.WarParty)
                        : null;
                    return Done(clientParty != null && (caravan
                        ? BannerlordTogether.ClientCaravanCreationBehavior.TryRequestClientCaravanDisband(clientParty, packet.Key)
                        : BannerlordTogether.ClientWarPartyCreationBehavior.TryRequestClientWarPartyDisband(clientParty, packet.Key)),
                        "requested", "client party " + packet.TargetId + " not found or request refused", "", out observed, out error);
                case "request_workshop_caravan_full_sync":
                    BannerlordTogether.WorkshopCaravanSyncBehavior.Instance?.SendFullSync();
                    return Done(BannerlordTogether.WorkshopCaravanSyncBehavior.Instance != null, "requested", "workshop sync behavior not active", "", out observed, out error);
                // The plain policy is the suites' non-default one: inputs from the warehouse, half the stock to it.
                case "request_shared_clan_workshop_fixture_set_warehouse_policy":
                    return SetWorkshopWarehouseInputs(true, 0.5f, out error, out observed);
                case "request_shared_clan_workshop_fixture_set_warehouse_policy_value":
                    return SetWorkshopWarehouseInputs(packet.ExpectedInt != 0, packet.ExpectedFloat, out error, out observed);
                case "request_shared_clan_workshop_fixture_apply_warehouse_vm_policy":
                    return SetWarehouseFromClanFinance(packet.ExpectedInt != 0, packet.ExpectedFloat, out error, out observed);
                case "request_shared_clan_workshop_fixture_set_type_value":
                    return ChangeWorkshopType(packet.TargetId, false, out error, out observed);
                case "request_shared_clan_workshop_fixture_apply_type_vm_change_value":
                    return ChangeWorkshopType(packet.TargetId, true, out error, out observed);
                case "request_shared_clan_workshop_fixture_add_warehouse_roster_item":
                    return ExecuteAddItemTest(packet, out error, out observed);
                case "request_shared_clan_workshop_fixture_apply_sale_vm_path":
                    return ExecuteSellWorkshopTest(out error, out observed);
                case "request_shared_clan_workshop_fixture_run_daily_tick":
                    return RunDailyWorkshopTick(out error, out observed);
                case "request_shared_clan_workshop_fixture_create":
                    return Done(ActivateWorkshopFixture(out message, out detail), "created", message, detail, out observed, out error);
                case "request_shared_clan_workshop_fixture_sell_to_previous_owner":
                    return Done(SellWorkshopFixture(out message), "sold", message, message, out observed, out error);
                case "request_shared_clan_workshop_fixture_set_capital_notify":
                    return Done(ApplyWorkshopCapital(packet.ExpectedInt, true, out message), "set", message, message, out observed, out error);
                case "request_shared_clan_workshop_fixture_set_capital_silent":
                    return Done(ApplyWorkshopCapital(packet.ExpectedInt, false, out message), "set", message, message, out observed, out error);
                // The direct fixtures assign OwnerClan (changeClanOwner false); the native one runs the owner action.
                case "request_shared_clan_fief_fixture_create_direct_owner":
                    return Done(ActivateFiefFixture(false, out message, out detail), "created", message, detail, out observed, out error);
                case "request_shared_clan_fief_fixture_create_direct_owner_with_governor":
                    return Done(ActivateFiefFixture(false, out message, out detail, setPlayerClanGovernor: true), "created", message, detail, out observed, out error);
                case "request_shared_clan_fief_fixture_create_direct_owner_no_governor":
                case "request_shared_clan_fief_fixture_create_remote_owner_no_governor":
                    return Done(ActivateFiefFixture(false, out message, out detail, requireVacantGovernor: true, sameGovernorAlreadyActive: packet.Key.Contains("_remote_")), "created", message, detail, out observed, out error);
                case "request_shared_clan_fief_fixture_create_native_default_owner":
                    return Done(ActivateFiefFixture(true, out message, out detail), "created", message, detail, out observed, out error);
                case "request_shared_clan_fief_fixture_restore_from_sidecar":
                    return Done(LoadFiefFixtureFromSidecar(out message), "restored", message, message, out observed, out error);
                case "request_shared_clan_fief_fixture_restore_owner_native_sync":
                    return Done(RestoreFiefViaNativeAction(out message), "restored", message, message, out observed, out error);
                case "request_local_player_first_workshop_clear_to_notable":
                    return Done(SellFirstOwnedWorkshop(out message), "cleared", message, message, out observed, out error);
                case "request_all_human_owned_workshops_clear_to_notables":
                    return Done(TransferPlayerWorkshopsToNotables(out _, out message), "cleared", message, message, out observed, out error);
                case "request_stored_client_player_workshops_clear":
                    return Done(ClearCoopPlayerWorkshops(out _, out message), "cleared", message, message, out observed, out error);
                case "ensure_local_main_hero_gold_at_least":
                    return Done(EnsureMinimumGold(packet.ExpectedInt, out message, out detail), "ready", message, detail, out observed, out error);
                case "ensure_local_player_clan_companion_named":
                    return Done(EnsureNamedCompanion(packet.AuxValue, out detail, out message), "ready", message, detail, out observed, out error);
                case "remove_local_player_clan_companion_named":
                    observed = BuildStringResult("removed", "dismissed=" + DismissCompanions(packet.AuxValue));
                    return true;
                case "set_local_main_party_troop_count":
                    return Done(SetTroopCount(packet.AuxValue, packet.ExpectedInt, out detail, out message), "ready", message, detail, out observed, out error);
                case "set_local_main_party_troop_xp":
                    return Done(SetTroopXp(packet.AuxValue, packet.ExpectedInt, out detail, out message), "ready", message, detail, out observed, out error);
                case "ensure_local_player_clan_party_slots":
                    return Done(EnsureCommanderSlots(packet.ExpectedInt, out detail, out message), "ready", message, detail, out observed, out error);
                case "request_e2e_unplanned_bandit_encounter":
                    return Done(ProbeUnplannedEncounterSuppression(out message), "suppressed", message, "", out observed, out error);
                case "select_bt_action_shared_clan_join":
                case "select_bt_action_shared_clan_leave":
                    return Done(SelectSharedClanBtAction(packet.Key.EndsWith("_join"), out message), "selected", message, "", out observed, out error);
                case "confirm_host_shared_clan_preflight":
                    return Done(ClanSync(out message)?.TryConfirmLastSharedClanPreflightForTest(out message) == true, "confirmed", message, "", out observed, out error);
                case "apply_host_shared_clan_join":
                    return Done(ClanSync(out message)?.TryApplyLastSharedClanJoinForTest(out message) == true, "requested", message, "", out observed, out error);
                case "apply_host_shared_clan_leave":
                    return Done(ClanSync(out message)?.TryApplyLastSharedClanLeaveForTest(out message) == true, "requested", message, "", out observed, out error);
                case "request_shared_clan_preflight_local":
                    return Done(ClanSync(out message)?.RequestLocalSharedClanPreflight(false) > 0, "requested", message, "", out observed, out error);
                case "request_host_shared_clan_preflight_for_client":
                    return Done(ClanSync(out message)?.RequestHostSharedClanPreflightForClient(false) > 0, "requested", message, "", out observed, out error);
                case "request_host_shared_clan_preflight_fief_transfer_prototype":
                    return Done(ClanSync(out message)?.RequestHostSharedClanPreflightForClient(false, FiefPolicy.Transfer) > 0, "requested", message, "", out observed, out error);
                case "request_shared_clan_preflight_blocked":
                case "request_shared_clan_preflight_release_blockers":
                    return Done(RequestNamedAssetPreflight(packet.Key.EndsWith("_release_blockers"), out message), "requested", message, "", out observed, out error);
                case "request_shared_clan_preflight_fief_transfer_prototype_synthetic":
                case "request_shared_clan_preflight_kingdom_bound_synthetic":
                case "request_shared_clan_preflight_war_hostile_asset_synthetic":
                case "request_shared_clan_preflight_active_state_blockers_synthetic":
                    return Done(PlanSyntheticPreflight(packet.Key), "planned", "", "", out observed, out error);
                case "request_shared_clan_leave_preview_governor_synthetic":
                    return Done(PlanSyntheticGovernorLeave(), "planned", "", "", out observed, out error);
                case "request_shared_clan_spouse_migration_plan_safe":
                case "request_shared_clan_spouse_migration_plan_governor_blocked":
                case "request_shared_clan_spouse_migration_plan_live":
                    return Done(PlanSpouseMigration(packet.Key), "planned", "", "", out observed, out error);
                case "request_shared_clan_restore_if_needed":
                    return Done(RestoreSharedClanIfNeeded(out message), "ready", message, "", out observed, out error);
                case "request_shared_clan_fief_fixture_restore_owner":
                    return Done(RestoreFiefFixture(out message), "restored", message, message, out observed, out error);
                case "request_shared_clan_workshop_fixture_restore":
                    return Done(RestoreWorkshopFixture(out message), "restored", message, message, out observed, out error);
                case "request_shared_clan_client_war_declare":
                case "request_local_player_war_declare":
                case "request_local_player_peace":
                    return ChangeLocalPlayerWar(packet, out observed, out error);
                case "request_local_player_kingdom_service_fixture_set":
                    return Done(ActivateKingdomServiceFixture(packet.AuxValue, out message, out detail), "set:" + NormalizeRole(packet.AuxValue), detail, message, out observed, out error);
                case "request_local_player_kingdom_service_fixture_restore":
                    return Done(RestoreKingdomServiceFixture(out message, out detail), "restored", detail, message, out observed, out error);
                case "reset_finance_split_probe_counters":
                    BannerlordTogether.Patches.CoopFinanceSplitDiagnostics.Reset();
                    return Done(true, "reset", "", "", out observed, out error);
                case "open_clan_screen":
                case "close_clan_screen":
                    return Done(SetClanScreenOpen(packet.Key == "open_clan_screen", out message), packet.Key == "open_clan_screen" ? "opened" : "closed", message, "", out observed, out error);
                case "request_marriage_action_blocked":
                case "request_marriage_action_preflight":
                case "request_marriage_action_apply_probe":
                case "request_marriage_action_synthetic_remote_apply_probe":
                case "request_marriage_action_player_apply_probe":
                case "request_marriage_native_apply_route_intent":
                case "request_marriage_final_barter_accept_route_intent":
                case "request_marriage_final_barter_accept_unsafe_clan_after_intent":
                case "ensure_marriage_final_barter_accept_route_intent":
                case "request_marriage_party_cleanup_probe_intent":
                case "request_marriage_courtship_offer_intent":
                case "request_marriage_courtship_stage1_success_intent":
                case "request_marriage_courtship_stage2_success_intent":
                    return RequestMarriageForTest(packet.Key, out observed, out error);
                default:
                    error = $"unsupported campaign mutation '{packet.Key}'";
                    observed = Fail(error);
                    return false;
            }
        }

        /// <summary>
        /// A fixture action that reports only success and text: on success the step's word is the
        /// value and the action's detail follows it; on failure its message is the reason.
        /// </summary>
        private static bool Done(bool ok, string word, string failureMessage, string detail, out OperationStatus observed, out string error)
        {
            if (ok)
            {
                observed = BuildStringResult(word, detail);
                error = "";
                return true;
            }

            error = string.IsNullOrEmpty(failureMessage) ? word + " failed" : failureMessage;
            observed = Fail(error);
            return false;
        }
    }
}
