/*
 * Host-side recovery paths for a merged siege, mostly around an empty lord's hall, where the
 * attacker has taken the keep but the town's owner has not changed to the attacker's clan. One
 * path re-points a Sally Out besieger party's AI at the settlement or at its leader. Another runs
 * a short guard timer that can expire or be cleared. The owner-not-attacker handler keeps a
 * per-settlement, per-battle retry counter and start time, and waits before making one attempt
 * that changes ownership through the native siege action. The native completion path calls
 * PlayerEncounter.Update up to three times, then broadcasts the resulting owner to clients.
 * Owner-change checks compare the town's current owner clan id with the clan id recorded when the
 * merged siege began, and resolve the merged state once they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Picks one of two AI shapes for the party. With no active leader, or when the party is
        /// its own leader, it besieges the settlement. Otherwise it escorts the leader. Returns
        /// true once the AI has been rewritten and logged. Returns false for a null or inactive
        /// party, for the player's main party, or when any step throws.
        /// </summary>
        private bool RepairHostMergedDefenderSallyOutBesiegerParty(
            Settlement settlement,
            MobileParty party,
            MobileParty leaderParty,
            string source)
        {
            // The player's own main party is never changed here, so a null settlement, a dead
            // party or the main party all return false before any AI is touched.
            if (settlement == null || party == null || !party.IsActive || IsSameParty(party, MobileParty.MainParty))
            {
                return false;
            }

            try
            {
                if (leaderParty == null || !leaderParty.IsActive || IsSameParty(party, leaderParty))
                {
                    // The native move order is issued only when the party is not already besieging
                    // this settlement. The fields below are still written either way, so the
                    // default behaviour, target settlement and short-term behaviour all agree
                    // afterwards.
                    if (party.DefaultBehavior != AiBehavior.BesiegeSettlement || party.TargetSettlement != settlement)
                    {
                        party.SetMoveBesiegeSettlement(settlement, MobileParty.NavigationType.Default);
                    }

                    // Each of these handles is used only when it is non-null; the null-conditional
                    // call skips a missing one without throwing.
                    MobilePartyDefaultBehaviorField?.SetValue(party, AiBehavior.BesiegeSettlement);
                    MobilePartyTargetSettlementField?.SetValue(party, settlement);
                    MobilePartySetShortTermBehaviorMethod?.Invoke(party, new object[] { AiBehavior.BesiegeSettlement, settlement.Party });
                }
                else
                {
                    // TargetParty is preferred and ShortTermTargetParty is the fallback, so a
                    // party escorting the leader through either slot counts as already escorting.
                    if (party.DefaultBehavior != AiBehavior.EscortParty ||
                        !IsSameParty(party.TargetParty ?? party.ShortTermTargetParty, leaderParty))
                    {
                        party.SetMoveEscortParty(leaderParty, MobileParty.NavigationType.Default, false);
                    }

                    MobilePartyDefaultBehaviorField?.SetValue(party, AiBehavior.EscortParty);
                    MobilePartySetShortTermBehaviorMethod?.Invoke(party, new object[] { AiBehavior.EscortParty, leaderParty.Party });
                }

                // The party visual is marked dirty after the AI rewrite in both branches.
                party.Party.SetVisualAsDirty();
                DiagnosticLog2.Verbose(
                    "[MERGED SIEGE] Host: repaired Sally Out besieger AI " +
                    "settlement=" + settlement.StringId +
                    " party=" + party.StringId +
                    " leader=" + (leaderParty?.StringId ?? "none") +
                    " " +
                    string.Format("default={0} short={1} ", party.DefaultBehavior, party.ShortTermBehavior) +
                    "targetSettlement=" + (party.TargetSettlement?.StringId ?? "none") +
                    " targetParty=" + (party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "none") +
                    " source=" + source);
                return true;
            }
            catch (Exception ex)
            {
                // Failures go through LogSiegeOperationFailureOnce under a fixed operation key,
                // with the leader and source as context.
                LogSiegeOperationFailureOnce(
                    "host-merged-defender-sally-out:repair-besieger-ai",
                    ex,
                    party,
                    settlement,
                    "leader=" + (leaderParty?.StringId ?? "none") + " source=" + source);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no guard is set, or while the current UTC time is at or before the
        /// guard's deadline. Only a strictly later time clears it, with the source tagged
        /// "expired:".
        /// </summary>
        private void ExpireHostMergedDefenderSallyOutRebaseGuard(string source)
        {
            if (string.IsNullOrEmpty(_hostMergedDefenderSallyOutRebaseGuardSettlementId))
            {
                return;
            }

            if (DateTime.UtcNow <= _hostMergedDefenderSallyOutRebaseGuardUntilUtc)
            {
                return;
            }

            ClearHostMergedDefenderSallyOutRebaseGuard("expired:" + source);
        }

        /// <summary>
        /// Returns silently when the guard is already empty, meaning no settlement id and no party
        /// ids, so repeated clears do not log. Otherwise it logs and then resets all four guard
        /// fields to their empty values.
        /// </summary>
        private void ClearHostMergedDefenderSallyOutRebaseGuard(string source)
        {
            if (string.IsNullOrEmpty(_hostMergedDefenderSallyOutRebaseGuardSettlementId) &&
                _hostMergedDefenderSallyOutRebaseGuardPartyIds.Count == 0)
            {
                return;
            }

            DiagnosticLog2.Verbose(
                "[MERGED SIEGE] Host: cleared Sally Out rebase camp-clear guard " +
                "settlement=" + (_hostMergedDefenderSallyOutRebaseGuardSettlementId ?? "none") + " " +
                string.Format("battle={0} ", _hostMergedDefenderSallyOutRebaseGuardBattleId) +
                "source=" + source);
            _hostMergedDefenderSallyOutRebaseGuardSettlementId = null;
            _hostMergedDefenderSallyOutRebaseGuardBattleId = 0;
            _hostMergedDefenderSallyOutRebaseGuardUntilUtc = DateTime.MinValue;
            _hostMergedDefenderSallyOutRebaseGuardPartyIds.Clear();
        }

        /// <summary>
        /// The three results mean the following. Idle says the case does not apply. Active asks the
        /// caller to keep the merged siege state open while retries are pending or recovery failed.
        /// Closed says the owner is now the attacker's clan and the retry state has been reset.
        /// </summary>
        private HostEmptyKeepRecoveryResult HandleHostEmptyKeepOwnerNotAttackerFailure(
            Settlement settlement,
            uint battleId,
            string originalOwnerClanId,
            string source,
            string captureReason)
        {
            // Returns Idle unless this is the host, the reason begins with "owner-not-attacker ",
            // the active merged siege is an attacker siege of this settlement in the same
            // battle, the siege is still in the lord's hall, and the owner has not moved from the
            // original clan.
            if (!CoopSession.IsHost ||
                settlement?.Town == null ||
                !captureReason.StartsWith("owner-not-attacker ", StringComparison.Ordinal) ||
                _hostActiveMergedSiegeMode != MergedSiegeMode.Attacker ||
                !string.Equals(_hostActiveMergedSiegeSettlementId, settlement.StringId, StringComparison.Ordinal) ||
                (_hostActiveMergedSiegeBattleId != 0 && battleId != 0 && _hostActiveMergedSiegeBattleId != battleId) ||
                settlement.CurrentSiegeState != Settlement.SiegeState.InTheLordsHall ||
                settlement.SiegeEvent == null ||
                HasMergedSiegeOwnerChanged(settlement, originalOwnerClanId))
            {
                return HostEmptyKeepRecoveryResult.Idle;
            }

            MobileParty capturerParty = MobileParty.MainParty;
            // The expected new owner is the leader of the main party's kingdom. If the faction is
            // not a kingdom, it is the faction leader. As a last fallback it is the main hero. For
            // example, a main party in a kingdom yields that kingdom's leader, not the player.
            Hero newOwner = ((capturerParty?.MapFaction as Kingdom)?.Leader) ?? capturerParty?.MapFaction?.Leader ?? Hero.MainHero;
            // Missing participants return Active rather than Idle, so the merged state stays open
            // instead of being treated as not applicable.
            if (capturerParty == null || newOwner?.Clan == null)
            {
                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Host: owner-not-attacker recovery unavailable; holding merged state active " +
                    string.Format("settlement={0} battle={1} reason=missing-capture-participants ", settlement.StringId, battleId) +
                    "capturerParty=" + (capturerParty?.StringId ?? "none") +
                    " newOwner=" + (newOwner?.StringId ?? "none") +
                    " source=" + source);
                return HostEmptyKeepRecoveryResult.Active;
            }

            // The owner may already be the attacker's clan, for example after an earlier native
            // step. Then nothing needs recovering and the tracked retry state is cleared.
            if (settlement.Town.OwnerClan == newOwner.Clan)
            {
                ResetHostEmptyKeepOwnerNotAttackerRecoveryState(settlement.StringId, battleId, "owner-already-attacker");
                return HostEmptyKeepRecoveryResult.Closed;
            }

            DateTime now = DateTime.UtcNow;
            // The retry state belongs to one settlement and battle pair. A call for a different
            // pair restarts the count at zero, resets the start time to now and re-arms the single
            // recovery attempt.
            if (!string.Equals(_hostEmptyKeepOwnerNotAttackerRetrySettlementId, settlement.StringId, StringComparison.Ordinal) ||
                _hostEmptyKeepOwnerNotAttackerRetryBattleId != battleId)
            {
                _hostEmptyKeepOwnerNotAttackerRetrySettlementId = settlement.StringId;
                _hostEmptyKeepOwnerNotAttackerRetryBattleId = battleId;
                _hostEmptyKeepOwnerNotAttackerRetryCount = 0;
                _hostEmptyKeepOwnerNotAttackerRetryStartedUtc = now;
                _hostEmptyKeepOwnerNotAttackerRecoveryAttempted = false;
                _nextHostEmptyKeepOwnerNotAttackerRetryLogUtc = DateTime.MinValue;
            }

            // The count rises on every call that gets this far. Recovery waits until both the
            // minimum retry count and the minimum elapsed delay are met. For instance, with a
            // minimum of 3 and a delay of 2 s, a third call at 1.5 s still returns Active.
            _hostEmptyKeepOwnerNotAttackerRetryCount++;
            TimeSpan elapsed = now - _hostEmptyKeepOwnerNotAttackerRetryStartedUtc;
            if (_hostEmptyKeepOwnerNotAttackerRetryCount < HostEmptyKeepOwnerNotAttackerRecoveryMinRetries || elapsed < HostEmptyKeepOwnerNotAttackerRecoveryDelay)
            {
                // The pending-retry log is throttled to at most one line per second by moving the
                // next-log time forward on each line written.
                if (now >= _nextHostEmptyKeepOwnerNotAttackerRetryLogUtc)
                {
                    _nextHostEmptyKeepOwnerNotAttackerRetryLogUtc = now + TimeSpan.FromSeconds(1.0);
                    DiagnosticLog2.Info(
                        "[MERGED SIEGE] Host: owner-not-attacker retry pending; holding merged state active " +
                        string.Format("settlement={0} battle={1} retry={2} ", settlement.StringId, battleId, _hostEmptyKeepOwnerNotAttackerRetryCount) +
                        string.Format("elapsedMs={0} ownerClan={1} ", (int)elapsed.TotalMilliseconds, settlement.Town.OwnerClan?.StringId ?? "none") +
                        "attackerOwner=" + newOwner.Clan.StringId +
                        " reason=" + captureReason +
                        " source=" + source);
                }

                return HostEmptyKeepRecoveryResult.Active;
            }

            // Recovery is attempted once per settlement and battle pair. After a failed attempt
            // every later call returns Active, until the pair changes or the state is reset.
            if (_hostEmptyKeepOwnerNotAttackerRecoveryAttempted)
            {
                return HostEmptyKeepRecoveryResult.Active;
            }

            // The flag is set before the call, so an attempt that returns false still counts as
            // made and is not repeated.
            _hostEmptyKeepOwnerNotAttackerRecoveryAttempted = true;
            if (!TryRecoverHostEmptyKeepOwnerNotAttacker(settlement, battleId, newOwner, capturerParty, source, captureReason, out string recoveryReason))
            {
                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Host: owner-not-attacker recovery failed; holding merged state active " +
                    string.Format("settlement={0} battle={1} retry={2} ", settlement.StringId, battleId, _hostEmptyKeepOwnerNotAttackerRetryCount) +
                    string.Format("elapsedMs={0} reason={1} source={2}", (int)elapsed.TotalMilliseconds, recoveryReason, source));
                return HostEmptyKeepRecoveryResult.Active;
            }

            DiagnosticLog2.Info(
                "[MERGED SIEGE] Host: owner-not-attacker recovery succeeded " +
                string.Format("settlement={0} battle={1} retry={2} ", settlement.StringId, battleId, _hostEmptyKeepOwnerNotAttackerRetryCount) +
                string.Format("elapsedMs={0} reason={1} source={2}", (int)elapsed.TotalMilliseconds, recoveryReason, source));
            ResetHostEmptyKeepOwnerNotAttackerRecoveryState(settlement.StringId, battleId, "recovered");
            return HostEmptyKeepRecoveryResult.Closed;
        }

        /// <summary>
        /// Applies the native by-siege ownership change and checks that the owner is now the
        /// attacker's clan. It then calls PlayerEncounter.Update while an encounter and player map
        /// event remain, and checks the owner again. reason is always set: "ok" at first, then a
        /// failure description or a "recovered-owner" summary.
        /// </summary>
        private bool TryRecoverHostEmptyKeepOwnerNotAttacker(
            Settlement settlement,
            uint battleId,
            Hero newOwner,
            MobileParty capturerParty,
            string source,
            string captureReason,
            out string reason)
        {
            reason = "ok";
            // If the capturer party has no leader hero, the main hero is named as the capturer.
            Hero capturerHero = capturerParty.LeaderHero ?? Hero.MainHero;
            if (newOwner.Clan == null || capturerHero?.Clan == null)
            {
                reason =
                    "missing-owner-or-capturer newOwner=" + (newOwner.StringId ?? "none") +
                    " newOwnerClan=" + (newOwner.Clan?.StringId ?? "none") +
                    " capturerHero=" + (capturerHero?.StringId ?? "none") +
                    " capturerClan=" + (capturerHero?.Clan?.StringId ?? "none");
                return false;
            }

            try
            {
                // In test mode a pending block on native completion is cleared here and logged, so
                // that flag cannot remain set once this recovery runs.
                if (CoopSession.IsTestMode && _e2eBlockHostEmptyLordsHallNativeCompletion)
                {
                    _e2eBlockHostEmptyLordsHallNativeCompletion = false;
                    DiagnosticLog2.Info(
                        "[SIEGE E2E] HostEmptyLordsHallOwnerNotAttackerBlock disarmed for production recovery " +
                        $"settlement={settlement.StringId} battle={battleId} source={source}");
                }

                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Host: applying owner-not-attacker recovery by native siege action " +
                    $"settlement={settlement.StringId} battle={battleId} ownerHero={newOwner.StringId} " +
                    "ownerClan=" + newOwner.Clan.StringId +
                    " capturerHero=" + capturerHero.StringId +
                    " capturerParty=" + capturerParty.StringId +
                    " reason=" + captureReason +
                    " source=" + source);
                ChangeOwnerOfSettlementAction.ApplyBySiege(newOwner, capturerHero, settlement);
                // The action can return without making the attacker's clan the owner. The result
                // is checked directly instead of trusting the call.
                if (settlement.Town?.OwnerClan != newOwner.Clan)
                {
                    reason = "owner-still-not-attacker owner=" + (settlement.Town?.OwnerClan?.StringId ?? "none") +
                        " attackerOwner=" + newOwner.Clan.StringId;
                    return false;
                }

                // Runs at most three times, and stops as soon as either the encounter or the
                // player map event is gone.
                for (int attempt = 1; attempt <= 3 &&
                     PlayerEncounter.Current != null &&
                     MapEvent.PlayerMapEvent != null; attempt++)
                {
                    DiagnosticLog2.Info(
                        "[MERGED SIEGE] Host: advancing native encounter after owner-not-attacker recovery " +
                        $"settlement={settlement.StringId} battle={battleId} attempt={attempt} " +
                        "mapEvent=" + (MapEvent.PlayerMapEvent?.EventType.ToString() ?? "none") +
                        " " +
                        $"siegeActive={(settlement.SiegeEvent != null ? 1 : 0)} source={source}");
                    PlayerEncounter.Update();
                }

                // Advancing the encounter can change the owner again, so ownership is checked a
                // second time before success is reported.
                if (settlement.Town?.OwnerClan != newOwner.Clan)
                {
                    reason = "owner-changed-after-encounter-advance owner=" + (settlement.Town?.OwnerClan?.StringId ?? "none") +
                        " attackerOwner=" + newOwner.Clan.StringId;
                    return false;
                }

                reason = "recovered-owner " +
                    $"siegeActive={(settlement.SiegeEvent != null ? 1 : 0)} " +
                    $"encounter={(PlayerEncounter.Current != null ? 1 : 0)} " +
                    $"playerMapEvent={(MapEvent.PlayerMapEvent != null ? 1 : 0)}";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result, with the exception type and the innermost
                // message as the reason.
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Clears all retry fields unconditionally. It logs only when a retry is tracked and
        /// matches the given pair. An empty settlementId, or a zero battle id on either side, acts
        /// as a wildcard. For example, with battle 7 tracked, a reset for battle 0 logs and a reset
        /// for battle 8 does not, but both clear the state.
        /// </summary>
        private void ResetHostEmptyKeepOwnerNotAttackerRecoveryState(string settlementId, uint battleId, string reason)
        {
            if (!string.IsNullOrEmpty(_hostEmptyKeepOwnerNotAttackerRetrySettlementId) &&
                (string.IsNullOrEmpty(settlementId) ||
                 string.Equals(_hostEmptyKeepOwnerNotAttackerRetrySettlementId, settlementId, StringComparison.Ordinal)) &&
                (battleId == 0 || _hostEmptyKeepOwnerNotAttackerRetryBattleId == 0 || _hostEmptyKeepOwnerNotAttackerRetryBattleId == battleId))
            {
                DiagnosticLog2.Verbose(
                    "[MERGED SIEGE] Host: reset owner-not-attacker recovery state " +
                    string.Format("settlement={0} battle={1} ", _hostEmptyKeepOwnerNotAttackerRetrySettlementId, _hostEmptyKeepOwnerNotAttackerRetryBattleId) +
                    $"retry={_hostEmptyKeepOwnerNotAttackerRetryCount} reason={reason}");
            }

            _hostEmptyKeepOwnerNotAttackerRetrySettlementId = null;
            _hostEmptyKeepOwnerNotAttackerRetryBattleId = 0;
            _hostEmptyKeepOwnerNotAttackerRetryCount = 0;
            _hostEmptyKeepOwnerNotAttackerRetryStartedUtc = DateTime.MinValue;
            _hostEmptyKeepOwnerNotAttackerRecoveryAttempted = false;
            _nextHostEmptyKeepOwnerNotAttackerRetryLogUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Both conditions must hold: a priority of zero or less, and the exact reason text. A
        /// negative priority with any other reason returns false.
        /// </summary>
        private static bool IsZeroLordsHallDefenderPriority(int defenderPriority, string reason)
        {
            return defenderPriority <= 0 &&
                   string.Equals(reason, "defender-priority=0", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal comparison against four fixed menu ids, so case or spelling differences do not
        /// match.
        /// </summary>
        private static bool IsNativeSettlementCaptureAftermathMenu(string menuId)
        {
            return string.Equals(menuId, "menu_settlement_taken_player_leader", StringComparison.Ordinal) ||
                   string.Equals(menuId, "menu_settlement_taken", StringComparison.Ordinal) ||
                   string.Equals(menuId, "menu_castle_taken", StringComparison.Ordinal) ||
                   string.Equals(menuId, "menu_town_taken", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decides whether the side opposing the player has no healthy troops left while the
        /// settlement is in the lord's-hall state. detail carries the state, the sides, the party
        /// count and the healthy total, or the exception text. Any exception yields false.
        /// </summary>
        private static bool IsNativeEmptyLordsHallDefenderSide(
            Settlement settlement,
            out string detail)
        {
            detail = "not-empty";
            try
            {
                if (settlement == null || settlement.CurrentSiegeState != Settlement.SiegeState.InTheLordsHall)
                {
                    detail = "state=" + (settlement?.CurrentSiegeState.ToString() ?? "none");
                    return false;
                }

                // The player's own siege event is preferred over the settlement's, so the side
                // lookup below matches the player's side when one exists.
                SiegeEvent siegeEvent = PlayerSiege.PlayerSiegeEvent ?? settlement.SiegeEvent;
                if (siegeEvent == null)
                {
                    detail = "missing-siege-event";
                    return false;
                }

                // With no player siege event, the player is assumed to be the attacker, so the
                // defender side is counted.
                BattleSideEnum playerSide = PlayerSiege.PlayerSiegeEvent != null
                    ? PlayerSiege.PlayerSide
                    : BattleSideEnum.Attacker;
                BattleSideEnum defenderSide = playerSide.GetOppositeSide();
                List<PartyBase> defenderParties = siegeEvent
                    .GetSiegeEventSide(defenderSide)
                    .GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege)
                    .ToList();
                // Null parties or rosters count as zero, so an empty party list gives a total of 0
                // and reports the hall as empty.
                int defenderHealthyCount = defenderParties.Sum(p => p?.MemberRoster?.TotalHealthyCount ?? 0);
                detail =
                        $"playerSide={playerSide} defenderSide={defenderSide} " +
                        $"parties={defenderParties.Count} healthy={defenderHealthyCount}";
                return defenderHealthyCount <= 0;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Host-only attempt to let the native encounter finish the keep capture. It exits early in
        /// several cases: no town, no capturer or owner clan, or an owner already changed from the
        /// original. It also exits when no encounter or map event exists, or while a mission is
        /// still running. Otherwise it pumps the encounter, then broadcasts the owner and a town
        /// refresh only when the attacker's clan ended up as owner.
        /// </summary>
        private bool TryAdvanceHostMergedEmptyLordsHallNativeCompletion(
            Settlement settlement,
            uint battleId,
            string originalOwnerClanId,
            string source,
            out string reason)
        {
            reason = "ok";
            if (!CoopSession.IsHost)
            {
                reason = "not-host";
                return false;
            }

            if (settlement?.Town == null)
            {
                reason = "missing-town";
                return false;
            }

            MobileParty capturerParty = MobileParty.MainParty;
            Hero newOwner = ((capturerParty?.MapFaction as Kingdom)?.Leader) ?? capturerParty?.MapFaction?.Leader ?? Hero.MainHero;
            if (capturerParty == null || newOwner?.Clan == null)
            {
                reason =
                    "missing-capture-participants capturerParty=" + (capturerParty?.StringId ?? "none") +
                    " newOwner=" + (newOwner?.StringId ?? "none");
                return false;
            }

            // An owner change from the original before any pumping counts as success only when the
            // new owner is the attacker's clan. Any other clan is reported as a non-attacker
            // change.
            if (HasMergedSiegeOwnerChanged(settlement, originalOwnerClanId))
            {
                if (settlement.Town.OwnerClan == newOwner.Clan)
                {
                    BroadcastHostSettlementOwnerEvidence(settlement, "keep-capture-owner-already-attacker:" + source);
                    TryBroadcastTownRefresh(
                        settlement.StringId,
                        "keep-capture-owner-already-attacker:" + source,
                        broadcastOwnerEvidence: false);
                    reason = "owner-already-attacker";
                    return true;
                }

                reason =
                    "owner-changed-to-non-attacker owner=" + (settlement.Town.OwnerClan?.StringId ?? "none") +
                    " attackerOwner=" + newOwner.Clan.StringId;
                return false;
            }

            if (PlayerEncounter.Current == null || MapEvent.PlayerMapEvent == null)
            {
                reason =
                    $"missing-native-encounter current={(PlayerEncounter.Current != null ? 1 : 0)} " +
                    $"playerMapEvent={(MapEvent.PlayerMapEvent != null ? 1 : 0)}";
                return false;
            }

            // The native encounter is not advanced while a mission is active.
            if (Mission.Current != null)
            {
                reason = "mission-still-active";
                return false;
            }

            try
            {
                DiagnosticLog2.Info(
                    "[MERGED SIEGE] Host: advancing native empty lord's hall encounter for capture " +
                    $"settlement={settlement.StringId} battle={battleId} capturer={capturerParty.StringId} " +
                    "expectedOwner=" + newOwner.Clan.StringId +
                    " source=" + source);

                // The marker names this settlement only during the pump. The finally block clears
                // it only if it still holds this id, so a marker left for another settlement is
                // kept.
                _hostEmptyKeepNativeCompletionSettlementId = settlement.StringId;
                // In test mode the block flag skips pumping entirely. The owner then usually stays
                // unchanged, and the check below returns a reason starting "owner-not-attacker ".
                // That is the prefix HandleHostEmptyKeepOwnerNotAttackerFailure accepts.
                if (CoopSession.IsTestMode && _e2eBlockHostEmptyLordsHallNativeCompletion)
                {
                    DiagnosticLog2.Info(
                        "[SIEGE E2E] HostEmptyLordsHallOwnerNotAttackerBlock active " +
                        $"settlement={settlement.StringId} battle={battleId} " +
                        $"ownerClan={settlement.Town.OwnerClan?.StringId ?? "none"} " +
                        $"siegeActive={(settlement.SiegeEvent != null ? 1 : 0)} " +
                        $"source={source}");
                }
                else for (int attempt = 1; attempt <= 3; attempt++)
                {
                    PlayerEncounter.Update();
                    // The loop stops on any change from the original owner, not only on the
                    // attacker's clan. The final check below still demands the attacker's clan.
                    if (settlement.Town.OwnerClan == newOwner.Clan ||
                        HasMergedSiegeOwnerChanged(settlement, originalOwnerClanId))
                    {
                        DiagnosticLog2.Info(
                            "[MERGED SIEGE] Host: native empty lord's hall completion advanced " +
                            $"settlement={settlement.StringId} battle={battleId} attempt={attempt} " +
                            $"ownerClan={settlement.Town.OwnerClan?.StringId ?? "none"} " +
                            $"siegeActive={(settlement.SiegeEvent != null ? 1 : 0)} " +
                            $"source={source}");
                        break;
                    }

                    DiagnosticLog2.Info(
                        "[MERGED SIEGE] Host: native empty lord's hall completion still pending " +
                        $"settlement={settlement.StringId} battle={battleId} attempt={attempt} " +
                        $"ownerClan={settlement.Town.OwnerClan?.StringId ?? "none"} " +
                        $"siegeActive={(settlement.SiegeEvent != null ? 1 : 0)} " +
                        $"source={source}");
                }
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
            finally
            {
                if (string.Equals(_hostEmptyKeepNativeCompletionSettlementId, settlement.StringId, StringComparison.Ordinal))
                {
                    _hostEmptyKeepNativeCompletionSettlementId = null;
                }
            }

            try
            {
                // Success needs the attacker's clan as owner. A change to some other clan still
                // returns false, with ownerChanged=1 in the reason.
                bool ownerChanged = settlement.Town.OwnerClan == newOwner.Clan;
                bool ownerChangedFromOriginal = HasMergedSiegeOwnerChanged(settlement, originalOwnerClanId);
                if (!ownerChanged)
                {
                    reason =
                        "owner-not-attacker owner=" + (settlement.Town.OwnerClan?.StringId ?? "none") + " " +
                        $"attackerOwner={newOwner.Clan.StringId} ownerChanged={(ownerChangedFromOriginal ? 1 : 0)} " +
                        $"siegeActive={(settlement.SiegeEvent != null ? 1 : 0)}";
                    return false;
                }

                BroadcastHostSettlementOwnerEvidence(settlement, "empty-keep-native-capture:" + source);
                TryBroadcastTownRefresh(
                    settlement.StringId,
                    "empty-keep-native-capture:" + source,
                    broadcastOwnerEvidence: false);
                // The reason records whether the siege event has already ended or only the owner
                // changed.
                reason = settlement.SiegeEvent == null
                    ? "native-captured-siege-ended"
                    : "native-captured-owner-changed";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the current owner to clients as a reliable packet with BySiege detail. It is sent
        /// only by the host, and only when the town has an owner clan. The capturer is the main
        /// hero, or an empty id when there is none. MapsToLocalPlayerClan compares the owner by
        /// reference with Clan.PlayerClan. With no server the packet is skipped but the log line
        /// still runs.
        /// </summary>
        private static void BroadcastHostSettlementOwnerEvidence(Settlement settlement, string reason)
        {
            if (!CoopSession.IsHost ||
                settlement?.Town?.OwnerClan == null)
            {
                return;
            }

            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeSettlementOwnerChanged(
                new SettlementOwnerChangedPacket
                {
                    SettlementStringId = settlement.StringId,
                    NewOwnerClanStringId = settlement.Town.OwnerClan.StringId,
                    CapturerHeroStringId = Hero.MainHero?.StringId ?? "",
                    Detail = (int)ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail.BySiege,
                    MapsToLocalPlayerClan = ReferenceEquals(
                        settlement.Town.OwnerClan,
                        Clan.PlayerClan)
                }));
            DiagnosticLog2.Info(
                "[MERGED SIEGE] Host: broadcast settlement owner evidence " +
                "settlement=" + settlement.StringId +
                " ownerClan=" + settlement.Town.OwnerClan.StringId +
                " reason=" + reason);
        }

        /// <summary>
        /// Returns false when no original id was recorded or the town has no current owner. For
        /// example, an original "a" with current "b" gives true, and a missing current owner gives
        /// false.
        /// </summary>
        private static bool HasMergedSiegeOwnerChanged(Settlement settlement, string originalOwnerClanId)
        {
            if (settlement == null || string.IsNullOrEmpty(originalOwnerClanId))
            {
                return false;
            }

            string currentOwnerClanId = settlement.Town?.OwnerClan?.StringId ?? string.Empty;
            return !string.IsNullOrEmpty(currentOwnerClanId) &&
                   !string.Equals(currentOwnerClanId, originalOwnerClanId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Called when the host sees an owner change. It acts only during an attacker-mode merged
        /// siege of this same settlement, and only once the owner differs from the recorded
        /// original. The merged state is then resolved with the current mode and battle id. A null
        /// recorded original becomes empty, and HasMergedSiegeOwnerChanged then reports no change.
        /// </summary>
        internal void NoteHostSettlementOwnerChanged(Settlement settlement, string source)
        {
            if (!CoopSession.IsHost || settlement?.Town?.OwnerClan == null)
            {
                return;
            }

            if (_hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
            {
                return;
            }

            string settlementId = settlement.StringId ?? string.Empty;
            if (string.IsNullOrEmpty(settlementId) ||
                !string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal))
            {
                return;
            }

            string originalOwnerClanId = _hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty;
            if (!HasMergedSiegeOwnerChanged(settlement, originalOwnerClanId))
            {
                return;
            }

            // Mode and battle id are read into locals before logging, and those values are passed
            // to ResolveHostMergedSiegeState.
            MergedSiegeMode mode = _hostActiveMergedSiegeMode;
            uint battleId = _hostActiveMergedSiegeBattleId;
            DiagnosticLog2.Info(
                "[MERGED SIEGE] Host: settlement owner changed while merged siege active; resolving " +
                $"settlement={settlementId} mode={mode} ownerClan={settlement.Town.OwnerClan.StringId} " +
                $"originalOwnerClan={originalOwnerClanId} source={source}");
            ResolveHostMergedSiegeState(
                settlementId,
                mode,
                originalOwnerClanId,
                settlement,
                "owner-changed:" + source,
                battleId);
        }
    }
}
