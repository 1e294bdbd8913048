/*
 * Client-side logic for a co-op player who defends a besieged fortification. It turns a settlement
 * encounter into a local siege built from cached siege snapshots. It also repairs or enters the
 * defender siege menu, blocks a defender break-in while besieger references are not ready, and
 * takes over a defender assault by building a local siege map event. The paths share several
 * pieces of state: _activeSiegeSnapshots keyed by settlement StringId,
 * _nextClientDefenderMenuRepairUtc as a global repair throttle,
 * _clientDefenderMenuRepairDeferredUntilUtc for five-second per-settlement deferrals, and the
 * three pending assault fields. The takeover path records the pending assault fields before it
 * drives the native assault entry, and each failure after that point clears them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using Authority;
using BannerlordTogether.Diagnostics;
using Diagnostics;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Promotes the client's encounter at a fortification into a local siege and returns true
        /// only when every gate passes. The snapshot must have at least one besieger, and the
        /// besieger references must resolve. When the settlement has no besieger camp, a
        /// siege-start packet is built from the snapshot and applied. The snapshot and the besieger
        /// reconciliation are then applied, defender shells are ensured, and a defender menu repair
        /// is requested.
        /// </summary>
        internal bool TryPromoteClientEncounterLocalSiege(
            Settlement settlement,
            MobileParty encounterParty,
            string source)
        {
            // Host and single-player sessions never promote; only a client with both objects
            // present continues.
            if (!CoopSession.IsClient || settlement == null || encounterParty == null)
                return false;

            var settlementId = settlement.StringId;
            DiagnosticLog2.Log("[SIEGE AUTH] Client encounter promotion attempt settlement=" +
                    settlementId + " source=" + source + " party=" + encounterParty.StringId);

            if (!settlement.IsFortification)
            {
                DiagnosticLog2.Log("[SIEGE AUTH] Client encounter promotion refused settlement=" +
                        settlementId + " source=" + source + " reason=not-fortification");
                return false;
            }

            if (!IsAllowedClientDefenderEncounterParty(settlement, encounterParty))
            {
                DiagnosticLog2.Log("[SIEGE AUTH] Client encounter promotion refused settlement=" +
                        settlementId + " source=" + source +
                        " reason=encounter-party-not-allowed");
                return false;
            }

            // The snapshot is the only source of besieger data here, so a settlement without a
            // cached snapshot cannot be promoted even if it shows a siege locally.
            if (!_activeSiegeSnapshots.TryGetValue(settlementId, out var snapshot))
            {
                DiagnosticLog2.Log("[SIEGE AUTH] Client encounter promotion refused settlement=" +
                        settlementId + " source=" + source + " reason=no-active-snapshot");
                return false;
            }

            // A null besieger array and an empty one are both treated as zero besiegers.
            if ((snapshot.BesiegerPartyIds?.Length ?? 0) == 0)
            {
                DiagnosticLog2.Log("[SIEGE AUTH] Client encounter promotion refused settlement=" +
                        settlementId + " source=" + source + " reason=no-besieger-snapshot");
                return false;
            }

            // On failure the repair is deferred before returning. Tick-driven calls to
            // TryRepairClientPlayableDefenderMenu then skip this settlement for five seconds
            // instead of retrying every 500 ms while the besieger lord is still unresolved.
            if (!TryEnsureClientSiegeRefsReadyForDefenderAdmission(
                    settlement,
                    snapshot.BesiegerPartyIds,
                    snapshot.BesiegerPartyRefs,
                    "client-encounter-promote:" + source,
                    false,
                    out var besiegerReadyDetail))
            {
                DeferClientDefenderMenuRepair(
                    settlement,
                    source,
                    "missing-besieger-lord",
                    besiegerReadyDetail);
                DiagnosticLog2.Info(
                    "[SIEGE] Client: encounter promotion refused settlement=" + settlementId +
                    " source=" + source + " reason=missing-besieger-lord detail=" +
                    besiegerReadyDetail);
                return false;
            }

            // The promotion is armed before the siege start is applied, and the apply-failure
            // branch below undoes it with ClearClientEncounterPromotedSiege under a
            // "-apply-failed" source.
            ArmClientEncounterPromotedSiege(settlementId, source);

            // A start packet is synthesized only when there is no besieger camp. It uses an empty
            // attacker faction id and replaces null snapshot arrays with empty ones, so the apply
            // step never receives null arrays.
            if (settlement.SiegeEvent?.BesiegerCamp == null)
            {
                var siegePacket = new SiegeEventChangedPacket
                {
                    SettlementStringId = settlementId,
                    IsSiegeStarted = true,
                    AttackerFactionId = "",
                    DefenderFactionId = settlement.MapFaction?.StringId ?? "",
                    BesiegerPartyIds = snapshot.BesiegerPartyIds ?? Array.Empty<string>(),
                    BesiegerPartyRefs = snapshot.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>()
                };
                if (!TryApplySiegeStartOnClient(siegePacket, allowEncounterPromotion: true))
                {
                    ClearClientEncounterPromotedSiege(settlementId, source + "-apply-failed");
                    DiagnosticLog2.Info(
                        "[SIEGE] Client: encounter promotion refused settlement=" + settlementId +
                        " source=" + source + " reason=apply-failed parties=" +
                        FormatPartyIds(snapshot.BesiegerPartyIds));
                    return false;
                }
            }

            // The snapshot is applied whether the siege event already existed or was just created.
            ApplySiegeSnapshot(snapshot);

            if (settlement.SiegeEvent?.BesiegerCamp != null)
            {
                // A failed besieger reconciliation is only logged, and the promotion still reports
                // success.
                try
                {
                    UpdateSiegingParties(settlement,
                        snapshot.BesiegerPartyIds,
                        snapshot.BesiegerPartyRefs,
                        "ClientEncounterPromote");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Info(
                        "[SIEGE] Client: encounter promotion reconcile failed settlement=" +
                        settlementId + " source=" + source + " ex=" + ex.Message);
                }
            }

            EnsureClientSettlementDefenderShells(settlement);
            // This request goes through the normal throttle and deferral checks, so it may do
            // nothing if a repair ran within the last 500 ms.
            TryRepairClientPlayableDefenderMenu("encounter-promotion");
            DiagnosticLog2.Info(
                "[SIEGE] Client: encounter promotion active settlement=" + settlementId +
                " source=" + source);
            return true;
        }

        /// <summary>
        /// Decides whether the client defender should be pushed into, or refreshed on, the siege
        /// strategies menu. The call passes a global 500 ms throttle, the merged-siege wait, the
        /// per-settlement deferral, an authority-layer check, besieger readiness, and a native-flow
        /// suspension before it consults SiegeMenuPlanner. Only then does it hand off to
        /// TryEnterLocalDefenderInterruptedMenu.
        /// </summary>
        internal void TryRepairClientPlayableDefenderMenu(string source)
        {
            if (!CoopSession.IsClient)
                return;

            // The promoted-siege state is refreshed on every call, including calls the throttle
            // below rejects.
            RefreshClientEncounterPromotedSiegeState(source);

            if (DateTime.UtcNow < _nextClientDefenderMenuRepairUtc)
                return;

            var settlement = GetClientPlayableDefenderSettlement();
            if (settlement == null || settlement.SiegeEvent == null)
                return;

            if (IsClientMergedSiegeWaiting(settlement.StringId))
                return;

            // An expired deferral is removed so the lookup stops matching. A deferral that has not
            // expired returns without touching the global throttle.
            if (_clientDefenderMenuRepairDeferredUntilUtc.TryGetValue(settlement.StringId, out var deferredUntil))
            {
                if (DateTime.UtcNow < deferredUntil)
                    return;

                _clientDefenderMenuRepairDeferredUntilUtc.Remove(settlement.StringId);
            }

            var context = BuildSiegeAuthorityContext(settlement.StringId);
            if (!SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(context))
                return;

            // Besiegers are checked only when a snapshot exists, so a missing snapshot does not
            // block the repair here.
            if (_activeSiegeSnapshots.TryGetValue(settlement.StringId, out var repairSnapshot))
            {
                if (!TryEnsureClientSiegeRefsReadyForDefenderAdmission(
                        settlement,
                        repairSnapshot.BesiegerPartyIds,
                        repairSnapshot.BesiegerPartyRefs,
                        "defender-menu-repair:" + source,
                        false,
                        out var besiegerReadyDetail))
                {
                    DeferClientDefenderMenuRepair(
                        settlement,
                        source,
                        "missing-besieger-lord",
                        besiegerReadyDetail);
                    return;
                }
            }

            var scenario = SiegeAuthorityPlanner.DetermineScenario(context);
            var currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            // When the current menu already belongs to this settlement's native siege flow, the
            // repair backs off for 500 ms rather than switching menus underneath it.
            if (ShouldSuspendClientDefenderMenuRepair(currentMenuId, settlement, out var nativeFlowSettlement))
            {
                _nextClientDefenderMenuRepairUtc = DateTime.UtcNow.AddMilliseconds(500);
                DiagnosticLog2.Log("[SIEGE] Client: defender menu repair suspended settlement=" +
                        settlement.StringId + " source=" + source + " menu=" +
                        (currentMenuId ?? "none") + " flowSettlement=" +
                        (nativeFlowSettlement?.StringId ?? "none") +
                        " reason=native-siege-flow");
                return;
            }

            var promoteToDefenderMenu =
                SiegeMenuPlanner.ShouldPromoteClientToDefenderSiegeMenu(
                    scenario,
                    currentMenuId,
                    MobileParty.MainParty?.MapEvent != null);
            // The third argument is true for every source except the exact string "tick". For
            // example, "tick" passes false while "encounter-promotion" passes true, so
            // event-driven calls may refresh an existing defender menu that a periodic tick would
            // leave alone.
            var refreshExistingDefenderMenu =
                SiegeMenuPlanner.ShouldRefreshClientDefenderSiegeMenu(
                    scenario,
                    currentMenuId,
                    !string.Equals(source, "tick", StringComparison.Ordinal));

            if (!promoteToDefenderMenu && !refreshExistingDefenderMenu)
                return;

            // The throttle is set before the entry attempt, so a failing entry still waits 500 ms
            // before the next try.
            _nextClientDefenderMenuRepairUtc = DateTime.UtcNow.AddMilliseconds(500);
            TryEnterLocalDefenderInterruptedMenu(settlement, source);
        }

        /// <summary>
        /// Postpones defender menu repair for one settlement for five seconds and holds all repairs
        /// for 500 ms. A repeated call overwrites the entry, so the deadline moves to five seconds
        /// after the latest call. The deferSec value in the log is a literal that matches the
        /// AddSeconds(5) above.
        /// </summary>
        private void DeferClientDefenderMenuRepair(
            Settlement settlement,
            string source,
            string reason,
            string detail)
        {
            if (!CoopSession.IsClient || settlement == null)
                return;

            _clientDefenderMenuRepairDeferredUntilUtc[settlement.StringId] =
                DateTime.UtcNow.AddSeconds(5);
            _nextClientDefenderMenuRepairUtc = DateTime.UtcNow.AddMilliseconds(500);
            DiagnosticLog2.Info(
                "[SIEGE] Client: defender menu repair deferred settlement=" + settlement.StringId +
                " source=" + source + " reason=" + reason + " detail=" + detail +
                " " + string.Format("deferSec={0:F1}", 5.0));
        }

        /// <summary>
        /// Returns true when a client defender break-in must be blocked because the besieger
        /// references for the settlement are not ready. Returns false when the session is not a
        /// client, when no settlement can be found, when there is no snapshot, or when the
        /// references are ready.
        /// </summary>
        internal bool TryBlockUnsafeClientDefenderBreakIn(string source)
        {
            if (!CoopSession.IsClient)
                return false;

            // The settlement is taken from the first non-null source: the playable defender
            // settlement, then the siege context, then the current settlement, then the encounter
            // settlement.
            var settlement = GetClientPlayableDefenderSettlement() ??
                             SiegeContext.FindCurrentSettlement() ??
                             Settlement.CurrentSettlement ??
                             PlayerEncounter.EncounterSettlement;
            if (settlement == null)
                return false;

            if (!_activeSiegeSnapshots.TryGetValue(settlement.StringId, out var snapshot))
                return false;

            // This is the only caller in this part that passes true as the fifth argument; the
            // other readiness checks pass false.
            if (TryEnsureClientSiegeRefsReadyForDefenderAdmission(
                    settlement,
                    snapshot.BesiegerPartyIds,
                    snapshot.BesiegerPartyRefs,
                    "defender-break-in:" + source,
                    true,
                    out var detail))
            {
                return false;
            }

            // Blocking also defers the menu repair, so the defender menu is not re-entered for
            // five seconds after a declined break-in.
            DeferClientDefenderMenuRepair(
                settlement,
                source,
                "missing-besieger-lord",
                detail);
            DiagnosticLog2.Info(
                "[SIEGE JOIN] ClientDeclined settlement=" + settlement.StringId +
                " phase=defender-break-in reason=missing-besieger-lord source=" + source +
                " detail=" + detail);
            return true;
        }

        /// <summary>
        /// Picks which party the defender encounter should start with. The order is the party the
        /// main party is attached to, then its army leader, then the main party itself. Each
        /// candidate must pass IsAllowedClientDefenderEncounterParty; null is returned when none
        /// does or when there is no main party.
        /// </summary>
        private MobileParty ResolveClientDefenderEncounterParty(Settlement settlement)
        {
            var main = MobileParty.MainParty;
            if (main == null)
                return null;

            if (main.AttachedTo != null &&
                IsAllowedClientDefenderEncounterParty(settlement, main.AttachedTo))
            {
                return main.AttachedTo;
            }

            var armyLeader = main.Army?.LeaderParty;
            if (armyLeader != null &&
                IsAllowedClientDefenderEncounterParty(settlement, armyLeader))
            {
                return armyLeader;
            }

            return IsAllowedClientDefenderEncounterParty(settlement, main) ? main : null;
        }

        /// <summary>
        /// Returns true only when the current menu id resolves to a siege settlement with the same
        /// StringId as the given settlement. The resolved settlement is still passed out when it
        /// differs, so callers can log it.
        /// </summary>
        private static bool ShouldSuspendClientDefenderMenuRepair(
            string currentMenuId,
            Settlement settlement,
            out Settlement flowSettlement)
        {
            flowSettlement = null;
            if (!CoopSession.IsClient || settlement == null)
                return false;

            if (!SiegeContext.TryResolveSiegeSettlement(currentMenuId, out flowSettlement))
                return false;

            return string.Equals(flowSettlement?.StringId, settlement.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Binds the client to the settlement as a defender and brings up the siege strategies
        /// menu. The method runs the guards first, then validates the menu graph. It then starts a
        /// settlement encounter if one is not bound, enters the settlement, starts the player siege
        /// on the defender side, begins siege preparation, and chooses between switching and
        /// refreshing the menu. Any exception after the guards is logged and swallowed.
        /// </summary>
        private void TryEnterLocalDefenderInterruptedMenu(Settlement settlement, string source)
        {
            if (!CoopSession.IsClient || settlement == null)
                return;

            if (settlement.SiegeEvent == null)
            {
                DiagnosticLog2.Log("[SIEGE] Client: defender menu repair refused settlement=" +
                        settlement.StringId + " source=" + source + " reason=no-siege-event");
                return;
            }

            if (IsClientMergedSiegeWaiting(settlement.StringId))
            {
                DiagnosticLog2.Log("[SIEGE] Client: defender menu repair refused settlement=" +
                        settlement.StringId + " source=" + source + " reason=merged-waiting");
                return;
            }

            // An active map event means the player is already in a battle, so the menu is left
            // alone.
            if (MobileParty.MainParty?.MapEvent != null)
            {
                DiagnosticLog2.Info(
                    "[SIEGE] Client: defender menu repair skipped settlement=" + settlement.StringId +
                    " source=" + source + " reason=map-event-active");
                return;
            }

            var context = BuildSiegeAuthorityContext(settlement.StringId);
            if (!SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(context) ||
                !SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(context))
            {
                DiagnosticLog2.Log("[SIEGE] Client: defender menu repair refused settlement=" +
                        settlement.StringId + " " +
                        string.Format("source={0} scenario={1}",
                            source,
                            SiegeAuthorityPlanner.DetermineScenario(context)));
                return;
            }

            // The readiness check runs only when a snapshot exists, as in the repair path.
            if (_activeSiegeSnapshots.TryGetValue(settlement.StringId, out var defenderSnapshot) &&
                !TryEnsureClientSiegeRefsReadyForDefenderAdmission(
                    settlement,
                    defenderSnapshot.BesiegerPartyIds,
                    defenderSnapshot.BesiegerPartyRefs,
                    "enter-defender-menu:" + source,
                    false,
                    out var besiegerReadyDetail))
            {
                DeferClientDefenderMenuRepair(
                    settlement,
                    source,
                    "missing-besieger-lord",
                    besiegerReadyDetail);
                return;
            }

            var encounterParty = ResolveClientDefenderEncounterParty(settlement);
            if (encounterParty == null)
            {
                DiagnosticLog2.Info(
                    "[SIEGE] Client: defender menu repair skipped settlement=" + settlement.StringId +
                    " source=" + source + " reason=no-encounter-party");
                return;
            }

            // A failed menu-graph validation is turned into a deferral, using the reason and
            // detail the validator reports.
            if (!TryValidateClientDefenderSiegeMenuGraph(
                    settlement,
                    source,
                    out var graphReason,
                    out var graphDetail))
            {
                DeferClientDefenderMenuRepair(settlement, source, graphReason, graphDetail);
                return;
            }

            // The menu id is captured before the encounter steps below, which can change the
            // current menu. The planner calls further down judge the menu the player was on before
            // this method ran.
            var previousMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            try
            {
                if (!string.Equals(PlayerEncounter.EncounterSettlement?.StringId,
                        settlement.StringId, StringComparison.Ordinal))
                {
                    // The encounter is started inside a SettlementAuthority scope labelled for
                    // this behavior, and only when the encounter is not already bound to this
                    // settlement.
                    using (SettlementAuthority.BeginEncounterScope("SiegeSyncBehavior.ClientDefenderEncounter"))
                    {
                        EncounterManager.StartSettlementEncounter(encounterParty, settlement);
                    }
                }

                if (!string.Equals(Hero.MainHero.CurrentSettlement?.StringId,
                        settlement.StringId, StringComparison.Ordinal))
                {
                    // Entering the settlement requires the encounter to be bound to it. If
                    // starting the encounter did not bind it, the method returns without entering.
                    if (!string.Equals(PlayerEncounter.EncounterSettlement?.StringId,
                            settlement.StringId, StringComparison.Ordinal))
                    {
                        DiagnosticLog2.Info(
                            "[SIEGE] Client: defender menu repair deferred settlement=" +
                            settlement.StringId + " source=" + source +
                            " reason=encounter-not-bound");
                        return;
                    }

                    PlayerEncounter.EnterSettlement();
                }

                if (PlayerEncounter.Current != null)
                    PlayerEncounter.Current.IsPlayerWaiting = true;

                // A player siege is restarted only when none exists or the player is on the wrong
                // side, so an existing defender siege is kept.
                if (PlayerSiege.PlayerSiegeEvent == null ||
                    PlayerSiege.PlayerSide != BattleSideEnum.Defender)
                {
                    PlayerSiege.StartPlayerSiege(BattleSideEnum.Defender, false, settlement);
                }

                MobileParty.MainParty?.SetMoveDefendSettlement(settlement, false, MobileParty.NavigationType.Default);
                PlayerSiege.StartSiegePreparation();
                TrySetSiegeDefaultTactics(settlement.SiegeEvent);

                var currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
                // When a siege menu is already open, nothing is switched. Only
                // menu_siege_strategies gets its options refreshed.
                if (SiegeContext.IsSiegeMenu(currentMenuId))
                {
                    if (string.Equals(currentMenuId, "menu_siege_strategies", StringComparison.Ordinal))
                    {
                        Campaign.Current?.GameMenuManager?.RefreshMenuOptions(
                            Campaign.Current.CurrentMenuContext);
                    }
                }
                else if ((SiegeMenuPlanner.ShouldPromoteClientToDefenderSiegeMenu(
                             SiegeAuthorityPlanner.DetermineScenario(context),
                             previousMenuId,
                             false) ||
                         SiegeMenuPlanner.ShouldRefreshClientDefenderSiegeMenu(
                             SiegeAuthorityPlanner.DetermineScenario(context),
                             previousMenuId,
                             true)) &&
                         !string.Equals(currentMenuId, "menu_siege_strategies", StringComparison.Ordinal))
                {
                    GameMenu.SwitchToMenu("menu_siege_strategies");
                }
                else if (string.Equals(currentMenuId, "menu_siege_strategies", StringComparison.Ordinal))
                {
                    Campaign.Current?.GameMenuManager?.RefreshMenuOptions(
                        Campaign.Current.CurrentMenuContext);
                }

                DiagnosticLog2.Info(
                    "[SIEGE] Client: entered defender interrupt menu settlement=" +
                    settlement.StringId + " source=" + source + " menu=" +
                    (Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none"));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info(
                    "[SIEGE] Client: defender menu repair failed settlement=" + settlement.StringId +
                    " " + string.Format("source={0} ex={1}", source, ex));
            }
        }

        /// <summary>
        /// Decides whether the client may run a defender assault locally and reports why through
        /// reason. The reason is "ok" on success or a short token on refusal. Both the merged-siege
        /// waiting and suppressed states report "merged-waiting".
        /// </summary>
        internal bool ShouldClientAdoptDefenderAssault(string settlementId, out string reason)
        {
            reason = "ok";
            if (!CoopSession.IsClient)
            {
                reason = "not-client";
                return false;
            }

            if (string.IsNullOrEmpty(settlementId))
            {
                reason = "missing-settlement";
                return false;
            }

            var settlement = Settlement.Find(settlementId);
            if (settlement == null)
            {
                reason = "settlement-not-found";
                return false;
            }

            if (!settlement.IsFortification)
            {
                reason = "not-fortification";
                return false;
            }

            if (IsClientMergedSiegeWaiting(settlementId) || IsClientMergedSiegeSuppressed(settlementId))
            {
                reason = "merged-waiting";
                return false;
            }

            if (MobileParty.MainParty?.MapEvent != null)
            {
                reason = "main-party-map-event-active";
                return false;
            }

            // An encounter at a different settlement blocks adoption unless the current menu is a
            // siege menu. With a siege menu open, the other encounter is tolerated.
            if (PlayerEncounter.Current != null)
            {
                var encounterId = PlayerEncounter.EncounterSettlement?.StringId;
                if (!string.Equals(encounterId, settlementId, StringComparison.Ordinal))
                {
                    var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
                    var inOtherSettlementMenu = SiegeContext.IsSiegeMenu(menuId);
                    if (!inOtherSettlementMenu)
                    {
                        reason = "other-player-encounter-active";
                        return false;
                    }
                }
            }

            var authorityContext = BuildSiegeAuthorityContext(settlementId);
            // This check uses ShouldAllowClientBattleTakeover, whereas menu repair uses
            // ShouldUseClientPlayableLocalLayer. On refusal the reason reads like
            // "authority-layer=X scenario=Y" with the planner's values.
            if (!SiegeAuthorityPlanner.ShouldAllowClientBattleTakeover(authorityContext) ||
                !SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(authorityContext))
            {
                reason = string.Format("authority-layer={0} ",
                             SiegeAuthorityPlanner.DetermineAuthorityLayer(authorityContext)) +
                         string.Format("scenario={0}",
                             SiegeAuthorityPlanner.DetermineScenario(authorityContext));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a local siege assault map event for a defender battle the client adopts, and
        /// returns it through localMapEvent. It rebuilds the siege event from the snapshot when
        /// needed and checks the attacker references. It then picks a local attacker, records the
        /// pending takeover, drives the native assault entry, finalizes, and succeeds only if the
        /// main party ends up in the found map event.
        /// </summary>
        internal bool TryStartClientDefenderAssaultTakeover(
            uint battleId,
            string settlementId,
            BattlePartyRef[] attackerRefs,
            out MapEvent localMapEvent,
            out string reason)
        {
            localMapEvent = null;
            // On refusal the reason comes straight from ShouldClientAdoptDefenderAssault.
            if (!ShouldClientAdoptDefenderAssault(settlementId, out reason))
                return false;

            var settlement = Settlement.Find(settlementId);
            if (settlement == null)
            {
                reason = "settlement-not-found";
                return false;
            }

            var main = MobileParty.MainParty;
            if (main == null)
            {
                reason = "main-party-missing";
                return false;
            }

            try
            {
                // The snapshot is optional here. Without one, the method relies on the siege event
                // the settlement already has, and the besieger camp check below refuses if there
                // is none.
                if (_activeSiegeSnapshots.TryGetValue(settlementId, out var snapshot))
                {
                    if (settlement.SiegeEvent == null)
                    {
                        var siegePacket = new SiegeEventChangedPacket
                        {
                            SettlementStringId = settlementId,
                            IsSiegeStarted = true,
                            AttackerFactionId = "",
                            DefenderFactionId = settlement.MapFaction?.StringId ?? "",
                            BesiegerPartyIds = snapshot.BesiegerPartyIds ?? Array.Empty<string>(),
                            BesiegerPartyRefs = snapshot.BesiegerPartyRefs ?? Array.Empty<BattlePartyRef>()
                        };
                        if (!TryApplySiegeStartOnClient(siegePacket, allowEncounterPromotion: true))
                        {
                            reason = "siege-start-apply-failed";
                            return false;
                        }
                    }

                    ApplySiegeSnapshot(snapshot);
                }

                if (settlement.SiegeEvent?.BesiegerCamp == null)
                {
                    reason = "no-local-siege-event";
                    return false;
                }

                EnsureClientSettlementDefenderShells(settlement);

                // Only the attacker references from the battle are checked here. The id array is
                // passed as null, unlike the snapshot-based checks elsewhere.
                if (!TryEnsureClientSiegeRefsReadyForDefenderAdmission(
                        settlement,
                        null,
                        attackerRefs,
                        "defender-assault-takeover",
                        false,
                        out var besiegerReadyDetail))
                {
                    reason = "missing-besieger-lord:" + besiegerReadyDetail;
                    DiagnosticLog2.Info(
                        "[SIEGE] Client: defender assault takeover refused battleId=" + battleId +
                        " settlement=" + settlementId + " reason=missing-besieger-lord detail=" +
                        besiegerReadyDetail);
                    return false;
                }

                if (PlayerSiege.PlayerSiegeEvent == null ||
                    PlayerSiege.PlayerSide != BattleSideEnum.Defender)
                {
                    PlayerSiege.StartPlayerSiege(BattleSideEnum.Defender, false, settlement);
                }

                main.SetMoveDefendSettlement(settlement, false, MobileParty.NavigationType.Default);

                var attacker = ResolveClientDefenderAssaultAttacker(settlement, attackerRefs);
                if (attacker == null)
                {
                    reason = "no-local-attacker";
                    return false;
                }

                // The pending takeover is recorded before the native entry is driven. From here
                // on, each failure path, including the exception handler, calls
                // ClearPendingClientDefenderAssaultTakeover.
                _pendingClientDefenderAssaultSettlementId = settlement.StringId;
                _pendingClientDefenderAssaultAttackerPartyId = attacker.StringId;
                _pendingClientDefenderAssaultBattleId = battleId;

                if (!TryDriveClientDefenderAssaultEntry(settlement, attacker, "takeover-start"))
                {
                    ClearPendingClientDefenderAssaultTakeover();
                    reason = "native-assault-entry-failed";
                    return false;
                }

                PlayerSiege.StartSiegePreparation();
                TrySetSiegeDefaultTactics(settlement.SiegeEvent);
                TryApplyClientPlayableSiegeVisualState(settlementId, "takeover-start");

                // Siege preparation and tactics are set before the map event is searched for.
                localMapEvent = FindLocalSiegeAssaultMapEvent(settlement);
                if (localMapEvent == null)
                {
                    ClearPendingClientDefenderAssaultTakeover();
                    reason = "assault-map-event-not-created";
                    return false;
                }

                // After finalization the map event is looked up again. If the new lookup returns
                // null, the earlier instance is kept.
                TryFinalizePendingClientDefenderAssaultTakeover("immediate", localMapEvent);
                localMapEvent = FindLocalSiegeAssaultMapEvent(settlement) ?? localMapEvent;

                // A map event that exists but does not contain the main party counts as a failure,
                // because the client would not be fighting in it.
                if (main.MapEvent != localMapEvent)
                {
                    ClearPendingClientDefenderAssaultTakeover();
                    reason = "main-party-not-bound";
                    return false;
                }

                // The field sync guard starts only once the local battle is confirmed to be bound
                // to the main party.
                BeginClientDefenderAssaultDefenderFieldSyncGuard(
                    battleId,
                    settlementId,
                    "local-battle-ready");

                DiagnosticLog2.Info(
                    "[SIEGE] Client: defender assault takeover local battle ready settlement=" +
                    settlementId + " attacker=" + attacker.StringId +
                    " mapEvent=" + localMapEvent.StringId + " " +
                    string.Format("mainMapEvent={0} ", main.MapEvent == localMapEvent) +
                    string.Format("encounter={0} menu={1}",
                        PlayerEncounter.Current != null,
                        Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none"));
                reason = "ok";
                return true;
            }
            catch (Exception ex)
            {
                ClearPendingClientDefenderAssaultTakeover();
                reason = "exception:" + ex.Message;
                DiagnosticLog2.Info(
                    "[SIEGE] Client: defender assault takeover local setup failed settlement=" +
                    settlementId + " reason=" + reason);
                return false;
            }
        }

        /// <summary>
        /// Chooses the local party that plays the attacker. It tries each attacker reference in
        /// order, then the besieger camp leader, then any party involved in the camp's siege. Every
        /// candidate must pass IsUsableClientDefenderAssaultAttacker, and null is returned if none
        /// does.
        /// </summary>
        private static MobileParty ResolveClientDefenderAssaultAttacker(
            Settlement settlement,
            IEnumerable<BattlePartyRef> attackerRefs)
        {
            if (settlement == null)
                return null;

            if (attackerRefs != null)
            {
                foreach (var partyRef in attackerRefs)
                {
                    var party = PartyResolver.ResolveParty(
                        partyRef.WorldPartySyncId,
                        partyRef.WorldPartyKind,
                        partyRef.PartyId,
                        partyRef.LeaderHeroId,
                        partyRef.CaravanOwnerHeroId,
                        partyRef.CaravanHomeSettlementId,
                        partyRef.VillageStringId,
                        partyRef.MilitiaHomeSettlementId);
                    if (IsUsableClientDefenderAssaultAttacker(party, settlement))
                        return party;
                }
            }

            var fallback = settlement.SiegeEvent?.BesiegerCamp?.LeaderParty;
            if (IsUsableClientDefenderAssaultAttacker(fallback, settlement))
                return fallback;

            return settlement.SiegeEvent?.BesiegerCamp?
                .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
                .Select(party => party.MobileParty)
                .FirstOrDefault(party => IsUsableClientDefenderAssaultAttacker(party, settlement));
        }

        /// <summary>
        /// A candidate is rejected when it is null or inactive, is the main party, or is listed as
        /// a ghost party. It is also rejected when both factions are known and are not at war. A
        /// party with no faction, or a settlement with no faction, passes the war check.
        /// </summary>
        private static bool IsUsableClientDefenderAssaultAttacker(
            MobileParty party,
            Settlement settlement)
        {
            if (party == null || !party.IsActive)
                return false;

            if (party == MobileParty.MainParty || party.IsMainParty)
                return false;

            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;

            if (party.MapFaction != null && settlement?.MapFaction != null &&
                !party.MapFaction.IsAtWarWith(settlement.MapFaction))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the pending assault record. The battle id goes back to 0 and both string ids to
        /// null.
        /// </summary>
        private void ClearPendingClientDefenderAssaultTakeover() {
            _pendingClientDefenderAssaultSettlementId = null;
            _pendingClientDefenderAssaultAttackerPartyId = null;
            _pendingClientDefenderAssaultBattleId = 0;
        }

        /// <summary>
        /// Returns the encountered battle, or null when there is no current encounter or reading
        /// the property throws. Every exception is swallowed.
        /// </summary>
        private static MapEvent GetEncounteredBattleSafe() {
            try {
                return PlayerEncounter.Current != null
                    ? PlayerEncounter.EncounteredBattle
                    : null;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Forces a mirrored attacker into the state the native assault expects. It issues a
        /// besiege move when the party is not already besieging this settlement. It then writes the
        /// default behavior and target through reflection, sets the short-term behavior to an
        /// assault on the settlement's party, and freezes the party's AI decisions. The reason is
        /// the exception message on failure.
        /// </summary>
        private static bool TryPrepareMirroredAttackerForNativeAssault(
            Settlement settlement,
            MobileParty attacker,
            string source,
            out string reason)
        {
            reason = "ok";
            if (settlement == null || attacker == null || !attacker.IsActive)
            {
                reason = "invalid-attacker-or-settlement";
                return false;
            }

            try
            {
                // The public besiege move is issued only when needed. The reflection writes below
                // run every time, so the stored values hold even if the move call leaves them
                // different.
                if (attacker.DefaultBehavior != AiBehavior.BesiegeSettlement ||
                    attacker.TargetSettlement != settlement)
                {
                    attacker.SetMoveBesiegeSettlement(settlement, MobileParty.NavigationType.Default);
                }

                // The null-conditional calls skip a reflection member that was not found, without
                // raising an error.
                MobilePartyDefaultBehaviorField?.SetValue(attacker, AiBehavior.BesiegeSettlement);
                MobilePartyTargetSettlementField?.SetValue(attacker, settlement);
                MobilePartySetShortTermBehaviorMethod?.Invoke(
                    attacker,
                    new object[] { AiBehavior.AssaultSettlement, settlement.Party });

                // A failure to freeze AI decisions is logged once under a fixed key and does not
                // fail the preparation.
                try
                {
                    attacker.Ai?.SetDoNotMakeNewDecisions(true);
                }
                catch (Exception ex)
                {
                    LogSiegeOperationFailureOnce(
                        "client-defender-assault:freeze-mirrored-attacker-decisions",
                        ex,
                        attacker,
                        settlement,
                        "source=" + source);
                }

                // Marks the party visual dirty so the changed behavior shows on the map.
                attacker.Party.SetVisualAsDirty();
                DiagnosticLog2.Log("[SIEGE] Client: prepared mirrored attacker for native assault settlement=" +
                        settlement.StringId + " " +
                        string.Format("source={0} attacker={1} default={2} ",
                            source,
                            attacker.StringId,
                            attacker.DefaultBehavior) +
                        string.Format("short={0} target={1}",
                            attacker.ShortTermBehavior,
                            attacker.TargetSettlement?.StringId ?? "none"));
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }
    }
}
