/*
 * Freezes campaign parties caught up in a battle run by the other player so they hold position,
 * make no new AI decisions and are ignored by other parties, then releases them again. On the
 * host, TrackAndFreezeRemoteBattleParty records each frozen party in _trackedFrozenParties with
 * its battle id, its pre-freeze ignored-until time and its decision flag, then calls
 * ApplyRemoteBattleFreezeState, which marks it excluded in BattleMembership. Release goes through
 * ReleaseTrackedFrozenParty, either per battle via UnfreezeRemoteBattleParties or from
 * ProcessTrackedFrozenPartyWatchdog once a battle has shown no strong evidence for
 * FrozenPartyWatchdogOrphanHours and the remote player owns no live event. Parties chasing the
 * ghost party are held separately in _heldChasers until ReleaseHeldChasers. Freeze and restore
 * calls are wrapped so that one failure is logged once per distinct key and does not stop the
 * remaining steps.
 */
using BannerlordTogether.Diagnostics;
using Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Finds the first campaign party whose id is in GhostPartyIds and holds every other active
        /// party pursuing it, recording each id in _heldChasers so ReleaseHeldChasers can later
        /// give back its decisions. Only that first ghost is compared against, so a party chasing a
        /// different ghost id is not held.
        /// </summary>
        private void ClearChasersFromGhost()
        {
            // Without a campaign or any registered ghost id there is nothing to chase.
            if (Campaign.Current == null || CoopSession.GhostPartyIds.Count == 0)
            {
                return;
            }
            var ghost = Campaign.Current.MobileParties.FirstOrDefault(mp => CoopSession.GhostPartyIds.Contains(mp.StringId));
            if (ghost == null)
            {
                return;
            }
            foreach (var mp in Campaign.Current.MobileParties)
            {
                // The main party and the ghosts themselves are never held as chasers.
                if (!mp.IsActive || mp == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(mp.StringId))
                {
                    continue;
                }
                // An excluded party is already under the remote-battle freeze, which owns its
                // decision flag, so it is not taken as a chaser here.
                if (BattleMembership.IsExcluded(mp.StringId))
                {
                    DiagnosticLog2.Info("  ClearChasers: SKIP frozen " + mp.StringId);
                    continue;
                }
                // A party counts as chasing when either its AI behavior target or its TargetParty
                // is the ghost; a missing Ai or behavior target makes the first test false without
                // throwing.
                var chasingGhost = mp.Ai?.AiBehaviorPartyBase?.MobileParty == ghost || mp.TargetParty == ghost;
                if (!chasingGhost)
                {
                    continue;
                }
                float distToGhost = mp.Position.ToVec2().Distance(ghost.Position.ToVec2());
                DiagnosticLog2.Info(string.Format("  ClearChasers: HOLD {0} reason=target dist={1:F2}", mp.StringId, distToGhost));
                // The id is recorded before the hold calls, so ReleaseHeldChasers still visits the
                // party even if both calls throw.
                _heldChasers.Add(mp.StringId);
                try { mp.Ai?.SetDoNotMakeNewDecisions(true); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(mp, "clear-chasers:set-decisions", ex); }
                try { mp.SetMoveModeHold(); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(mp, "clear-chasers:set-move-hold", ex); }
            }
        }

        /// <summary>
        /// Re-enables decisions for each held chaser that still exists and is not excluded, asks
        /// for an AI rethink, then empties _heldChasers; the reason only feeds the logs and the
        /// rethink source.
        /// </summary>
        private void ReleaseHeldChasers(string reason)
        {
            if (_heldChasers.Count == 0)
            {
                return;
            }
            // Without a campaign the ids cannot be resolved to parties, so they are dropped
            // without being released.
            if (Campaign.Current == null)
            {
                _heldChasers.Clear();
                return;
            }
            // Iterates a copy of the held ids.
            foreach (var id in _heldChasers.ToList())
            {
                var mp = Campaign.Current.MobileParties.FirstOrDefault(m => m.StringId == id);
                // A party excluded in the meantime stays frozen, because its remote-battle release
                // restores it later; it and any missing party are still removed from the list
                // below.
                if (mp != null && !BattleMembership.IsExcluded(mp.StringId))
                {
                    DiagnosticLog2.Info("  ClearChasers: RELEASE " + mp.StringId + " reason=" + reason);
                    try { mp.Ai?.SetDoNotMakeNewDecisions(false); }
                    catch (Exception ex) { LogFreezeOperationFailureOnce(mp, "clear-chasers-release:restore-decisions", ex); }
                    RequestReleasedPartyAiRethink(mp, "clear-chasers-release:" + reason);
                }
            }
            _heldChasers.Clear();
        }

        /// <summary>
        /// Gives each hostile party within 3 map units of the main party a grace:
        /// SetDoNotAttackMainParty(6) and being ignored by other parties until PeaceGraceHours from
        /// now. For example, a party at war 2.5 units away is graced, one at 3.5 is skipped, and an
        /// allied party at 1.0 is skipped.
        /// </summary>
        private static void ApplyClientLocalPeaceGrace()
        {
            if (Campaign.Current == null || MobileParty.MainParty == null)
            {
                return;
            }
            var mainPos = MobileParty.MainParty.Position.ToVec2();
            var playerFaction = MobileParty.MainParty.MapFaction;
            // IsAtWarWith needs the player's faction, so the grace cannot be applied without it.
            if (playerFaction == null)
            {
                DiagnosticLog.Warn("[CLIENT] ApplyClientLocalPeaceGrace: no playerFaction");
                return;
            }
            int gracedCount = 0;
            foreach (var mp in Campaign.Current.MobileParties)
            {
                if (!mp.IsActive || mp == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(mp.StringId))
                {
                    continue;
                }
                if (mp.MapFaction == null || !playerFaction.IsAtWarWith(mp.MapFaction))
                {
                    continue;
                }
                float dist = mp.Position.ToVec2().Distance(mainPos);
                // The boundary is inclusive: a party exactly 3.0 units away is still graced.
                if (dist > 3.0f)
                {
                    continue;
                }
                try { mp.Ai?.SetDoNotAttackMainParty(6); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(mp, "client-local-peace-grace:set-main-party-grace", ex); }
                try { mp.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(PeaceGraceHours)); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(mp, "client-local-peace-grace:set-ignore", ex); }
                DiagnosticLog2.Info(string.Format("  PeaceGrace nearby hostile: {0} dist={1:F2}", mp.StringId, dist));
                gracedCount++;
            }
            // The count is logged as a warning even when it is zero.
            DiagnosticLog.Warn(string.Format("[CLIENT] ApplyClientLocalPeaceGrace: {0} nearby hostiles within 3 units (EncounterRequest race covered by ClientPeaceGrace timer)", gracedCount));
        }

        /// <summary>
        /// Applies the freeze without any tracking, so it runs on host and client alike. It marks
        /// the party excluded, holds it, stops new decisions, clears its AI interactable and pushes
        /// its ignore window 99999 campaign hours ahead. The main party and parties inside a
        /// settlement are left untouched and are not excluded.
        /// </summary>
        private static void ApplyRemoteBattleFreezeState(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty)
            {
                return;
            }
            if (party.CurrentSettlement != null)
            {
                return;
            }
            // Exclusion comes first, so membership reflects the freeze even if every engine call
            // below throws; the watchdog and the chaser logic key off IsExcluded.
            BattleMembership.Exclude(party.StringId);
            try { party.SetMoveModeHold(); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze:set-move-hold", ex); }
            try { party.Ai?.SetDoNotMakeNewDecisions(true); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze:set-decisions", ex); }
            try
            {
                if (party.Ai != null)
                {
                    // Drops the behavior target the AI was acting on, alongside the hold and the
                    // decision stop.
                    party.Ai.AiBehaviorInteractable = null;
                }
            }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze:clear-interactable", ex); }
            // The release in ReleaseTrackedFrozenParty replaces this window with the StartTime
            // captured before the freeze, or with the current time.
            try { party.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(99999f)); }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze:set-ignore", ex); }
        }

        /// <summary>
        /// On the host, the first call for a party creates its tracking record and later calls
        /// refresh it; the freeze itself is applied on every role. The record must be built before
        /// ApplyRemoteBattleFreezeState, because it captures the ignored-until time and the
        /// decision flag that the freeze then overwrites; in the other order a release would
        /// restore the frozen values.
        /// </summary>
        private void TrackAndFreezeRemoteBattleParty(MobileParty party, uint battleId, FreezeReason reason)
        {
            if (party == null || party == MobileParty.MainParty)
            {
                return;
            }
            if (party.CurrentSettlement != null)
            {
                return;
            }
            // Ghost parties are never frozen or tracked.
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return;
            }
            bool tracked = false;
            if (CoopSession.IsHost && Campaign.Current != null)
            {
                double nowHours = CampaignTime.Now.ToHours;
                if (!_trackedFrozenParties.TryGetValue(party.StringId, out var state))
                {
                    tracked = true;
                    // IsComplete stores the party's pre-freeze DoNotMakeNewDecisions. A held
                    // chaser has that flag set only by ClearChasersFromGhost, so it counts as
                    // false and release re-enables its decisions. A null Ai also gives false.
                    state = new TrackedFrozenParty
                    {
                        BattleId = battleId,
                        Phase = reason,
                        StartProgress = nowHours,
                        EndProgress = nowHours,
                        StartTime = TryGetIgnoredUntil(party),
                        IsComplete = !_heldChasers.Contains(party.StringId) && (party.Ai?.DoNotMakeNewDecisions ?? false)
                    };
                    _trackedFrozenParties[party.StringId] = state;
                }
                else
                {
                    // Zero means an unknown battle. A known id fills it in, but a known id is
                    // never replaced here: state 0 with call 42 becomes 42, while state 42 with
                    // call 57 stays 42.
                    if (state.BattleId == 0u && battleId != 0u)
                    {
                        state.BattleId = battleId;
                    }
                    state.Phase = reason;
                    // EndProgress marks the last time the freeze was confirmed, and the watchdog
                    // measures orphan age from it.
                    state.EndProgress = nowHours;
                }
            }
            ApplyRemoteBattleFreezeState(party);
            // On a client tracked stays false, so the log always says REFRESH there.
            DiagnosticLog2.Info("[" + (tracked ? "FREEZE APPLY" : "FREEZE REFRESH") + "] source=RemoteBattleFreeze " + string.Format("reason={0} battleId={1} party={2}", reason, battleId, DescribeFreezePartyState(party)));
        }

        /// <summary>
        /// Releases every party BattleMembership lists for the battle while keeping its membership,
        /// since removeBattleTracking is false and release only calls Include.
        /// </summary>
        private void UnfreezeRemoteBattleParties(uint battleId)
        {
            // Iterates a copy because each release calls BattleMembership.Include during the loop.
            foreach (var pid in BattleMembership.GetPartiesOf(battleId).ToList())
            {
                // The party may be null when it no longer exists or there is no campaign; its
                // tracking is still dropped.
                var party = Campaign.Current?.MobileParties.FirstOrDefault(mp => mp.StringId == pid);
                ReleaseTrackedFrozenParty(pid, party, "battle-release:" + string.Format("{0}", battleId), removeBattleTracking: false);
            }
        }

        /// <summary>
        /// Reads the ignored-until time through the IgnoredUntilField reflection handle. It returns
        /// null when the handle is missing, the value is not a CampaignTime or the read throws, and
        /// release then falls back to CampaignTime.Now.
        /// </summary>
        private static CampaignTime? TryGetIgnoredUntil(MobileParty party)
        {
            if (party == null || IgnoredUntilField == null)
            {
                return null;
            }
            try
            {
                if (IgnoredUntilField.GetValue(party) is CampaignTime ignoredUntil)
                {
                    return ignoredUntil;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a key from operation, party id, exception type and message, and warns only when
        /// adding that key to FreezeOperationFailureLogKeys succeeds, so a repeated identical
        /// failure is silent. The lock serializes access to the shared key set.
        /// </summary>
        private static void LogFreezeOperationFailureOnce(MobileParty party, string operation, Exception ex)
        {
            // A null party is reported as "null" so the key and the log line still form.
            string str = party?.StringId ?? "null";
            string key = operation + "|" + str + "|" + ex.GetType().FullName + "|" + ex.Message;
            lock (FreezeOperationFailureLogKeys)
            {
                if (!FreezeOperationFailureLogKeys.Add(key))
                {
                    return;
                }
            }
            DiagnosticLog.Warn("[FREEZE WARN] operation=" + operation + " party=" + str + " role=" + (CoopSession.IsHost ? "HOST" : CoopSession.IsClient ? "CLIENT" : "SOLO") + " ex=" + ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>
        /// Ends a do-not-attack-main-party grace by writing a time one hour in the past into its
        /// backing field through reflection, then re-checking. For example, a grace with 4h
        /// remaining is set to now minus 1h, IsPast becomes true and the method returns true. It
        /// returns false when there is no Ai, the field is missing, the check fails or an exception
        /// is thrown.
        /// </summary>
        internal static bool TryClearDoNotAttackMainPartyUntil(MobileParty party, string operation)
        {
            if (party?.Ai == null)
            {
                return false;
            }
            try
            {
                // An already expired grace needs no write and counts as success.
                if (party.Ai.DoNotAttackMainPartyUntil.IsPast)
                {
                    return true;
                }
                if (DoNotAttackMainPartyUntilField == null)
                {
                    DiagnosticLog.Warn("[FREEZE WARN] operation=" + operation + ":clear-do-not-attack-main-party party=" + party.StringId + " reason=field-missing");
                    return false;
                }
                DoNotAttackMainPartyUntilField.SetValue(party.Ai, CampaignTime.Now - CampaignTime.Hours(1f));
                // Re-reads through the property to confirm that the reflective write took effect.
                if (!party.Ai.DoNotAttackMainPartyUntil.IsPast)
                {
                    DiagnosticLog.Warn("[FREEZE WARN] operation=" + operation + ":clear-do-not-attack-main-party party=" + party.StringId + " " + string.Format("reason=postcondition-failed remaining={0:F2}h", party.Ai.DoNotAttackMainPartyUntil.RemainingHoursFromNow));
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogFreezeOperationFailureOnce(party, operation + ":clear-do-not-attack-main-party", ex);
                return false;
            }
        }

        /// <summary>
        /// Drops the tracking record, updates membership, restores the pre-freeze decision flag and
        /// ignore time, then asks for an AI rethink. With removeBattleTracking the party leaves
        /// every battle, as the watchdog does; without it, it stays a member and Include only lifts
        /// its exclusion.
        /// </summary>
        private void ReleaseTrackedFrozenParty(string partyId, MobileParty party, string source, bool removeBattleTracking)
        {
            // The state is null when the party was never tracked, for example on a client.
            // Decisions are then restored to false and the ignore window ends now.
            _trackedFrozenParties.TryGetValue(partyId, out var state);
            _trackedFrozenParties.Remove(partyId);
            if (removeBattleTracking)
            {
                BattleMembership.RemovePartyEverywhere(partyId);
            }
            else
            {
                BattleMembership.Include(partyId);
            }
            if (party != null && party != MobileParty.MainParty)
            {
                bool originalDoNotMake = state?.IsComplete ?? false;
                try { party.Ai?.SetDoNotMakeNewDecisions(originalDoNotMake); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze-release:restore-decisions", ex); }
                // A null StartTime, such as when reflection failed, ends the long freeze-time
                // ignore window immediately.
                var restoreUntil = state?.StartTime ?? CampaignTime.Now;
                try { party.IgnoreByOtherPartiesTill(restoreUntil); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze-release:restore-ignore", ex); }
                // The rethink comes after the flags are restored, because it is skipped while
                // DoNotMakeNewDecisions is still true, as it is for a party that had the flag set
                // before the freeze.
                RequestReleasedPartyAiRethink(party, source);
            }
            // A watchdog release also logs its age measured from StartProgress, the first freeze,
            // not from the last confirmation.
            if (source == "watchdog" && state != null && Campaign.Current != null)
            {
                double orphanedHours = CampaignTime.Now.ToHours - state.StartProgress;
                DiagnosticLog.Warn("[HOST FREEZE WATCHDOG] Released stale frozen party partyId=" + partyId + " " + string.Format("battleId={0} age={1:F2}h reason={2} ", state.BattleId, orphanedHours, state.Phase) + string.Format("removeBattleTracking={0} partyFound={1}", removeBattleTracking, party != null));
            }
            DiagnosticLog2.Info("[FREEZE RELEASE] source=RemoteBattleFreeze releaseSource=" + source + " " + string.Format("battleId={0} freezeReason={1} ", state?.BattleId ?? 0u, state != null ? state.Phase.ToString() : "unknown") + string.Format("removeBattleTracking={0} party={1}", removeBattleTracking, party != null ? DescribeFreezePartyState(party) : partyId));
        }

        /// <summary>
        /// Asks the AI of a released party to re-plan by setting RethinkAtNextHourlyTick and,
        /// through reflection, the default-behavior-needs-update flag. It does nothing for the main
        /// party, client-guarded village parties, parties not free on the map, and parties whose
        /// decisions are still off.
        /// </summary>
        internal static void RequestReleasedPartyAiRethink(MobileParty party, string source)
        {
            if (party?.Ai == null || party == MobileParty.MainParty)
            {
                return;
            }
            string villageReason;
            // On a client a guarded party gets no rethink. The guard is logged only the first
            // time, when IsSynced flips.
            if (CoopSession.IsClient && Instance != null && Instance.IsClientVillageInterruptReleaseGuarded(party, out villageReason))
            {
                var guard = Instance._clientVillageInterruptReleaseGuards[party.StringId];
                if (!guard.IsSynced)
                {
                    guard.IsSynced = true;
                    // The modified guard is stored back so the next call sees IsSynced set and
                    // stays quiet.
                    Instance._clientVillageInterruptReleaseGuards[party.StringId] = guard;
                    DiagnosticLog.Warn(string.Format("[VILLAGE INTERRUPT GUARD] skip-ai-rethink battleId={0} ", guard.BattleId) + "settlement=" + guard.PartyId + " party=" + party.StringId + " source=" + source + " reason=" + villageReason);
                }
                return;
            }
            // An inactive party, one inside a settlement or one already in a map event is not
            // re-planned.
            if (!party.IsActive || party.CurrentSettlement != null || party.MapEvent != null)
            {
                DiagnosticLog2.Info("[FREEZE RELEASE] source=RemoteBattleFreeze aiRethink=skipped releaseSource=" + source + " reason=not-free-on-map party=" + DescribeFreezePartyState(party));
                return;
            }
            if (party.Ai.DoNotMakeNewDecisions)
            {
                DiagnosticLog2.Info("[FREEZE RELEASE] source=RemoteBattleFreeze aiRethink=skipped releaseSource=" + source + " reason=do-not-make-new-decisions party=" + DescribeFreezePartyState(party));
                return;
            }
            bool rethinkHourly = false;
            bool defaultBehaviorNeedsUpdate = false;
            try
            {
                // Each flag is set in its own try, and the final log reports which of the two
                // succeeded.
                party.Ai.RethinkAtNextHourlyTick = true;
                rethinkHourly = true;
            }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze-release:mark-rethink-hourly", ex); }
            try
            {
                if (MobilePartyAiDefaultBehaviorNeedsUpdateField == null)
                {
                    DiagnosticLog.Warn("[FREEZE WARN] operation=remote-freeze-release:mark-default-behavior-update party=" + party.StringId + " reason=field-missing");
                }
                else
                {
                    MobilePartyAiDefaultBehaviorNeedsUpdateField.SetValue(party.Ai, true);
                    defaultBehaviorNeedsUpdate = true;
                }
            }
            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "remote-freeze-release:mark-default-behavior-update", ex); }
            DiagnosticLog2.Info("[FREEZE RELEASE] source=RemoteBattleFreeze aiRethink=requested releaseSource=" + source + " " + string.Format("hourly={0} immediate={1} party={2}", rethinkHourly, defaultBehaviorNeedsUpdate, DescribeFreezePartyState(party)));
        }

        /// <summary>
        /// First releases host settlement battle windows if the remote snapshot allows. Then, for
        /// each tracked party: it drops entries no longer excluded; it refreshes entries whose
        /// battle still has strong evidence; it releases the rest once their orphan age reaches
        /// FrozenPartyWatchdogOrphanHours, unless the remote player still owns a live event. For
        /// example, an entry last confirmed at 100.0h is released once the current time reaches
        /// 100.0h plus that threshold.
        /// </summary>
        private void ProcessTrackedFrozenPartyWatchdog()
        {
            if (_trackedFrozenParties.Count == 0 || Campaign.Current == null)
            {
                return;
            }
            // Runs before the loop, so parties it unfreezes are already removed from
            // _trackedFrozenParties and are skipped below.
            ReleaseRemoteSettlementBattleWindowsAfterStableOutOfBattleSnapshot();
            double nowHours = CampaignTime.Now.ToHours;
            // Iterates a copy because entries are removed during the loop.
            foreach (var kv in _trackedFrozenParties.ToList())
            {
                string partyId = kv.Key;
                TrackedFrozenParty state = kv.Value;
                // Something else already included the party, so the entry is dropped without
                // restoring anything.
                if (!BattleMembership.IsExcluded(partyId))
                {
                    _trackedFrozenParties.Remove(partyId);
                    continue;
                }
                if (HasStrongBattleEvidence(state.BattleId))
                {
                    // Confirms the freeze, so the orphan age restarts from now.
                    state.EndProgress = nowHours;
                    continue;
                }
                double orphanedHours = nowHours - state.EndProgress;
                if (orphanedHours < FrozenPartyWatchdogOrphanHours)
                {
                    continue;
                }
                MobileParty party = Campaign.Current.MobileParties.FirstOrDefault(mp => mp.StringId == partyId);
                // A vanished party is released by id only, which clears its tracking and
                // membership.
                if (party == null)
                {
                    ReleaseTrackedFrozenParty(partyId, null, "watchdog", removeBattleTracking: true);
                    continue;
                }
                string ownerReason;
                // The ownership check does not depend on the party, so it gives the same answer
                // for every entry in one pass.
                if (IsFrozenPartyStillOwnedByPlayerEvent(out ownerReason))
                {
                    LogPreservedLiveFrozenParty(partyId, party, state, orphanedHours, ownerReason);
                    continue;
                }
                ReleaseTrackedFrozenParty(partyId, party, "watchdog", removeBattleTracking: true);
            }
        }

        /// <summary>
        /// The remote player owns an event when its latest authority report says in battle and is
        /// fresh, or when the client battle presence is fresh.
        /// </summary>
        private bool IsFrozenPartyStillOwnedByPlayerEvent(out string ownerReason)
        {
            if (HasFreshRemoteAuthorityPlayerBattleState())
            {
                ownerReason = "remote-authority-world-snapshot";
                return true;
            }
            if (CoopSubModule.IsRemoteClientBattlePresenceFresh())
            {
                ownerReason = "client-battle-presence";
                return true;
            }
            ownerReason = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns true only when the last remote report said in battle and arrived within
        /// RemoteAuthorityBattleStateFreshness. A stale in-battle state is cleared with reason
        /// timeout, so later calls fail at the first check.
        /// </summary>
        private bool HasFreshRemoteAuthorityPlayerBattleState()
        {
            if (!_latestRemoteAuthorityPlayerInBattle)
            {
                return false;
            }
            if (DateTime.UtcNow - _latestRemoteAuthorityBattleStateReceivedUtc <= RemoteAuthorityBattleStateFreshness)
            {
                return true;
            }
            ClearRemoteAuthorityBattleState("timeout");
            return false;
        }

        internal bool IsRemotePlayerInFreshBattleOrEncounter()
        {
            return HasFreshRemoteAuthorityPlayerBattleState();
        }

        /// <summary>
        /// Treats a remote state that is missing (MinValue means none was received) or stale as
        /// busy. A reported busy flag with a blank reason falls back to generic text.
        /// </summary>
        internal bool IsRemotePlayerBusyForInteraction(out string reason)
        {
            reason = "";
            if (_latestRemoteAuthorityBattleStateReceivedUtc == DateTime.MinValue)
            {
                reason = "other player state is not available";
                return true;
            }
            if (DateTime.UtcNow - _latestRemoteAuthorityBattleStateReceivedUtc > RemoteAuthorityBattleStateFreshness)
            {
                reason = "other player state is stale";
                return true;
            }
            if (_latestRemotePlayerBusyForInteraction)
            {
                reason = string.IsNullOrWhiteSpace(_latestRemotePlayerBusyForInteractionReason) ? "other player is busy" : _latestRemotePlayerBusyForInteractionReason;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The gate lets each party id log only once per FrozenPartyWatchdogLiveLogInterval.
        /// </summary>
        private void LogPreservedLiveFrozenParty(string partyId, MobileParty party, TrackedFrozenParty state, double orphanedHours, string ownerReason)
        {
            if (!_frozenPartyWatchdogLiveLogGate.TryAcquire(partyId, DateTime.UtcNow, FrozenPartyWatchdogLiveLogInterval))
            {
                return;
            }
            DiagnosticLog.Warn("[HOST FREEZE WATCHDOG] Preserved live frozen party partyId=" + partyId + " " + string.Format("battleId={0} orphanedHours={1:F2} ", state.BattleId, orphanedHours) + string.Format("reason={0} owner={1} party={2}", state.Phase, ownerReason, DescribeFreezePartyState(party)));
        }

        /// <summary>
        /// Runs only on the host, with open settlement windows, when the latest fresh remote
        /// snapshot says the player is out of battle and has been for at least
        /// RemoteAuthorityOutOfBattleReleaseDelay.
        /// </summary>
        private void ReleaseRemoteSettlementBattleWindowsAfterStableOutOfBattleSnapshot()
        {
            if (!CoopSession.IsHost || _hostRemoteSettlementBattleWindows.Count == 0)
            {
                return;
            }
            if (_latestRemoteAuthorityPlayerInBattle || !_latestRemoteAuthorityPlayerOutOfBattleSinceUtc.HasValue)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            if (now - _latestRemoteAuthorityBattleStateReceivedUtc > RemoteAuthorityBattleStateFreshness)
            {
                return;
            }
            TimeSpan outOfBattleAge = now - _latestRemoteAuthorityPlayerOutOfBattleSinceUtc.Value;
            if (outOfBattleAge < RemoteAuthorityOutOfBattleReleaseDelay)
            {
                return;
            }
            // Iterates a copy because each window is cleared during the loop.
            foreach (var kv in _hostRemoteSettlementBattleWindows.ToList())
            {
                uint battleId = kv.Key;
                // Only windows for battles the remote authority runs are released here.
                if (!_remoteAuthorityBattles.Contains(battleId))
                {
                    continue;
                }
                DiagnosticLog.Warn("[HOST FREEZE WATCHDOG] Releasing remote settlement battle window from stable out-of-battle snapshot " + string.Format("battleId={0} settlement={1} type={2} ", battleId, kv.Value.PartyId, DescribeBattleStartType(kv.Value.Side)) + string.Format("outOfBattleAge={0:F1}s ", outOfBattleAge.TotalSeconds) + string.Format("receivedBattleEnd={0} pendingResult={1}", _receivedBattleEnds.Contains(battleId), _pendingResults.ContainsKey(battleId)));
                // Unfreezes the battle's parties before clearing its window, since
                // HasStrongBattleEvidence treats an open window as proof the battle lives.
                UnfreezeRemoteBattleParties(battleId);
                ClearHostRemoteSettlementBattleWindow(battleId, string.Format("stable-remote-out-of-battle-snapshot age={0:F1}s", outOfBattleAge.TotalSeconds));
            }
        }

        /// <summary>
        /// A zero battle id never has evidence. Otherwise the id is looked up in each
        /// battle-tracking collection, and only then are its member parties scanned for one already
        /// in a map event.
        /// </summary>
        private bool HasStrongBattleEvidence(uint battleId)
        {
            if (battleId == 0u || Campaign.Current == null)
            {
                return false;
            }
            if (_battleIds.Values.Contains(battleId))
            {
                return true;
            }
            if (_pendingLocalBattleStarts.Values.Contains(battleId))
            {
                return true;
            }
            if (_pendingBattleAdoptions.ContainsKey(battleId))
            {
                return true;
            }
            if (_clientTakeoverBattles.Contains(battleId))
            {
                return true;
            }
            if (_pendingMergeRequestBattleIds.Contains(battleId))
            {
                return true;
            }
            if (_sentTakeoverBattleIds.Contains(battleId))
            {
                return true;
            }
            if (_pendingGhostMergeBattleId == battleId)
            {
                return true;
            }
            if (_hostRemoteSettlementBattleWindows.ContainsKey(battleId))
            {
                return true;
            }
            foreach (string partyId in BattleMembership.GetPartiesOf(battleId))
            {
                MobileParty party = Campaign.Current.MobileParties.FirstOrDefault(mp => mp.StringId == partyId);
                if (party?.MapEvent != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Remaps tracked entries that still point at oldBattleId, so an entry with 7 becomes 9 for
        /// old 7 and new 9, while other ids stay untouched. EndProgress is refreshed too, so the
        /// watchdog does not count the remap as orphan time.
        /// </summary>
        private void UpdateTrackedFrozenPartyBattleIds(uint oldBattleId, uint newBattleId, IEnumerable<string> partyIds)
        {
            if (Campaign.Current == null)
            {
                return;
            }
            double nowHours = CampaignTime.Now.ToHours;
            foreach (string partyId in partyIds)
            {
                if (!string.IsNullOrEmpty(partyId) && _trackedFrozenParties.TryGetValue(partyId, out var state) && state.BattleId == oldBattleId)
                {
                    state.BattleId = newBattleId;
                    state.EndProgress = nowHours;
                }
            }
        }
    }
}
