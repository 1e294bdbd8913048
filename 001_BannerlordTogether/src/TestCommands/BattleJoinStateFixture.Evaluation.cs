/*
 * Decides whether one test command's observed result satisfies the expectation carried in its
 * packet. Evaluate switches on packet.Key and picks a comparison rule by which case list holds the
 * key: an integer pass flag of 1, exact integer equality with ExpectedInt, a non-blank raw string,
 * a "match" verdict, or exact ordinal string equality with ExpectedString. Keys not listed
 * anywhere fall through to a float comparison of NumericValue against ExpectedFloat within a
 * tolerance. The method only reads its two arguments and calls AllowsMismatch, so the same packet
 * and observation can be evaluated repeatedly.
 */
using System;
using BannerlordTogether.Testing;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Returns true when the observation meets the packet's expectation for packet.Key and
        /// false otherwise, and an unknown key goes to the default arm rather than raising an
        /// error. Each rule reads only the fields it needs, so a packet for an integer key may
        /// leave ExpectedString and ExpectedFloat unset, and a string key may leave ExpectedInt
        /// unset. Both arguments must be non-null because their members are read without any check.
        /// </summary>
        internal static bool Evaluate(TestCommandPacket packet, OperationStatus observation)
        {
            // C# matches string switch labels with ordinal, case-sensitive equality, so a key that
            // differs in letter case or has surrounding whitespace finds no label and drops to the
            // float default. A null Key also reaches default, because there is no case null label.
            // A key may appear in only one case list, since a duplicate label is a compile error,
            // so moving a key to another rule means removing it from its old list.
            switch (packet.Key)
            {
                // These threshold-style keys pass only when IntValue is exactly 1. ExpectedInt is
                // never read for them, so the threshold the name refers to is not compared here,
                // and the at-least test has to be reduced to the value in IntValue before this
                // method sees it. For example, IntValue 5 fails even when the packet's ExpectedInt
                // is 3.
                case "local_player_clan_companion_count_at_least":
                case "spnative_live_host_neutral_agent_count_at_least":
                case "spnative_live_client_neutral_agent_count_at_least":
                case "settlement_garrison_total_at_least":
                case "lords_hall_defender_priority_at_least":
                    // Only the integer 1 counts as success. 0, 2 and any negative value all fail.
                    return observation.IntValue == 1;
                // This starts the largest group: each key here passes only when IntValue equals
                // packet.ExpectedInt exactly, with no range or tolerance. Yes/no readings such as
                // ghost_exists or harmony_bootstrap_complete therefore need their expected state
                // written as an integer in ExpectedInt. Example: ExpectedInt 3 with IntValue 3
                // passes, and IntValue 4 fails.
                case "item_count":
                case "trade_tax":
                case "village_gold":
                case "town_gold":
                case "garrison_count":
                case "settlement_garrison_total":
                case "settlement_garrison_healthy":
                case "settlement_garrison_wounded":
                case "settlement_garrison_stacks":
                case "settlement_garrison_total_wage":
                case "settlement_garrison_party_trade_gold":
                case "settlement_garrison_party_size_limit":
                case "settlement_garrison_payment_limit":
                case "settlement_garrison_available_wage_budget":
                case "settlement_garrison_has_limited_wage":
                // The list a key is in decides its rule, not the key's wording. This snapshot_dump
                // key is judged on IntValue, unlike the *_snapshot keys further down, which are
                // judged only on whether RawValue is non-blank.
                case "settlement_garrison_snapshot_dump":
                case "settlement_owner_is_local_player_clan":
                case "owner_clan_is_player":
                case "ghost_exists":
                case "ghost_count":
                case "ghost_leader_present":
                case "ghost_actual_clan_present":
                case "ghost_map_faction_present":
                case "ai_party_exists":
                case "ai_party_map_event_active":
                case "ai_party_map_event_side_active":
                case "ai_party_battle_tracked":
                case "ai_party_frozen":
                case "ai_party_do_not_make_new_decisions":
                case "ai_troop_total":
                case "army_member_count":
                case "ghost_army_member_count":
                case "player_army_last_result_accepted":
                // Mode readings such as time_control_mode are compared as integers here. clan_mode
                // and the *_waiting_mode and *_active_mode keys sit in the string group instead,
                // so a mode key is judged on IntValue or on RawValue depending on which list holds
                // it.
                case "time_control_mode":
                case "faction_at_war":
                case "player_clan_at_war_with_kingdom":
                case "remote_client_clan_at_war_with_kingdom":
                case "remote_player_clan_at_war_with_kingdom":
                case "player_encounter_active":
                case "main_party_map_event":
                case "spnative_playerencounter_defeat_hazard":
                case "spnative_client_mission_end_suppression":
                // Keys beginning with request_ in this list are also judged as IntValue against
                // ExpectedInt. The outcome of such a request must therefore arrive as an integer,
                // unlike the request_ keys in the string group further down, which are judged on
                // RawValue.
                case "request_spnative_stale_playerencounter_fixture":
                case "request_spnative_shadow_entry_cleanup_probe":
                case "request_spnative_live_preencounter_merge":
                case "request_spnative_live_abort":
                case "request_spnative_deployment_ready_click":
                case "request_spnative_deployment_force_start":
                case "request_spnative_host_kill_enemy_cheat":
                case "request_spnative_advance_post_battle_screen":
                case "request_spnative_random_battle_order":
                case "request_spnative_random_battle_order_driver":
                case "request_spnative_arm_live_wall_attacker_victory_empty_keep":
                case "request_spnative_live_next_lords_hall_empty_defenders":
                case "request_spnative_live_arm_siege_open_guard_bad_map_state":
                case "request_spnative_live_arm_empty_lords_hall_owner_not_attacker":
                case "request_spnative_live_wall_attacker_victory_empty_keep":
                case "request_spnative_live_wall_attacker_victory_keep_defenders":
                case "request_spnative_live_field_player_defeat":
                case "request_spnative_live_keep_attacker_victory":
                case "request_spnative_close_party_loot_screen":
                case "request_spnative_reward_reconciliation_fixture":
                case "request_spnative_reward_reconciliation_transfer_selection":
                case "spnative_reward_reconciliation_final_counts":
                case "request_spnative_live_wall_attacker_retreat":
                case "request_spnative_live_keep_attacker_retreat":
                case "request_spnative_host_arm_hideout_ghost_merge":
                case "spnative_live_pending_ghost_merge":
                case "spnative_live_merged_client_participating":
                case "spnative_live_pending_or_merged_client":
                case "spnative_live_scene_active":
                case "spnative_live_deployment_started":
                // The name ends in _at_least, but this key is in the exact-match group. With
                // ExpectedInt 3, IntValue 4 fails here, unlike the keys at the top of the switch,
                // which only require 1.
                case "spnative_live_reinforcement_wave_count_at_least":
                case "spnative_live_last_mission_open_guard_rejection":
                case "spnative_client_live_siege_state_clear":
                case "spnative_client_keep_preflight_cleanup_observed":
                case "spnative_live_siege_deployment_scene_active":
                case "spnative_live_siege_deployment_preflight_status":
                case "spnative_live_siege_lords_hall_scene_active":
                case "spnative_live_player_mount_pair_active":
                case "spnative_hideout_scene_observed":
                case "spnative_hideout_client_hero_present":
                case "spnative_hideout_client_composition_clean":
                case "spnative_hideout_client_composition_loaded":
                case "spnative_hideout_stage_count":
                case "spnative_hideout_stage_kinds_observed":
                case "spnative_hideout_regular_assault_cinematic_started":
                case "spnative_hideout_stage_lag_within_budget":
                case "spnative_hideout_follower_suppressions":
                case "spnative_hideout_win_settlement_id_present":
                case "spnative_hideout_win_settlement_deactivated":
                case "request_hideout_stage_test_broadcast":
                case "request_spnative_hideout_force_win_deactivate":
                case "spnative_live_preflight_composition":
                case "spnative_live_host_spawn_composition":
                case "spnative_hideout_player_side_troop_composition":
                case "spnative_live_client_spawn_composition":
                case "spnative_live_no_early_result":
                case "spnative_live_invalid_host_spawn_count":
                case "spnative_live_client_owned_companion_agent_count":
                case "spnative_live_client_owned_companion_distinct_hero_count":
                case "spnative_live_client_owned_companion_raw_display_name_count":
                case "spnative_live_client_owned_companion_duplicate_character_id_count":
                case "spnative_live_host_owned_companion_agent_count":
                case "spnative_live_host_owned_companion_distinct_hero_count":
                case "spnative_live_host_owned_companion_raw_display_name_count":
                case "spnative_live_host_owned_companion_duplicate_character_id_count":
                case "spnative_live_client_mission_end_suppression_count":
                case "spnative_live_scoreboard_suppression_count":
                case "spnative_live_oob_suppression_count":
                case "local_player_main_party_in_army":
                case "local_player_main_party_army_member_count":
                case "clan_screen_active":
                case "main_party_troop_count":
                case "local_main_party_troop_count_by_id":
                case "local_main_party_troop_xp_by_id":
                case "hideout_defender_count":
                // This _at_least key is also an exact match. hideout_defender_count_at_least with
                // ExpectedInt 2 passes only for IntValue 2, not for 3 or more.
                case "hideout_defender_count_at_least":
                case "hideout_deactivated":
                case "bt_log_marker_count_after":
                // An exact match again. bt_log_marker_count_after_at_least needs IntValue equal to
                // ExpectedInt, so an extra marker turns a pass into a fail.
                case "bt_log_marker_count_after_at_least":
                case "request_local_hideout_deactivate_for_test":
                case "request_player_army_host_leads_join":
                case "request_player_army_client_leads_join":
                case "request_player_army_host_leads_leave":
                case "request_player_army_client_leads_leave":
                case "harmony_bootstrap_complete":
                case "harmony_failed_patch_classes":
                case "harmony_failed_manual_patches":
                case "harmony_focus_patch_applied":
                // No non-zero test is done for the _nonzero keys. IntValue is still compared for
                // plain equality with ExpectedInt, so the expected integer itself must encode the
                // condition being checked.
                case "harmony_patched_patch_classes_nonzero":
                case "harmony_replacement_methods_nonzero":
                case "loading_window_guard_patch_applied":
                case "loading_window_guard_swallow_count":
                case "realtime_pause_observed":
                case "e2e_unplanned_encounter_suppressions":
                case "e2e_unplanned_encounter_suppressions_nonzero":
                case "e2e_player_encounter_clear_after_unplanned_probe":
                case "finance_caravan_split_send_count":
                case "finance_workshop_split_correction_count":
                case "shared_clan_preflight_last_blockers":
                case "shared_clan_preflight_last_cleanup":
                case "shared_clan_preflight_has_result":
                case "shared_clan_preflight_has_presentation":
                case "shared_clan_preflight_ui_targeted":
                case "shared_clan_preflight_last_request_assets":
                case "shared_clan_preflight_last_request_asset_kind_count":
                case "shared_clan_host_known_client_asset_kind_count":
                case "shared_clan_preflight_local_asset_count":
                case "shared_clan_preflight_local_asset_kind_count":
                case "local_player_workshop_count":
                case "local_player_first_workshop_capital":
                case "local_player_first_workshop_warehouse_input_active":
                case "local_player_first_workshop_warehouse_roster_available":
                case "local_player_first_workshop_warehouse_roster_item_count":
                case "local_player_first_workshop_warehouse_roster_item_count_positive":
                case "local_player_first_workshop_warehouse_roster_weight_positive":
                case "local_player_first_workshop_warehouse_roster_hash_nonempty":
                case "local_player_fief_count":
                case "shared_clan_fief_fixture_owned_by_player":
                case "shared_clan_fief_fixture_owner_cache_matches":
                case "shared_clan_fief_fixture_deep_cache_matches":
                case "shared_clan_fief_fixture_previous_owner_cache_excludes":
                case "shared_clan_fief_fixture_governor_matches_previous":
                case "shared_clan_fief_fixture_governor_present":
                case "shared_clan_fief_fixture_player_governor_assignment":
                case "shared_clan_fief_fixture_governor_removed_by_native":
                case "shared_clan_fief_fixture_garrison_present":
                case "shared_clan_fief_fixture_map_faction_matches_player":
                case "shared_clan_fief_fixture_last_restore_cache_matches":
                case "shared_clan_fief_fixture_last_restore_governor_matches":
                case "local_player_clan_kingdom_bound":
                case "local_player_clan_under_mercenary_service":
                case "local_player_clan_is_ruling_clan":
                case "local_player_kingdom_service_last_restore_state_matches":
                case "local_player_kingdom_service_last_restore_ruling_matches":
                case "shared_clan_workshop_fixture_owned_by_main":
                case "shared_clan_workshop_fixture_capital_at_least_initial":
                case "shared_clan_workshop_fixture_sale_value_positive":
                case "shared_clan_workshop_fixture_owner_income_matches_formula":
                case "shared_clan_workshop_fixture_warehouse_behavior_present":
                case "shared_clan_workshop_fixture_warehouse_snapshot_available":
                case "shared_clan_workshop_fixture_warehouse_roster_available":
                case "shared_clan_workshop_fixture_warehouse_roster_stack_count":
                case "shared_clan_workshop_fixture_warehouse_roster_item_count":
                case "shared_clan_workshop_fixture_warehouse_roster_item_count_positive":
                case "shared_clan_workshop_fixture_warehouse_roster_weight_positive":
                case "shared_clan_workshop_fixture_warehouse_roster_hash_nonempty":
                case "shared_clan_workshop_fixture_warehouse_input_active":
                case "shared_clan_workshop_fixture_daily_tick_observed":
                case "shared_clan_workshop_fixture_daily_tick_capital_changed":
                case "shared_clan_workshop_fixture_sale_gold_delta_nonzero":
                case "shared_clan_workshop_fixture_sale_gold_delta_matches_expected":
                // Gold amounts are exact integer matches, so a check expecting 1000 fails at 1001.
                // These keys get no tolerance like the default float rule gives.
                case "local_main_hero_gold":
                case "local_main_hero_gold_delta_negative":
                case "shared_clan_preflight_presentation_blocked":
                case "shared_clan_preflight_presentation_primary_enabled":
                case "shared_clan_preflight_blocker_code_count":
                case "shared_clan_preflight_blocker_kind_count":
                // No substring search happens for the _contains keys. They are judged as IntValue
                // == ExpectedInt, so any text containment has to be expressed in IntValue rather
                // than checked against RawValue.
                case "shared_clan_preflight_presentation_body_contains":
                case "shared_clan_preflight_synthetic_last_blockers":
                case "shared_clan_preflight_synthetic_blocker_code_count":
                case "shared_clan_preflight_synthetic_blocker_kind_count":
                case "shared_clan_preflight_synthetic_presentation_body_contains":
                case "shared_clan_preflight_synthetic_presentation_primary_enabled":
                case "shared_clan_leave_preview_synthetic_last_blockers":
                case "shared_clan_leave_preview_synthetic_blocker_code_count":
                case "shared_clan_leave_preview_synthetic_presentation_body_contains":
                case "shared_clan_leave_preview_synthetic_presentation_primary_enabled":
                case "shared_clan_leave_preview_has_result":
                case "shared_clan_leave_preview_has_presentation":
                case "shared_clan_leave_preview_ui_targeted":
                case "shared_clan_leave_preview_last_blockers":
                case "shared_clan_leave_preview_presentation_blocked":
                case "shared_clan_leave_preview_presentation_primary_enabled":
                case "shared_clan_leave_preview_presentation_body_contains":
                case "shared_clan_leave_apply_has_result":
                case "shared_clan_leave_apply_last_blockers":
                case "shared_clan_leave_spouse_migration_applied":
                case "shared_clan_native_leave_restore_probe_applied":
                case "bt_action_menu_has_opened":
                case "bt_action_menu_shared_join_enabled":
                case "bt_action_menu_shared_leave_enabled":
                case "bt_action_menu_resync_enabled":
                case "save_resync_completed":
                case "shared_clan_dormant_baseline_count":
                // Another exact match despite the _at_least suffix. A baseline count above
                // ExpectedInt fails just as one below it does.
                case "shared_clan_dormant_baseline_count_at_least":
                case "local_player_clan_tier":
                case "local_player_clan_leader_is_main":
                case "local_player_clan_name_matches_remote_snapshot":
                case "local_player_clan_tier_matches_remote_snapshot":
                case "local_player_clan_renown_matches_remote_snapshot":
                case "local_player_clan_name_matches_dormant_baseline":
                case "local_player_clan_tier_matches_dormant_baseline":
                case "local_player_clan_renown_matches_dormant_baseline":
                case "local_player_clan_family_count":
                case "local_player_clan_dead_lord_count":
                case "local_player_clan_alive_lord_duplicate_id_count":
                case "local_player_clan_dead_lord_duplicate_id_count":
                case "local_player_clan_alive_dead_overlap_count":
                case "local_player_clan_hero_duplicate_id_count":
                case "local_player_clan_commander_limit":
                case "local_player_clan_warparty_count":
                case "local_player_clan_party_slots_not_overdrawn":
                case "local_player_clan_remote_owned_warparty_component_count":
                case "local_player_clan_empty_party_slots":
                case "local_player_clan_create_party_candidate_count":
                case "local_player_clan_can_create_new_party_engine":
                case "local_player_main_hero_is_dead":
                case "remote_player_hero_is_dead":
                case "local_player_main_hero_all_alive_count":
                case "local_player_main_hero_dead_or_disabled_count":
                case "local_player_main_hero_disabled_or_notspawned":
                case "remote_player_hero_all_alive_count":
                case "remote_player_hero_dead_or_disabled_count":
                case "remote_player_hero_disabled_or_notspawned":
                case "global_alive_dead_disabled_overlap_count":
                case "kingdom_clan_note_local_main_hero_member_count":
                case "kingdom_clan_note_remote_player_local_clan_member_count":
                case "remote_clan_kingdom_note_remote_player_member_count":
                case "encyclopedia_clan_leader_source_main_hero_count":
                case "encyclopedia_clan_member_source_main_hero_count":
                case "encyclopedia_clan_member_source_remote_player_count":
                case "encyclopedia_clan_member_source_duplicate_id_count":
                case "remote_clan_encyclopedia_leader_source_remote_player_count":
                case "remote_clan_encyclopedia_member_source_remote_player_count":
                case "remote_clan_encyclopedia_member_source_duplicate_id_count":
                case "local_player_clan_remote_player_alive_lord_count":
                case "local_player_clan_remote_player_dead_lord_count":
                case "local_player_clan_companion_count":
                case "local_player_clan_companion_name_count":
                case "local_player_clan_companion_family_overlap_count":
                case "local_player_clan_companion_duplicate_id_count":
                case "local_player_clan_companion_duplicate_name_count":
                case "local_player_clan_remote_asset_leader_pollution_count":
                case "local_player_clan_remote_player_companion_count":
                case "local_player_companion_roster_matches_baseline":
                case "local_player_companion_roster_status_matches_baseline":
                case "ghost_worldparty_registry_binding_count":
                case "local_player_main_hero_in_family":
                case "local_player_main_hero_in_companions":
                case "shared_clan_join_apply_has_result":
                case "shared_clan_join_apply_last_blockers":
                case "shared_clan_join_apply_last_cleanup":
                case "shared_clan_join_spouse_migration_applied":
                case "shared_clan_native_probe_applied":
                case "shared_clan_spouse_migration_last_blockers":
                case "shared_clan_spouse_migration_last_spouse_id_present":
                case "shared_clan_spouse_migration_has_blocker":
                case "shared_clan_spouse_migration_blocker_message_contains":
                // Each marriage_action key in this list, including marriage_action_last_error and
                // the requires_ and completed_ flags, is compared as IntValue == ExpectedInt. The
                // outcome, context, message, first-blocker, proposer and spouse keys for marriage
                // actions are in the string group instead.
                case "marriage_action_has_result":
                case "marriage_action_last_blockers":
                case "marriage_action_last_error":
                case "marriage_action_native_applied":
                case "marriage_action_native_preflight_evaluated":
                case "marriage_action_native_preflight_passed":
                case "marriage_action_clan_after_present":
                case "marriage_action_native_preflight_proposer_is_remote_ghost":
                case "marriage_action_native_repair_plan_captured":
                case "marriage_action_native_repair_ready":
                case "marriage_action_native_repair_steps":
                case "marriage_action_native_repair_completed_steps":
                case "marriage_action_native_repair_blockers":
                case "marriage_action_native_repair_requires_spouse":
                case "marriage_action_native_repair_requires_clan_after":
                case "marriage_action_native_repair_requires_relation":
                case "marriage_action_native_repair_requires_courtship_cleanup":
                case "marriage_action_native_repair_requires_mirror_snapshot":
                case "marriage_action_native_repair_requires_player_hero":
                case "marriage_action_native_repair_requires_governor_cleanup":
                case "marriage_action_native_repair_requires_party_army_cleanup":
                case "marriage_action_native_repair_requires_prisoner_cleanup":
                case "marriage_action_native_repair_completed_spouse":
                case "marriage_action_native_repair_completed_clan_after":
                case "marriage_action_native_repair_completed_relation":
                case "marriage_action_native_repair_completed_courtship_cleanup":
                case "marriage_action_native_repair_completed_mirror_snapshot":
                case "marriage_action_romance_state_applied":
                case "marriage_action_romance_state_matches":
                case "marriage_action_romance_level":
                case "marriage_action_native_state_applied":
                case "marriage_action_native_snapshot_present":
                case "marriage_action_native_snapshot_matches":
                case "marriage_action_native_romance_snapshot_present":
                case "marriage_action_native_romance_level":
                case "marriage_action_native_romance_marriage_matches":
                case "marriage_action_native_relation_snapshot_present":
                case "marriage_action_native_relation_delta":
                case "marriage_action_completion_applied":
                case "marriage_action_completion_matches":
                case "marriage_action_completion_has_known_desyncs":
                case "marriage_action_completion_clan_after_cleanup_steps":
                case "marriage_action_completion_clan_after_cleanup_blockers":
                case "marriage_action_completion_requires_human_player_cleanup":
                case "marriage_action_completion_requires_governor_cleanup":
                case "marriage_action_completion_requires_party_cleanup":
                case "marriage_action_completion_requires_prisoner_cleanup":
                case "marriage_cleanup_fixture_spouse_has_party":
                case "marriage_cleanup_fixture_spouse_is_fugitive":
                case "marriage_cleanup_fixture_spouse_has_spouse":
                case "marriage_action_completion_clan_after_matches":
                case "marriage_action_completion_spouse_has_party":
                case "marriage_action_completion_spouse_is_fugitive":
                case "local_player_spouse_id_present":
                case "client_caravan_present":
                case "worldparty_native_clan_visible":
                case "worldparty_caravan_native_visibility_mismatch_count":
                case "worldparty_warparty_native_visibility_mismatch_count":
                case "local_player_clan_native_caravan_count":
                case "client_caravan_finance_cached":
                case "client_caravan_unsynced_same_home_count":
                case "client_caravan_matching_leader_home_count":
                case "client_warparty_present":
                case "client_warparty_matching_leader_count":
                case "client_warparty_finance_cached":
                case "client_warparty_finance_income":
                case "client_warparty_finance_pending_income":
                case "client_warparty_leader_name_not_raw_id":
                case "ghost_leader_skill":
                case "ghost_attribute_value":
                case "ghost_perk_active":
                case "ghost_troop_count":
                case "ghost_bottom_tracker_marker_present":
                case "ghost_visual_tracked":
                case "siege_active":
                case "active_siege_assault":
                case "host_merged_siege_ai_led_waiting":
                case "siege_besieger_party_count":
                case "ghost_map_event_active":
                case "main_party_inside_settlement":
                case "client_caravan_leader_name_not_raw_id":
                    // Exact integer equality is the only test for every key in the lists above.
                    // ExpectedString, ExpectedFloat and Tolerance are ignored for them.
                    return observation.IntValue == packet.ExpectedInt;
                // Snapshot keys pass on any non-blank RawValue. The text is never compared with
                // ExpectedString, so these checks only prove that some snapshot text was produced.
                // Null, empty and whitespace-only values such as "  " all fail.
                case "ai_party_convergence_snapshot":
                case "battle_join_state_snapshot":
                case "party_map_all_health_snapshot":
                    return !string.IsNullOrWhiteSpace(observation.RawValue);
                // Verdict keys have two modes, chosen by AllowsMismatch(packet). When it returns
                // true, any non-blank RawValue passes. Otherwise the verdict text must be exactly
                // "match".
                case "ai_party_convergence_verdict":
                case "battle_join_state_verdict":
                case "party_map_all_health_verdict":
                    // The observation is not passed to AllowsMismatch, so the mode is settled
                    // before RawValue is looked at. Which mode applies depends on the packet, not
                    // on what was observed.
                    if (AllowsMismatch(packet))
                    {
                        // In this mode a verdict such as "mismatch", or any other non-blank text,
                        // passes in the same way as the snapshot keys above. Only a null, empty or
                        // whitespace RawValue fails.
                        return !string.IsNullOrWhiteSpace(observation.RawValue);
                    }
                    // The comparison is ordinal, so "Match", "MATCH" and "match " with a trailing
                    // space all fail. A null RawValue becomes "" through the null-coalescing
                    // operator, so it fails instead of throwing.
                    return string.Equals(
                        observation.RawValue ?? "",
                        "match",
                        StringComparison.Ordinal);
                // These two count keys use the same pass-flag rule as the keys at the top of the
                // switch. ExpectedInt is not read, and only IntValue 1 passes.
                case "local_player_clan_native_caravan_count_at_least":
                case "worldparty_caravan_count_for_owner_slot_at_least":
                    return observation.IntValue == 1;
                // The greater_than key uses the same pass flag: IntValue must be exactly 1. The
                // capital amount the name refers to is never compared with anything in the packet
                // here.
                case "local_player_first_workshop_capital_greater_than":
                    return observation.IntValue == 1;
                // This starts the exact-string group: RawValue must equal packet.ExpectedString
                // character for character under ordinal comparison. The group mixes request_,
                // set_, ensure_, clear_ and similar command keys with id, name, state, reason and
                // hash readings, so each of them reports its result as text.
                case "request_shared_clan_workshop_fixture_create":
                case "request_shared_clan_workshop_fixture_restore":
                case "request_shared_clan_workshop_fixture_set_capital_silent":
                case "request_shared_clan_workshop_fixture_set_capital_notify":
                case "request_shared_clan_workshop_fixture_set_warehouse_policy":
                case "request_shared_clan_workshop_fixture_set_warehouse_policy_value":
                case "request_shared_clan_workshop_fixture_apply_warehouse_vm_policy":
                case "request_shared_clan_workshop_fixture_set_type_value":
                case "request_shared_clan_workshop_fixture_apply_type_vm_change_value":
                case "request_shared_clan_workshop_fixture_apply_sale_vm_path":
                case "request_shared_clan_workshop_fixture_add_warehouse_roster_item":
                case "request_shared_clan_workshop_fixture_run_daily_tick":
                case "request_shared_clan_workshop_fixture_sell_to_previous_owner":
                case "request_shared_clan_fief_fixture_create_direct_owner":
                case "request_shared_clan_fief_fixture_create_direct_owner_with_governor":
                case "request_shared_clan_fief_fixture_create_direct_owner_no_governor":
                case "request_shared_clan_fief_fixture_create_remote_owner_no_governor":
                case "request_shared_clan_fief_fixture_create_native_default_owner":
                case "request_shared_clan_fief_fixture_restore_owner":
                case "request_shared_clan_fief_fixture_restore_owner_native_sync":
                case "request_shared_clan_fief_fixture_restore_from_sidecar":
                case "request_local_player_kingdom_service_fixture_set":
                case "request_local_player_kingdom_service_fixture_restore":
                case "request_local_player_first_workshop_clear_to_notable":
                case "request_all_human_owned_workshops_clear_to_notables":
                case "request_stored_client_player_workshops_clear":
                case "request_workshop_caravan_full_sync":
                case "reset_finance_split_probe_counters":
                case "request_finance_workshop_clan_gold_probe":
                case "request_finance_bare_caravan_income_packet_probe":
                case "request_finance_syncid_caravan_income_packet_probe":
                case "request_client_caravan_finance_snapshot_payable_probe":
                // Identifier readings are compared as whole strings. An id with different casing,
                // a prefix or surrounding whitespace fails even if it names the same thing.
                case "worldparty_owner_slot":
                case "worldparty_actual_clan_id":
                case "worldparty_army_leader_id":
                case "player_army_last_result_signature":
                case "player_army_last_result_reason":
                case "volunteer_type":
                case "owner_clan_id":
                case "settlement_owner_clan_id":
                case "settlement_map_faction_id":
                case "current_siege_state":
                case "settlement_garrison_roster_hash":
                case "settlement_garrison_finance_snapshot":
                case "clan_kingdom_id":
                case "request_loading_window_forced_failure_probe":
                case "crafting_daily_order_maintenance_safe":
                case "smithing_unlock_state":
                case "smithing_primary_piece_state":
                case "smithing_reconstruct_crafted_item_probe":
                case "smithing_resolves_test_craft":
                case "settlement_claimant_no_mid_safe":
                case "lord_party_stale_shell_cleanup_safe":
                case "kingdom_diplomacy_war_support_ui_safe":
                case "kingdom_diplomacy_peace_support_ui_safe":
                case "lord_party_mirror_state":
                case "local_player_clan_kingdom_id":
                case "local_player_clan_kingdom_service_state":
                case "siege_besieger_leader_id":
                case "main_party_siege_settlement_id":
                case "local_player_main_party_army_leader_id":
                case "current_menu_id":
                case "current_settlement_id":
                case "main_party_current_settlement_id":
                case "player_encounter_settlement_id":
                case "player_map_event_type":
                case "clan_mode":
                case "merged_siege_waiting_mode":
                case "host_merged_siege_active_mode":
                case "shared_clan_preflight_last_outcome":
                case "shared_clan_preflight_synthetic_last_outcome":
                case "shared_clan_leave_preview_synthetic_last_outcome":
                case "shared_clan_preflight_presentation_title":
                case "shared_clan_fief_fixture_asset_id":
                case "shared_clan_fief_fixture_owner_clan_id":
                case "shared_clan_fief_fixture_cache_snapshot":
                case "shared_clan_fief_fixture_last_restore_snapshot":
                case "local_player_first_workshop_type_id":
                case "shared_clan_workshop_fixture_type_id":
                case "local_player_first_workshop_warehouse_roster_hash":
                case "shared_clan_workshop_fixture_warehouse_roster_hash":
                case "shared_clan_spouse_migration_last_outcome":
                case "shared_clan_spouse_migration_last_spouse_id":
                case "shared_clan_leave_preview_last_outcome":
                case "shared_clan_leave_preview_presentation_title":
                case "shared_clan_leave_apply_last_outcome":
                case "shared_clan_leave_apply_spouse_migration_outcome":
                case "shared_clan_leave_apply_spouse_migration_spouse_id":
                case "shared_clan_leave_spouse_migration_reason":
                case "shared_clan_native_leave_restore_probe_reason":
                case "bt_action_menu_shared_join_disabled_reason":
                case "bt_action_menu_shared_leave_disabled_reason":
                case "bt_action_menu_resync_disabled_reason":
                case "local_player_clan_name":
                case "local_player_clan_leader_id":
                case "shared_clan_join_apply_last_outcome":
                case "shared_clan_join_apply_spouse_migration_outcome":
                case "shared_clan_join_apply_spouse_migration_spouse_id":
                case "shared_clan_join_spouse_migration_reason":
                case "shared_clan_native_probe_reason":
                case "shared_clan_dormant_baseline_state":
                case "shared_clan_dormant_baseline_owner":
                case "marriage_action_last_outcome":
                case "marriage_action_last_context":
                case "marriage_action_last_message":
                case "marriage_action_native_repair_first_blocker":
                case "marriage_action_native_preflight_proposer":
                case "marriage_action_native_preflight_spouse":
                case "marriage_action_romance_state_proposer":
                case "marriage_action_romance_state_spouse":
                case "marriage_cleanup_fixture_spouse_clan_id":
                case "marriage_cleanup_fixture_spouse_spouse_id":
                case "client_caravan_leader_id":
                case "client_caravan_canonical_leader_id":
                case "client_caravan_leader_name":
                case "client_caravan_owner_id":
                case "client_caravan_actual_clan_id":
                case "client_caravan_companion_of_id":
                case "client_caravan_registry_debug_label":
                case "client_caravan_registry_client_leader_id":
                case "client_warparty_leader_id":
                case "client_warparty_canonical_leader_id":
                case "client_warparty_leader_name":
                case "client_warparty_client_visible_leader_id":
                case "client_warparty_actual_clan_id":
                case "client_warparty_companion_of_id":
                case "client_warparty_registry_debug_label":
                case "client_warparty_registry_client_leader_id":
                case "client_warparty_registry_host_proxy_id":
                case "ghost_current_settlement_id":
                case "ghost_siege_settlement_id":
                case "ghost_army_leader_id":
                case "ghost_raid_settlement_id":
                case "local_player_army_siege_settlement_id":
                case "local_player_army_siege_menu_invariant":
                case "ai_party_current_settlement_id":
                case "ai_party_target_party_id":
                case "ai_party_target_settlement_id":
                case "party_army_leader_id":
                case "local_village_raid_settlement_id":
                case "local_village_raid_side":
                case "host_remote_client_raid_settlement_id":
                case "host_remote_client_raid_role":
                // Action keys such as write_bt_log_marker, join_siege_as_attacker and leave_siege
                // are judged on RawValue, not IntValue. Their outcome must therefore appear as the
                // exact expected text.
                case "write_bt_log_marker":
                case "force_missing_lord_party_mirror":
                case "join_siege_as_attacker":
                case "leave_siege":
                case "break_in_to_siege_defense":
                case "leave_siege_defense":
                case "try_leave_merged_defender_wait":
                case "request_village_raid_war_fixture":
                case "request_local_village_raid_fixture":
                case "request_local_village_raid_defense_fixture":
                case "clear_local_village_raid_fixture":
                case "cleanup_player_map_event":
                case "request_e2e_unplanned_bandit_encounter":
                case "request_client_caravan_create_intent":
                case "request_client_warparty_create_intent":
                case "request_shared_clan_client_war_declare":
                case "request_local_player_war_declare":
                case "request_local_player_peace":
                case "request_worldparty_full_sync":
                case "send_client_player_state_now":
                case "destroy_client_caravan":
                case "disband_client_warparty":
                case "request_shared_clan_preflight_local":
                case "request_shared_clan_preflight_blocked":
                case "request_shared_clan_preflight_release_blockers":
                case "request_shared_clan_preflight_active_state_blockers_synthetic":
                case "request_shared_clan_preflight_kingdom_bound_synthetic":
                case "request_shared_clan_preflight_fief_transfer_prototype_synthetic":
                case "request_host_shared_clan_preflight_for_client":
                case "request_host_shared_clan_preflight_fief_transfer_prototype":
                case "set_host_stored_client_active_state_for_preflight_synthetic":
                case "clear_host_stored_client_active_state_for_preflight_synthetic":
                case "request_shared_clan_leave_preview":
                case "request_shared_clan_leave_preview_governor_synthetic":
                case "request_shared_clan_leave_apply_native_probe":
                case "request_shared_clan_leave_apply_production":
                case "request_shared_clan_restore_if_needed":
                case "record_local_companion_roster_baseline":
                case "record_local_main_hero_gold_baseline":
                case "ensure_local_main_hero_gold_at_least":
                case "request_local_clan_daily_finance_apply_probe":
                case "ensure_local_player_clan_party_slots":
                case "ensure_local_player_clan_companion_named":
                case "remove_local_player_clan_companion_named":
                case "set_local_main_party_troop_count":
                case "set_local_main_party_troop_xp":
                case "smithing_seed_open_part":
                case "smithing_seed_open_part_alt":
                case "smithing_replicate_test_craft":
                case "open_bt_action_menu":
                case "select_bt_action_shared_clan_join":
                case "select_bt_action_shared_clan_leave":
                case "select_bt_action_resync":
                case "confirm_host_shared_clan_preflight":
                case "apply_host_shared_clan_join":
                case "apply_host_shared_clan_leave":
                case "request_shared_clan_join_apply_unconfirmed":
                case "request_shared_clan_join_apply_confirmed":
                case "request_shared_clan_join_apply_native_probe":
                case "request_shared_clan_join_apply_production":
                case "request_shared_clan_spouse_migration_plan_safe":
                case "request_shared_clan_spouse_migration_plan_governor_blocked":
                case "request_shared_clan_spouse_migration_plan_live":
                case "request_marriage_action_blocked":
                case "request_marriage_action_preflight":
                case "request_marriage_action_apply_probe":
                case "request_marriage_action_synthetic_remote_apply_probe":
                case "request_marriage_action_player_apply_probe":
                case "request_marriage_native_apply_route_intent":
                case "ensure_marriage_final_barter_accept_route_intent":
                case "request_marriage_final_barter_accept_route_intent":
                case "request_marriage_final_barter_accept_unsafe_clan_after_intent":
                case "request_marriage_party_cleanup_probe_intent":
                case "request_marriage_courtship_offer_intent":
                case "request_marriage_courtship_stage1_success_intent":
                case "request_marriage_courtship_stage2_success_intent":
                case "request_party_sync_stale_guard_fixture":
                case "clear_party_sync_stale_guard_fixture":
                case "request_party_sync_stale_map_event_side_fixture":
                case "clear_party_sync_stale_map_event_side_fixture":
                case "request_party_map_bad_state_fixture":
                case "clear_party_map_bad_state_fixture":
                case "request_client_native_settlement_authority_guard_probe":
                // The battle_join_state request, status and clear keys here use exact string
                // equality. battle_join_state_snapshot and battle_join_state_verdict above use the
                // non-blank and verdict rules instead, so the shared prefix does not show which
                // rule applies.
                case "request_battle_join_state_fixture":
                case "request_battle_join_state_lord_fixture":
                case "request_battle_join_state_ctrl_a_fixture":
                case "request_battle_join_state_ctrl_a_ai_army_fixture":
                case "request_battle_join_state_host_attrition":
                case "request_battle_join_state_host_expansion":
                case "request_battle_join_state_client_join":
                case "request_battle_join_state_client_join_reverse":
                case "request_battle_join_state_client_contact_loop":
                case "request_battle_join_state_client_enemy_contact_loop":
                case "request_battle_join_state_join_surface_leave":
                case "request_battle_join_state_join_surface_help_attackers":
                case "request_battle_join_state_join_surface_help_defenders":
                case "request_battle_join_state_client_fast_outcome_bias":
                case "request_battle_join_state_encounter_send_troops":
                case "request_battle_join_state_result_menu_continue":
                case "battle_join_state_takeover_result_status":
                case "battle_join_state_ai_army_fixture_status":
                case "clear_battle_join_state_fixture":
                // Roster observations are compared as complete strings. Any difference anywhere in
                // RawValue, such as one changed count or a different ordering of entries, fails
                // the whole check.
                case "local_main_party_roster_observation":
                case "ghost_roster_observation":
                    // Both sides are null-coalesced to "", so a null ExpectedString matches a null
                    // or empty RawValue, and a null on either side never throws. Example:
                    // ExpectedString "ok" passes only for RawValue "ok". "OK" and "ok " both fail.
                    return string.Equals(
                        observation.RawValue ?? "",
                        packet.ExpectedString ?? "",
                        StringComparison.Ordinal);
                // Any key not listed above is judged as a float: NumericValue must lie within the
                // tolerance of ExpectedFloat. This includes null, misspelled and wrongly cased
                // keys. A typo in a key therefore raises no error and instead switches that key to
                // this numeric comparison.
                default:
                    // The tolerance has a floor of 0.001: Tolerance 0 or any negative value
                    // becomes 0.001, while 0.5 is kept as it is. Example: ExpectedFloat 10 with
                    // Tolerance 0 passes for 10.0008 and fails for 10.002, and with Tolerance 0.5
                    // it passes for 9.6. The bound is inclusive. A NaN in NumericValue,
                    // ExpectedFloat or Tolerance makes the check fail, because Math.Max passes NaN
                    // through and any comparison with NaN is false.
                    return Math.Abs(observation.NumericValue - packet.ExpectedFloat)
                        <= Math.Max(packet.Tolerance, 0.001f);
            }
        }
    }
}
