/*
 * Cleans up, on the client, parties left behind by battles. Each Client...OrDefer method either
 * queues its work through DeferClientCleanup while the party is still inside a map event, or does
 * it at once: clearing the map event side, zeroing the roster, destroying the party, or
 * quarantining it. Quarantined lord parties are kept in _quarantinedLordShells, keyed by party
 * StringId. Server remove and upsert notices update or drop those entries.
 * ProcessQuarantinedLordShellWatchdog destroys a shell only after it passes a long list of checks,
 * and otherwise logs it at throttled intervals. Deferred requests for the same party merge into
 * one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Helpers;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Recovers a battle result that was dropped because the party sat in an active map event
        /// with no mapped battle id. It returns true only after queuing an urgent clear of the
        /// party's map event side. Any failed guard returns false and leaves the drop as it was.
        /// </summary>
        private bool TryRecoverDroppedMapEventSideClear(
            uint battleId,
            MobileParty party,
            string dropReason,
            string activeTrackedBattles,
            string activeMapEventBattleId)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            // The drop reason must match this exact string under ordinal comparison. Any other
            // reason, including one that differs only in case, is not recovered here.
            if (!string.Equals(
                    dropReason,
                    "party-in-unmapped-active-map-event",
                    StringComparison.Ordinal))
            {
                return false;
            }

            // The main party is excluded whether it is matched by reference or by the IsMainParty
            // flag.
            if (party == MobileParty.MainParty || party.IsMainParty)
            {
                return false;
            }

            // A null StringId is tested as an empty string, so the lookup never receives null.
            if (CoopSession.GhostPartyIds.Contains(party.StringId ?? ""))
            {
                return false;
            }

            // While the local player is in an encounter or a mission, no side is touched.
            if (PlayerEncounter.Current != null || Mission.Current != null)
            {
                return false;
            }

            // This refuses if any player map event exists at all, not only when the party's own
            // event is the player's.
            if (MapEvent.PlayerMapEvent != null ||
                (party.MapEvent != null && party.MapEvent.IsPlayerMapEvent))
            {
                return false;
            }

            // Only a party that the membership record links to this result's battle id is
            // recovered. A party that belongs to another battle returns false.
            if (!global::Diagnostics.BattleMembership.GetPartiesOf(battleId).Contains(party.StringId))
            {
                return false;
            }

            MapEvent mapEvent = party.MapEvent;
            // Both the map event and the party's side pointer must still be set, or there is
            // nothing to clear.
            if (mapEvent == null || party.Party?.MapEventSide == null)
            {
                return false;
            }

            // A map event that is still mapped in _battleIds, or held in any of the freeze patch's
            // holders, is owned by another path, so no clear is queued for it.
            if (_battleIds.ContainsKey(mapEvent) ||
                Patches.FreezeJoinBattleMapEventPatch.FrozenMapEvent == mapEvent ||
                Patches.FreezeJoinBattleMapEventPatch.RemoteEncounterHeldMapEvents.Contains(mapEvent) ||
                Patches.FreezeJoinBattleMapEventPatch.ClientTakeoverWaitingMapEvents.Contains(mapEvent) ||
                Patches.FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Contains(mapEvent))
            {
                return false;
            }

            global::Diagnostics.DiagnosticLog.Write(
                $"[CLIENT][BATTLE STALE RESULT] RecoverMapEventSideClear resultBattleId={battleId} " +
                $"party={party.StringId} partyMapEvent={party.MapEvent != null} " +
                $"activeMapEventBattleId={activeMapEventBattleId} activeTrackedBattles={activeTrackedBattles} " +
                $"reason={dropReason} action=defer-clear");

            // The urgent force and retry delays and the result's battle id are passed on, so the
            // deferred entry forces sooner and is tied to this battle.
            ClientClearMapEventSideOrDefer(
                party,
                "ApplyBattleEnd:" + dropReason,
                DeferredCleanupUrgentForceAfter,
                DeferredCleanupUrgentRetryInterval,
                true,
                battleId);

            return true;
        }

        /// <summary>
        /// Destroys a party on the client. If it is still in a map event, the destroy is queued
        /// together with a side clear. Otherwise the side pointer is cleared and DestroyPartyAction
        /// runs at once. Failures are logged and not rethrown.
        /// </summary>
        private void ClientDestroyOrDefer(
            MobileParty party,
            string context,
            TimeSpan? forceAfterOverride = null,
            TimeSpan? retryIntervalOverride = null,
            uint expectedBattleId = 0)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return;
            }

            // ClearMapEventSide and DestroyParty are OR'ed into any entry the party already has,
            // so earlier queued actions are kept.
            if (party.MapEvent != null)
            {
                DeferClientCleanup(
                    party,
                    CleanupAction.ClearMapEventSide | CleanupAction.DestroyParty,
                    context,
                    forceAfterOverride,
                    retryIntervalOverride,
                    expectedBattleId: expectedBattleId);
                return;
            }

            global::Diagnostics.DiagnosticLog.Write($"[CLIENT] DestroyPartyAction party={party.StringId} ctx={context}");
            try
            {
                // Clear the map event side pointer before destroying.
                if (party.Party.MapEventSide != null)
                {
                    party.Party.MapEventSide = null;
                    // Visuals are marked dirty so the map shows that the party has left the battle
                    // side.
                    party.Party.SetVisualAsDirty();
                }
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog.Write($"[CLIENT] DestroyPartyAction MapEventSide clear failed party={party.StringId} ctx={context}: {ex.Message}");
            }

            // Intentional server-authoritative removal: temporarily suppress the
            // native-disband interception so this path is never mistaken for one.
            bool prevSuppress = ClientCaravanCreationBehavior.SuppressDisbandIntercept;
            // Suppression stays on if it was already on, and is added when the registry classifies
            // the party as a caravan. The finally block restores the saved value even if Apply
            // throws, so an outer caller's setting is not lost.
            ClientCaravanCreationBehavior.SuppressDisbandIntercept =
                prevSuppress || global::TestCommands.WorldPartyRegistry.GetPartyKind(party) == WorldPartyKind.Caravan;
            try
            {
                DestroyPartyAction.Apply(null, party);
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog.Write($"[CLIENT] DestroyPartyAction failed party={party.StringId} ctx={context}: {ex.Message}");
            }
            finally
            {
                ClientCaravanCreationBehavior.SuppressDisbandIntercept = prevSuppress;
            }
        }

        /// <summary>
        /// Quarantines a party instead of destroying it. The party object stays alive, but its
        /// non-hero roster is zeroed, it is detached from sieges, armies and attachments, and it is
        /// recorded for the watchdog. While it is in a map event, the three matching actions are
        /// deferred instead.
        /// </summary>
        private void ClientQuarantineDestroyedPartyOrDefer(
            MobileParty party,
            string context,
            uint battleId = 0,
            TimeSpan? forceAfterOverride = null,
            TimeSpan? retryIntervalOverride = null)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return;
            }

            if (party.MapEvent != null)
            {
                DeferClientCleanup(
                    party,
                    CleanupAction.ClearMapEventSide |
                    CleanupAction.ZeroRoster |
                    CleanupAction.Quarantine,
                    context,
                    forceAfterOverride,
                    retryIntervalOverride,
                    expectedBattleId: battleId);
                return;
            }

            global::Diagnostics.DiagnosticLog.Write($"[CLIENT] QuarantineDestroyedParty party={party.StringId} ctx={context}");

            try
            {
                // The side is cleared in its own try, so a failure here still lets the roster
                // zeroing and detaching run.
                if (party.Party.MapEventSide != null)
                {
                    party.Party.MapEventSide = null;
                    party.Party.SetVisualAsDirty();
                }
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog.Write($"[CLIENT] QuarantineDestroyedParty MapEventSide clear failed party={party.StringId} ctx={context}: {ex.Message}");
            }

            // The order matters: the side is cleared first, then the roster is zeroed, then the
            // party is detached. NoteLordShellQuarantined runs last, so its member count is
            // whatever ZeroNonHeroRoster left.
            ZeroNonHeroRoster(party);
            DetachDestroyedPartyFromClientState(party, context);
            NoteLordShellQuarantined(party, battleId, context);
        }

        /// <summary>
        /// Has the same defer-or-apply shape as ClientQuarantineDestroyedPartyOrDefer, but it only
        /// clears the side and zeroes the roster. The party is neither destroyed nor tracked as a
        /// quarantined shell.
        /// </summary>
        private void ClientZeroRosterOrDefer(
            MobileParty party,
            string context,
            TimeSpan? forceAfterOverride = null,
            TimeSpan? retryIntervalOverride = null,
            uint expectedBattleId = 0)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return;
            }

            if (party.MapEvent != null)
            {
                DeferClientCleanup(
                    party,
                    CleanupAction.ClearMapEventSide | CleanupAction.ZeroRoster,
                    context,
                    forceAfterOverride,
                    retryIntervalOverride,
                    expectedBattleId: expectedBattleId);
                return;
            }

            global::Diagnostics.DiagnosticLog.Write($"[CLIENT] ZeroRoster party={party.StringId} ctx={context}");
            try
            {
                if (party.Party.MapEventSide != null)
                {
                    party.Party.MapEventSide = null;
                    party.Party.SetVisualAsDirty();
                }
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog.Write($"[CLIENT] ZeroRoster MapEventSide clear failed party={party.StringId} ctx={context}: {ex.Message}");
            }

            ZeroNonHeroRoster(party);
        }

        /// <summary>
        /// Detaches a party from a besieger camp and from an army through the sync behaviors, then
        /// clears AttachedTo. Each later step has its own try, so a failed detach does not skip the
        /// visual refresh.
        /// </summary>
        private static void DetachDestroyedPartyFromClientState(MobileParty party, string context)
        {
            if (party == null)
            {
                return;
            }

            // The context is prefixed so the siege and army logs show that this detach came from
            // battle cleanup.
            SiegeSyncBehavior.DetachPartyFromBesiegerCamp(party, "battle cleanup " + context);
            ArmySyncBehavior.DetachPartyFromArmyIfPresent(party, "battle cleanup " + context);
            try
            {
                if (party.AttachedTo != null)
                {
                    party.AttachedTo = null;
                }
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog.Write($"[CLIENT] Detach destroyed party attached-state failed party={party.StringId} ctx={context}: {ex.Message}");
            }

            try
            {
                party.Party.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog.Write($"[CLIENT] Detach destroyed party visual refresh failed party={party.StringId} ctx={context}: {ex.Message}");
            }
        }

        /// <summary>
        /// Records a server remove notice for a tracked shell without untracking it, so the
        /// watchdog still sees it until the removal is applied. A hero id or a party id can locate
        /// the entry.
        /// </summary>
        internal void NoteLordShellRemoveReceived(string heroId, string partyId, string source)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!TryFindTrackedLordShellKey(heroId, partyId, out string key))
            {
                return;
            }

            if (!_quarantinedLordShells.TryGetValue(key, out QuarantinedLordShell entry))
            {
                return;
            }

            entry.RemoveReceived = true;
            entry.RemoveSource = source ?? "";
            // DateTime.MinValue means no notice has arrived yet. Only the first notice sets the
            // time, while later notices overwrite only the source.
            if (entry.RemoveReceivedUtc == DateTime.MinValue)
            {
                entry.RemoveReceivedUtc = DateTime.UtcNow;
            }

            // The changed entry is stored back under the same key.
            _quarantinedLordShells[key] = entry;
        }

        /// <summary>
        /// Runs after the removal was applied. It logs how long the shell stayed quarantined and
        /// whether a remove notice came first, then drops the entry so the watchdog stops checking
        /// it.
        /// </summary>
        internal void NoteLordShellRemoveApplied(string heroId, string partyId, string outcome)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!TryFindTrackedLordShellKey(heroId, partyId, out string key))
            {
                return;
            }

            if (!_quarantinedLordShells.TryGetValue(key, out QuarantinedLordShell entry))
            {
                return;
            }

            // Age is measured in seconds from quarantine to now. For example, quarantined at
            // 10:00:00 and applied at 10:00:12.5, it logs age=12.5s.
            double age = (DateTime.UtcNow - entry.QuarantinedAtUtc).TotalSeconds;
            global::Diagnostics.DiagnosticLog.Write(
                $"[CLIENT] ClientLordShellRemoved party={key} hero={ValueOrNone(entry.HeroId)} " +
                $"outcome={outcome} age={age:F1}s removeReceived={entry.RemoveReceived} " +
                $"removeSource={ValueOrNone(entry.RemoveSource)}");
            _quarantinedLordShells.Remove(key);
        }

        /// <summary>
        /// Untracks a shell that an upsert brought back into use, so the watchdog will not destroy
        /// a party that is live again. Unlike the remove notices, this looks up only by the local
        /// party StringId, with no hero fallback.
        /// </summary>
        internal void NoteLordShellRevivedByUpsert(MobileParty party, string heroId, string remotePartyId)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return;
            }

            if (!_quarantinedLordShells.TryGetValue(party.StringId, out QuarantinedLordShell entry))
            {
                return;
            }

            double age = (DateTime.UtcNow - entry.QuarantinedAtUtc).TotalSeconds;
            global::Diagnostics.DiagnosticLog.Write(
                $"[CLIENT] ClientLordShellRevivedByUpsert party={party.StringId} hero={ValueOrNone(heroId ?? "")} " +
                $"remoteParty={ValueOrNone(remotePartyId ?? "")} age={age:F1}s removeReceived={entry.RemoveReceived} " +
                $"members={party.MemberRoster.TotalManCount} leader={ValueOrNone(party.LeaderHero?.StringId ?? "")}");
            // The log above shows the revived roster and leader, and then the entry is dropped.
            _quarantinedLordShells.Remove(party.StringId);
        }

        /// <summary>
        /// Records a quarantined shell. If the party is already tracked, the call returns early, so
        /// the first quarantine's time, battle id and context are kept.
        /// </summary>
        private void NoteLordShellQuarantined(
            MobileParty party,
            uint battleId,
            string context)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return;
            }

            if (_quarantinedLordShells.ContainsKey(party.StringId))
            {
                return;
            }

            // For a leaderless lord party owned by hero X, HeroId becomes X and LeaderId stays
            // empty. This lets hero-based remove notices still find the entry.
            string heroId = party.LeaderHero?.StringId ?? "";
            string owner = (party.PartyComponent as LordPartyComponent)?.Owner?.StringId ?? "";
            // LastWarnedUtc starts at MinValue, so the watchdog warns on its first pass after the
            // cleanup delay.
            var entry = new QuarantinedLordShell
            {
                HeroId = string.IsNullOrEmpty(heroId) ? owner : heroId,
                OwnerId = owner,
                BattleId = battleId,
                Context = context ?? "",
                QuarantinedAtUtc = DateTime.UtcNow,
                LastWarnedUtc = DateTime.MinValue,
                LeaderId = heroId,
                MemberCount = party.MemberRoster.TotalManCount,
                SettlementId = party.CurrentSettlement?.StringId ?? "",
                ArmyLeaderId = party.Army?.LeaderParty?.StringId ?? ""
            };
            _quarantinedLordShells[party.StringId] = entry;

            global::Diagnostics.DiagnosticLog.Write(
                $"[CLIENT] ClientLordShellQuarantined party={party.StringId} hero={ValueOrNone(entry.HeroId)} " +
                $"owner={ValueOrNone(owner ?? "")} battleId={battleId} ctx={context} " +
                $"leader={ValueOrNone(heroId ?? "")} leaderless={string.IsNullOrEmpty(heroId)} " +
                $"members={party.MemberRoster.TotalManCount} settlement={ValueOrNone(party.CurrentSettlement?.StringId ?? "")} " +
                $"armyLeader={ValueOrNone(party.Army?.LeaderParty?.StringId ?? "")} " +
                $"mapEvent={party.MapEvent != null}");
        }

        /// <summary>
        /// Looks up an exact party id key first. Otherwise it scans the entries and returns the
        /// first one whose HeroId or OwnerId equals heroId under ordinal comparison. An empty
        /// heroId skips the scan. On a miss, key is an empty string.
        /// </summary>
        private bool TryFindTrackedLordShellKey(string heroId, string partyId, out string key)
        {
            if (!string.IsNullOrEmpty(partyId) &&
                _quarantinedLordShells.ContainsKey(partyId ?? ""))
            {
                key = partyId ?? "";
                return true;
            }

            if (!string.IsNullOrEmpty(heroId))
            {
                // If several shells share a hero, the key returned is the first in dictionary
                // enumeration order.
                foreach (KeyValuePair<string, QuarantinedLordShell> pair in _quarantinedLordShells)
                {
                    if (string.Equals(pair.Value.HeroId, heroId, StringComparison.Ordinal) ||
                        string.Equals(pair.Value.OwnerId, heroId, StringComparison.Ordinal))
                    {
                        key = pair.Key;
                        return true;
                    }
                }
            }

            key = "";
            return false;
        }

        /// <summary>
        /// Walks tracked shells. An entry is dropped if its party is gone or inactive. It is
        /// skipped while younger than LordShellCleanupDelay. It is destroyed and dropped if the
        /// safety check passes. Otherwise it is logged as stale and protected, with throttling.
        /// </summary>
        private void ProcessQuarantinedLordShellWatchdog()
        {
            if (!CoopSession.IsClient || _quarantinedLordShells.Count == 0)
            {
                return;
            }

            if (Campaign.Current == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // ToList takes a snapshot, because the loop removes entries and writes them back,
            // which would break a live enumeration of the dictionary.
            foreach (KeyValuePair<string, QuarantinedLordShell> pair in _quarantinedLordShells.ToList())
            {
                // Each entry scans every mobile party, so one pass costs about entries times
                // parties.
                MobileParty p = Campaign.Current.MobileParties.FirstOrDefault(
                    x => x != null && string.Equals(x.StringId, pair.Key, StringComparison.Ordinal));
                // A party that is missing or inactive has already gone, so only the tracking entry
                // is removed.
                if (p == null || !p.IsActive)
                {
                    _quarantinedLordShells.Remove(pair.Key);
                    continue;
                }

                QuarantinedLordShell entry = pair.Value;
                TimeSpan age = now - entry.QuarantinedAtUtc;
                if (age < LordShellCleanupDelay)
                {
                    continue;
                }

                if (IsKnownBadQuarantinedLordShellSafeToCleanup(
                    p,
                    entry,
                    age,
                    out string safeShellFlags,
                    out string safeShellBlockedReason))
                {
                    CleanupKnownBadQuarantinedLordShell(p, entry, age, safeShellFlags);
                    _quarantinedLordShells.Remove(pair.Key);
                    continue;
                }

                // Warnings are throttled. If the interval were 30 s, a shell that stays blocked
                // logs on its first eligible pass and then at most once every 30 s.
                if (entry.LastWarnedUtc == DateTime.MinValue ||
                    now - entry.LastWarnedUtc >= LordShellWarningInterval)
                {
                    entry.LastWarnedUtc = now;
                    // The new warning time is stored before logging, so the throttle holds even if
                    // logging fails.
                    _quarantinedLordShells[pair.Key] = entry;
                    global::Diagnostics.DiagnosticLog.Write(
                        $"[CLIENT] ClientLordShellStale party={p.StringId} hero={ValueOrNone(entry.HeroId)} " +
                        $"owner={ValueOrNone(entry.OwnerId)} battleId={entry.BattleId} age={age.TotalSeconds:F1}s " +
                        $"removeReceived={entry.RemoveReceived} removeSource={ValueOrNone(entry.RemoveSource)} " +
                        $"leader={ValueOrNone(p.LeaderHero?.StringId ?? "")} members={p.MemberRoster.TotalManCount} " +
                        $"settlement={ValueOrNone(p.CurrentSettlement?.StringId ?? "")} " +
                        $"armyLeader={ValueOrNone(p.Army?.LeaderParty?.StringId ?? "")} " +
                        $"mapEvent={p.MapEvent != null} attachedTo={ValueOrNone(p.AttachedTo?.StringId ?? "")}");
                    // The protected line gives the first check that blocked cleanup, followed by
                    // the full flag set.
                    global::Diagnostics.DiagnosticLog.Write(
                        $"[CLIENT] ClientLordShellProtected party={p.StringId} hero={ValueOrNone(entry.HeroId)} " +
                        $"owner={ValueOrNone(entry.OwnerId)} battleId={entry.BattleId} age={age.TotalSeconds:F1}s " +
                        $"reason={safeShellBlockedReason} {safeShellFlags}");
                }
            }
        }

        /// <summary>
        /// Decides whether a quarantined shell may be destroyed. Every condition is computed first,
        /// so flags always describes the whole state. The checks then run in a fixed order, and
        /// blockedReason names the first one that fails. Cleanup needs an old enough, active,
        /// leaderless lord party with zero members and zero prisoners, that is not main, ghost,
        /// client-owned, battle-tracked or excluded, and that has no map event, side, settlement,
        /// army or attachment.
        /// </summary>
        private static bool IsKnownBadQuarantinedLordShellSafeToCleanup(
            MobileParty party,
            QuarantinedLordShell entry,
            TimeSpan age,
            out string flags,
            out string blockedReason)
        {
            bool activeLordShell = party != null &&
                                   party.IsActive &&
                                   (party.IsLordParty || party.PartyComponent is LordPartyComponent);
            bool notMainParty = party != MobileParty.MainParty;
            bool notGhostParty = party != null &&
                                 !CoopSession.GhostPartyIds.Contains(party.StringId ?? "");
            // These negated checks count as true for a null party. A null party still fails
            // earlier, because activeLordShell is false for it.
            bool notWorldPartyClientAsset = party == null ||
                !global::TestCommands.WorldPartyRegistry.IsTrackedKind(global::TestCommands.WorldPartyRegistry.GetPartyKind(party));
            bool notClientCaravan = party == null || !global::Authority.PartyLookup.IsClientCaravan(party);
            bool notClientWarParty = party == null || !global::Authority.PartyRegistry.IsTracked(party);
            bool notBattleTracked = party == null ||
                                    !global::Diagnostics.BattleMembership.IsTrackedParty(party.StringId ?? "");
            bool notFrozen = party == null || !global::Diagnostics.BattleMembership.IsExcluded(party.StringId ?? "");
            bool noMapEvent = party?.MapEvent == null;
            bool noMapEventSide = party?.Party?.MapEventSide == null;
            bool noSettlement = party?.CurrentSettlement == null;
            bool noArmy = party?.Army == null;
            bool noAttachment = (party?.AttachedTo == null &&
                                 (party?.AttachedParties?.Count ?? 0) <= 0);
            bool noLeader = party?.LeaderHero == null;
            // A missing roster gives -1. That is not zero, so a missing roster blocks cleanup as
            // non-empty.
            int memberCount = party?.MemberRoster?.TotalManCount ?? -1;
            int prisonerCount = party?.PrisonRoster?.TotalManCount ?? -1;
            bool emptyMembers = memberCount == 0;
            bool emptyPrisoners = prisonerCount == 0;
            bool oldEnough = age >= LordShellCleanupDelay;

            // In flags, the negated booleans are inverted so that 1 means the blocking condition
            // is present. For example, army=1 means the party is in an army.
            flags =
                $"activeLordShell={(activeLordShell ? 1 : 0)} notMain={(notMainParty ? 1 : 0)} " +
                $"notGhost={(notGhostParty ? 1 : 0)} worldPartyTracked={(notWorldPartyClientAsset ? 0 : 1)} " +
                $"clientCaravan={(notClientCaravan ? 0 : 1)} clientWarParty={(notClientWarParty ? 0 : 1)} " +
                $"battleTracked={(notBattleTracked ? 0 : 1)} frozen={(notFrozen ? 0 : 1)} " +
                $"mapEvent={(noMapEvent ? 0 : 1)} mapEventSide={(noMapEventSide ? 0 : 1)} " +
                $"settlement={(noSettlement ? 0 : 1)} army={(noArmy ? 0 : 1)} attachment={(noAttachment ? 0 : 1)} " +
                $"leader={(noLeader ? 0 : 1)} members={memberCount} prisoners={prisonerCount} " +
                $"oldEnough={(oldEnough ? 1 : 0)}";

            // This repeats the watchdog's age test, so the method gives the right answer even when
            // called on its own.
            if (!oldEnough)
            {
                blockedReason = "not-old-enough";
                return false;
            }

            if (!activeLordShell)
            {
                blockedReason = "not-active-lord-shell";
                return false;
            }

            if (!notMainParty)
            {
                blockedReason = "main-party";
                return false;
            }

            if (!notGhostParty)
            {
                blockedReason = "ghost-party";
                return false;
            }

            // The world party registry, the client caravan lookup and the party registry all
            // report under one reason.
            if (!notWorldPartyClientAsset ||
                !notClientCaravan ||
                !notClientWarParty)
            {
                blockedReason = "bt-world-party-asset";
                return false;
            }

            if (!notBattleTracked)
            {
                blockedReason = "battle-tracked";
                return false;
            }

            if (!notFrozen)
            {
                blockedReason = "frozen";
                return false;
            }

            if (!noMapEvent)
            {
                blockedReason = "map-event";
                return false;
            }

            if (!noMapEventSide)
            {
                blockedReason = "map-event-side";
                return false;
            }

            if (!noSettlement)
            {
                blockedReason = "current-settlement";
                return false;
            }

            if (!noArmy)
            {
                blockedReason = "army";
                return false;
            }

            if (!noAttachment)
            {
                blockedReason = "attachment";
                return false;
            }

            // A shell that has regained a leader is kept. Only leaderless shells are cleaned.
            if (!noLeader)
            {
                blockedReason = "valid-leader";
                return false;
            }

            if (!emptyMembers)
            {
                blockedReason = "non-empty-members";
                return false;
            }

            if (!emptyPrisoners)
            {
                blockedReason = "non-empty-prisoners";
                return false;
            }

            blockedReason = "";
            return true;
        }

        /// <summary>
        /// Destroys a shell that passed the safety check. It removes registry entries by party
        /// alias, by hero key and by a distinct owner key. It purges battle membership and any
        /// pending deferred cleanup, clears the side, and calls DestroyPartyAction. If the party is
        /// still active, it tries a reflected RemoveParty.
        /// </summary>
        private void CleanupKnownBadQuarantinedLordShell(
            MobileParty party,
            QuarantinedLordShell entry,
            TimeSpan age,
            string flags)
        {
            string partyId = party.StringId ?? "";
            string heroId = entry.HeroId ?? "";
            string owner = entry.OwnerId ?? "";
            bool removedPartyRegistry = false;
            bool removedHeroRegistry = false;
            bool removedOwnerRegistry = false;
            bool destroyed = false;
            bool fallbackRemoved = false;

            try
            {
                if (!string.IsNullOrEmpty(partyId))
                {
                    global::BannerlordTogether.Diagnostics.PartyRegistry.RemoveByAlias(partyId);
                    removedPartyRegistry = true;
                    global::Diagnostics.BattleMembership.RemovePartyEverywhere(partyId);
                    // The pending deferred entry is dropped so that deferred processing cannot act
                    // later on a party this method is destroying.
                    _clientDeferredCleanup.Remove(partyId);
                }

                if (!string.IsNullOrEmpty(heroId))
                {
                    global::BannerlordTogether.Diagnostics.PartyRegistry.RemoveByKey(heroId);
                    removedHeroRegistry = true;
                }

                // The owner key is removed only when it differs from HeroId. For leaderless shells
                // HeroId was set from the owner, so the two are often equal and one removal covers
                // both.
                if (!string.IsNullOrEmpty(owner) && !string.Equals(owner, heroId, StringComparison.Ordinal))
                {
                    global::BannerlordTogether.Diagnostics.PartyRegistry.RemoveByKey(owner);
                    removedOwnerRegistry = true;
                }

                try
                {
                    if (party.Party.MapEventSide != null)
                    {
                        party.Party.MapEventSide = null;
                    }

                    party.Party.SetVisualAsDirty();
                }
                catch (Exception ex)
                {
                    global::Diagnostics.DiagnosticLog.Write(
                        $"[CLIENT] ClientLordShellCleanup MapEventSide clear failed party={partyId} " +
                        $"reason=stale-known-bad-lord-shell ex={ex.Message}");
                }

                try
                {
                    DestroyPartyAction.Apply(null, party);
                    // Success is judged by IsActive after the call, not by the absence of an
                    // exception.
                    destroyed = !party.IsActive;
                }
                catch (Exception ex)
                {
                    global::Diagnostics.DiagnosticLog.Write(
                        $"[CLIENT] ClientLordShellCleanup DestroyPartyAction failed party={partyId} " +
                        $"reason=stale-known-bad-lord-shell ex={ex.Message}");
                }

                // The fallback runs only when the party is still active after the normal destroy,
                // whether that destroy threw or returned without deactivating it.
                if (!destroyed && party.IsActive)
                {
                    try
                    {
                        // Looks up a non-public instance method by name. If none is found, the
                        // null-conditional call does nothing and fallbackRemoved stays false.
                        MethodInfo removePartyMethod = typeof(MobileParty).GetMethod(
                            "RemoveParty",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        removePartyMethod?.Invoke(party, Array.Empty<object>());
                        fallbackRemoved = !party.IsActive;
                    }
                    catch (Exception ex)
                    {
                        global::Diagnostics.DiagnosticLog.Write(
                            $"[CLIENT] ClientLordShellCleanup RemoveParty fallback failed party={partyId} " +
                            $"reason=stale-known-bad-lord-shell ex={ex.Message}");
                    }
                }
            }
            finally
            {
                // This is written in finally, so the outcome line with each step's result appears
                // even when a registry call throws partway through.
                global::Diagnostics.DiagnosticLog.Write(
                    $"[CLIENT] ClientLordShellCleanup party={partyId} hero={ValueOrNone(heroId)} " +
                    $"owner={ValueOrNone(owner)} battleId={entry.BattleId} age={age.TotalSeconds:F1}s " +
                    $"reason=stale-known-bad-lord-shell registryParty={(removedPartyRegistry ? 1 : 0)} " +
                    $"registryHero={(removedHeroRegistry ? 1 : 0)} registryOwner={(removedOwnerRegistry ? 1 : 0)} " +
                    $"destroyed={(destroyed ? 1 : 0)} fallbackRemoved={(fallbackRemoved ? 1 : 0)} {flags}");
            }
        }

        /// <summary>
        /// Merges a cleanup request into a single entry per party StringId. Actions are OR'ed and
        /// contexts are joined with '|' without repeats. A missing battle id is filled in, the
        /// force time only moves earlier, and the retry interval only shrinks. For example, an
        /// entry due at now+10s with a 2s retry, merged with a 3s/5s request, becomes due at now+3s
        /// and keeps the 2s retry.
        /// </summary>
        private void DeferClientCleanup(
            MobileParty party,
            CleanupAction action,
            string context,
            TimeSpan? forceAfterOverride = null,
            TimeSpan? retryIntervalOverride = null,
            bool requireStaleUnmappedMapEventSideGuard = false,
            uint expectedBattleId = 0)
        {
            if (party == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            TimeSpan forceAfterDelay = forceAfterOverride ?? DeferredCleanupForceAfter;
            TimeSpan retryInterval = retryIntervalOverride ?? DeferredCleanupRetryInterval;
            MapEvent mapEvent = party.MapEvent;
            string contextForEntry = context ?? "";
            // Zero means the caller gave no battle id, so one is resolved from the party. If that
            // also yields zero, a later request with a nonzero id can still set it.
            if (expectedBattleId == 0)
            {
                expectedBattleId = ResolveDeferredCleanupExpectedBattleId(party);
            }

            if (!_clientDeferredCleanup.TryGetValue(party.StringId, out DeferredCleanupEntry entry))
            {
                // A new entry starts with no actions and never-run timestamps. Its force time and
                // retry interval come from this request.
                entry = new DeferredCleanupEntry
                {
                    Actions2 = CleanupAction.None2,
                    CreatedUtc = now,
                    ForceAfterUtc = now + forceAfterDelay,
                    LastRunUtc = DateTime.MinValue,
                    LastAttemptUtc = DateTime.MinValue,
                    RetryInterval = retryInterval,
                    ExpectedBattleId = expectedBattleId,
                    Contexts = contextForEntry
                };
            }

            entry.Actions2 |= action;
            if (entry.ExpectedBattleId == 0 && expectedBattleId != 0)
            {
                entry.ExpectedBattleId = expectedBattleId;
            }
            if (!string.IsNullOrWhiteSpace(contextForEntry))
            {
                if (string.IsNullOrWhiteSpace(entry.Contexts))
                {
                    entry.Contexts = contextForEntry;
                }
                else if (!entry.Contexts.Split('|').Contains(contextForEntry))
                {
                    entry.Contexts = entry.Contexts + "|" + contextForEntry;
                }
            }
            // Only a side-clear request made while the party is in a map event records
            // StaleMapEvent, and the first recorded event is kept. Once RequireStaleGuard is set,
            // it stays set.
            if ((action & CleanupAction.ClearMapEventSide) != 0 && mapEvent != null)
            {
                entry.StaleMapEvent = entry.StaleMapEvent ?? mapEvent;
                entry.RequireStaleGuard |= requireStaleUnmappedMapEventSideGuard;
            }

            DateTime tentativeForceAfterUtc = now + forceAfterDelay;
            if (tentativeForceAfterUtc < entry.ForceAfterUtc)
            {
                entry.ForceAfterUtc = tentativeForceAfterUtc;
            }

            if (retryInterval < entry.RetryInterval)
            {
                entry.RetryInterval = retryInterval;
            }

            // The merged entry is written back so the changes persist under the party's key.
            _clientDeferredCleanup[party.StringId] = entry;
            LogClientDeferredCleanupAdded(party, entry, now);
        }

        /// <summary>
        /// Writes the full add line only when verbose logging is on. Every add is also recorded in
        /// the add summary, keyed by party, with the action set and a battle and stale-guard
        /// detail.
        /// </summary>
        private void LogClientDeferredCleanupAdded(
            MobileParty party,
            DeferredCleanupEntry entry,
            DateTime now)
        {
            string message =
                $"[CLIENT] DeferredCleanup add party={party.StringId} action={entry.Actions2} ctx={entry.Contexts} " +
                $"expectedBattleId={entry.ExpectedBattleId} mapEvent={party.MapEvent != null} " +
                $"mapEventSide={party.Party.MapEventSide != null} staleGuard={entry.RequireStaleGuard} " +
                $"forceAfterMs={(entry.ForceAfterUtc - now).TotalMilliseconds:F0} retryMs={entry.RetryInterval.TotalMilliseconds:F0}";
            if (global::Diagnostics.DiagnosticLog.IsVerbose())
            {
                global::Diagnostics.DiagnosticLog.WriteVerbose(message);
            }
            _clientDeferredCleanupAddSummary.Record(
                party.StringId,
                entry.Actions2.ToString(),
                $"battle={entry.ExpectedBattleId}|staleGuard={entry.RequireStaleGuard}",
                $"party={party.StringId} ctx={entry.Contexts}");
        }

        /// <summary>
        /// The apply-side counterpart: a verbose line when enabled, plus a summary record keyed by
        /// party with the applied actions and whether the apply was forced.
        /// </summary>
        private void LogClientDeferredCleanupApply(
            MobileParty party,
            CleanupAction actions,
            bool forced)
        {
            string message =
                $"[CLIENT] DeferredCleanup apply party={party.StringId} action={actions} forced={forced}";
            if (global::Diagnostics.DiagnosticLog.IsVerbose())
            {
                global::Diagnostics.DiagnosticLog.WriteVerbose(message);
            }
            _clientDeferredCleanupApplySummary.Record(
                party.StringId,
                actions.ToString(),
                $"forced={forced}",
                $"party={party.StringId}");
        }
    }
}
