/*
 * Reconciles the host's stored record of a merged siege with live campaign state, and decides on
 * the client when native siege encounters may be promoted or must be held back. On the host, a
 * validator result goes through TryConsumeHostMergedSiegeValidation. A special battle-resolved
 * case or the resolver's chosen action then leads to a rebase, resolve, repair or cancel of the
 * merged siege. BuildCurrentMergedSiegeStateFacts gathers the live facts that the validator
 * compares against an expected SiegeRecord. On the client, one promoted settlement id with a UTC
 * expiry, together with `_activeSiegeSnapshots`, gates the predicates that encounter-handling code
 * calls. The logging helpers only report planner and advisor proposals and change no state.
 */
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Patches;
using Diagnostics;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Host-only handler for a validation result. It returns true when it has acted on the
        /// result or deliberately held it. It returns false when this is not the host, when the
        /// record belongs to a settlement other than the active merged siege, or when the resolver
        /// picks an action this switch does not handle, so the caller decides what to do next.
        /// </summary>
        private bool TryConsumeHostMergedSiegeValidation(in SiegeRecord expected,
            in SiegeStatus current,
            in SiegeParticipant result,
            string source)
        {
            if (!CoopSession.IsHost)
            {
                return false;
            }
            if (!string.Equals(_hostActiveMergedSiegeSettlementId, expected.Title(), StringComparison.Ordinal))
            {
                return false;
            }

            string reason = SiegeSyncValidator.DescribeReason(result.State);
            // This reason and expected-phase pair is settled before the resolver is consulted and
            // always returns true. Only the empty-lords-hall case below goes on to advance the
            // siege; otherwise the outcome is just logged and held.
            if (result.State == SizeKind.Value6
                && expected.Target() == PhaseKind.Value2)
            {
                // The record's own battle id wins when nonzero. For example, Seed 0 with active
                // battle 17 gives 17, while Seed 5 gives 5 whatever the active id is.
                uint stuckBattleId = expected.Seed() != 0U ? expected.Seed() : _hostActiveMergedSiegeBattleId;
                DiagnosticLog2.DebugMessage(
                    "[SIEGE STATE] Reconcile side=host action=diagnostic-battle-resolved " +
                    $"settlement={expected.Title()} mode={expected.Mode()} " +
                    $"expectedBattle={expected.Seed()} activeBattle={_hostActiveMergedSiegeBattleId} " +
                    $"reason=state-machine:{reason}:{source}");
                var resolvedStuckSettlement = Settlement.Find(expected.Title());
                // Advancement needs all of these: defender-inside mode, a settlement that still
                // resolves, the native state at the lord's hall stage, and a native defender side
                // that is empty. The detail string from that check is logged with the action.
                if (expected.Mode() == MergedSiegeMode.DefenderInsideSettlement &&
                    resolvedStuckSettlement != null &&
                    resolvedStuckSettlement.CurrentSiegeState == Settlement.SiegeState.InTheLordsHall &&
                    IsNativeEmptyLordsHallDefenderSide(resolvedStuckSettlement, out string resolvedEmptyLordsHallDetail))
                {
                    DiagnosticLog2.DebugMessage(
                        "[SIEGE STATE] Reconcile side=host action=advance-empty-lords-hall-from-battle-resolved " +
                        $"settlement={expected.Title()} mode={expected.Mode()} battle={stuckBattleId} " +
                        $"detail={resolvedEmptyLordsHallDetail} source=state-machine:{reason}:{source}");
                    // The final flag is true only for a real battle id that is also the active
                    // one. For example, ids 0/0 give false and 17/17 give true.
                    TryResolveHostMergedSiegeAfterBattleCompletion(
                        expected.Title(),
                        stuckBattleId,
                        $"state-machine:{reason}:{source}:empty-lords-hall",
                        stuckBattleId != 0U && stuckBattleId == _hostActiveMergedSiegeBattleId);
                    return true;
                }
                return true;
            }

            // The resolver folds record, live facts and validator result into one action. Only
            // Value3, Value2 and Value1 are consumed here.
            TierKind action =
                OutcomeResolver.Resolve(in expected, in current, in result);
            switch (action)
            {
                // For Value3, a rebase is tried first. If the rebase fails while the settlement
                // still has a siege event, the siege is held active. Only when no siege event is
                // left, or the settlement cannot be found, is the battle treated as completed.
                case TierKind.Value3:
                    uint assaultBattleId = expected.Seed() != 0U ? expected.Seed() : _hostActiveMergedSiegeBattleId;
                    var assaultSettlement = Settlement.Find(expected.Title());
                    if (TryRebaseHostMergedSiegeAfterNonTerminalAssault(
                            expected.Title(),
                            expected.Mode(),
                            assaultSettlement,
                            assaultBattleId,
                            $"state-machine:{reason}:{source}",
                            reason))
                    {
                        return true;
                    }
                    if (assaultSettlement?.SiegeEvent != null)
                    {
                        DiagnosticLog2.DebugMessage(
                            "[SIEGE STATE] Reconcile side=host action=hold-active-after-rebase-failed " +
                            $"settlement={expected.Title()} mode={expected.Mode()} " +
                            $"battle={assaultBattleId} reason=state-machine:{reason}:{source}");
                        return true;
                    }
                    TryResolveHostMergedSiegeAfterBattleCompletion(
                        expected.Title(),
                        assaultBattleId,
                        $"state-machine:{reason}:{source}",
                        assaultBattleId != 0U && assaultBattleId == _hostActiveMergedSiegeBattleId);
                    return true;
                case TierKind.Value2:
                    var settlement = Settlement.Find(expected.Title());
                    // The owner clan comes from the record's Code when present, then from the
                    // stored original owner clan, and otherwise is an empty string. This keeps a
                    // non-null id for the resolve call.
                    string ownerClanId = string.IsNullOrEmpty(expected.Code())
                        ? _hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty
                        : expected.Code();
                    DiagnosticLog2.DebugMessage(
                        "[SIEGE STATE] Reconcile side=host action=resolve settlement=" +
                        expected.Title() + " " +
                        $"mode={expected.Mode()} reason=state-machine:{reason}:{source}");
                    ResolveHostMergedSiegeState(
                        expected.Title(),
                        expected.Mode(),
                        ownerClanId,
                        settlement,
                        $"state-machine:{reason}:{source}");
                    return true;
                // For Value1, a repair is tried before cancelling. The merged siege is cancelled
                // only when the repair declines or fails; either way the result counts as
                // consumed.
                case TierKind.Value1:
                    if (TryRepairHostMergedSiegeValidation(in expected, in current, in result, reason, source))
                    {
                        return true;
                    }
                    CancelHostMergedSiegeState(
                        expected.Title(),
                        expected.Mode(),
                        $"state-machine:{reason}:{source}");
                    return true;
                // Any other action is left to the caller.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Repairs a host merged attacker siege in place instead of cancelling it. The record's
        /// destination, mode, target and origin must have the exact values checked below. The
        /// reason must be repairable. No native battle or mission may be running, and settlement,
        /// ghost party and main party must all exist. On success it replaces
        /// `_hostExpectedMergedSiegeState`, so later validations compare against the rebuilt
        /// expectation.
        /// </summary>
        private bool TryRepairHostMergedSiegeValidation(in SiegeRecord expected,
            in SiegeStatus current,
            in SiegeParticipant result,
            string reason,
            string source)
        {
            if (expected.Destination() != QualityKind.Value1)
            {
                return false;
            }
            if (expected.Mode() != MergedSiegeMode.Attacker ||
                expected.Target() != PhaseKind.Value1 ||
                expected.Origin() != QueueKind.Value1)
            {
                return false;
            }
            if (!IsHostMergedSiegeRepairableReason(result.State))
            {
                return false;
            }
            // No repair happens while a mission is live or a single-player native battle is
            // flagged. Changing siege sides then is left to the cancel path.
            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                return false;
            }

            var settlement = Settlement.Find(expected.Title());
            var ghostParty = FindGhostParty();
            if (settlement == null || ghostParty == null || MobileParty.MainParty == null)
            {
                return false;
            }

            // The repair also needs evidence that the host is really in this siege. That evidence
            // is either the host party being on the expected side in the live facts, or the main
            // party's besieger camp targeting the record's settlement.
            bool repairApplies = result.State == SizeKind.Value3 ||
                                 current.IsReady() ||
                                 string.Equals(
                                     MobileParty.MainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                                     expected.Title(),
                                     StringComparison.Ordinal);
            if (!repairApplies)
            {
                return false;
            }

            // Command ownership is kept when it was already stored as host-commanded. Otherwise it
            // is recomputed from the settlement.
            bool hostCommands = _hostActiveMergedSiegeHostCommands ||
                                ShouldHostCommandMergedAttackerSiege(settlement);
            // Restoring authority can fail with a reason string. That failure is logged and
            // returns false, which makes the caller cancel.
            if (!EnsureHostMergedSiegeAuthority(
                    settlement,
                    ghostParty,
                    hostCommands,
                    out string repairFailure))
            {
                DiagnosticLog2.DebugMessage(
                    "[SIEGE STATE] Reconcile side=host action=repair-remote-participant-failed " +
                    $"settlement={expected.Title()} mode={expected.Mode()} " +
                    $"reason=state-machine:{reason}:{source} " +
                    $"failure={repairFailure}");
                return false;
            }

            // The third argument is passed as true, and the source is tagged "host-repair" so a
            // rebuilt expectation can be told apart in logs.
            _hostExpectedMergedSiegeState = BuildExpectedMergedSiegeState(
                settlement,
                expected.Mode(),
                true,
                $"host-repair:{reason}:{source}");
            DiagnosticLog2.DebugMessage(
                "[SIEGE STATE] Reconcile side=host action=repair-remote-participant " +
                $"settlement={expected.Title()} mode={expected.Mode()} " +
                $"reason=state-machine:{reason}:{source} " +
                $"currentPhase={current.Options().Side} hostSide={current.IsReady()}/{current.IsHidden()} " +
                $"remoteSide={current.IsPaused()}/{current.IsSynced()} " +
                $"leader={settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none"}");
            return true;
        }

        /// <summary>
        /// Exactly three validator reasons count as repairable. Every other reason goes to
        /// cancellation when the resolver picks Value1.
        /// </summary>
        private static bool IsHostMergedSiegeRepairableReason(SizeKind reason)
        {
            return reason == SizeKind.Value7 ||
                   reason == SizeKind.Value8 ||
                   reason == SizeKind.Value9;
        }

        /// <summary>
        /// Computes what the action advisor would propose for this validation and logs it together
        /// with the expected and current facts. The proposal is never applied. normalLog chooses
        /// the debug log (default) or the trace log. A null source is printed as "none".
        /// </summary>
        private void LogShadowDecision(
            string surface,
            in SiegeRecord expected,
            in SiegeStatus current,
            in SiegeParticipant result,
            bool isHostState,
            string source,
            bool normalLog = true)
        {
            string safeSource = source ?? "none";
            PartyLabels shadow = ActionAdvisor.Advise(surface, in expected, in current, in result);
            string side = isHostState ? "host" : "client";
            string reason = SiegeSyncValidator.DescribeReason(result.State);
            string alignment = SiegeSyncValidator.DescribeAlignments(in expected, in current);
            string menu = TaleWorlds.CampaignSystem.Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
            string message =
                $"[SIEGE STATE] ShadowDecision side={side} surface={surface} proposed={shadow.PrimaryText} " +
                $"detail={shadow.SecondaryText} kind={result.Role} reason={reason} settlement={expected.Title()} " +
                $"expectedPhase={expected.Target()} currentPhase={result.Target} " +
                $"expectedRole={expected.Origin()} currentRole={current.Options().Phase} " +
                $"expectedCommand={expected.Route()} currentCommand={current.Options().Role} " +
                $"clanMode={expected.Battle()}/{current.Encounter()} " +
                $"alignment={alignment} hostSide={current.IsReady()}/{current.IsHidden()} " +
                $"remoteSide={current.IsPaused()}/{current.IsSynced()} " +
                $"menu={ValueOrNone(menu)} source={safeSource}";
            if (normalLog)
            {
                DiagnosticLog2.DebugMessage(message);
                return;
            }
            DiagnosticLog2.TraceMessage(message);
        }

    /// <summary>
    /// Writes one planner decision line. No-action plans go to trace when verboseWhenNoAction is
    /// set. Passing verboseWhenNoAction false also sends them to debug, as forceLog does.
    /// </summary>
    private static void LogSiegePlan(
        string surface,
        in SiegePlanInput facts,
        in SiegePlanResult plan,
        string source,
        bool verboseWhenNoAction = true,
        bool forceLog = false)
    {
        string message =
            $"[SIEGE PLAN] {surface} action={plan.Action} reason={plan.ReasonCode} " +
            $"settlement={ValueOrNone(facts.CurrentSettlementId)} mode={facts.Mode} " +
            $"hostMerged={facts.HostMergedSiegeApplied} hostPause={facts.HostPauseMapActive}/{facts.HostPauseLethalActive} " +
            $"hostPos={facts.HostPositionIsCamp} clientWaiting={facts.ClientMergedSiegeWaiting} " +
            $"clientValidHostAuthority={facts.ClientHasValidHostMergedAuthority} " +
            $"remote={facts.RemoteDirectJoinPossible} ghostVisual={facts.GhostVisualAtSettlement} " +
            $"ghostCamp={facts.GhostPositionIsCamp} mirror={facts.SettlementMergedMirrorActive} source={source ?? "none"}";
        // forceLog keeps a no-action plan at debug as well.
        if (plan.Action == PlanFlag.NoAction && verboseWhenNoAction && !forceLog)
        {
            DiagnosticLog2.TraceMessage(message);
            return;
        }
        DiagnosticLog2.DebugMessage(message);
    }

        /// <summary>
        /// Logs a manually supplied proposal next to the canonical siege context, built from the
        /// authority context, for the same settlement. A null settlement id is turned into an empty
        /// string before the contexts are built. Side reads host, client or none from the session
        /// flags.
        /// </summary>
        private void LogShadowObservation(
            string surface,
            string settlementId,
            MergedSiegeMode mode,
            string proposedAction,
            string detail,
            string source)
        {
            string safeSettlementId = settlementId ?? string.Empty;
            string safeSource = source ?? "none";
            SiegeAuthorityContext authorityContext = BuildSiegeAuthorityContext(safeSettlementId);
            ParticipantState context = BuildCanonicalSiegeContext(safeSettlementId, in authorityContext);
            string side = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "none";
            string menu = TaleWorlds.CampaignSystem.Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
            DiagnosticLog2.DebugMessage(
                $"[SIEGE STATE] ShadowDecision side={side} surface={surface} proposed={proposedAction} " +
                $"detail={detail} kind=Observation reason=manual " +
                $"settlement={ValueOrNone(safeSettlementId)} mode={mode} currentPhase={context.Side} " +
                $"currentRole={context.Phase} currentAuthority={context.Mode} " +
                $"currentCommand={context.Role} merged={context.IsMerged} " +
                $"menu={ValueOrNone(menu)} source={safeSource}");
        }

        /// <summary>
        /// Builds a throwaway expected record that describes a pre-assault freeze for the
        /// settlement. It validates that record against live facts and logs the advisor's shadow
        /// decision. The record is never stored, so this affects diagnostics only.
        /// </summary>
        private void LogPreAssaultFreezeShadowDecision(
            string settlementId,
            MergedSiegeMode mode,
            string menuId,
            string source)
        {
            SiegeAuthorityContext authorityContext = BuildSiegeAuthorityContext(settlementId);
            ParticipantState context = BuildCanonicalSiegeContext(settlementId, in authorityContext);
            SiegeRecord expected = default;
            expected.SetTitle(settlementId);
            expected.SetMode(mode);
            expected.SetTarget(PhaseKind.Value1);
            expected.SetOrigin(QueueKind.Value1);
            expected.SetDestination(QualityKind.Value1);
            // The command expectation is copied from the current canonical context, so it never
            // disagrees with the live command value by construction.
            expected.SetRoute(context.Role);
            expected.SetBattle(ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0);
            Settlement settlement = Settlement.Find(settlementId);
            expected.SetNote(settlement != null
                ? BuildSiegeEventIdentity(settlement)
                : string.Empty);
            // The lease id is empty unless a pre-assault join window is currently recorded for
            // this settlement.
            expected.SetLabel(BuildCurrentFreezeLeaseId(settlementId));
            expected.SetSchedule(RankKind.Value1);
            // A missing menu id falls back to the native join-siege menu id.
            expected.SetToken(!string.IsNullOrEmpty(menuId) ? menuId : "join_siege_event");
            expected.SetCreated(DateTime.UtcNow);
            expected.SetUpdated(DateTime.UtcNow);
            expected.SetDuration(PreAssaultSiegeJoinWindowTtl);
            // The facts are built as host state, so the main party is checked as the host party
            // and the ghost party as the remote one.
            SiegeStatus current = BuildCurrentMergedSiegeStateFacts(in expected, isHostState: true);
            SiegeParticipant result = SiegeSyncValidator.Validate(in expected, in current);
            LogShadowDecision("pre-assault-freeze", in expected, in current, in result, isHostState: true, source);
        }

        /// <summary>
        /// Snapshots live siege facts for comparison with an expected record. The host/remote roles
        /// swap with isHostState: on the host, the main party is the host and the ghost party is
        /// the remote participant, and on a client the reverse. Ready and Paused record whether
        /// each party is on the expected side. Hidden and Synced record whether the native siege
        /// event would let it join that side.
        /// </summary>
        private SiegeStatus BuildCurrentMergedSiegeStateFacts(
            in SiegeRecord expected,
            bool isHostState,
            bool outcomeApplied = false,
            uint currentBattleIdOverride = 0U)
        {
            // An empty title gives a null settlement. Active is then false, and every side check
            // below returns false.
            Settlement settlement = string.IsNullOrEmpty(expected.Title())
                ? null
                : Settlement.Find(expected.Title());
            SiegeAuthorityContext authorityContext = BuildSiegeAuthorityContext(expected.Title());
            ParticipantState canonical = BuildCanonicalSiegeContext(expected.Title(), in authorityContext);
            MobileParty ghostParty = FindGhostParty();
            MobileParty hostParty = isHostState ? MobileParty.MainParty : ghostParty;
            MobileParty remoteParty = isHostState ? ghostParty : MobileParty.MainParty;
            SiegeStatus status = default;
            status.SetOptions(canonical);
            status.SetActive(settlement != null);
            status.SetLocked(outcomeApplied);
            status.SetHost(BuildExpectedPartyRef(hostParty));
            status.SetGuest(BuildExpectedPartyRef(remoteParty));
            status.SetEscort(BuildExpectedPartyRef(settlement?.SiegeEvent?.BesiegerCamp?.LeaderParty));
            status.SetReady(IsPartyOnExpectedSiegeSide(hostParty, settlement, expected.Origin()));
            status.SetPaused(IsPartyOnExpectedSiegeSide(remoteParty, settlement, expected.Origin()));
            status.SetHidden(CanPartyLegallyRemainOnSiegeSide(
                hostParty,
                settlement,
                expected.Origin()));
            status.SetSynced(CanPartyLegallyRemainOnSiegeSide(
                remoteParty,
                settlement,
                expected.Origin()));
            status.SetEncounter(ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0);
            status.SetBanner(settlement != null
                ? BuildSiegeEventIdentity(settlement)
                : string.Empty);
            // A nonzero override is used as the battle value. Otherwise the value is 1 during an
            // active assault and 0 when there is none; for example, override 0 with an assault
            // running gives 1.
            status.SetStrength(currentBattleIdOverride != 0U
                ? currentBattleIdOverride
                : (IsSettlementActiveSiegeAssault(settlement) ? 1U : 0U));
            status.SetFaction(settlement?.Town?.OwnerClan?.StringId ?? string.Empty);
            status.SetCulture(BuildCurrentFreezeLeaseId(expected.Title()));
            // Menu compatibility is judged against the record's Token, so an empty token always
            // counts as compatible.
            status.SetOnline(IsExpectedMergedSiegeMenuCompatible(expected.Token()));
            status.SetTimestamp(DateTime.UtcNow);
            return status;
        }

        /// <summary>
        /// Converts a party into a comparable identity. A null party gives the default identity. If
        /// the battle-sync reference builder throws, a fallback keeps the string ids, uses sync id
        /// 0, and sets kind 1 for the main party and 0 otherwise.
        /// </summary>
        private static PartyIdentity BuildExpectedPartyRef(MobileParty party)
        {
            if (party == null)
            {
                return default;
            }
            try
            {
                BattlePartyRef partyRef = BattleSyncBehavior.BuildPartyRef(party);
                return PartyIdentity.FromPartyRef(in partyRef);
            }
            catch
            {
                return new PartyIdentity(
                    0UL,
                    (byte)(party.IsMainParty ? 1 : 0),
                    party.StringId ?? string.Empty,
                    party.LeaderHero?.StringId ?? string.Empty);
            }
        }

        /// <summary>
        /// QueueKind.Value1 checks that the party's besieger camp targets this settlement. Value2
        /// checks the settlement the party defends. Any other side, or a null party or settlement,
        /// yields false.
        /// </summary>
        private static bool IsPartyOnExpectedSiegeSide(
            MobileParty party,
            Settlement settlement,
            QueueKind expectedSide)
        {
            if (party == null || settlement == null)
            {
                return false;
            }
            switch (expectedSide)
            {
                case QueueKind.Value1:
                    return string.Equals(
                        party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal);
                case QueueKind.Value2:
                    return string.Equals(
                        GetDefenderSiegeSettlement(party)?.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Asks the native siege event whether the party may join the attacker side (Value1) or the
        /// defender side (Value2). A missing party, a missing siege event, an unknown side, or any
        /// exception thrown by the native check all give false.
        /// </summary>
        private static bool CanPartyLegallyRemainOnSiegeSide(
            MobileParty party,
            Settlement settlement,
            QueueKind expectedSide)
        {
            if (party?.Party == null || settlement?.SiegeEvent == null)
            {
                return false;
            }
            try
            {
                switch (expectedSide)
                {
                    case QueueKind.Value1:
                        return settlement.SiegeEvent.CanPartyJoinSide(party.Party, BattleSideEnum.Attacker);
                    case QueueKind.Value2:
                        return settlement.SiegeEvent.CanPartyJoinSide(party.Party, BattleSideEnum.Defender);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Combines the settlement id with the besieger leader's identity fields. The string
        /// therefore changes when the leading besieger party changes, which lets a stale
        /// expectation be detected. The settlement must be non-null; callers check for that before
        /// calling.
        /// </summary>
        private static string BuildSiegeEventIdentity(Settlement settlement)
        {
            PartyIdentity leader = BuildExpectedPartyRef(settlement.SiegeEvent?.BesiegerCamp?.LeaderParty);
            return $"{settlement.StringId}:{leader.SyncId}:{leader.Kind}:{leader.PartyId}:{leader.LeaderHeroId}";
        }

        /// <summary>
        /// Returns "{settlementId}:pre-assault" only while a pre-assault join window is recorded
        /// for the settlement, and an empty string otherwise.
        /// </summary>
        private string BuildCurrentFreezeLeaseId(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId))
            {
                return string.Empty;
            }
            return _hostPreAssaultSiegeJoinWindowsUtc.ContainsKey(settlementId)
                ? $"{settlementId}:pre-assault"
                : string.Empty;
        }

        /// <summary>
        /// A client expects its merged-wait menu for the given mode. The host expects the siege
        /// strategies menu only as an attacker whose command owner is RegionKind.Value3. Otherwise
        /// it returns an empty id, which the compatibility check accepts for any menu.
        /// </summary>
        private static string GetExpectedMergedSiegeMenuId(
            MergedSiegeMode mode,
            bool isHostState,
            RegionKind commandOwner)
        {
            if (!isHostState)
            {
                return mode == MergedSiegeMode.Attacker
                    ? ClientMergedAttackerWaitMenuId
                    : ClientMergedDefenderWaitMenuId;
            }
            return mode == MergedSiegeMode.Attacker && commandOwner == RegionKind.Value3
                ? "menu_siege_strategies"
                : string.Empty;
        }

        /// <summary>
        /// The native join-siege menu is also accepted where the strategies menu is expected. For
        /// example, expected "menu_siege_strategies" with current "join_siege_event" returns true,
        /// while any other mismatch returns false.
        /// </summary>
        private static bool IsExpectedMergedSiegeMenuCompatible(string expectedMenuId)
        {
            if (string.IsNullOrEmpty(expectedMenuId))
            {
                return true;
            }

            string current = TaleWorlds.CampaignSystem.Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
            if (string.Equals(current, expectedMenuId, StringComparison.Ordinal))
            {
                return true;
            }
            return expectedMenuId == "menu_siege_strategies" &&
                   string.Equals(current, "join_siege_event", StringComparison.Ordinal);
        }

        private bool ShouldKeepClientSiegePresentationOnly(string settlementId)
        {
            SiegeAuthorityContext context = BuildSiegeAuthorityContext(settlementId);
            return SiegeAuthorityPlanner.ShouldKeepClientSiegePresentationOnly(in context);
        }

        /// <summary>
        /// Playable local authority needs a client session, a playable local siege context, and the
        /// planner's agreement to use the client playable layer. Every call writes a trace line
        /// with the layer, scenario and both contexts, so heavy polling adds trace volume.
        /// </summary>
        private bool IsClientPlayableLocalAuthority(string settlementId)
        {
            SiegeAuthorityContext context = BuildSiegeAuthorityContext(settlementId);
            bool playable = context.IsClient &&
                            context.IsPlayableLocalSiegeContext &&
                            SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(in context);
            DiagnosticLog2.TraceMessage(
                $"[SIEGE AUTH] Client local authority settlement={settlementId} playable={playable} " +
                $"layer={SiegeAuthorityPlanner.DetermineAuthorityLayer(in context)} " +
                $"scenario={SiegeAuthorityPlanner.DetermineScenario(in context)} " +
                $"{DescribeSiegeAuthorityContext(in context)} " +
                $"{DescribeCanonicalSiegeContext(BuildCanonicalSiegeContext(settlementId, in context))}");
            return playable;
        }

        /// <summary>
        /// Static entry point for code without an instance. It returns false when there is no
        /// behavior instance, no client session, or no settlement id.
        /// </summary>
        private static bool IsClientLocallyAuthoritativeSiege(string settlementId)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            return Instance != null && Instance.IsClientPlayableLocalAuthority(settlementId);
        }

        /// <summary>
        /// Promotion is active only for the one stored settlement id and only until its UTC expiry.
        /// After that it reads as inactive even before Refresh clears it.
        /// </summary>
        private bool IsClientEncounterPromotionActive(string settlementId)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            return string.Equals(_clientEncounterPromotedSiegeSettlementId, settlementId, StringComparison.Ordinal) &&
                   DateTime.UtcNow < _clientEncounterPromotedSiegeUntilUtc;
        }

        /// <summary>
        /// Only one settlement can be promoted at a time. Arming overwrites any earlier id and
        /// restarts the grace period from now.
        /// </summary>
        private void ArmClientEncounterPromotedSiege(string settlementId, string source)
        {
            _clientEncounterPromotedSiegeSettlementId = settlementId;
            _clientEncounterPromotedSiegeUntilUtc = DateTime.UtcNow.Add(ClientEncounterPromotionGrace);
            DiagnosticLog2.TraceMessage(
                $"[SIEGE AUTH] Client promoted settlement arm settlement={settlementId} " +
                $"source={source} untilUtc={_clientEncounterPromotedSiegeUntilUtc:O}");
        }

        /// <summary>
        /// Clearing is ignored when the id does not match the promoted one. A late clear for a
        /// different settlement therefore cannot drop the current promotion.
        /// </summary>
        private void ClearClientEncounterPromotedSiege(string settlementId, string reason)
        {
            if (!string.Equals(_clientEncounterPromotedSiegeSettlementId, settlementId, StringComparison.Ordinal))
            {
                return;
            }

            _clientEncounterPromotedSiegeSettlementId = null;
            _clientEncounterPromotedSiegeUntilUtc = DateTime.MinValue;
            DiagnosticLog2.TraceMessage(
                $"[SIEGE AUTH] Client promoted settlement cleared settlement={settlementId} reason={reason}");
        }

        /// <summary>
        /// Keeps the promotion only while the grace period is running and a remote snapshot still
        /// exists for the settlement. Losing either one clears it, with the reason
        /// "{source}-expired".
        /// </summary>
        private void RefreshClientEncounterPromotedSiegeState(string source)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(_clientEncounterPromotedSiegeSettlementId))
            {
                return;
            }

            string settlementId = _clientEncounterPromotedSiegeSettlementId;
            bool graceActive = DateTime.UtcNow < _clientEncounterPromotedSiegeUntilUtc;
            bool snapshotActive = _activeSiegeSnapshots.ContainsKey(settlementId);
            if (graceActive && snapshotActive)
            {
                return;
            }

            ClearClientEncounterPromotedSiege(settlementId, $"{source}-expired");
        }

        /// <summary>
        /// Finds the first fortification, checked in this order, that has an active snapshot and
        /// that the planner treats as a client-playable defender scenario. The order is: encounter
        /// settlement, hero's settlement, party's settlement, then the promoted settlement.
        /// Duplicates are skipped so each settlement is evaluated once.
        /// </summary>
        private Settlement GetClientPlayableDefenderSettlement()
        {
            if (!CoopSession.IsClient)
            {
                return null;
            }

            Settlement[] candidates =
            {
                PlayerEncounter.EncounterSettlement,
                Hero.MainHero?.CurrentSettlement,
                MobileParty.MainParty?.CurrentSettlement,
                string.IsNullOrEmpty(_clientEncounterPromotedSiegeSettlementId)
                    ? null
                    : Settlement.Find(_clientEncounterPromotedSiegeSettlementId)
            };
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (Settlement candidate in candidates)
            {
                if (candidate == null || !candidate.IsFortification)
                {
                    continue;
                }
                if (!seen.Add(candidate.StringId))
                {
                    continue;
                }
                if (!_activeSiegeSnapshots.ContainsKey(candidate.StringId))
                {
                    continue;
                }
                SiegeAuthorityContext context = BuildSiegeAuthorityContext(candidate.StringId);
                if (SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(in context) &&
                    SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(in context))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// A client waiting on a merged siege always accepts remote snapshots. Otherwise snapshots
        /// are ignored only while the client is locally authoritative and the scenario is not a
        /// playable defender one, so defender play keeps receiving host updates.
        /// </summary>
        private bool ShouldIgnoreRemoteSiegeSnapshot(string settlementId)
        {
            if (IsClientMergedSiegeWaiting(settlementId))
            {
                return false;
            }
            if (!IsClientLocallyAuthoritativeSiege(settlementId))
            {
                return false;
            }
            SiegeAuthorityContext context = BuildSiegeAuthorityContext(settlementId);
            return !SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(in context);
        }

        /// <summary>
        /// A party drives a settlement encounter when its current, target, short-term target or
        /// besieged settlement matches this settlement by ordinal id.
        /// </summary>
        private static bool IsSettlementEncounterDriverForParty(MobileParty party, Settlement settlement)
        {
            if (party == null || settlement == null)
            {
                return false;
            }

            return string.Equals(party.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal) ||
                   string.Equals(party.TargetSettlement?.StringId, settlement.StringId, StringComparison.Ordinal) ||
                   string.Equals(party.ShortTermTargetSettlement?.StringId, settlement.StringId, StringComparison.Ordinal) ||
                   string.Equals(party.BesiegedSettlement?.StringId, settlement.StringId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Allows a client defender encounter only at a fortification with an active snapshot that
        /// lists at least one besieger, and with merged siege not suppressed. The encounter party
        /// must be the main party itself. It may also be the party the main party is attached to,
        /// or its army leader, provided that party is driving an encounter with this settlement.
        /// </summary>
        private bool IsAllowedClientDefenderEncounterParty(
            Settlement settlement,
            MobileParty encounterParty)
        {
            if (!CoopSession.IsClient || settlement == null || encounterParty == null)
            {
                return false;
            }
            if (!settlement.IsFortification)
            {
                return false;
            }
            if (!_activeSiegeSnapshots.TryGetValue(settlement.StringId, out SiegeSnapshot snapshot))
            {
                return false;
            }
            if ((snapshot.BesiegerPartyIds?.Length ?? 0) == 0)
            {
                return false;
            }
            if (IsClientMergedSiegeSuppressed(settlement.StringId))
            {
                return false;
            }

            MobileParty main = MobileParty.MainParty;
            if (main == null)
            {
                return false;
            }

            if (ReferenceEquals(encounterParty, main))
            {
                return true;
            }

            if (ReferenceEquals(encounterParty, main.AttachedTo) &&
                IsSettlementEncounterDriverForParty(encounterParty, settlement))
            {
                return true;
            }

            if (ReferenceEquals(encounterParty, main.Army?.LeaderParty) &&
                IsSettlementEncounterDriverForParty(encounterParty, settlement))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Public gate for promotion. The null settlement check comes first, and the allowed-party
        /// rules then decide.
        /// </summary>
        internal bool ShouldAllowClientDefenderEncounterPromotion(
            Settlement settlement,
            MobileParty encounterParty)
        {
            return settlement != null && IsAllowedClientDefenderEncounterParty(settlement, encounterParty);
        }

        /// <summary>
        /// Suppresses a native siege re-entry when the current menu resolves to the same besieged
        /// settlement, the party is allowed, and the planner sees a playable defender scenario on
        /// the client layer. flowSettlement keeps whatever the menu resolved to, even on some false
        /// returns, so callers should use it only when true is returned.
        /// </summary>
        internal bool ShouldSuppressClientDefenderNativeSiegeReentry(
            Settlement attemptedSettlement,
            MobileParty encounterParty,
            string currentMenuId,
            out Settlement flowSettlement)
        {
            flowSettlement = null;

            if (!CoopSession.IsClient || attemptedSettlement == null || !attemptedSettlement.IsFortification)
            {
                return false;
            }
            string settlementId = attemptedSettlement.StringId;
            if (!_activeSiegeSnapshots.TryGetValue(settlementId, out SiegeSnapshot snapshot) ||
                (snapshot.BesiegerPartyIds?.Length ?? 0) == 0)
            {
                return false;
            }
            if (IsClientMergedSiegeSuppressed(settlementId))
            {
                return false;
            }
            if (!SiegeContext.TryResolveSiegeSettlement(currentMenuId, out flowSettlement))
            {
                return false;
            }
            if (!string.Equals(flowSettlement?.StringId, settlementId, StringComparison.Ordinal))
            {
                return false;
            }
            if (!IsAllowedClientDefenderEncounterParty(attemptedSettlement, encounterParty))
            {
                return false;
            }

            SiegeAuthorityContext authorityContext = BuildSiegeAuthorityContext(settlementId);
            return SiegeAuthorityPlanner.ShouldUseClientPlayableLocalLayer(in authorityContext) &&
                   SiegeAuthorityPlanner.IsClientPlayableDefenderScenario(in authorityContext);
        }

        /// <summary>
        /// Decides whether an encounter with a remote party is deferred while the client waits as a
        /// merged attacker. settlementId is always the waiting settlement id, or empty. reason
        /// names the first failed check, or the planner outcome.
        /// </summary>
        internal bool ShouldSuppressClientMergedAttackerPartyEncounter(
            MobileParty encounterParty,
            out string settlementId,
            out string reason)
        {
            settlementId = _clientWaitingMergedSiegeSettlementId ?? string.Empty;
            reason = string.Empty;
            if (!CoopSession.IsClient)
            {
                reason = "not-client";
                return false;
            }
            if (string.IsNullOrEmpty(settlementId) || _clientWaitingMergedSiegeMode != MergedSiegeMode.Attacker)
            {
                reason = "not-merged-attacker-wait";
                return false;
            }
            if (encounterParty == null || ReferenceEquals(encounterParty, MobileParty.MainParty))
            {
                reason = "no-remote-party";
                return false;
            }

            Settlement settlement = Settlement.Find(settlementId);
            if (settlement?.IsFortification != true)
            {
                reason = "settlement-missing";
                return false;
            }

            // The party counts as part of this siege if it drives the settlement encounter, shares
            // the siege's besieger camp, or is targeting the settlement as a siege party.
            bool partyMatchesSiege = IsSettlementEncounterDriverForParty(encounterParty, settlement) ||
                                    IsSameBesiegerCamp(encounterParty.BesiegerCamp, settlement.SiegeEvent?.BesiegerCamp) ||
                                    IsSettlementSiegePartyTarget(encounterParty, settlement);
            if (!partyMatchesSiege)
            {
                reason = "party-not-current-siege";
                return false;
            }

            // Only these facts are set; every other planner input keeps its default. The planner
            // outcome therefore depends on the fixed client-waiting attacker case and not on live
            // host state.
            SiegePlanInput facts = new()
            {
                IsClient = true,
                CurrentSettlementId = settlementId,
                Mode = _clientWaitingMergedSiegeMode,
                RemoteDirectJoinPossible = true,
                ClientMergedSiegeWaiting = true,
                HasValidHostMergedAuthority = true,
            };
            SiegePlanResult plan = SiegePlanner.Plan(in facts);
            LogSiegePlan("NativeEncounter", in facts, in plan, "ShouldSuppressClientMergedAttackerPartyEncounter");
            // Only a DeferEncounter plan suppresses the encounter. Every other action lets the
            // native encounter go ahead, with the reason "planner-allowed".
            if (plan.Action == PlanFlag.DeferEncounter)
            {
                reason = "client-merged-attacker-wait";
                return true;
            }
            reason = "planner-allowed";
            return false;
        }
    }
}
