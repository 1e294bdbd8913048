/*
 * Chooses which host-side test suite to build from the session's configured suite name. BuildSuite
 * reads CoopSession.TestSuiteName once and compares it, ignoring case, against a long chain of
 * fixed names. Control goes to the first matching builder, and the method then returns. Some names
 * share a builder and differ only in the arguments passed, a few names are aliases joined with ||,
 * and "all" chains four builders together. A name that matches nothing, including null, ends in
 * BuildDefaultSuite, so every call reaches at least one builder.
 */
using System;
using BannerlordTogether.Patches;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.BarterSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using LiteNetLib;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Dispatches on the suite name through a first-match-wins chain of if statements. Each
        /// branch calls its builder and returns at once, so at most one branch runs per call, and
        /// only the "all" branch calls more than one builder. Every test is a whole-string
        /// equality, so the order of branches does not change which builder runs unless the same
        /// name is tested twice; in that case the later branch could never be reached. A new suite
        /// needs a branch above the final fallback and a name that no other branch uses.
        /// </summary>
        private void BuildSuite()
        {
            // The suite name is copied into a local once, so every comparison below sees the same
            // value. A null name becomes the empty string. No branch tests for "", so an unset
            // name falls through every check to BuildDefaultSuite at the end.
            var suite = CoopSession.TestSuiteName ?? "";
            // OrdinalIgnoreCase compares character codes with case folded and no culture rules, so
            // "Scenario-Smoke" or "SCENARIO-SMOKE" selects this branch just like the lower-case
            // name. Nothing trims the input. " scenario-smoke" with a leading space matches no
            // branch and runs the default suite instead.
            if (string.Equals(suite, "scenario-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildScenarioSmokeSuite();
                return;
            }
            // This name begins with "scenario-smoke" but the branch above does not capture it,
            // because string.Equals tests whole-string equality rather than a prefix. That is why
            // the shorter name can be tested first. The same holds for every pair of names where
            // one extends the other, such as the siege live assault and extended variants further
            // down.
            if (string.Equals(suite, "scenario-smoke-shared", StringComparison.OrdinalIgnoreCase))
            {
                BuildScenarioSharedSmokeSuite();
                return;
            }
            // The pause and paused-performance suites have separate builders, and neither builder
            // takes arguments, so the name alone decides which one runs; no flag varies either of
            // them.
            if (string.Equals(suite, "pause-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPauseSmokeSuite();
                return;
            }
            if (string.Equals(suite, "paused-performance-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPausedPerformanceSmokeSuite();
                return;
            }
            // The crafting, settlement claimant and stale-shell cleanup names each call one
            // parameterless builder. Their spelling must match exactly apart from case, or the
            // call lands in the default suite.
            if (string.Equals(suite, "client-crafting-daily-order-maintenance-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildClientCraftingDailyOrderMaintenanceSmokeSuite();
                return;
            }
            if (string.Equals(suite, "settlement-claimant-no-mid-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSettlementClaimantNoMidSmokeSuite();
                return;
            }
            if (string.Equals(suite, "lord-party-stale-shell-cleanup-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildLordPartyStaleShellCleanupSmokeSuite();
                return;
            }
            // From here through the unmapped map-event check, the party sync, party map and party
            // battle names each map one-to-one onto a builder with no arguments. A misspelled name
            // in this group is not reported by this method; it falls through to the default suite.
            if (string.Equals(suite, "party-sync-desync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartySyncDesyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-map-convergence-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapConvergenceSmokeSuite();
                return;
            }
            // The convergence smoke name above and this soak name are distinct strings with
            // distinct builders. Choosing between them depends only on which name is configured,
            // because neither branch passes anything to its builder.
            if (string.Equals(suite, "party-map-convergence-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapConvergenceSoakSuite();
                return;
            }
            if (string.Equals(suite, "party-map-settlement-transition-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapSettlementTransitionSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-map-lord-convergence-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapLordConvergenceSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-map-army-convergence-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapArmyConvergenceSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-map-frozen-state-recovery-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapFrozenStateRecoverySmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-map-all-party-health-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyMapAllPartyHealthSoakSuite();
                return;
            }
            // Each of the party battle client join names below calls its own parameterless
            // builder, including the reverse contact, lord-bandit, full gameplay, AI army and
            // result variants. Unlike the hideout and merged composition names further down, none
            // of these pass flags or counts, so any difference between them lies inside the
            // builders.
            if (string.Equals(suite, "party-battle-client-join-state-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyBattleClientJoinStateSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-battle-client-join-reverse-contact-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyBattleClientJoinReverseContactSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-battle-client-join-lord-bandit-reverse-contact-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyBattleClientJoinLordBanditReverseContactSmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-battle-client-join-full-gameplay-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyBattleClientJoinFullGameplaySmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-battle-client-join-ai-army-full-gameplay-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyBattleClientJoinAiArmyFullGameplaySmokeSuite();
                return;
            }
            if (string.Equals(suite, "party-battle-client-join-result-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartyBattleClientJoinResultSmokeSuite();
                return;
            }
            // The unmapped map-event name closes the party sync group. It is matched by equality
            // like the rest, so its position among the party names has no effect on dispatch.
            if (string.Equals(suite, "party-sync-unmapped-mapevent-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildPartySyncUnmappedMapEventSmokeSuite();
                return;
            }
            if (string.Equals(suite, "host-load-stability-smoke", StringComparison.OrdinalIgnoreCase))
            {
                // The plain stability suite and "host-load-stability-save-smoke" share one
                // builder. This branch passes saveCleanFixture false, and the save variant further
                // down passes true. Keep the two flags opposite, or the two names would run the
                // same scenario.
                BuildHostLoadStabilitySmokeSuite(saveCleanFixture: false);
                return;
            }
            if (string.Equals(suite, "loading-window-guard-smoke", StringComparison.OrdinalIgnoreCase))
            {
                // "loading-window-guard-smoke" and "loading-window-forced-failure-smoke" share one
                // builder. They differ only in the forceFailure flag, false here and true in the
                // next branch. Changing the builder's signature affects both names.
                BuildLoadingWindowGuardSmokeSuite(forceFailure: false);
                return;
            }
            if (string.Equals(suite, "loading-window-forced-failure-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildLoadingWindowGuardSmokeSuite(forceFailure: true);
                return;
            }
            // The garrison authority soak name is dispatched like the smoke names: soak and smoke
            // suffixes get no special handling here, and the builder receives no arguments.
            if (string.Equals(suite, "garrison-authority-soak-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildGarrisonAuthoritySoakSmokeSuite();
                return;
            }
            // The village raid client and village raid defense client names are separate branches
            // with separate builders, so selecting one never calls the other's builder from this
            // method.
            if (string.Equals(suite, "village-raid-client-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildVillageRaidClientSmokeSuite();
                return;
            }
            if (string.Equals(suite, "village-raid-defense-client-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildVillageRaidDefenseClientSmokeSuite();
                return;
            }
            // This menu-tolerant name has its own builder rather than being another value of the
            // saveCleanFixture flag that the two host-load-stability names pass. It takes no
            // arguments, so a change to that flag's meaning does not reach it.
            if (string.Equals(suite, "host-load-menu-tolerant-stability-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHostLoadMenuTolerantStabilitySmokeSuite();
                return;
            }
            // The host save resync, hideout XP resync and save health diagnostics names each call
            // a dedicated parameterless builder. None of them goes through the host-load-stability
            // builder despite their related names.
            if (string.Equals(suite, "host-save-resync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHostSaveResyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "hideout-xp-resync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutXpResyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "save-health-diagnostics-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSaveHealthDiagnosticsSmokeSuite();
                return;
            }
            // The save variant of the host-load stability suite is tested far below its plain
            // sibling. Matching is by full equality, so that distance has no effect on which
            // branch wins.
            if (string.Equals(suite, "host-load-stability-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHostLoadStabilitySmokeSuite(saveCleanFixture: true);
                return;
            }
            // The smithing names come as unlock save and reload, client seed and client reload,
            // plus the crafted item reconstruct and replicate names. Each has its own
            // parameterless builder. One BuildSuite call runs only one of them, and nothing in
            // this method runs a save builder together with its reload builder.
            if (string.Equals(suite, "smithing-unlock-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSmithingUnlockSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "smithing-unlock-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSmithingUnlockReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "smithing-crafted-item-reconstruct-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSmithingCraftedItemReconstructSmokeSuite();
                return;
            }
            if (string.Equals(suite, "smithing-crafted-item-replicate-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSmithingCraftedItemReplicateSmokeSuite();
                return;
            }
            if (string.Equals(suite, "smithing-unlock-client-seed-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSmithingUnlockClientSeedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "smithing-unlock-client-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSmithingUnlockClientReloadSmokeSuite();
                return;
            }
            // The ghost presentation names come in a plain and a shared form, each with its own
            // builder. Neither passes a flag, so this method gives no signal to tell the shared
            // form from the plain one.
            if (string.Equals(suite, "ghost-presentation-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildGhostPresentationSmokeSuite();
                return;
            }
            if (string.Equals(suite, "ghost-presentation-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildGhostPresentationSharedSmokeSuite();
                return;
            }
            // The army and army-together names are separate builders. The world-state name that
            // follows is one of the three builders that "all" also calls.
            if (string.Equals(suite, "army-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildArmySmokeSuite();
                return;
            }
            if (string.Equals(suite, "army-together-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildArmyTogetherSmokeSuite();
                return;
            }
            if (string.Equals(suite, "world-state-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildWorldStateSmokeSuite();
                return;
            }
            // The plain sim battle name is tested here, while its shared form sits much further
            // down with a different builder. Their distance in the chain has no effect because
            // each test compares the whole string.
            if (string.Equals(suite, "sim-battle-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSimBattleSmokeSuite();
                return;
            }
            // The spnative client stale encounter and reward reconciliation names each call a
            // parameterless builder. They are not routed through the merged battle composition
            // builder that the next group shares.
            if (string.Equals(suite, "spnative-client-stale-encounter-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeClientStaleEncounterSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-reward-reconciliation-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeRewardReconciliationSmokeSuite();
                return;
            }
            // The merged battle composition builder takes four integer arguments passed by
            // position, with no parameter names. This base name passes (2, 0, 0, 0), the same
            // values as the h2c0 name two branches down. This method therefore calls the builder
            // identically for both names, and changing one call's values without the other would
            // make them differ.
            if (string.Equals(suite, "spnative-live-merged-battle-composition-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionSmokeSuite(2, 0, 0, 0);
                return;
            }
            // This call and the three after it vary only the first two values, (0, 0), (2, 0), (0,
            // 2) and (2, 2), with the last two held at 0. Every argument is an integer literal
            // passed by position, so reordering the builder's parameters while keeping them
            // numeric would still compile and would silently change what each of these branches
            // passes.
            if (string.Equals(suite, "spnative-live-merged-battle-composition-h0c0-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionSmokeSuite(0, 0, 0, 0);
                return;
            }
            if (string.Equals(suite, "spnative-live-merged-battle-composition-h2c0-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionSmokeSuite(2, 0, 0, 0);
                return;
            }
            if (string.Equals(suite, "spnative-live-merged-battle-composition-h0c2-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionSmokeSuite(0, 2, 0, 0);
                return;
            }
            if (string.Equals(suite, "spnative-live-merged-battle-composition-h2c2-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionSmokeSuite(2, 2, 0, 0);
                return;
            }
            // Only this variant passes nonzero values in the third and fourth positions, (3, 3),
            // on top of (2, 2) in the first two. It is the single composition branch that gives
            // those two parameters anything other than 0.
            if (string.Equals(suite, "spnative-live-merged-battle-composition-h2c2-troops-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionSmokeSuite(2, 2, 3, 3);
                return;
            }
            // The AI army composition suite calls its own parameterless builder rather than
            // passing another set of values to the four-integer builder above.
            if (string.Equals(suite, "spnative-live-merged-battle-composition-ai-army-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveMergedBattleCompositionAiArmySmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-captured-client-roster-observation-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveCapturedClientRosterObservationSmokeSuite();
                return;
            }
            // The live siege names from here down to the keep retreat suite each call a dedicated
            // parameterless builder. Names ending in "red-smoke" are ordinary branches here and
            // get no special handling from this method.
            if (string.Equals(suite, "spnative-live-siege-attacker-deployment-red-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeAttackerDeploymentRedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-defender-deployment-red-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeDefenderDeploymentRedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-empty-keep-terminal-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeEmptyKeepTerminalSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-keep-continuation-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeKeepContinuationSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-keep-preflight-cleanup-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeKeepPreflightCleanupSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-mission-open-guard-red-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeMissionOpenGuardRedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-keep-victory-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeKeepVictorySmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-owner-not-attacker-red-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeOwnerNotAttackerRedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-keep-victory-large-roster-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeKeepVictoryLargeRosterSmokeSuite();
                return;
            }
            // The spectator takeover soak names, the cheat-kill names and the reinforcement names
            // are dispatched like the smoke names around them. Any difference between soak and
            // smoke runs lies in the builders and not here.
            if (string.Equals(suite, "spnative-1k-siege-spectator-takeover-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNative1kSiegeSpectatorTakeoverSoakSuite();
                return;
            }
            if (string.Equals(suite, "spnative-1k-siege-defense-spectator-takeover-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNative1kSiegeDefenseSpectatorTakeoverSoakSuite();
                return;
            }
            if (string.Equals(suite, "spnative-host-cheat-kill-siege-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeHostCheatKillSiegeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-siege-reinforcement-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeSiegeReinforcementSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-1k-field-battle-spectator-takeover-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNative1kFieldBattleSpectatorTakeoverSoakSuite();
                return;
            }
            if (string.Equals(suite, "spnative-2k-field-battle-reinforcement-spectator-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNative2kFieldBattleReinforcementSpectatorSoakSuite();
                return;
            }
            if (string.Equals(suite, "spnative-host-cheat-kill-field-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeHostCheatKillFieldSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-ts25-save-roster-field-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeTs25SaveRosterFieldSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-2k-field-battle-ai-army-reinforcement-spectator-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNative2kFieldBattleAiArmyReinforcementSpectatorSoakSuite();
                return;
            }
            if (string.Equals(suite, "spnative-1k-field-battle-natural-lod-soak", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNative1kFieldBattleNaturalLodSoakSuite();
                return;
            }
            // The wall retreat and keep retreat names are the last spnative siege branches. Like
            // the others in the group, they call builders that take no arguments.
            if (string.Equals(suite, "spnative-live-siege-wall-retreat-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeWallRetreatSmokeSuite();
                return;
            }
            if (string.Equals(suite, "spnative-live-siege-keep-retreat-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSpNativeLiveSiegeKeepRetreatSmokeSuite();
                return;
            }
            // The hideout client clear suite calls its own builder and does not go through
            // BuildHideoutEntrySmokeSuite, which the following hideout names share.
            if (string.Equals(suite, "hideout-client-clear-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutClientClearSmokeSuite();
                return;
            }
            // Several hideout names share BuildHideoutEntrySmokeSuite and switch behavior through
            // named flags. This one passes both assertions as false. Every parameter it leaves out
            // takes the builder's declared default, so changing a default alters this branch and
            // every other branch that omits the same parameter.
            if (string.Equals(suite, "hideout-entry-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(assertMergedTroops: false, assertAgentSync: false);
                return;
            }
            // Compared with the entry suite above, only assertMergedTroops is true here.
            // assertAgentSync stays false, and the stage, result and companion parameters keep
            // their defaults.
            if (string.Equals(suite, "hideout-troopselect-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(assertMergedTroops: true, assertAgentSync: false);
                return;
            }
            // The selection-honored suite has its own builder, even though it sits between the
            // troop-select and agent-sync names that both go through the entry builder.
            if (string.Equals(suite, "hideout-selection-honored-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutSelectionHonoredSmokeSuite();
                return;
            }
            // Setting both flags to true turns on the merged-troop and agent-sync assertions
            // together. The h2c2, stage and result variants below start from these two values and
            // add further arguments.
            if (string.Equals(suite, "hideout-agentsync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(assertMergedTroops: true, assertAgentSync: true);
                return;
            }
            // These are the same two flags as the agent-sync suite, plus hostCompanions: 2 and
            // clientCompanions: 2. Using named arguments keeps this call tied to those parameters
            // wherever they sit in the builder's signature.
            if (string.Equals(suite, "hideout-agentsync-h2c2-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(assertMergedTroops: true, assertAgentSync: true, hostCompanions: 2, clientCompanions: 2);
                return;
            }
            // Unlike the neighbouring hideout branches, this call passes all eight arguments by
            // position, so their meaning depends entirely on the builder's parameter order.
            // Inserting or reordering a parameter there changes this branch even when the named
            // calls around it keep their meaning. The two trailing false values are given
            // explicitly instead of being left to defaults.
            if (string.Equals(suite, "hideout-agentsync-h2c2-troops-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(true, true, 2, 2, 3, 3, false, false);
                return;
            }
            // The stage suite keeps both earlier flags on and adds assertStageSync: true. The
            // result bridge and companion parameters stay at their defaults.
            if (string.Equals(suite, "hideout-stage-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(
                    assertMergedTroops: true,
                    assertAgentSync: true,
                    assertStageSync: true);
                return;
            }
            // Here assertStageSync is written out as false while assertResultBridge is true, so
            // the result-bridge assertions are requested without the stage-sync ones. Spelling out
            // the false keeps this branch's request fixed even if the default for assertStageSync
            // changes.
            if (string.Equals(suite, "hideout-result-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutEntrySmokeSuite(
                    assertMergedTroops: true,
                    assertAgentSync: true,
                    assertStageSync: false,
                    assertResultBridge: true);
                return;
            }
            // The coop menu flow name is the last hideout branch. Its builder takes no arguments
            // and is separate from the entry builder.
            if (string.Equals(suite, "hideout-coop-menu-flow-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildHideoutCoopMenuFlowSmokeSuite();
                return;
            }
            if (string.Equals(suite, "sim-battle-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSimBattleSharedSmokeSuite();
                return;
            }
            // Each siege family below comes as a plain name and a "-shared" name, and each name
            // has its own builder. No flag distinguishes them, so a shared variant can differ from
            // its plain one only inside its builder.
            if (string.Equals(suite, "siege-state-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeStateSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-state-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeStateSharedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-defense-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeDefenseSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-defense-missing-lord-repair-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeDefenseMissingLordRepairSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-defense-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeDefenseSharedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-sallyout-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeSallyOutSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-sallyout-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeSallyOutSharedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-live-assault-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeLiveAssaultSmokeSuite();
                return;
            }
            // The passive wait soak and join participant retry names sit between the live assault
            // name and its shared form. Because each test is a full-string equality, placing them
            // there has no effect on which builder the neighbouring names select.
            if (string.Equals(suite, "siege-merged-attacker-passive-wait-soak-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeMergedAttackerPassiveWaitSoakSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-join-participant-retry-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeJoinParticipantRetrySmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-live-assault-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeLiveAssaultSharedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-live-assault-extended-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeLiveAssaultExtendedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-live-assault-extended-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeLiveAssaultExtendedSharedSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-takeover-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeTakeoverSmokeSuite();
                return;
            }
            if (string.Equals(suite, "siege-takeover-shared-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSiegeTakeoverSharedSmokeSuite();
                return;
            }
            // The companion disband name comes just before the shared clan block. Most names in
            // that block map one-to-one to a parameterless builder; the places where two names
            // reach the same builder are noted where they occur.
            if (string.Equals(suite, "companion-asset-disband-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildCompanionAssetDisbandSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-menu-flow-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanMenuFlowSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-companion-roster-nonempty-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanCompanionRosterNonEmptySmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-preflight-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanPreflightSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-blocker-copy-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanBlockerCopySmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-fief-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopFiefProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-live-blocker-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefLiveBlockerSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-governor-asset-blockers-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefGovernorAssetBlockersSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-kingdom-service-blockers-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanKingdomServiceBlockersSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-direct-owner-side-effect-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefDirectOwnerSideEffectSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-native-owner-side-effect-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefNativeOwnerSideEffectSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-direct-owner-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefDirectOwnerSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-direct-owner-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefDirectOwnerReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-shared-mode-sync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefSharedModeSyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-leave-retention-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefLeaveRetentionProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-fief-transfer-remap-prototype-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFiefTransferRemapPrototypeSmokeSuite();
                return;
            }
            // The workshop live blocker name calls BuildSharedClanWorkshopLiveBlockerSmokeSuite
            // with no arguments.
            if (string.Equals(suite, "shared-clan-workshop-live-blocker-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopLiveBlockerSmokeSuite();
                return;
            }
            // This support name calls the same blocker builder as the branch above, also with no
            // arguments. Whichever of the two names is configured, this method passes the builder
            // nothing that tells them apart.
            if (string.Equals(suite, "shared-clan-workshop-live-support-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopLiveBlockerSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-sale-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopSaleProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-finance-warehouse-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopFinanceWarehouseProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-daily-finance-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopDailyFinanceProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-shared-packet-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopSharedPacketProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-capital-sync-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopCapitalSyncProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-daily-capital-sync-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopDailyCapitalSyncProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-sync-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseSyncProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-ui-sync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseUiSyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-type-ui-sync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopTypeUiSyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-sale-ui-sync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopSaleUiSyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-roster-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseRosterProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-roster-mutation-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseRosterMutationSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-roster-sync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseRosterSyncSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-roster-daily-sync-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseRosterDailySyncSmokeSuite();
                return;
            }
            // The workshop save and reload names that follow come in pairs with separate builders
            // for the warehouse, warehouse roster, daily and sale forms. The clean-save name has
            // no reload partner in this chain.
            if (string.Equals(suite, "shared-clan-workshop-warehouse-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-roster-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseRosterSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-warehouse-roster-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopWarehouseRosterReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-daily-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopDailySaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-daily-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopDailyReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-clean-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopCleanSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-sale-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopSaleSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-workshop-sale-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWorkshopSaleReloadSmokeSuite();
                return;
            }
            // The finance no-split, caravan payout and mixed finance soak names each call their
            // own builder, so selecting one finance scenario never runs another from here.
            if (string.Equals(suite, "shared-clan-finance-no-split-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanFinanceNoSplitSmokeSuite();
                return;
            }
            if (string.Equals(suite, "client-caravan-finance-payout-repro-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildClientCaravanFinancePayoutReproSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-mixed-finance-daily-soak-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanMixedFinanceDailySoakSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-caravan-owner-slot-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanCaravanOwnerSlotSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-host-warparty-owner-slot-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanHostWarPartyOwnerSlotSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-both-clans-assets-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanBothClansAssetsSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-mixed-asset-stress-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanMixedAssetStressSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-asset-load-roster-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanAssetLoadRosterSmokeSuite();
                return;
            }
            // The symmetric assets names form two save/reload pairs, shared and leave-rejoin, with
            // four separate builders. A single call runs exactly one of the four.
            if (string.Equals(suite, "shared-clan-symmetric-assets-shared-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSymmetricAssetsSharedSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-symmetric-assets-shared-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSymmetricAssetsSharedReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-symmetric-assets-leave-rejoin-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSymmetricAssetsLeaveRejoinSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-symmetric-assets-leave-rejoin-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSymmetricAssetsLeaveRejoinReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-multiple-caravans-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanMultipleCaravansSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-asset-blockers-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanAssetBlockersSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-party-army-block-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanPartyArmyBlockSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-party-siege-raid-block-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanPartySiegeRaidBlockSmokeSuite();
                return;
            }
            // The manual-save ghost respawn and world party ghost adoption names sit inside the
            // shared clan block without the shared-clan prefix. Their position has no effect on
            // matching.
            if (string.Equals(suite, "manual-save-ghost-respawn-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildManualSaveGhostRespawnSmokeSuite();
                return;
            }
            if (string.Equals(suite, "worldparty-ghost-adoption-guard-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildWorldPartyGhostAdoptionGuardSmokeSuite();
                return;
            }
            if (string.Equals(suite, "client-warparty-army-siege-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildClientWarPartyArmySiegeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-client-caravan-canonical-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanClientCaravanCanonicalSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-client-warparty-disband-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanClientWarPartyDisbandSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-native-state-engine-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanNativeStateEngineSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-native-notes-encyclopedia-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanNativeNotesEncyclopediaSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-native-create-warparty-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanNativeCreateWarPartySmokeSuite();
                return;
            }
            // The spouse migration names cover a preflight, a join-leave run, and joined and
            // restored save/reload pairs. Each name has its own parameterless builder.
            if (string.Equals(suite, "shared-clan-spouse-migration-preflight-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSpouseMigrationPreflightSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-spouse-migration-join-leave-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSpouseMigrationJoinLeaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-spouse-migration-joined-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSpouseMigrationJoinedSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-spouse-migration-joined-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSpouseMigrationJoinedReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-spouse-migration-restored-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSpouseMigrationRestoredSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-spouse-migration-restored-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanSpouseMigrationRestoredReloadSmokeSuite();
                return;
            }
            // Two names reach the preservation builder because the preservation name and the
            // cleanup name are joined with ||. Either name, in any letter case, calls the builder
            // with no arguments, and nothing passed tells it which name matched.
            if (string.Equals(suite, "shared-clan-asset-preservation-smoke", StringComparison.OrdinalIgnoreCase)
                || string.Equals(suite, "shared-clan-asset-cleanup-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanAssetPreservationSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-war-leave-continuity-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanWarLeaveContinuitySmokeSuite();
                return;
            }
            if (string.Equals(suite, "separate-clan-remote-war-projection-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSeparateClanRemoteWarProjectionSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-kingdom-diplomacy-ui-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanKingdomDiplomacyUiSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-asset-diplomacy-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanAssetDiplomacySaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-asset-diplomacy-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanAssetDiplomacyReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-asset-diplomacy-clean-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanAssetDiplomacyCleanReloadSmokeSuite();
                return;
            }
            // The client companion save transfer names come as a save/reload pair with separate
            // builders, like the joined and restored shared clan pairs after them.
            if (string.Equals(suite, "client-companion-save-transfer-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildClientCompanionSaveTransferSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "client-companion-save-transfer-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildClientCompanionSaveTransferReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-joined-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanJoinedSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-joined-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanJoinedReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-restored-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanRestoredSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "shared-clan-restored-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildSharedClanRestoredReloadSmokeSuite();
                return;
            }
            // The marriage names start here. Two of their branches below accept a second name
            // through ||; the rest map one name to one builder.
            if (string.Equals(suite, "marriage-foundation-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriageFoundationSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-native-preflight-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriageNativePreflightSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-native-apply-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriageNativeApplyProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-native-unsafe-block-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriageNativeUnsafeBlockSmokeSuite();
                return;
            }
            // Either the unsafe-block name or the completion name selects this branch, and both
            // call the same builder with no arguments, so the builder gets no signal of which one
            // was configured.
            if (string.Equals(suite, "marriage-player-unsafe-block-smoke", StringComparison.OrdinalIgnoreCase)
                || string.Equals(suite, "marriage-player-completion-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriagePlayerUnsafeBlockSmokeSuite();
                return;
            }
            // Despite the similar name, this clan-after-unsafe suite is not an alias of the branch
            // above. It calls a builder of its own.
            if (string.Equals(suite, "marriage-player-clan-after-unsafe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriagePlayerClanAfterUnsafeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-party-cleanup-probe-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriagePartyCleanupProbeSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-party-cleanup-save-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriagePartyCleanupSaveSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-party-cleanup-reload-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriagePartyCleanupReloadSmokeSuite();
                return;
            }
            if (string.Equals(suite, "marriage-host-player-unsafe-block-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriageHostPlayerUnsafeBlockSmokeSuite();
                return;
            }
            // The offer-intent name and the shorter offer name are aliases. Both call
            // BuildMarriageCourtshipOfferIntentSmokeSuite, and neither passes an argument that
            // tells them apart.
            if (string.Equals(suite, "marriage-courtship-offer-intent-smoke", StringComparison.OrdinalIgnoreCase)
                || string.Equals(suite, "marriage-courtship-offer-smoke", StringComparison.OrdinalIgnoreCase))
            {
                BuildMarriageCourtshipOfferIntentSmokeSuite();
                return;
            }
            // "all" is compared only after every other name has been tested, and it is the one
            // branch that calls several builders in a row before returning. It covers four
            // builders, not the rest of the chain: siege, hideout, shared clan and the other
            // suites run only when selected by their own names.
            if (string.Equals(suite, "all", StringComparison.OrdinalIgnoreCase))
            {
                // The default builder runs first, then the scenario, pause and world-state
                // builders, in that order. Each of the last three can also be reached alone
                // through its own name near the top of the chain.
                BuildDefaultSuite();
                BuildScenarioSmokeSuite();
                BuildPauseSmokeSuite();
                BuildWorldStateSmokeSuite();
                return;
            }
            // Reached when no branch matched: a null or empty setting, a misspelled name, or a
            // name with surrounding spaces. Nothing is logged or thrown here, so an unrecognized
            // name runs the default suite as if no name had been set.
            BuildDefaultSuite();
        }
    }
}
