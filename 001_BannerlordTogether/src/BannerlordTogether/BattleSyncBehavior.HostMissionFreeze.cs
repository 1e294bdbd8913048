/*
 * Keeps multiplayer battle state consistent between host and client on the campaign map. On the
 * host, while a mission runs, it keeps a set of map parties frozen, rebuilt from the player's map
 * event every tick. It also re-sends host AI battle manifests on a timer. On the client, it turns
 * manifest-backed party clicks into battle takeovers, gates re-entry into battles awaiting
 * adoption, and can drop stale host-authority battle tracking. RegisterEvents must run first: it
 * sets the static Instance that the static accessors read and subscribes OnTick. OnTick drives the
 * periodic work in a fixed order over shared dictionaries and sets such as
 * _remoteAuthorityBattles, _pendingBattleAdoptions and BattleMembership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.ViewModelCollection.MobilePartyTracker;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.SaveSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Client-only check that stops tracking a host-authority battle when host map sync for a
        /// party arrives and nothing shows the battle is still live. The gates run in order and the
        /// first one that fails returns false with a reason string. It returns true only after
        /// releasing the local freeze, clearing the battle's lifecycle state and removing its
        /// membership.
        /// </summary>
        internal bool TryEmergencyReleaseClientRemoteAuthorityBattleTracking(
            string partyId,
            string source,
            double suppressedSeconds,
            out uint battleId,
            out string reason)
        {
            // Gates before the candidate search return with battleId 0. Gates after it return
            // false with battleId still holding the matched battle, so callers should read it
            // together with reason.
            battleId = 0;
            reason = string.Empty;

            if (!CoopSession.IsClient)
            {
                reason = "not-client";
                return false;
            }

            var sourceAllowed =
                string.Equals(source, "AiPosition", StringComparison.Ordinal)
                || string.Equals(source, "PartyMapSync", StringComparison.Ordinal);
            if (!sourceAllowed)
            {
                reason = "not-host-free-map-sync";
                return false;
            }

            // PartyMapSync skips the delay, but AiPosition must have been suppressed for at least
            // ClientRemoteAuthorityEmergencyReleaseDelay. For example, AiPosition with 2.5 s below
            // that delay yields "delay-not-met suppressedSec=2.5".
            if (!string.Equals(source, "PartyMapSync", StringComparison.Ordinal) &&
                suppressedSeconds < ClientRemoteAuthorityEmergencyReleaseDelay.TotalSeconds)
            {
                reason = "delay-not-met suppressedSec=" + suppressedSeconds.ToString("F1");
                return false;
            }

            // Id 0 is dropped and the rest are sorted highest first. If the party is in
            // remote-authority battles 3 and 7, battle 7 is chosen.
            var candidateBattleIds = BattleMembership.GetBattlesOf(partyId)
                .Where(id => id != 0)
                .OrderByDescending(id => id)
                .ToArray();

            // FirstOrDefault returns 0 when no candidate is a remote-authority battle, and that 0
            // is the "nothing to release" signal checked next.
            battleId = candidateBattleIds.FirstOrDefault(id => _remoteAuthorityBattles.Contains(id));
            if (battleId == 0)
            {
                reason = "no-active-remote-authority trackedBattleIds=" +
                         string.Join(",", candidateBattleIds);
                return false;
            }

            var hasPendingResult = _pendingResults.ContainsKey(battleId);
            var hasReceivedEnd = _receivedBattleEnds.Contains(battleId);
            var hasPendingAdoption = _pendingBattleAdoptions.ContainsKey(battleId);
            var playerInvolved = _playerInvolvedRemoteBattles.Contains(battleId);
            // A pending result, a received end, a pending adoption or player involvement each
            // blocks release. The reason lists all four flags so the blocking one is visible in
            // logs.
            if (hasPendingResult || hasReceivedEnd || hasPendingAdoption || playerInvolved)
            {
                reason = "active-lifecycle pendingResult=" + hasPendingResult +
                         " receivedEnd=" + hasReceivedEnd +
                         " pendingAdoption=" + hasPendingAdoption +
                         " playerInvolved=" + playerInvolved;
                return false;
            }

            // Blank ids and duplicates are removed, so the count used in the success reason is a
            // count of distinct parties.
            var trackedParties = BattleMembership.GetPartiesOf(battleId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (trackedParties.Length == 0)
            {
                reason = "no-tracked-parties";
                return false;
            }

            // Any tracked party that is locally inside a map event, or on a map event side, blocks
            // release. Parties that cannot be found locally pass this check.
            foreach (var trackedPartyId in trackedParties)
            {
                var trackedParty = FindMobilePartyById(trackedPartyId);
                if (trackedParty?.MapEvent != null || trackedParty?.Party?.MapEventSide != null)
                {
                    reason = "local-map-event-active party=" + trackedPartyId;
                    return false;
                }
            }

            // Out parameters cannot be captured inside lambdas in C#, so the id is copied into a
            // local for the Where filters below.
            var releaseBattleId = battleId;
            var evidenceTime = DateTime.UtcNow;

            // A manifest counts only if it names this same battle and is no older than
            // ClientRemoteHostBattleManifestMaxAge when measured against one shared timestamp.
            var freshManifestParties = trackedParties
                .Where(trackedPartyId =>
                    _clientRemoteHostBattleManifestByPartyId.TryGetValue(trackedPartyId, out var manifest) &&
                    manifest.Id == releaseBattleId &&
                    (evidenceTime - manifest.Time) <= ClientRemoteHostBattleManifestMaxAge)
                .ToArray();
            if (freshManifestParties.Length > 0)
            {
                reason = "fresh-manifest parties=" + string.Join(",", freshManifestParties);
                return false;
            }

            // Host AI event evidence uses the same age limit. Per the helper below, evidence
            // carrying battle id 0 also counts as matching this battle.
            var freshHostAiEventParties = trackedParties
                .Where(trackedPartyId => HasFreshClientRemoteHostAiEventEvidence(
                    trackedPartyId,
                    releaseBattleId,
                    ClientRemoteHostBattleManifestMaxAge))
                .ToArray();
            if (freshHostAiEventParties.Length > 0)
            {
                reason = "fresh-host-ai-event-evidence parties=" + string.Join(",", freshHostAiEventParties);
                return false;
            }

            DiagnosticLog.Log(
                $"[CLIENT AISYNC EMERGENCY] RemoteBattleTrackingRelease battleId={battleId} " +
                $"triggerParty={partyId} source={source} suppressedSec={suppressedSeconds:F1} " +
                "trackedParties=" + string.Join(",", trackedParties) +
                " reason=host-free-map-sync-without-fresh-battle-evidence");

            // Teardown order: release the freeze without requesting a rethink, clear lifecycle
            // state while keeping release tombstones, and only then drop the battle from
            // membership.
            ReleaseClientTakeoverLocalFreeze(
                battleId,
                "emergency-host-free-map-sync",
                requestRethink: false);
            ClearRemoteBattleLifecycleState(battleId, preserveReleaseTombstones: true);
            BattleMembership.RemoveBattle(battleId);

            reason = "emergency-release suppressedSec=" + suppressedSeconds.ToString("F1") +
                     " trackedParties=" + trackedParties.Length;
            return true;
        }

        /// <summary>
        /// Collects side, faction and mode facts about the main party and the candidate party, then
        /// delegates the verdict to MergeDecider. otherIsAttacker and otherIsDefender come from
        /// whether the main party's id appears in this battle's attacker or defender list. The two
        /// candidate flags come from whether other's id appears in those lists.
        /// </summary>
        internal MergeDecision DecideTrackedEncounterMerge(
            MobileParty other,
            uint battleId,
            bool tracked,
            bool isRemoteAuthorityBattle,
            bool isPlayerInvolvedRemoteBattle,
            bool isClientTakeoverBattle)
        {
            var otherIsAttacker = false;
            var otherIsDefender = false;
            var candidateFriendlyToMain = false;
            var candidateHostileToMain = false;
            // A missing side list yields null, and "== true" turns that into false. A main party
            // without an id leaves both flags false.
            if (!string.IsNullOrEmpty(MobileParty.MainParty?.StringId))
            {
                _battleAttackerPartyIds.TryGetValue(battleId, out var attackerPartyIds);
                _battleDefenderPartyIds.TryGetValue(battleId, out var defenderPartyIds);
                otherIsAttacker = attackerPartyIds?.Contains(MobileParty.MainParty.StringId) == true;
                otherIsDefender = defenderPartyIds?.Contains(MobileParty.MainParty.StringId) == true;
            }

            if (!string.IsNullOrEmpty(other?.StringId))
            {
                _battleAttackerPartyIds.TryGetValue(battleId, out var attackerPartyIds);
                _battleDefenderPartyIds.TryGetValue(battleId, out var defenderPartyIds);
                candidateFriendlyToMain = attackerPartyIds?.Contains(other.StringId) == true;
                candidateHostileToMain = defenderPartyIds?.Contains(other.StringId) == true;
            }

            // War is only reported when both factions are non-null; otherwise the flag is false.
            var mainPartyAtWar =
                MobileParty.MainParty?.MapFaction != null &&
                other?.MapFaction != null &&
                MobileParty.MainParty.MapFaction.IsAtWarWith(other.MapFaction);
            // With no ClanModeSyncBehavior instance the mode falls back to ScopeKind.Value0. The
            // struct is passed to Decide by "in" reference.
            var decisionInput = new MergeFacts(
                CoopSession.IsHost,
                CoopSession.IsClient,
                tracked,
                isRemoteAuthorityBattle,
                isPlayerInvolvedRemoteBattle,
                isClientTakeoverBattle,
                otherIsAttacker,
                otherIsDefender,
                candidateFriendlyToMain,
                candidateHostileToMain,
                mainPartyAtWar,
                ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0);
            return MergeDecider.Decide(in decisionInput);
        }

        public bool IsInitiatingClientBattle => _isInitiatingClientBattle;

        /// <summary>
        /// Client handler for interacting with a party that has a host battle manifest. It checks
        /// that the manifest is fresh and that its battle is still remote-authority and not
        /// finalized. Raid manifests go to a message-only handler; every other battle type
        /// registers membership and starts a takeover.
        /// </summary>
        internal bool TryInitiateClientBattleTakeoverFromRemoteManifest(MobileParty other)
        {
            if (!CoopSession.IsClient || other == null || other == MobileParty.MainParty)
            {
                return false;
            }

            if (!_clientRemoteHostBattleManifestByPartyId.TryGetValue(
                    other.StringId,
                    out var manifest))
            {
                return false;
            }

            // A stale manifest is removed from the dictionary so later lookups for this party fail
            // at the first step instead of repeating the age check.
            var age = DateTime.UtcNow - manifest.Time;
            if (age > ClientRemoteHostBattleManifestMaxAge)
            {
                _clientRemoteHostBattleManifestByPartyId.Remove(other.StringId);
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Manifest click ignored party={other.StringId} " +
                    $"battleId={manifest.Id} reason=stale ageSec={age.TotalSeconds:F1}");
                return false;
            }

            if (!_remoteAuthorityBattles.Contains(manifest.Id) ||
                _finalizedRemoteBattles.Contains(manifest.Id))
            {
                DiagnosticLog.Log(
                    $"[CLIENT TAKEOVER] Manifest click ignored party={other.StringId} " +
                    $"battleId={manifest.Id} remoteAuth={_remoteAuthorityBattles.Contains(manifest.Id)} " +
                    $"finalized={_finalizedRemoteBattles.Contains(manifest.Id)}");
                return false;
            }

            // The manifest stores the battle type as a byte, so Raid is cast for comparison. Raids
            // return the handler's true result even though no takeover starts.
            if (manifest.Kind == (byte)MapEvent.BattleTypes.Raid)
            {
                return HandleClientRemoteHostRaidEvidenceClick(other, manifest, age);
            }

            // Membership is added only when the party is not already recorded in the manifest's
            // battle, so the takeover below finds it there.
            if (!BattleMembership.GetBattlesOf(other.StringId).Contains(manifest.Id))
            {
                BattleMembership.AddParty(manifest.Id, other);
            }

            DiagnosticLog.Log(
                $"[CLIENT TAKEOVER] Manifest click route party={other.StringId} " +
                $"battleId={manifest.Id} battleType={DescribeBattleStartType(manifest.Kind)} ageSec={age.TotalSeconds:F1}");
            return InitiateClientBattleTakeover(manifest.Id, other);
        }

        /// <summary>
        /// Logs the gated raid click and shows a yellow on-screen notice naming the party and
        /// settlement. When Tag is blank the text falls back to "a village". It returns true
        /// whenever the caller is a client and the party is non-null, marking the click as handled.
        /// </summary>
        private bool HandleClientRemoteHostRaidEvidenceClick(
            MobileParty other,
            BattleManifest manifest,
            TimeSpan age)
        {
            if (!CoopSession.IsClient || other == null)
            {
                return false;
            }

            var settlementName = string.IsNullOrWhiteSpace(manifest.Tag)
                ? "a village"
                : manifest.Tag;
            DiagnosticLog.Log(
                $"[CLIENT RAID EVIDENCE] Manifest click gated party={other.StringId} " +
                $"battleId={manifest.Id} settlement={ValueOrNone(manifest.Tag)} " +
                $"ageSec={age.TotalSeconds:F1} reason=host-ai-raid-no-client-native-raid");
            InformationManager.DisplayMessage(new InformationMessage(
                $"[BT RAID] Host reports {other.Name} is raiding {settlementName}. Client-side AI raid joining is waiting for host authority.",
                Colors.Yellow));
            return true;
        }

        /// <summary>
        /// Decides whether an encounter between the main party and another party may enter a battle
        /// awaiting adoption. Only the first adoption whose DeadHeroIds contains the other party's
        /// id is used. Adoption entries must be reference types, because their counters are changed
        /// through kvp.Value, so the counts persist across calls.
        /// </summary>
        internal bool TryConsumeTrackedBattleAdoptionEncounter(
            MobileParty attacker,
            MobileParty defender,
            out uint battleId,
            out string otherPartyId,
            out bool blockedReentry)
        {
            battleId = 0;
            otherPartyId = string.Empty;
            blockedReentry = false;

            // If both sides are the main party, the defender is taken as the other party. If
            // neither side is the main party, nothing matches.
            MobileParty otherParty = null;
            if (attacker?.IsMainParty == true)
            {
                otherParty = defender;
            }
            else if (defender?.IsMainParty == true)
            {
                otherParty = attacker;
            }

            if (otherParty == null)
            {
                return false;
            }

            foreach (var kvp in _pendingBattleAdoptions)
            {
                if (!kvp.Value.DeadHeroIds.Contains(otherParty.StringId))
                {
                    continue;
                }

                battleId = kvp.Key;
                otherPartyId = otherParty.StringId;

                // The first entry (RoundCount 0) is always allowed. Later entries are allowed only
                // while Session is 0 and LastRound is above 0; each one moves a unit from
                // LastRound into RoundCount. For example, starting at RoundCount 1 and LastRound
                // 2, two re-entries succeed (ending at 3 and 0) and the third raises TurnCount and
                // is blocked.
                if (kvp.Value.RoundCount > 0)
                {
                    if (kvp.Value.Session == 0 &&
                        kvp.Value.LastRound > 0)
                    {
                        kvp.Value.LastRound--;
                        kvp.Value.RoundCount++;
                        kvp.Value.EndTime = DateTime.UtcNow;

                        DiagnosticLog.LogVerbose(
                            $"[BATTLE ADOPT] AllowTrackedBattleAdoptionJoinSurfaceReentry battleId={battleId} " +
                            $"other={otherPartyId} " +
                            $"allowed={kvp.Value.RoundCount} reentryRemaining={kvp.Value.LastRound}");

                        return true;
                    }

                    kvp.Value.TurnCount++;
                    blockedReentry = true;
                    DiagnosticLog.LogVerbose(
                        $"[BATTLE ADOPT] BlockTrackedBattleAdoptionReentry battleId={battleId} " +
                        $"other={otherPartyId} " +
                        $"allowed={kvp.Value.RoundCount} blocked={kvp.Value.TurnCount}");
                    return false;
                }

                kvp.Value.RoundCount++;
                kvp.Value.EndTime = DateTime.UtcNow;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Host-only counterpart for a pending ghost merge. Only the single battle id in
        /// _pendingGhostMergeBattleId is checked, and the result is true when the non-main party is
        /// a member of that battle.
        /// </summary>
        internal bool TryGetPendingHostTakeoverEncounter(
            MobileParty attacker,
            MobileParty defender,
            out uint battleId,
            out string otherPartyId)
        {
            battleId = 0;
            otherPartyId = string.Empty;

            if (!CoopSession.IsHost || _pendingGhostMergeBattleId == 0)
            {
                return false;
            }

            MobileParty otherParty = null;
            if (attacker?.IsMainParty == true)
            {
                otherParty = defender;
            }
            else if (defender?.IsMainParty == true)
            {
                otherParty = attacker;
            }

            if (otherParty == null)
            {
                return false;
            }

            var candidateBattleId = _pendingGhostMergeBattleId;
            if (!BattleMembership.GetPartiesOf(candidateBattleId).Any(id => id == otherParty.StringId))
            {
                return false;
            }

            battleId = candidateBattleId;
            otherPartyId = otherParty.StringId;
            return true;
        }

        /// <summary>
        /// Allows a party to join only the player's map event, and only when some pending adoption
        /// lists the party among its ParticipantIds. Null inputs or an empty pending set return
        /// false.
        /// </summary>
        internal bool ShouldAllowPendingAdoptionJoin(MapEvent mapEvent, MobileParty party)
        {
            if (mapEvent == null || party == null)
            {
                return false;
            }

            if (!mapEvent.IsPlayerMapEvent)
            {
                return false;
            }

            foreach (var pending in _pendingBattleAdoptions.Values)
            {
                if (pending.ParticipantIds.Contains(party.StringId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the campaign encounter model's joining radius. It falls back to
        /// DefaultFreezeNearGhostRadius when there is no campaign, model set or encounter model.
        /// </summary>
        private static float GetFreezeNearGhostRadius()
        {
            var encounterModel = Campaign.Current?.Models?.EncounterModel;
            return encounterModel?.GetEncounterJoiningRadius
                ?? DefaultFreezeNearGhostRadius;
        }


        /// <summary>
        /// Subscriptions depend on the session role at registration time, so CoopSession must
        /// already know whether this is host or client. _battleSequence starts at 0 on the host and
        /// 1 on the client.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            _battleSequence = CoopSession.IsHost ? 0u : 1u;

            CampaignEvents.MapEventStarted.AddNonSerializedListener(this, OnMapEventStarted);
            CampaignEvents.MapEventEnded.AddNonSerializedListener(this, OnMapEventEnded);
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);

            if (CoopSession.IsClient)
            {
                CampaignEvents.MobilePartyCreated.AddNonSerializedListener(this, OnClientMobilePartyCreated);
                CampaignEvents.MobilePartyDestroyed.AddNonSerializedListener(this, OnClientMobilePartyDestroyed);
            }

            if (CoopSession.IsHost)
            {
                CampaignEvents.OnCollectLootsItemsEvent.AddNonSerializedListener(this, OnCollectGhostLootItems);
            }
        }

        /// <summary>
        /// The body is empty, so this behavior writes nothing into the campaign save and all of its
        /// state exists only in memory.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// These static accessors read through Instance and return false, "none" or 0 when no
        /// behavior is registered. The frozen-party checks also return false on a client.
        /// </summary>
        internal static bool IsHostMissionFreezeActive()
        {
            return CoopSession.IsHost && Instance?._hostMissionFreezeActive == true;
        }

        internal static bool IsHostMissionFrozenParty(MobileParty party)
        {
            return party != null && IsHostMissionFrozenPartyId(party.StringId);
        }

        internal static bool IsHostMissionFrozenPartyId(string partyId)
        {
            return !string.IsNullOrEmpty(partyId) && CoopSession.IsHost &&
                   Instance?._hostMissionFrozenPartyIds.Contains(partyId) == true;
        }

        internal static string GetHostMissionFreezeKind()
        {
            return Instance?._hostMissionFreezeKind ?? "none";
        }

        internal static string GetHostMissionFreezeMapEventId()
        {
            return Instance?._hostMissionFreezeMapEventId ?? "none";
        }

        internal static int GetHostMissionFrozenPartyCount()
        {
            return Instance?._hostMissionFrozenPartyIds.Count ?? 0;
        }

        /// <summary>
        /// Per-frame driver. The host mission freeze is refreshed first, then telemetry, evidence
        /// and encounter state, then timed grace and hold releases, role-specific watchdogs, and
        /// finally the pending battle queue.
        /// </summary>
        private void OnTick(float dt)
        {
            var now = DateTime.UtcNow;
            RefreshHostMissionFreeze();
            FlushQueuedTakeoverTelemetry();
            TickClientMergedFieldBattleWaitPanel(now);
            FlushPendingLocalBattleStarts();
            RefreshHostAiBattleManifests(now);
            RefreshHostAiEventEvidence(now);
            ProcessHostVillageBattlePendingContext(now);
            SyncEncounterHold();
            TryConsumePendingGhostMergeOnActivePlayerMapEvent("Tick");
            SyncHeroCaptivityDeltas(dt);
            Patches.DeferredBattleSensitiveKingdomChangeHelper.FlushDeferredEffectsIfSafe();

            if (CoopSession.IsHost && _peaceGraceExpiry.Count > 0 && Campaign.Current != null)
            {
                // Iterates a snapshot because entries may be removed inside the loop. An expired
                // grace whose party no longer exists has both its expiry and its ignore reason
                // dropped directly.
                foreach (var kvp in _peaceGraceExpiry.ToList())
                {
                    if (CampaignTime.Now >= kvp.Value)
                    {
                        var party = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == kvp.Key);
                        if (party != null)
                        {
                            SetIgnore(party, IgnoreReason.Verified, false);
                        }
                        else
                        {
                            _peaceGraceExpiry.Remove(kvp.Key);
                            _ignoreReasons.Remove(kvp.Key);
                        }
                    }
                }
            }

            // A pending ghost peace grace is applied once the ghost party exists, then removed. If
            // its expiry passes first, it is dropped without being applied.
            if (CoopSession.IsHost && _pendingHostGhostPeaceGraceUntilUtc.Count > 0)
            {
                var pendingGhostPeaceExpiries = _pendingHostGhostPeaceGraceUntilUtc.ToList();
                foreach (var kvp in pendingGhostPeaceExpiries)
                {
                    if (now >= kvp.Value)
                    {
                        _pendingHostGhostPeaceGraceUntilUtc.Remove(kvp.Key);
                        continue;
                    }

                    var ghost = FindGhostParty(kvp.Key);
                    if (ghost != null)
                    {
                        SetIgnore(ghost, IgnoreReason.Verified, true);
                        _pendingHostGhostPeaceGraceUntilUtc.Remove(kvp.Key);
                        DiagnosticLog.Log(
                            $"[HOST] Applied pending ghost peace grace playerPartyId={kvp.Key} ghost={ghost.StringId}");
                    }
                }
            }

            ExpirePendingGhostSallyOutRequests(now);

            ProcessPendingBattleAdoptions(now);
            ProcessHostClientTakeoverFreezeWatchdog(now);

            ProcessPendingRemoteBattleFinalizations();
            // DateTime.MinValue means no release is scheduled. After the held parties are
            // released, the deadline is reset to that value so the release runs only once.
            if (CoopSession.IsHost &&
                _heldChasers.Count > 0 &&
                _heldChasersReleaseAtUtc != DateTime.MinValue &&
                now >= _heldChasersReleaseAtUtc)
            {
                ReleaseHeldChasers("grace-expire");
                _heldChasersReleaseAtUtc = DateTime.MinValue;
            }
            if (_localEncounterHeldPartyIds.Count > 0 &&
                _localEncounterHeldReleaseAtUtc != DateTime.MinValue &&
                now >= _localEncounterHeldReleaseAtUtc)
            {
                ReleaseLocalEncounterHeldParties("grace-expire");
                _localEncounterHeldReleaseAtUtc = DateTime.MinValue;
            }

            ProcessBlockedEncounterCooldowns();
            if (CoopSession.IsClient)
            {
                ProcessClientRemoteBattleReconciler(now);
                ProcessClientDeferredCleanup();
                ProcessPendingClientEncounterRequests(now);
                ProcessQuarantinedLordShellWatchdog();
                ProcessClientVillageInterruptReleaseGuards(now);
                ExpireClientRecentCaptivityCaptorGrace(now);
                TrackClientLocalTakeoverMissionPresence();
                LogClientLocalTakeoverAfterReturnToMap();
            }
            if (CoopSession.IsHost)
            {
                ProcessTrackedFrozenPartyWatchdog();
            }

            if (_pending.Count == 0)
            {
                return;
            }

            if (Campaign.Current == null)
            {
                return;
            }

            // Keys are snapshotted because entries are removed during the loop. An entry's
            // Timestamp acts as its deadline: once now reaches it, the entry is dropped
            // unresolved.
            foreach (var battleId in _pending.Keys.ToList())
            {
                var entry = _pending[battleId];
                if (now >= entry.Timestamp)
                {
                    _pending.Remove(battleId);
                    continue;
                }

                // A resolved entry is removed; an unresolved one is written back under its key and
                // retried on the next tick.
                if (TryResolvePending(battleId, entry))
                {
                    _pending.Remove(battleId);
                }
                else
                {
                    _pending[battleId] = entry;
                }
            }
        }

        /// <summary>
        /// Host-only. While a mission is running, it makes the frozen-party set match the targets
        /// built from the player's map event, records the freeze kind and ids, throttles the log,
        /// and tells siege sync to invalidate settlement targets. Once no mission is running, the
        /// whole freeze is released.
        /// </summary>
        private void RefreshHostMissionFreeze()
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            // wasActive is true when no freeze was active before this call, and it selects the
            // Enter label used for the settlement invalidation below.
            var wasActive = !_hostMissionFreezeActive;
            var missionActive = Mission.Current != null;
            var playerMapEvent = TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent;
            if (!missionActive)
            {
                ReleaseHostMissionFreeze("mission-ended");
                return;
            }

            var kind = GetHostMissionFreezeKind(playerMapEvent);
            var mapEventId = playerMapEvent?.StringId ?? "none";
            var settlementId = TryGetHostSettlementBattleWindowSettlementId(out var missionSettlementId)
                ? missionSettlementId
                : string.Empty;
            // The target set is rebuilt every tick and compared with the frozen set. With frozen
            // {a,b} and target {b,c}, a is released, c is frozen, and b is left untouched.
            var targetPartyIds = BuildHostMissionFreezeTargetPartyIds(playerMapEvent);
            if (!_hostMissionFreezeActive)
            {
                _hostMissionFreezeActive = true;
                _hostMissionFreezeKind = kind;
                _hostMissionFreezeMapEventId = mapEventId;
                _hostMissionFreezeSettlementId = settlementId;
                DiagnosticLog.Log(
                    $"[HOST MISSION FREEZE] enter kind={kind} activeState={GetActiveStateName()} " +
                    $"playerMapEvent={mapEventId} frozenCount={targetPartyIds.Count}");
            }
            else
            {
                // A refresh is logged when the kind, map event id or frozen set changes, or when
                // HostMissionFreezeRefreshLogIntervalSeconds have passed since the last refresh
                // log.
                var shouldLogRefresh =
                    !string.Equals(_hostMissionFreezeKind, kind, StringComparison.Ordinal) ||
                    !string.Equals(_hostMissionFreezeMapEventId, mapEventId, StringComparison.Ordinal) ||
                    !_hostMissionFrozenPartyIds.SetEquals(targetPartyIds) ||
                    (DateTime.UtcNow - _hostMissionFreezeLastRefreshLogUtc).TotalSeconds >= HostMissionFreezeRefreshLogIntervalSeconds;
                _hostMissionFreezeKind = kind;
                _hostMissionFreezeMapEventId = mapEventId;
                _hostMissionFreezeSettlementId = settlementId;
                if (shouldLogRefresh)
                {
                    DiagnosticLog.Log(
                        $"[HOST MISSION FREEZE] refresh kind={kind} activeState={GetActiveStateName()} " +
                        $"playerMapEvent={mapEventId} frozenCount={targetPartyIds.Count}");
                    _hostMissionFreezeLastRefreshLogUtc = DateTime.UtcNow;
                }
            }

            // A snapshot is needed because ids are removed from the set inside this loop. Each
            // party is released before it leaves the set.
            foreach (var partyId in _hostMissionFrozenPartyIds.ToList())
            {
                if (!targetPartyIds.Contains(partyId))
                {
                    ReleaseHostMissionFrozenParty(partyId, "refresh-remove");
                    _hostMissionFrozenPartyIds.Remove(partyId);
                }
            }

            foreach (var partyId in targetPartyIds)
            {
                if (!_hostMissionFrozenPartyIds.Contains(partyId))
                {
                    ApplyHostMissionFreezeToParty(partyId);
                    _hostMissionFrozenPartyIds.Add(partyId);
                }
            }

            // Settlement targets are invalidated on every tick that a settlement battle window is
            // known, not only when the freeze is entered.
            if (!string.IsNullOrEmpty(settlementId))
            {
                var invalidateReason = wasActive
                    ? "HostMissionFreezeEnter:" + kind
                    : "HostMissionFreezeRefresh:" + kind;
                SiegeSyncBehavior.Instance?.InvalidateHostFrozenSettlementTargets(settlementId, invalidateReason);
            }
        }

        /// <summary>
        /// A null map event is classed as non-battle. Siege assault, siege outside and sally-out
        /// are classed as siege, and everything else as battle.
        /// </summary>
        private static string GetHostMissionFreezeKind(TaleWorlds.CampaignSystem.MapEvents.MapEvent playerMapEvent)
        {
            if (playerMapEvent == null)
            {
                return "non-battle";
            }

            if (playerMapEvent.IsSiegeAssault || playerMapEvent.IsSiegeOutside || playerMapEvent.IsSallyOut)
            {
                return "siege";
            }

            return "battle";
        }

        /// <summary>
        /// Host re-sends a start manifest for each live AI battle that qualifies. A battle with no
        /// schedule entry is sent at once, and then not again until
        /// HostAiBattleManifestRefreshInterval has passed.
        /// </summary>
        private void RefreshHostAiBattleManifests(DateTime now)
        {
            if (!CoopSession.IsHost || Campaign.Current == null || _battleIds.Count == 0)
            {
                return;
            }

            // Schedule entries whose battle id no longer appears in _battleIds are pruned first,
            // so the schedule cannot outgrow the live battles.
            var staleBattleRefreshIds = _nextHostAiBattleManifestRefreshUtc.Keys
                .Where(battleId => !_battleIds.Values.Contains(battleId))
                .ToList();
            foreach (var battleId in staleBattleRefreshIds)
            {
                _nextHostAiBattleManifestRefreshUtc.Remove(battleId);
            }

            foreach (var kvp in _battleIds.ToList())
            {
                var mapEvent = kvp.Key;
                var battleId = kvp.Value;
                if (mapEvent == null || mapEvent.IsFinalized || !ShouldRefreshHostAiBattleManifest(mapEvent, battleId))
                {
                    continue;
                }

                if (_nextHostAiBattleManifestRefreshUtc.TryGetValue(battleId, out var nextRefresh) &&
                    now < nextRefresh)
                {
                    continue;
                }

                // The next deadline is stored before sending, so a send that takes effect later
                // still waits a full interval.
                _nextHostAiBattleManifestRefreshUtc[battleId] =
                    now + HostAiBattleManifestRefreshInterval;
                SendHostAiBattleManifest(mapEvent, battleId, "active-manifest-refresh");
            }
        }

        /// <summary>
        /// Only host, non-hidden field battles, sieges and siege-outside battles with a non-zero id
        /// qualify. Raids and other types are never refreshed here.
        /// </summary>
        private bool ShouldRefreshHostAiBattleManifest(MapEvent mapEvent, uint battleId)
        {
            if (!CoopSession.IsHost || mapEvent == null || battleId == 0)
            {
                return false;
            }

            if (ClassifyLocalConflictParticipation(mapEvent).IsHidden)
            {
                return false;
            }

            return mapEvent.EventType == MapEvent.BattleTypes.FieldBattle ||
                   mapEvent.EventType == MapEvent.BattleTypes.Siege ||
                   mapEvent.EventType == MapEvent.BattleTypes.SiegeOutside;
        }

        private void SendHostAiBattleManifest(MapEvent mapEvent, uint battleId, string source)
        {
            if (mapEvent == null)
            {
                return;
            }

            // The manifest marks host authority and no player involvement, and sends no siege
            // engines and zero preparation progress. Only the side party lists come from the live
            // map event.
            var pkt = new BattleStartPacket
            {
                BattleId = battleId,
                IsHostAuthority = true,
                IsPlayerInvolved = false,
                BattleType = (byte)mapEvent.EventType,
                SettlementId = GetBattleStartSettlementId(mapEvent),
                SiegeEngines = Array.Empty<SiegeEngineEntry>(),
                SiegePreparationProgress = 0f,
                AttackerParties = BuildPartyRefs(mapEvent.AttackerSide),
                DefenderParties = BuildPartyRefs(mapEvent.DefenderSide)
            };
            // The side party ids are recorded locally before the packet goes out, so local side
            // lookups match what clients receive.
            StoreBattleSidePartyIds(battleId, pkt.AttackerParties, pkt.DefenderParties);
            DiagnosticLog.LogVerbose(
                $"[HOST AI BATTLE MANIFEST] Send battleId={battleId} source={source} " +
                $"attackers={pkt.AttackerParties.Length} defenders={pkt.DefenderParties.Length}");
            SendBattleStart(pkt);
        }

        /// <summary>
        /// True when the host's AI event evidence for the party is no older than maxAge and names
        /// this battle, or names no battle at all.
        /// </summary>
        private bool HasFreshClientRemoteHostAiEventEvidence(string partyId, uint battleId, TimeSpan maxAge)
        {
            // A null or empty id, or a missing entry, returns false before the age is compared
            // with the current UTC time.
            return !string.IsNullOrEmpty(partyId) &&
                   _clientHostAiEventEvidenceByPartyId.TryGetValue(partyId, out var info) &&
                   (info.Evidence.BattleId == 0 || info.Evidence.BattleId == battleId) &&
                   DateTime.UtcNow - info.Time <= maxAge;
        }
    }
}
