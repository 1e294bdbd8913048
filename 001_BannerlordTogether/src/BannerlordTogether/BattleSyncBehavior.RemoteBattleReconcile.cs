/*
 * Keeps battle bookkeeping consistent between host and client for battles the local player is not
 * fighting. On the host, it periodically broadcasts evidence about AI parties in map events,
 * nearest to either player first, and freezes and later restores the parties of a host mission. It
 * tracks pending adoptions of remote battles: a new local map event that shares a party takes over
 * the remote battle's membership and metadata, and adoptions older than ten seconds are finalized
 * instead. On the client, a throttled reconciler clears remote battles that have no local map
 * event, fresh manifest or fresh host evidence, and runs only while the player is idle on a ready
 * map screen. The methods share the partial class's dictionaries and sets, keyed by battle id or
 * party string id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using Diagnostics;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Host-only broadcast, limited to one pass per HostAiEventEvidenceRefreshInterval. After a
        /// non-empty batch, one empty batch is still sent so clients see the count drop to zero;
        /// further empty passes send nothing because _lastHostAiEventEvidenceCount is already zero.
        /// </summary>
        private void RefreshHostAiEventEvidence(DateTime now)
        {
            if (!CoopSession.IsHost || Campaign.Current == null || CoopSession.Server == null)
            {
                return;
            }

            if (now < _nextHostAiEventEvidenceRefreshUtc)
            {
                return;
            }

            // The next refresh time advances before the batch is built, so a pass that turns out
            // empty still waits a full interval before checking again.
            _nextHostAiEventEvidenceRefreshUtc = now + HostAiEventEvidenceRefreshInterval;
            // With more than 128 candidates, sorting by the nearer of the two player distances
            // keeps those closest to either player. Entries with no usable distance sort last.
            HostAiEventEvidenceEntry[] entries = BuildHostAiEventEvidenceEntries()
                .OrderBy(GetHostAiEventEvidencePriorityDistance)
                .Take(128)
                .ToArray();
            // Example: counts of 5 and then 0 send one empty batch and record 0. A further pass
            // with 0 entries returns here.
            if (entries.Length == 0 && _lastHostAiEventEvidenceCount == 0)
            {
                return;
            }

            _lastHostAiEventEvidenceCount = entries.Length;
            // The pre-increment gives each sent batch a sequence number one higher than the
            // previous batch.
            HostAiEventEvidenceBatch batch = new HostAiEventEvidenceBatch
            {
                SequenceNumber = ++_hostAiEventEvidenceSequence,
                Entries = entries
            };
            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeHostAiEventEvidence(batch));
            DiagnosticLog.Info(
                $"[HOST AI EVENT EVIDENCE] Send seq={batch.SequenceNumber} count={entries.Length} " +
                $"raids={entries.Count(entry => entry.PartyKind == HostAiEventEvidencePartyKind.RaidAttacker)}");
        }

        /// <summary>
        /// Lazily yields at most one entry per AI party. It skips inactive parties, the main party,
        /// ghosts, parties already covered by a fresh manifest, parties not in a map event, and map
        /// events that involve the host player or a ghost. The attacker side is tried first. The
        /// defender side is used only when the attacker-side entry reports no
        /// HasPlayerCoopAuthoritatableAiEventEvidence.
        /// </summary>
        private IEnumerable<HostAiEventEvidenceEntry> BuildHostAiEventEvidenceEntries()
        {
            foreach (MobileParty party in Campaign.Current.MobileParties)
            {
                if (party == null || !party.IsActive || party == MobileParty.MainParty || party.IsMainParty)
                {
                    continue;
                }

                if (CoopSession.GhostPartyIds.Contains(party.StringId))
                {
                    continue;
                }

                if (HasFreshManifestForParty(party.StringId, DateTime.UtcNow))
                {
                    continue;
                }

                // A party can be linked to its event either directly or only through its
                // PartyBase's map event side, so both paths are checked.
                MapEvent mapEvent = party.MapEvent ?? party.Party?.MapEventSide?.MapEvent;
                if (mapEvent == null)
                {
                    continue;
                }

                if (IsPlayerOrGhostInMapEvent(mapEvent))
                {
                    continue;
                }

                HostAiEventEvidenceEntry attackerEntry = BuildHostAiEventEvidenceEntryForParty(
                    mapEvent,
                    mapEvent.AttackerSide,
                    party);
                if (attackerEntry.HasPlayerCoopAuthoritatableAiEventEvidence)
                {
                    yield return attackerEntry;
                    continue;
                }

                HostAiEventEvidenceEntry defenderEntry = BuildHostAiEventEvidenceEntryForParty(
                    mapEvent,
                    mapEvent.DefenderSide,
                    party);
                if (defenderEntry.HasPlayerCoopAuthoritatableAiEventEvidence)
                {
                    yield return defenderEntry;
                }
            }
        }

        /// <summary>
        /// A negative distance means DistanceToParty had no target and is treated as infinitely
        /// far. Example: host -1 and client 12.5 give 12.5; both -1 give float.MaxValue.
        /// </summary>
        private static float GetHostAiEventEvidencePriorityDistance(HostAiEventEvidenceEntry entry)
        {
            float hostDistance = entry.DistanceToHostPlayer >= 0f
                ? entry.DistanceToHostPlayer
                : float.MaxValue;
            float clientDistance = entry.DistanceToClientPlayer >= 0f
                ? entry.DistanceToClientPlayer
                : float.MaxValue;
            return Math.Min(hostDistance, clientDistance);
        }

        /// <summary>
        /// Per-side variant that yields every party on one side whose entry has evidence. A side
        /// with a null Parties list yields nothing.
        /// </summary>
        private static IEnumerable<HostAiEventEvidenceEntry> BuildHostAiEventEvidenceEntriesForSide(
            MapEvent mapEvent,
            MapEventSide side)
        {
            if (side.Parties == null)
            {
                yield break;
            }

            foreach (MapEventParty mapEventParty in side.Parties)
            {
                // A null map event party or a non-mobile party produces a null MobileParty here,
                // which BuildHostAiEventEvidenceEntryForParty turns into a default entry that the
                // check below filters out.
                MobileParty party = mapEventParty?.Party?.MobileParty;
                HostAiEventEvidenceEntry entry = BuildHostAiEventEvidenceEntryForParty(mapEvent, side, party);
                if (entry.HasPlayerCoopAuthoritatableAiEventEvidence)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any involved mobile party is the local main party or carries a
        /// ghost party id. A null event or a null involved list gives false, and parties without a
        /// MobileParty, such as settlements, are skipped.
        /// </summary>
        private static bool IsPlayerOrGhostInMapEvent(MapEvent mapEvent)
        {
            if (mapEvent?.InvolvedParties == null)
            {
                return false;
            }

            foreach (PartyBase party in mapEvent.InvolvedParties)
            {
                MobileParty mobileParty = party?.MobileParty;
                if (mobileParty == null)
                {
                    continue;
                }

                if (ReferenceEquals(mobileParty, MobileParty.MainParty) || mobileParty.IsMainParty)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(mobileParty.StringId) &&
                    CoopSession.GhostPartyIds.Contains(mobileParty.StringId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Straight-line map distance between the two positions. Returns -1 when either party is
        /// null or the other party is inactive, and the priority sort reads -1 as unknown.
        /// </summary>
        private static float DistanceToParty(MobileParty party, MobileParty other)
        {
            if (party == null || other == null || !other.IsActive)
            {
                return -1f;
            }

            Vec2 position = party.Position.ToVec2();
            return position.Distance(other.Position.ToVec2());
        }
        /// <summary>
        /// Ordinal set holding the main party id plus the id of every mobile party in the player's
        /// map event. With a null event, the set holds only the main party, and only if that party
        /// has an id.
        /// </summary>
        private static HashSet<string> BuildHostMissionFreezeTargetPartyIds(MapEvent playerMapEvent)
        {
            HashSet<string> targets = new HashSet<string>(StringComparer.Ordinal);
            if (MobileParty.MainParty != null && !string.IsNullOrEmpty(MobileParty.MainParty.StringId))
            {
                targets.Add(MobileParty.MainParty.StringId);
            }

            if (playerMapEvent == null)
            {
                return targets;
            }

            foreach (PartyBase involvedParty in playerMapEvent.InvolvedParties)
            {
                MobileParty mobileParty = involvedParty?.MobileParty;
                if (mobileParty != null && !string.IsNullOrEmpty(mobileParty.StringId))
                {
                    targets.Add(mobileParty.StringId);
                }
            }

            return targets;
        }

        /// <summary>
        /// Saves the party's previous ignore-until time (LastTime) and decision flag (IsReady) in
        /// _hostMissionFreezeEntries before freezing, so ReleaseHostMissionFrozenParty can put them
        /// back. A party id that no longer resolves is skipped without creating an entry.
        /// </summary>
        private void ApplyHostMissionFreezeToParty(string partyId)
        {
            MobileParty party = Campaign.Current?.MobileParties?.FirstOrDefault(p => p?.StringId == partyId);
            if (party == null)
            {
                return;
            }

            _hostMissionFreezeEntries[partyId] = new HostMissionFreezeEntry
            {
                label = partyId,
                LastTime = TryGetIgnoredUntil(party),
                IsReady = party.Ai?.DoNotMakeNewDecisions ?? false
            };
            // Every resolved party gets the pending ignore reason, including the main party and
            // ghosts. Only parties that are neither the main party nor a ghost also have their AI
            // decisions stopped and their move mode set to hold.
            SetIgnore(party, IgnoreReason.Pending, true);
            if (!ReferenceEquals(party, MobileParty.MainParty) && !CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                // Each engine call has its own try block, so if setting the decision flag fails,
                // the hold move is still attempted. Failures go to LogFreezeOperationFailureOnce
                // with a tag naming the step.
                try { party.Ai?.SetDoNotMakeNewDecisions(true); }
                                        catch (Exception ex) { LogFreezeOperationFailureOnce(party, "host-mission-freeze:set-decisions", ex); }
                try { party.SetMoveModeHold(); }
                catch (Exception ex) { LogFreezeOperationFailureOnce(party, "host-mission-freeze:set-move-hold", ex); }
            }

            DiagnosticLog2.Info(
                "[FREEZE APPLY] source=HostMissionFreeze " +
                $"kind={_hostMissionFreezeKind} " +
                $"mapEvent={_hostMissionFreezeMapEventId} " +
                $"party={DescribeFreezePartyState(party)}");
        }

        /// <summary>
        /// Returns early only when the freeze is inactive and no party ids are tracked. Otherwise
        /// it releases each tracked party and then resets every freeze field to its idle value, so
        /// a partly set state is also cleaned up.
        /// </summary>
        private void ReleaseHostMissionFreeze(string reason)
        {
            if (!_hostMissionFreezeActive && _hostMissionFrozenPartyIds.Count == 0)
            {
                return;
            }

            // The settlement id is copied before the field is reset below, because the siege
            // release at the end still needs it.
            string settlementId = _hostMissionFreezeSettlementId;
            // The loop runs over a copy. ReleaseHostMissionFrozenParty removes only from
            // _hostMissionFreezeEntries, so releasedCount below equals the number of tracked ids.
            foreach (string partyId in _hostMissionFrozenPartyIds.ToList())
            {
                ReleaseHostMissionFrozenParty(partyId, reason);
            }

            int releasedCount = _hostMissionFrozenPartyIds.Count;
            _hostMissionFrozenPartyIds.Clear();
            _hostMissionFreezeEntries.Clear();
            _hostMissionFreezeActive = false;
            _hostMissionFreezeKind = "none";
            _hostMissionFreezeMapEventId = "none";
            _hostMissionFreezeSettlementId = string.Empty;
            _hostMissionFreezeLastRefreshLogUtc = DateTime.MinValue;
            // When the freeze was tied to a settlement, the siege behavior is asked to drop its
            // host-frozen invalidation state for it, with the reason prefixed by
            // HostMissionFreeze.
            if (!string.IsNullOrEmpty(settlementId))
            {
                SiegeSyncBehavior.Instance?.ReleaseHostFrozenSettlementInvalidationStateIfUnfrozen(
                    settlementId,
                    "HostMissionFreeze:" + reason);
            }

            DiagnosticLog.Debug(
                "[HOST MISSION FREEZE] exit reason=" + reason +
                $" activeState={GetActiveStateName()} " +
                "playerMapEvent=none " +
                $"releasedCount={releasedCount}");
        }

        /// <summary>
        /// Reverses ApplyHostMissionFreezeToParty using the saved entry. The decision flag falls
        /// back to false when no entry exists. The saved ignore time is restored only when no other
        /// ignore reason is left. An AI rethink is requested unless the party is the main party or
        /// this session's own party. The entry is removed even when the party no longer exists.
        /// </summary>
        private void ReleaseHostMissionFrozenParty(string partyId, string reason)
        {
            MobileParty party = Campaign.Current?.MobileParties?.FirstOrDefault(p => p?.StringId == partyId);
            _hostMissionFreezeEntries.TryGetValue(partyId, out HostMissionFreezeEntry entry);
            if (party != null)
            {
                SetIgnore(party, IgnoreReason.Pending, false);
                if (!ReferenceEquals(party, MobileParty.MainParty) && !CoopSession.IsGhost(party.StringId))
                {
                    try { party.Ai?.SetDoNotMakeNewDecisions(entry?.IsReady ?? false); }
                                            catch (Exception ex) { LogFreezeOperationFailureOnce(party, "host-mission-freeze-release:restore-decisions", ex); }
                }
                // Runs after the pending reason is cleared above. If _ignoreReasons still holds a
                // reason other than None for this party, the saved ignore-until time is not
                // restored.
                if (!_ignoreReasons.TryGetValue(party.StringId, out IgnoreReason currentReason) ||
                    currentReason == IgnoreReason.None)
                {
                    CampaignTime? ignoredUntil = entry?.LastTime;
                    if (ignoredUntil.HasValue)
                    {
                        CampaignTime restoreTime = ignoredUntil.Value;
                        try { party.IgnoreByOtherPartiesTill(restoreTime); }
                                                    catch (Exception ex) { LogFreezeOperationFailureOnce(party, "host-mission-freeze-release:restore-ignore", ex); }
                    }
                }
                if (!ReferenceEquals(party, MobileParty.MainParty) && !string.Equals(party.StringId, CoopSession.MyPartyId, StringComparison.Ordinal))
                {
                    RequestReleasedPartyAiRethink(party, "host-mission-freeze-release:" + reason);
                }
            }

            _hostMissionFreezeEntries.Remove(partyId);
            DiagnosticLog2.Info(
                "[FREEZE RELEASE] source=HostMissionFreeze " +
                $"reason={reason} " +
                $"activeState={GetActiveStateName()} " +
                $"playerMapEvent={_hostMissionFreezeMapEventId} " +
                $"party={(party != null ? DescribeFreezePartyState(party) : partyId)}");
        }
        /// <summary>
        /// Registers or replaces the pending adoption for battleId. Null sequences count as empty,
        /// and null or empty ids are dropped. An existing adoption with the same kind and identical
        /// sets is kept unchanged, including its StartTime, so its ten-second timeout keeps
        /// running. Any difference replaces it with a new one that starts its own timeout.
        /// </summary>
        private void BeginBattleAdoptionShell(uint battleId, AdoptionState kind, IEnumerable<string> partyIds, IEnumerable<string> allowedEncounterPartyIds)
        {
            HashSet<string> ids = (partyIds ?? Enumerable.Empty<string>()).Where(v => !string.IsNullOrEmpty(v)).ToHashSet(StringComparer.Ordinal);
            HashSet<string> allowIds = (allowedEncounterPartyIds ?? Enumerable.Empty<string>()).Where(v => !string.IsNullOrEmpty(v)).ToHashSet(StringComparer.Ordinal);
            if (_pendingBattleAdoptions.TryGetValue(battleId, out PendingBattleAdoption existing))
            {
                // The allowed encounter party ids are stored in DeadHeroIds, so this compares that
                // set against the incoming allow ids.
                if (existing.Session == kind && existing.ParticipantIds.SetEquals(ids) && existing.DeadHeroIds.SetEquals(allowIds))
                {
                    DiagnosticLog.Info($"[BATTLE ADOPT] BeginBattleAdoptionShell reused battleId={battleId} kind={kind} " +
                        $"parties={string.Join(",", existing.ParticipantIds)} allow={string.Join(",", existing.DeadHeroIds)} " +
                        $"allowed={existing.RoundCount} reentry={existing.LastRound} blocked={existing.TurnCount}");
                    return;
                }

                DiagnosticLog.Debug($"[BATTLE ADOPT] BeginBattleAdoptionShell superseded battleId={battleId} oldKind={existing.Session} newKind={kind} oldParties={string.Join(",", existing.ParticipantIds)} newParties={string.Join(",", ids)}");
            }
            PendingBattleAdoption pending = new PendingBattleAdoption
            {
                Session = kind,
                StartTime = DateTime.UtcNow
            };
            foreach (string id in ids)
            {
                pending.ParticipantIds.Add(id);
            }

            foreach (string id in allowIds)
            {
                pending.DeadHeroIds.Add(id);
            }

            _pendingBattleAdoptions[battleId] = pending;
            // Starting an Enabled adoption removes any recorded premature no-winner finalization
            // for the same battle.
            if (kind == AdoptionState.Enabled)
            {
                _clientTakeoverPrematureNoWinnerFinalizations.Remove(battleId);
            }
            DiagnosticLog.Info($"[BATTLE ADOPT] BeginBattleAdoptionShell battleId={battleId} kind={kind} parties={string.Join(",", pending.ParticipantIds)} allow={string.Join(",", pending.DeadHeroIds)}");
        }

        /// <summary>
        /// An adoption older than 10 seconds since its StartTime expires. It is removed, the join
        /// coordinator forgets the battle, a matching pending ghost merge is reset, and on the host
        /// an Enabled adoption releases the takeover freeze without releasing parties.
        /// TryFinalizeRemoteBattle then runs. Example: an age of 10.5 s expires, while exactly 10.0
        /// s waits another pass.
        /// </summary>
        private void ProcessPendingBattleAdoptions(DateTime now)
        {
            if (_pendingBattleAdoptions.Count == 0)
            {
                return;
            }

            // The loop runs over a snapshot because expired entries are removed from the
            // dictionary inside it.
            foreach (var kvp in _pendingBattleAdoptions.ToList())
            {
                double ageSec = (now - kvp.Value.StartTime).TotalSeconds;
                if (ageSec <= 10.0)
                {
                    continue;
                }

                _pendingBattleAdoptions.Remove(kvp.Key);
                ClientAiBattleJoinCoordinator.ClearBattle(kvp.Key);
                if (_pendingGhostMergeBattleId == kvp.Key)
                {
                    _pendingGhostMergeBattleId = 0u;
                }

                if (CoopSession.IsHost && kvp.Value.Session == AdoptionState.Enabled)
                {
                    ReleaseHostClientTakeoverFreeze(
                        kvp.Key,
                        $"adoption-timeout:{kvp.Value.Session}",
                        releaseParties: false);
                }

                DiagnosticLog.Info($"[BATTLE ADOPT] BattleAdoptionTimeoutFinalize battleId={kvp.Key} kind={kvp.Value.Session} age={ageSec:F1}s");
                TryFinalizeRemoteBattle(kvp.Key);
            }
        }
        /// <summary>
        /// The host releases a client-takeover freeze only when all of these hold: no pending
        /// result or received end, a commit at least 15 s old, a remote authority battle state
        /// within RemoteAuthorityBattleStateFreshness, a remote player who is neither in battle nor
        /// busy, and that player out of battle for at least 3 s. The parties themselves stay
        /// frozen.
        /// </summary>
        private void ProcessHostClientTakeoverFreezeWatchdog(DateTime nowUtc)
        {
            if (!CoopSession.IsHost || _clientTakeoverBattles.Count == 0)
            {
                return;
            }

            foreach (uint battleId in _clientTakeoverBattles.ToList())
            {
                if (_pendingResults.ContainsKey(battleId) || _receivedBattleEnds.Contains(battleId))
                {
                    continue;
                }

                if (!ClientAiBattleJoinCoordinator.TryGetCommitTime(battleId, out DateTime takeoverStarted)
                    || nowUtc - takeoverStarted < TimeSpan.FromSeconds(15))
                {
                    continue;
                }

                // The remote player fields are not kept per battle, so one snapshot decides the
                // outcome for every tracked takeover battle in this pass.
                if (_latestRemoteAuthorityBattleStateReceivedUtc == DateTime.MinValue ||
                    nowUtc - _latestRemoteAuthorityBattleStateReceivedUtc > RemoteAuthorityBattleStateFreshness)
                {
                    continue;
                }

                if (_latestRemoteAuthorityPlayerInBattle || _latestRemotePlayerBusyForInteraction)
                {
                    continue;
                }

                // An unknown out-of-battle start time counts as zero age. That fails the 3-second
                // check and keeps the freeze.
                TimeSpan outOfBattleAge = _latestRemoteAuthorityPlayerOutOfBattleSinceUtc.HasValue
                    ? nowUtc - _latestRemoteAuthorityPlayerOutOfBattleSinceUtc.Value
                    : TimeSpan.Zero;
                if (outOfBattleAge < TimeSpan.FromSeconds(3))
                {
                    continue;
                }

                DiagnosticLog.Debug($"[HOST TAKEOVER] Watchdog releasing abandoned client join battleId={battleId} " +
                    $"openedAge={(nowUtc - takeoverStarted).TotalSeconds:F1}s outOfBattleAge={outOfBattleAge.TotalSeconds:F1}s");
                ReleaseHostClientTakeoverFreeze(
                    battleId,
                    "watchdog-remote-out-of-battle",
                    releaseParties: false);
            }
        }

        /// <summary>
        /// On the client, every battle with a pending result gets another finalization attempt on
        /// each call. The key list is copied because finalizing can change _pendingResults.
        /// </summary>
        private void ProcessPendingRemoteBattleFinalizations()
        {
            if (!CoopSession.IsClient || _pendingResults.Count == 0)
            {
                return;
            }

            foreach (uint battleId in _pendingResults.Keys.ToList())
            {
                TryFinalizeRemoteBattle(battleId);
            }
        }

        /// <summary>
        /// Client-only, limited to one pass per ClientRemoteBattleReconcileTickInterval. When local
        /// state is unsafe, the whole pass is skipped and every battle logs a preserve. Otherwise,
        /// finalized battles are skipped, and a battle whose evidence is younger than
        /// ClientRemoteBattleReconcileDelay is kept.
        /// </summary>
        private void ProcessClientRemoteBattleReconciler(DateTime now)
        {
            if (!CoopSession.IsClient || _remoteAuthorityBattles.Count == 0)
            {
                return;
            }

            if (now < _nextClientRemoteBattleReconcileUtc)
            {
                return;
            }

            _nextClientRemoteBattleReconcileUtc = now + ClientRemoteBattleReconcileTickInterval;

            string unsafeReason;
            if (!CanReconcileClientRemoteBattlesNow(out unsafeReason))
            {
                LogClientRemoteBattleReconcilePreserveAll(now, "unsafe-local-state:" + unsafeReason);
                return;
            }

            foreach (uint battleId in _remoteAuthorityBattles.ToList())
            {
                if (_finalizedRemoteBattles.Contains(battleId))
                {
                    continue;
                }

                // Notes the battle as discovered by the reconciler without refreshing an existing
                // record. If no evidence record exists after this call, the battle is skipped for
                // this tick.
                NoteClientRemoteBattleEvidence(battleId, "reconcile-discovered", now, refreshExisting: false);
                if (!_clientRemoteBattleEvidenceById.TryGetValue(battleId, out ClientRemoteBattleEvidence evidence))
                {
                    continue;
                }

                // Age is measured from evidence.endTime, while evidence.startTime is reported in
                // logs as the first-seen age.
                TimeSpan ageSinceEvidence = now - evidence.endTime;
                if (ageSinceEvidence < ClientRemoteBattleReconcileDelay)
                {
                    LogClientRemoteBattleReconcilePreserve(
                        battleId,
                        now,
                        evidence,
                        $"delay-not-met ageSec={ageSinceEvidence.TotalSeconds:F1}");
                    continue;
                }

                string preserveReason;
                if (!TryReconcileClientRemoteBattle(battleId, now, evidence, out preserveReason))
                {
                    LogClientRemoteBattleReconcilePreserve(battleId, now, evidence, preserveReason);
                }
            }
        }

        /// <summary>
        /// Reconciling is allowed only on the plain campaign map. That needs a campaign and main
        /// party, no player map event, encounter or battle simulation, no mission or SP native
        /// battle, a MapState that is active and not disabled by the user, and a ready map screen.
        /// reason names the first failed check, or "ready".
        /// </summary>
        private static bool CanReconcileClientRemoteBattlesNow(out string reason)
        {
            reason = "";
            if (Campaign.Current == null)
            {
                reason = "campaign-null";
                return false;
            }

            if (MobileParty.MainParty == null)
            {
                reason = "main-party-null";
                return false;
            }

            if (MobileParty.MainParty.MapEvent != null || MapEvent.PlayerMapEvent != null)
            {
                reason = "player-map-event";
                return false;
            }

            if (PlayerEncounter.Current != null || PlayerEncounter.CurrentBattleSimulation != null)
            {
                reason = "player-encounter";
                return false;
            }

            if (Mission.Current != null || CoopSession.InSpNativeBattle)
            {
                reason = "mission-active";
                return false;
            }

            GameStateManager stateManager = GameStateManager.Current;
            if (!(stateManager?.ActiveState is MapState))
            {
                reason = "active-state-" + (stateManager?.ActiveState?.GetType().Name ?? "null");
                return false;
            }

            if (stateManager.ActiveStateDisabledByUser)
            {
                reason = "map-state-disabled";
                return false;
            }

            if (MapScreen.Instance == null || !MapScreen.Instance.IsReady)
            {
                reason = "map-screen-not-ready";
                return false;
            }

            reason = "ready";
            return true;
        }

        private void LogClientRemoteBattleReconcilePreserveAll(DateTime now, string reason)
        {
            foreach (uint battleId in _remoteAuthorityBattles.ToList())
            {
                if (_clientRemoteBattleEvidenceById.TryGetValue(battleId, out ClientRemoteBattleEvidence evidence))
                {
                    LogClientRemoteBattleReconcilePreserve(battleId, now, evidence, reason);
                }
            }
        }

        /// <summary>
        /// Rate-limits preserve logs per battle. evidence.lastSyncTime records the time of the last
        /// preserve log, and the membership count is computed only when a log is actually written.
        /// </summary>
        private void LogClientRemoteBattleReconcilePreserve(
            uint battleId,
            DateTime now,
            ClientRemoteBattleEvidence evidence,
            string reason)
        {
            if (now - evidence.lastSyncTime < ClientRemoteBattleReconcilePreserveLogInterval)
            {
                return;
            }

            evidence.lastSyncTime = now;
            int trackedPartyCount = BattleMembership.GetPartiesOf(battleId).Count();
            DiagnosticLog.Debug(
                $"[CLIENT REMOTE BATTLE RECONCILE] Preserve battleId={battleId} " +
                $"ageSec={(now - evidence.endTime).TotalSeconds:F1} " +
                $"firstSeenAgeSec={(now - evidence.startTime).TotalSeconds:F1} " +
                $"lastEvidence={evidence.label} " +
                $"trackedParties={trackedPartyCount} " +
                $"reason={reason}");
        }

        /// <summary>
        /// Clears a stale remote battle only when every check passes, in this order: no active
        /// lifecycle state for the battle, no tracked party in a local map event or side, no
        /// tracked party with a fresh manifest, and none with fresh host AI evidence. reason names
        /// the first blocking check, or "cleared" on success.
        /// </summary>
        private bool TryReconcileClientRemoteBattle(
            uint battleId,
            DateTime now,
            ClientRemoteBattleEvidence evidence,
            out string reason)
        {
            bool hasPendingResult = _pendingResults.ContainsKey(battleId);
            bool hasReceivedEnd = _receivedBattleEnds.Contains(battleId);
            bool hasPendingAdoption = _pendingBattleAdoptions.ContainsKey(battleId);
            bool isPlayerInvolved = _playerInvolvedRemoteBattles.Contains(battleId);
            bool hasClientTakeoverState = _clientTakeoverBattles.Contains(battleId) ||
                _clientAwaitingHostTakeoverBattleIds.Contains(battleId) ||
                _sentTakeoverBattleIds.Contains(battleId) ||
                _pendingMergeRequestBattleIds.Contains(battleId) ||
                _pendingLocalBattleStarts.Values.Contains(battleId) ||
                _pendingTakeoverEnemyPartyIds.ContainsKey(battleId) ||
                _pendingTakeoverEnemyCarryOverPartyIds.ContainsKey(battleId) ||
                _pendingTakeoverFriendlyPartyIds.ContainsKey(battleId);
            if (hasPendingResult ||
                hasReceivedEnd ||
                hasPendingAdoption ||
                isPlayerInvolved ||
                hasClientTakeoverState)
            {
                reason =
                    $"active-lifecycle pendingResult={hasPendingResult} receivedEnd={hasReceivedEnd} " +
                    $"pendingAdoption={hasPendingAdoption} playerInvolved={isPlayerInvolved} " +
                    $"clientTakeover={hasClientTakeoverState}";
                return false;
            }

            // Tracked ids are deduplicated ordinally and blank ids dropped, so each party is
            // checked and logged once.
            string[] trackedPartyIds = BattleMembership.GetPartiesOf(battleId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            foreach (string partyId in trackedPartyIds)
            {
                MobileParty party = FindMobilePartyById(partyId);
                // A party id that does not resolve yields null here and passes this check.
                if (party?.MapEvent != null || party?.Party?.MapEventSide != null)
                {
                    reason = "local-map-event-active party=" + partyId;
                    return false;
                }
            }

            string[] freshManifestPartyIds = trackedPartyIds
                .Where(partyId => HasFreshManifestForParty(partyId, now))
                .ToArray();
            if (freshManifestPartyIds.Length > 0)
            {
                reason = "fresh-manifest parties=" + string.Join(",", freshManifestPartyIds);
                return false;
            }

            string[] freshEvidencePartyIds = trackedPartyIds
                .Where(partyId => HasFreshClientHostAiEventEvidence(partyId, now))
                .ToArray();
            if (freshEvidencePartyIds.Length > 0)
            {
                reason = "fresh-host-ai-event-evidence parties=" + string.Join(",", freshEvidencePartyIds);
                return false;
            }

            DiagnosticLog.Debug(
                $"[CLIENT REMOTE BATTLE RECONCILE] Clear battleId={battleId} " +
                $"ageSec={(now - evidence.endTime).TotalSeconds:F1} " +
                $"firstSeenAgeSec={(now - evidence.startTime).TotalSeconds:F1} " +
                $"lastEvidence={evidence.label} " +
                $"trackedParties={string.Join(",", trackedPartyIds)} " +
                $"reason=stale-no-fresh-host-evidence");
            // The local takeover freeze is released without an AI rethink. Lifecycle state is
            // cleared while release tombstones are kept, and membership is removed last.
            ReleaseClientTakeoverLocalFreeze(
                battleId,
                "stale-remote-battle-reconcile",
                requestRethink: false);
            ClearRemoteBattleLifecycleState(battleId, preserveReleaseTombstones: true);
            BattleMembership.RemoveBattle(battleId);
            reason = "cleared";
            return true;
        }

        /// <summary>
        /// Adopts the first pending adoption, in dictionary order, whose participants overlap the
        /// new local map event's mobile party ids, and returns true after it. Membership is moved
        /// first, and metadata and frozen-party battle ids follow only if that move succeeded. The
        /// adoption is removed and its old result dropped either way.
        /// </summary>
        private bool TryAdoptPendingRemoteBattleIntoLocal(MapEvent mapEvent, uint newBattleId)
        {
            if (_pendingBattleAdoptions.Count == 0 || mapEvent == null)
            {
                return false;
            }

            // Non-mobile and id-less involved parties are filtered out, so only mobile party
            // string ids are compared against ParticipantIds.
            HashSet<string> localPartyIds = mapEvent.InvolvedParties.Select(p => p?.MobileParty?.StringId).Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
            foreach (var kvp in _pendingBattleAdoptions.ToList())
            {
                if (!kvp.Value.ParticipantIds.Overlaps(localPartyIds))
                {
                    continue;
                }

                bool moved = BattleMembership.MoveBattle(kvp.Key, newBattleId);
                if (moved)
                {
                    MoveBattleMetadata(kvp.Key, newBattleId);
                    UpdateTrackedFrozenPartyBattleIds(kvp.Key, newBattleId, kvp.Value.ParticipantIds);
                    DiagnosticLog.Info($"[BATTLE ADOPT] TransferBattleTracking oldBattle={kvp.Key} newBattle={newBattleId} parties={string.Join(",", kvp.Value.ParticipantIds)}");
                }

                _pendingBattleAdoptions.Remove(kvp.Key);
                DiagnosticLog.Debug($"[BATTLE ADOPT] AdoptRemoteBattleIntoLocalBattle oldBattle={kvp.Key} newBattle={newBattleId} kind={kvp.Value.Session} moved={moved}");
                DropSupersededRemoteBattleResult(kvp.Key, newBattleId, moved, "adopted-into-local-battle");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The client counts a manifest it received within ClientRemoteHostBattleManifestMaxAge;
        /// the host counts a party whose battle it is still rebroadcasting manifests for.
        /// </summary>
        private bool HasFreshManifestForParty(string partyId, DateTime now)
        {
            // A null or empty id never counts as having a fresh manifest.
            if (string.IsNullOrEmpty(partyId))
            {
                return false;
            }

            // The received-manifest dictionary is checked first. A stale or absent manifest falls
            // through to the host-side membership lookup below.
            if (_clientRemoteHostBattleManifestByPartyId.TryGetValue(partyId, out var manifest) &&
                now - manifest.Time <= ClientRemoteHostBattleManifestMaxAge)
            {
                return true;
            }

            return BattleMembership.GetBattlesOf(partyId).Any(_nextHostAiBattleManifestRefreshUtc.ContainsKey);
        }

        /// <summary>
        /// Builds the evidence entry for one party on one side, or a default entry (no party id)
        /// when the party is missing, inactive, the player's own, a ghost or a co-op party.
        /// </summary>
        private static HostAiEventEvidenceEntry BuildHostAiEventEvidenceEntryForParty(
            MapEvent mapEvent,
            MapEventSide side,
            MobileParty party)
        {
            if (mapEvent == null || side == null || party == null || string.IsNullOrEmpty(party.StringId) ||
                party == MobileParty.MainParty || party.IsMainParty ||
                CoopSession.GhostPartyIds.Contains(party.StringId) ||
                party.PartyComponent is CoopPartyComponent || !party.IsActive || party.Party == null || !party.Party.IsActive)
            {
                return default;
            }

            // BattleId is 0 when no behavior instance exists or the map event is not tracked. Both
            // distances are -1 when their target party is missing or inactive, and that pushes the
            // entry to the end of the send order.
            return new HostAiEventEvidenceEntry
            {
                PartyId = party.StringId,
                LeaderHeroId = global::Authority.PartyIdResolver.ResolveLeaderHeroId(party),
                EventType = (byte)mapEvent.EventType,
                Side = (byte)side.MissionSide,
                SettlementId = GetBattleStartSettlementId(mapEvent),
                BattleId = Instance != null && Instance.TryGetTrackedBattleId(mapEvent, out uint battleId) ? battleId : 0u,
                X = party.Position.X,
                Y = party.Position.Y,
                DistanceToHostPlayer = DistanceToParty(party, MobileParty.MainParty),
                DistanceToClientPlayer = DistanceToParty(party, CoopCampaignBehavior.Instance?.RemoteGhostParty)
            };
        }

        /// <summary>
        /// Carries the per-battle side, type and player records of an adopted remote battle over to
        /// the local battle id.
        /// </summary>
        private void MoveBattleMetadata(uint oldBattleId, uint newBattleId)
        {
            MoveBattleEntry(_battleAttackerPartyIds, oldBattleId, newBattleId);
            MoveBattleEntry(_battleDefenderPartyIds, oldBattleId, newBattleId);
            MoveBattleEntry(_battleTypesById, oldBattleId, newBattleId);
            MoveBattleEntry(_battlePlayerPartyIds, oldBattleId, newBattleId);
            // The client evidence record also moves, so the reconciler sees the original start and
            // end times under the new id.
            MoveBattleEntry(_clientRemoteBattleEvidenceById, oldBattleId, newBattleId);
        }

        /// <summary>
        /// Does nothing when the old id is absent. When it is present, any existing value under the
        /// new id is overwritten. Example: {7:A, 9:B} moved from 7 to 9 becomes {9:A}.
        /// </summary>
        private static void MoveBattleEntry<T>(Dictionary<uint, T> entries, uint oldBattleId, uint newBattleId)
        {
            if (entries.TryGetValue(oldBattleId, out T value))
            {
                entries.Remove(oldBattleId);
                entries[newBattleId] = value;
            }
        }

        /// <summary>
        /// The remote battle now lives on as the local battle, so its pending result is dropped and
        /// its id kept as released. Membership that did not move is removed with it.
        /// </summary>
        private void DropSupersededRemoteBattleResult(uint oldBattleId, uint newBattleId, bool moved, string reason)
        {
            // Read before the lifecycle clear below removes it, so the log can report whether a
            // result existed.
            bool hadResult = _pendingResults.ContainsKey(oldBattleId);
            ClearRemoteBattleLifecycleState(oldBattleId, preserveReleaseTombstones: true);
            // After a successful move, membership already sits under the new id. Only a failed
            // move leaves old membership that must be removed here.
            if (!moved)
            {
                BattleMembership.RemoveBattle(oldBattleId);
            }

            DiagnosticLog.Info(
                $"[BATTLE ADOPT] DropSupersededRemoteBattleResult oldBattle={oldBattleId} newBattle={newBattleId} " +
                $"moved={moved} hadResult={hadResult} reason={reason}");
        }

        /// <summary>
        /// Drops every battle adoption still waiting for a local map event, for a session reset or
        /// a resync load.
        /// </summary>
        internal void ClearPendingBattleAdoptions()
        {
            // The count is taken before clearing, so nothing is logged when there were no
            // adoptions.
            int cleared = _pendingBattleAdoptions.Count;
            _pendingBattleAdoptions.Clear();
            if (cleared > 0)
            {
                DiagnosticLog.Info($"[BATTLE ADOPT] ClearPendingBattleAdoptions cleared={cleared}");
            }
        }
    }
}
