/*
 * Keeps native lord hero parties on client campaigns in step with the host. The host watches lord
 * parties being created and destroyed. For each one it builds an upsert packet with position,
 * settlement and troop roster, then broadcasts it or sends it on request; destroyed parties
 * produce remove packets. Clients apply these packets by adopting, creating, updating or
 * destroying local parties, and queue them for retry on each tick while the map scene is missing
 * or a party is held by battle tracking. A full sync also replaces a client-side snapshot of the
 * host's lords, which later drives cleanup of local lord parties the host does not have. Both
 * sides share PartyRegistry as the hero-to-party binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TestCommands;

namespace BannerlordTogether
{
    /// <summary>
    /// First-pass host-authoritative sync for native lord hero parties and their roster state.
    /// This intentionally covers party shell + troop composition, not field-battle ownership.
    /// </summary>
    public class LordPartySyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set in RegisterEvents. The static helper IsPendingHostRemove reads host capture state
        /// through it, so it sees nothing until the behavior has registered.
        /// </summary>
        public static LordPartySyncBehavior Instance { get; private set; }

        /// <summary>
        /// Client retry queue keyed by hero id, with "" standing in for a null id. Only the newest
        /// upsert per hero is kept, and a later remove for the same hero deletes the entry.
        /// </summary>
        private readonly Dictionary<string, LordPartyUpsertPacket> _pendingUpserts =
            new Dictionary<string, LordPartyUpsertPacket>();
        /// <summary>
        /// Client retry queue for removes, keyed like the upsert queue. A later upsert for the same
        /// hero deletes the entry, so at most one of the two queues holds a packet for a hero after
        /// each handler runs.
        /// </summary>
        private readonly Dictionary<string, LordPartyRemovePacket> _pendingRemoves =
            new Dictionary<string, LordPartyRemovePacket>();
        /// <summary>
        /// Per-remove log state keyed by GetRemoveLogKey ("hero:" or "party:" prefix). It is
        /// created on the first deferral and consumed into a summary suffix once the remove finally
        /// resolves.
        /// </summary>
        private readonly Dictionary<string, DeferredRemoveLogState> _deferredRemoveLogStates =
            new Dictionary<string, DeferredRemoveLogState>();
        /// <summary>
        /// Holds "heroId:reason" keys so each kind of client failure is logged once per hero until
        /// a resync clears the set.
        /// </summary>
        private readonly HashSet<string> _loggedClientFailures = new HashSet<string>();
        /// <summary>
        /// Last log time per "source:partyId", used to limit [SYNCGUARD] lines to one every 5
        /// seconds for each pair.
        /// </summary>
        private readonly Dictionary<string, DateTime> _suppressedBattleSyncLogTimes =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// First time a mutation of a party was suppressed while it was battle-tracked or frozen
        /// but had no live map event. TryRecoverStaleLordBattleGuard uses it to measure the
        /// 2-second wait before clearing that membership.
        /// </summary>
        private readonly Dictionary<string, DateTime> _battleMutationSuppressedSinceUtc =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Last log time per "source:partyId:battleId" for preserved stale guards, throttled to one
        /// line every 10 seconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> _staleBattleGuardPreserveLogTimes =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Last log time per "partyId:decision:source" for skipped observed-only cleanups,
        /// throttled to one line every 5 seconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> _observedOnlyCleanupLogTimes =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Client-side earliest time the next repair request may go out, keyed by
        /// "hero|party|settlement".
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextClientFullSyncRequestUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Host-side earliest time the next repair reply may go out. The key also carries the peer
        /// id, so each client is throttled on its own.
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextHostFullSyncResponseUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Client snapshot of the host's lords: hero ids, party ids and the hero-to-party map. It
        /// is replaced wholesale by each full sync and then adjusted by single upserts and removes.
        /// </summary>
        private readonly HashSet<string> _authoritativeHostLordHeroIds =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _authoritativeHostLordPartyIds =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _authoritativeHostLordPartyIdByHeroId =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Stays false until the first full sync is applied. While false, AddAuthoritativeHostLord
        /// and RemoveAuthoritativeHostLord do nothing and observed-only cleanup never runs, so no
        /// local lord party is destroyed before the host list is known.
        /// </summary>
        private bool _hasAuthoritativeHostLordSnapshot;
        /// <summary>
        /// Host-side captures keyed by party id. While an entry exists, IsTrackedLordParty returns
        /// false for that party on the host, and BroadcastHostRemove prefers the captured hero id
        /// over resolving one from the party.
        /// </summary>
        private readonly Dictionary<string, PendingHostRemove> _pendingHostRemovesByPartyId =
            new Dictionary<string, PendingHostRemove>(StringComparer.Ordinal);
        /// <summary>
        /// Host time of the last sent remove per "hero|party". A second send for the same pair
        /// within 15 seconds is suppressed.
        /// </summary>
        private readonly Dictionary<string, DateTime> _hostRecentRemoveUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Client outcome of the last remove per "hero|party". HandleLordPartyRemove uses it to
        /// drop repeats within 15 seconds.
        /// </summary>
        private readonly Dictionary<string, ClientRemoveReceipt> _clientRemoveReceiptsByKey =
            new Dictionary<string, ClientRemoveReceipt>(StringComparer.Ordinal);
        private const double DeferredRemoveLogIntervalSeconds = 5.0;
        private const double SuppressedBattleSyncLogIntervalSeconds = 5.0;
        private const double StaleBattleGuardPreserveLogIntervalSeconds = 10.0;
        /// <summary>
        /// How long a stale battle guard must keep blocking a party before the client clears its
        /// battle membership.
        /// </summary>
        private const double StaleBattleGuardRecoveryDelaySeconds = 2.0;
        private const double ObservedOnlyCleanupLogIntervalSeconds = 5.0;
        private const double HostRemoveDedupWindowSeconds = 15.0;
        private const double ClientRemoveDedupWindowSeconds = 15.0;
        private const double LordPartyFullSyncRequestIntervalSeconds = 2.0;
        private const double LordPartyHostFullSyncResponseIntervalSeconds = 2.0;
        /// <summary>
        /// At most one full sync waits for the map. A newer one arriving before the map is ready
        /// replaces it.
        /// </summary>
        private LordPartyFullSyncPacket? _pendingFullSync;

        /// <summary>
        /// SuppressedSinceLog counts calls skipped since the last printed line and is reset on each
        /// print. SuppressedTotal counts every throttled call and is only reported when the remove
        /// resolves.
        /// </summary>
        private sealed class DeferredRemoveLogState
        {
            public string Reason = "";
            public DateTime FirstLoggedUtc;
            public DateTime LastLogUtc;
            public int SuppressedSinceLog;
            public int SuppressedTotal;
        }

        /// <summary>
        /// Hero and resolution path captured for a party before it is destroyed, used later when
        /// its remove is broadcast.
        /// </summary>
        private sealed class PendingHostRemove
        {
            public string PartyId = "";
            public string HeroId = "";
            public string ResolutionPath = "";
            public DateTime CapturedUtc;
        }

        /// <summary>
        /// Status is one of "deferred", "applied", "no-party", "ghost-skip" or "destroy-failed".
        /// Only the first four make a repeat remove count as a duplicate.
        /// </summary>
        private sealed class ClientRemoveReceipt
        {
            public string Status = "";
            public DateTime StatusUtc;
        }

        /// <summary>
        /// Hosts listen for party creation and destruction, and clients poll their queues on the
        /// campaign tick. Instance is set whatever the role, so a process that is neither host nor
        /// client registers no listeners but is still reachable.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            if (CoopSession.IsHost)
            {
                CampaignEvents.MobilePartyCreated.AddNonSerializedListener(this, OnMobilePartyCreated);
                CampaignEvents.MobilePartyDestroyed.AddNonSerializedListener(this, OnMobilePartyDestroyed);
            }

            if (CoopSession.IsClient)
            {
                CampaignEvents.TickEvent.AddNonSerializedListener(this, OnClientTick);
            }
        }

        /// <summary>
        /// Nothing is saved with the campaign; all state here is rebuilt from the network on each
        /// session.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// Seeds the registry first so the broadcast packets and the host's hero-to-party bindings
        /// agree. Parties whose packet cannot be built, such as those with no resolvable hero, are
        /// left out of the list.
        /// </summary>
        public void SendFullSync()
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
                return;

            SeedHostRegistryFromTrackedLordParties("SendFullSync", logSummary: true);

            // IsTrackedLordParty runs a second time inside BuildUpsertPacket, so the first Where
            // only avoids building packets that would fail anyway.
            var packets = Campaign.Current.MobileParties
                .Where(IsTrackedLordParty)
                .Select(BuildUpsertPacketSafe)
                .Where(p => p.HasValue)
                .Select(p => p.Value)
                .ToArray();

            CoopSession.Server.BroadcastRawReliable(
                PacketSerializer.SerializeLordPartyFullSync(new LordPartyFullSyncPacket { Parties = packets }));
            DiagnosticLog2.Info($"[LORDSYNC] Host full sync count={packets.Length}");
        }

        /// <summary>
        /// Same list as SendFullSync, but sent to one peer through the send path that bypasses the
        /// battle gate. The send result is only logged.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
                return;

            SeedHostRegistryFromTrackedLordParties("SpectatorFullSync", logSummary: true);

            var packets = Campaign.Current.MobileParties
                .Where(IsTrackedLordParty)
                .Select(BuildUpsertPacketSafe)
                .Where(p => p.HasValue)
                .Select(p => p.Value)
                .ToArray();

            var sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                peerId,
                PacketSerializer.SerializeLordPartyFullSync(new LordPartyFullSyncPacket { Parties = packets }));
            DiagnosticLog2.Info($"[LORDSYNC] Host spectator full sync targetPeer={peerId} sent={sent} " +
                           $"count={packets.Length} reason={reason}");
        }

        /// <summary>
        /// Returns false without sending when not a client, when both hero and party ids are empty,
        /// or when the same key was requested less than 2 seconds ago. Example: a request for
        /// "h|p|s" at t=0 sets the next allowed time to t=2, a repeat at t=1.5 returns false, and
        /// one at t=2.0 sends.
        /// </summary>
        public bool RequestFullSyncFromHost(string heroId, string partyId, string settlementId, string reason)
        {
            if (!CoopSession.IsClient || CoopSession.Client == null)
                return false;

            // Nulls become "" so they build the same throttle key and packet fields as empty
            // strings.
            heroId ??= "";
            partyId ??= "";
            settlementId ??= "";
            reason ??= "";
            if (string.IsNullOrEmpty(heroId) && string.IsNullOrEmpty(partyId))
                return false;

            // The reason is not part of the key, so requests that differ only in reason share one
            // throttle window.
            var key = $"{heroId}|{partyId}|{settlementId}";
            var nowUtc = DateTime.UtcNow;
            if (_nextClientFullSyncRequestUtcByKey.TryGetValue(key, out var nextUtc) &&
                nowUtc < nextUtc)
            {
                return false;
            }

            _nextClientFullSyncRequestUtcByKey[key] =
                nowUtc.AddSeconds(LordPartyFullSyncRequestIntervalSeconds);

            var packet = new LordPartyFullSyncRequestPacket
            {
                Reason = reason,
                HeroId = heroId,
                PartyId = partyId,
                SettlementId = settlementId
            };
            CoopSession.Client.SendRaw(PacketSerializer.SerializeLordPartyFullSyncRequest(packet));
            DiagnosticLog2.Info($"[LORDSYNC] Client requested full sync hero={heroId} party={partyId} " +
                           $"settlement={settlementId} reason={reason}");
            return true;
        }

        /// <summary>
        /// Host reply to a client repair request. It is throttled per peer and target, sends one
        /// targeted upsert when the party can be found, and otherwise falls back to a full list for
        /// that peer alone.
        /// </summary>
        public void HandleLordPartyFullSyncRequest(LordPartyFullSyncRequestPacket packet, int peerId)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
                return;

            var heroId = packet.HeroId ?? "";
            var partyId = packet.PartyId ?? "";
            var settlementId = packet.SettlementId ?? "";
            var reason = packet.Reason ?? "";
            var key = $"{peerId}|{heroId}|{partyId}|{settlementId}";
            var nowUtc = DateTime.UtcNow;
            if (_nextHostFullSyncResponseUtcByKey.TryGetValue(key, out var nextUtc) &&
                nowUtc < nextUtc)
            {
                DiagnosticLog2.Info($"[LORDSYNC] Host repair request throttled targetPeer={peerId} hero={heroId} " +
                               $"party={partyId} settlement={settlementId} reason={reason}");
                return;
            }

            _nextHostFullSyncResponseUtcByKey[key] =
                nowUtc.AddSeconds(LordPartyHostFullSyncResponseIntervalSeconds);

            // Seeding first lets the registry step in FindRequestedTrackedLordParty see current
            // bindings.
            SeedHostRegistryFromTrackedLordParties("RepairRequest", logSummary: false);

            var party = FindRequestedTrackedLordParty(heroId, partyId);
            if (party != null && BuildUpsertPacket(party, out var upsert))
            {
                // Binding the pair before sending keeps the host registry consistent with what the
                // client is about to apply.
                PartyRegistry.Register(upsert.HeroId, upsert.PartyId);
                var sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                    peerId,
                    PacketSerializer.SerializeLordPartyUpsert(upsert));
                DiagnosticLog2.Info($"[LORDSYNC] Host repair upsert targetPeer={peerId} sent={sent} " +
                               $"hero={upsert.HeroId} party={upsert.PartyId} settlement={settlementId} reason={reason}");
                return;
            }

            DiagnosticLog2.Info($"[LORDSYNC] Host repair target missing targetPeer={peerId} hero={heroId} " +
                           $"party={partyId} settlement={settlementId} reason={reason} action=full-sync");
            // The full list lets the client's ApplyFullSync remove any hero the host no longer
            // has, which covers a target that has gone away.
            SendFullSyncToPeerBypassBattleGate(peerId, "client-repair:" + reason + ":target-missing");
        }

        /// <summary>
        /// The upsert is queued when the map is not ready or ApplyUpsert asks for a retry. Queuing
        /// by hero id means a newer upsert overwrites an older queued one.
        /// </summary>
        public void HandleLordPartyUpsert(LordPartyUpsertPacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            // A newer upsert supersedes any remove still queued for the same hero.
            _pendingRemoves.Remove(packet.HeroId ?? "");

            if (!IsMapReady())
            {
                _pendingUpserts[packet.HeroId ?? ""] = packet;
                return;
            }

            if (!ApplyUpsert(packet))
            {
                _pendingUpserts[packet.HeroId ?? ""] = packet;
            }
        }

        public void HandleLordPartyRemove(LordPartyRemovePacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            // Pruning keeps the receipt map small; the duplicate check below also compares ages
            // itself.
            PruneExpiredClientRemoveReceipts();
            var removeKey = GetRemovePacketKey(packet);
            // A duplicate returns before the upsert queue is touched, so a repeated remove cannot
            // cancel an upsert queued after the first one.
            if (TryHandleDuplicateClientRemove(packet, removeKey))
            {
                return;
            }

            // A newer remove supersedes any upsert still queued for the same hero.
            _pendingUpserts.Remove(packet.HeroId ?? "");

            DiagnosticLog2.Info($"[LORDSYNC] ClientRemoveRecv hero={packet.HeroId ?? ""} party={packet.PartyId ?? ""} " +
                           $"mapReady={IsMapReady()}");
            // Battle sync is told about the receive either way, tagged with whether the map was
            // ready.
            BattleSyncBehavior.Instance?.NoteLordShellRemoveReceived(
                packet.HeroId,
                packet.PartyId,
                IsMapReady() ? "recv" : "recv-map-not-ready");
            // Recording "deferred" makes repeats of this remove within 15 seconds count as
            // duplicates while it waits in the queue.
            if (!IsMapReady())
            {
                RecordClientRemoveReceipt(removeKey, "deferred");
                LogDeferredRemove(packet, "map-not-ready");
                _pendingRemoves[packet.HeroId ?? ""] = packet;
                return;
            }

            // ApplyRemove returns false when destruction is held by battle tracking or fails, so
            // the packet is queued for the tick.
            if (!ApplyRemove(packet))
            {
                _pendingRemoves[packet.HeroId ?? ""] = packet;
            }
        }

        /// <summary>
        /// Without a map, the stored full sync replaces every queued single packet and
        /// deferred-remove log state, since the tick applies the full sync first. With a map, only
        /// queued packets for heroes listed in it are dropped before it is applied.
        /// </summary>
        public void HandleLordPartyFullSync(LordPartyFullSyncPacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            if (!IsMapReady())
            {
                _pendingFullSync = packet;
                _pendingUpserts.Clear();
                _pendingRemoves.Clear();
                _deferredRemoveLogStates.Clear();
                return;
            }

            // Queued single packets for heroes listed in this full sync are older than it.
            foreach (var listed in packet.Parties ?? System.Array.Empty<LordPartyUpsertPacket>())
            {
                _pendingUpserts.Remove(listed.HeroId ?? "");
                _pendingRemoves.Remove(listed.HeroId ?? "");
            }

            ApplyFullSync(packet);
        }

        /// <summary>
        /// Drops all pending client packets, log throttles, receipts and the host snapshot, and
        /// sets the snapshot flag to false so observed-only cleanup waits for the next full sync.
        /// PartyRegistry and the repair request throttle are left as they are.
        /// </summary>
        internal void ClearPendingClientStateForResync(string reason)
        {
            if (!CoopSession.IsClient)
                return;

            var hadFullSync = _pendingFullSync.HasValue;
            var upserts = _pendingUpserts.Count;
            var removes = _pendingRemoves.Count;
            _pendingFullSync = null;
            _pendingUpserts.Clear();
            _pendingRemoves.Clear();
            _deferredRemoveLogStates.Clear();
            _loggedClientFailures.Clear();
            _suppressedBattleSyncLogTimes.Clear();
            _battleMutationSuppressedSinceUtc.Clear();
            _staleBattleGuardPreserveLogTimes.Clear();
            _observedOnlyCleanupLogTimes.Clear();
            _authoritativeHostLordHeroIds.Clear();
            _authoritativeHostLordPartyIds.Clear();
            _authoritativeHostLordPartyIdByHeroId.Clear();
            _hasAuthoritativeHostLordSnapshot = false;
            _clientRemoveReceiptsByKey.Clear();
            DiagnosticLog2.Info($"[BT RESYNC] LordParty pending client state cleared reason={reason} " +
                           $"fullSync={(hadFullSync ? 1 : 0)} upserts={upserts} removes={removes}");
        }

        /// <summary>
        /// Order: the stored full sync first, then queued upserts, then queued removes, then
        /// cleanup. Any packets the full sync queues because they failed are retried in the loops
        /// below within the same tick.
        /// </summary>
        private void OnClientTick(float dt)
        {
            using var tickScope = PerfProbe.BeginScope("LordPartySyncBehavior.OnClientTick");
            if (!CoopSession.IsClient || !IsMapReady())
                return;

            PruneExpiredClientRemoveReceipts();

            if (_pendingFullSync != null)
            {
                DiagnosticLog2.Info("[LORDSYNC] OnClientTick: processing pending full sync");
                var fullSyncToApply = _pendingFullSync.Value;
                _pendingFullSync = null;
                ApplyFullSync(fullSyncToApply);
            }

            // The queue is copied to a list because successful entries are removed while
            // iterating.
            foreach (var upsert in _pendingUpserts.Values.ToList())
            {
                if (ApplyUpsert(upsert))
                    _pendingUpserts.Remove(upsert.HeroId ?? "");
            }

            // An entry stays queued until ApplyRemove reports it done, which includes "no party
            // found".
            foreach (var remove in _pendingRemoves.Values.ToList())
            {
                if (ApplyRemove(remove))
                    _pendingRemoves.Remove(remove.HeroId ?? "");
            }

            // This runs every tick but returns at once until a host snapshot exists.
            CleanupObservedOnlyHostAbsentLordParties("client-tick");
        }

        /// <summary>
        /// Applies every listed upsert while collecting the listed hero and party ids. It then
        /// makes those ids the new host snapshot and removes every registry hero not in the list.
        /// Upserts that ask for a retry are queued. Entries with an empty hero or party id are
        /// treated as done by ApplyUpsert and are never queued.
        /// </summary>
        private void ApplyFullSync(LordPartyFullSyncPacket packet)
        {
            var authoritativeHeroIds = new HashSet<string>(StringComparer.Ordinal);
            var authoritativePartyIds = new HashSet<string>(StringComparer.Ordinal);
            var authoritativePartyIdByHeroId = new Dictionary<string, string>(StringComparer.Ordinal);
            var parties = packet.Parties ?? System.Array.Empty<LordPartyUpsertPacket>();
            int total = parties.Length;
            DiagnosticLog2.Info($"[LORDSYNC] ApplyFullSync start count={total}");
            int idx = 0;
            foreach (var upsert in parties)
            {
                DiagnosticLog2.Raw($"[LORDSYNC] Applying [{idx}/{total}] hero={upsert.HeroId} party={upsert.PartyId} settlement={upsert.CurrentSettlementId}");
                idx++;
                // Empty ids are kept out of the sets; the hero-to-party map only gets pairs where
                // both ids are present.
                if (!string.IsNullOrEmpty(upsert.HeroId))
                    authoritativeHeroIds.Add(upsert.HeroId ?? "");
                if (!string.IsNullOrEmpty(upsert.PartyId))
                    authoritativePartyIds.Add(upsert.PartyId ?? "");
                if (!string.IsNullOrEmpty(upsert.HeroId) && !string.IsNullOrEmpty(upsert.PartyId))
                    authoritativePartyIdByHeroId[upsert.HeroId] = upsert.PartyId;
                if (!ApplyUpsert(upsert))
                    _pendingUpserts[upsert.HeroId ?? ""] = upsert;
                DiagnosticLog2.Raw($"[LORDSYNC] Applied [{idx - 1}/{total}] hero={upsert.HeroId}");
            }

            // Additions that ApplyUpsert made to the old snapshot during the loop are discarded
            // here. The new snapshot holds exactly the ids listed in this packet.
            ReplaceAuthoritativeHostLordSnapshot(
                authoritativeHeroIds,
                authoritativePartyIds,
                authoritativePartyIdByHeroId);

            // The registry is copied because ApplyRemove unbinds entries. Example: the registry
            // holds A->p1 and B->p2 and the packet lists only A, so B gets a remove with HeroId B
            // and PartyId p2, the alias the registry holds for B.
            foreach (var entry in PartyRegistry.GetAllEntries.ToList())
            {
                if (!string.IsNullOrEmpty(entry.Key) &&
                    !authoritativeHeroIds.Contains(entry.Key))
                {
                    var remove = new LordPartyRemovePacket
                    {
                        HeroId = entry.Key,
                        PartyId = entry.Alias()
                    };
                    if (!ApplyRemove(remove))
                    {
                        _pendingRemoves[entry.Key] = remove;
                    }
                }
            }
            // With the snapshot now present, local lord parties the host does not list become
            // candidates for cleanup.
            CleanupObservedOnlyHostAbsentLordParties("full-sync");

            DiagnosticLog2.Info($"[LORDSYNC] Client full sync apply count={authoritativeHeroIds.Count}");
        }

        /// <summary>
        /// Host: broadcasts an upsert for each newly created tracked lord party and binds hero to
        /// party after sending.
        /// </summary>
        private void OnMobilePartyCreated(MobileParty party)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
                return;

            if (!IsTrackedLordParty(party))
                return;

            // The registry seed runs before building so that a new party can resolve its hero
            // through the registry fallback if it has neither leader nor owner.
            SeedHostRegistryFromTrackedLordParties("OnMobilePartyCreated", logSummary: false);

            if (!BuildUpsertPacket(party, out var packet))
                return;

            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeLordPartyUpsert(packet));
            PartyRegistry.Register(packet.HeroId, packet.PartyId);
            DiagnosticLog2.Info($"[LORDSYNC] Host upsert hero={packet.HeroId} party={packet.PartyId}");
        }

        private void OnMobilePartyDestroyed(MobileParty party, PartyBase destroyerParty)
        {
            BroadcastHostRemove(party, "mobile-party-destroyed");
        }

        /// <summary>
        /// Host: records which hero a lord party belongs to, along with how it was resolved, and
        /// keys the capture by party id. From then on IsTrackedLordParty excludes the party on the
        /// host, and BroadcastHostRemove uses the captured hero id instead of resolving it again.
        /// Clan-mode war parties and parties with no resolvable hero are not captured.
        /// </summary>
        internal void CaptureHostDestroyingParty(MobileParty party)
        {
            if (!CoopSession.IsHost || party == null)
                return;
            if (WorldPartyRegistry.IsClanModeWarParty(party))
                return;
            if (!TryResolveTrackedLordHeroId(party, out var heroId, out var resolutionPath))
                return;

            _pendingHostRemovesByPartyId[party.StringId] = new PendingHostRemove
            {
                HeroId = heroId,
                PartyId = party.StringId,
                ResolutionPath = resolutionPath,
                CapturedUtc = DateTime.UtcNow
            };
            DiagnosticLog2.Raw($"[LORDSYNC] HostRemoveCaptured party={party.StringId} hero={heroId} path={resolutionPath} source=destroy-prefix-captured");
        }

        /// <summary>
        /// The filter every sync path relies on. A party counts only if it has a LordPartyComponent
        /// and none of the following hold: it is the main party, a coop party, a ghost by id set or
        /// "bt_ghost_" prefix, bound in WorldPartyRegistry, tracked by Authority.PartyRegistry, a
        /// lord companion party, a clan-mode war party, or, on the host, awaiting a captured
        /// remove. A null party fails the first check.
        /// </summary>
        private static bool IsTrackedLordParty(MobileParty party)
        {
            if (!(party?.PartyComponent is LordPartyComponent))
                return false;
            if (party == MobileParty.MainParty)
                return false;
            if (party.PartyComponent is CoopPartyComponent)
                return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId)) return false;
            if (party.StringId?.StartsWith("bt_ghost_") == true)
                return false;
            if (HasWorldPartyBinding(party))
                return false;
            if (Authority.PartyRegistry.IsTracked(party))
                return false;
            if (WorldPartyRegistry.IsLordCompanionParty(party))
                return false;
            if (WorldPartyRegistry.IsClanModeWarParty(party))
                return false;
            if (CoopSession.IsHost && IsPendingHostRemove(party))
                return false;
            return true;
        }

        /// <summary>
        /// True only when WorldPartyRegistry knows the party and reports that its kind is tracked.
        /// </summary>
        private static bool HasWorldPartyBinding(MobileParty party)
        {
            return party != null &&
                   WorldPartyRegistry.TryGetRegisteredParty(party, out _, out var kind) &&
                   WorldPartyRegistry.IsTrackedKind(kind);
        }

        /// <summary>
        /// Returns false before RegisterEvents has set Instance.
        /// </summary>
        internal static bool IsPendingHostRemove(MobileParty party)
        {
            return party != null && Instance?.IsPendingHostRemovePartyId(party.StringId) == true;
        }

        internal bool IsPendingHostRemovePartyId(string partyId)
        {
            return !string.IsNullOrEmpty(partyId) &&
                   _pendingHostRemovesByPartyId.ContainsKey(partyId);
        }

        /// <summary>
        /// The map scene wrapper is the readiness test. Every client mutation is deferred until it
        /// exists, since position snapping and settlement actions go through it.
        /// </summary>
        private static bool IsMapReady()
        {
            return Campaign.Current?.MapSceneWrapper != null;
        }

        /// <summary>
        /// Host: makes PartyRegistry bind each tracked lord's hero to its party id. "seeded" counts
        /// pairs where neither side was bound; "repaired" counts any other mismatch, and both are
        /// fixed by Register. Example: the registry holds h-&gt;p_old while p_new is led by h; the
        /// hero is bound but the alias differs, so it counts as repaired and h becomes bound to
        /// p_new. A line is logged only on request or when something changed.
        /// </summary>
        private void SeedHostRegistryFromTrackedLordParties(string reason, bool logSummary)
        {
            if (!CoopSession.IsHost || Campaign.Current == null)
                return;

            var scanned = 0;
            var seeded = 0;
            var repaired = 0;
            var missingHeroId = 0;

            foreach (var party in Campaign.Current.MobileParties.Where(IsTrackedLordParty))
            {
                scanned++;
                if (!TryResolveTrackedLordHeroId(party, out var heroId, out _))
                {
                    missingHeroId++;
                    continue;
                }

                var boundHeroPresent = PartyRegistry.TryGetEntry(heroId, out var boundEntry);
                var boundPartyPresent = PartyRegistry.TryGetKeyForAlias(party.StringId, out var boundHeroId);
                // Only a binding that matches in both directions is skipped; a one-sided or
                // crossed binding is re-registered.
                if (boundHeroPresent &&
                    boundEntry.Alias() == party.StringId &&
                    boundPartyPresent &&
                    string.Equals(boundHeroId, heroId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!boundHeroPresent && !boundPartyPresent)
                    seeded++;
                else
                    repaired++;

                PartyRegistry.Register(heroId, party.StringId);
            }

            if (logSummary || seeded > 0 || repaired > 0 || missingHeroId > 0)
            {
                DiagnosticLog2.Raw($"[LORDSYNC] HostRegistrySeed reason={reason} scanned={scanned} " +
                              $"seeded={seeded} repaired={repaired} missing={missingHeroId}");
            }
        }

        /// <summary>
        /// Tries the party's leader, then the LordPartyComponent owner, then a reverse registry
        /// lookup by party id. resolutionPath names the step that succeeded ("leader", "owner",
        /// "registry") or is "none" with an empty hero id.
        /// </summary>
        private static bool TryResolveTrackedLordHeroId(MobileParty party, out string heroId, out string resolutionPath)
        {
            heroId = party?.LeaderHero?.StringId ?? "";
            if (!string.IsNullOrEmpty(heroId))
            {
                resolutionPath = "leader";
                return true;
            }

            heroId = (party?.PartyComponent as LordPartyComponent)?.Owner?.StringId ?? "";
            if (!string.IsNullOrEmpty(heroId))
            {
                resolutionPath = "owner";
                return true;
            }

            if (party != null &&
                PartyRegistry.TryGetKeyForAlias(party.StringId, out var registryHeroId) &&
                !string.IsNullOrEmpty(registryHeroId))
            {
                heroId = registryHeroId;
                resolutionPath = "registry";
                return true;
            }

            heroId = "";
            resolutionPath = "none";
            return false;
        }

        /// <summary>
        /// Lookup order for a repair request: a tracked party with the requested id, then the party
        /// the registry binds to the hero, then any tracked party whose leader or owner is the
        /// hero. Every candidate must pass IsTrackedLordParty; null means nothing matched.
        /// </summary>
        private static MobileParty FindRequestedTrackedLordParty(string heroId, string partyId)
        {
            if (Campaign.Current == null)
                return null;

            if (!string.IsNullOrEmpty(partyId))
            {
                var byPartyId = Campaign.Current.MobileParties.FirstOrDefault(
                    p => p.StringId == partyId && IsTrackedLordParty(p));
                if (byPartyId != null)
                    return byPartyId;
            }

            if (!string.IsNullOrEmpty(heroId) &&
                PartyRegistry.TryGetEntry(heroId, out var registryEntry) &&
                !string.IsNullOrEmpty(registryEntry.Alias()))
            {
                var byRegistryParty = Campaign.Current.MobileParties.FirstOrDefault(
                    p => p.StringId == registryEntry.Alias() && IsTrackedLordParty(p));
                if (byRegistryParty != null)
                    return byRegistryParty;
            }

            if (!string.IsNullOrEmpty(heroId))
            {
                return Campaign.Current.MobileParties
                    .Where(IsTrackedLordParty)
                    .FirstOrDefault(p =>
                        p.LeaderHero?.StringId == heroId ||
                        (p.PartyComponent as LordPartyComponent)?.Owner?.StringId == heroId);
            }

            return null;
        }

        /// <summary>
        /// Wraps BuildUpsertPacket as a nullable so it can be used inside the LINQ projections.
        /// </summary>
        private LordPartyUpsertPacket? BuildUpsertPacketSafe(MobileParty party)
        {
            return BuildUpsertPacket(party, out var packet) ? packet : (LordPartyUpsertPacket?)null;
        }

        /// <summary>
        /// Fails for untracked parties and parties with no resolvable hero. The three troop arrays
        /// share the roster's order, one element per roster entry. An entry with a null character
        /// gives a "" id, which ApplyRoster skips.
        /// </summary>
        private bool BuildUpsertPacket(MobileParty party, out LordPartyUpsertPacket packet)
        {
            packet = default;
            if (!IsTrackedLordParty(party))
                return false;
            if (!TryResolveTrackedLordHeroId(party, out var heroId, out _))
                return false;

            var troops = party.MemberRoster.GetTroopRoster().ToList();
            packet = new LordPartyUpsertPacket
            {
                HeroId = heroId,
                PartyId = party.StringId,
                X = party.Position.X,
                Y = party.Position.Y,
                CurrentSettlementId = party.CurrentSettlement?.StringId ?? "",
                TroopTypeIds = troops.Select(t => t.Character?.StringId ?? "").ToArray(),
                TroopCounts = troops.Select(t => t.Number).ToArray(),
                TroopWounded = troops.Select(t => t.WoundedNumber).ToArray()
            };

            return true;
        }

        /// <summary>
        /// Returns true when the packet is finished, including packets with an empty hero or party
        /// id, which are dropped. Returns false when it should be queued and retried. It finds a
        /// party through the registry, by adoption or by creation, rebinds the hero, then applies
        /// state. A bound party whose metadata no longer matches is destroyed and replaced.
        /// </summary>
        private bool ApplyUpsert(LordPartyUpsertPacket packet)
        {
            if (string.IsNullOrEmpty(packet.HeroId) || string.IsNullOrEmpty(packet.PartyId))
                return true;
            // Clearing the receipt means a remove that arrives after this upsert is handled again
            // instead of being ignored as a duplicate.
            ClearClientRemoveReceipt(packet.HeroId, packet.PartyId);

            var existing = Campaign.Current?.MobileParties.FirstOrDefault(
                p => p.StringId == packet.PartyId);
            // The party with the packet's id is checked before any other step, so a battle-held
            // party is never adopted, replaced or changed.
            if (ShouldSuppressBattleTrackedMutation(existing, "LordUpsertById"))
                return false;

            var party = PartyRegistry.FindMobileParty(packet.HeroId);
            // A mismatch means the bound party is not tracked, has another id, or has this hero as
            // neither leader nor owner.
            if (party != null && !MetadataMatches(party, packet))
            {
                if (ShouldSuppressBattleTrackedMutation(party, "LordUpsertMetadataMismatch"))
                    return false;
                TryDestroyBoundParty(party, packet.HeroId, "metadata-mismatch", removeHeroRegistry: true);
                party = null;
            }

            if (party == null)
            {
                // Adoption reuses a local party that matches by id or hero and is outside battle
                // tracking, avoiding a second party for the same lord.
                party = TryAdoptExistingLocalParty(packet);
                if (party != null)
                {
                    PartyRegistry.Register(packet.HeroId, party.StringId);
                    if (DiagnosticLog2.IsDebugEnabled()) DiagnosticLog2.Raw($"[LORDSYNC] Client adopt hero={packet.HeroId} party={party.StringId}");
                }
            }

            if (party == null)
            {
                // CreateLocalParty returns null when the hero cannot be resolved or creation
                // throws; the false result puts the packet back in the queue.
                party = CreateLocalParty(packet);
                if (party == null)
                    return false;

                PartyRegistry.Register(packet.HeroId, party.StringId);
                if (DiagnosticLog2.IsDebugEnabled()) DiagnosticLog2.Raw($"[LORDSYNC] Client create hero={packet.HeroId} party={party.StringId}");
            }
            else
            {
                // Rebinding an already bound party keeps the registry's hero-to-party entry
                // current.
                PartyRegistry.Register(packet.HeroId, party.StringId);
            }

            // Checked again because the final party can differ from the one found by id at the
            // start.
            if (ShouldSuppressBattleTrackedMutation(party, "LordUpsert"))
                return false;

            var applied = ApplyPacketState(party, packet);
            if (applied && CoopSession.IsClient)
            {
                // Single upserts only change the snapshot once a full sync has created it;
                // AddAuthoritativeHostLord ignores them before that.
                AddAuthoritativeHostLord(packet.HeroId, party.StringId);
                BattleSyncBehavior.Instance?.NoteLordShellRevivedByUpsert(
                    party,
                    packet.HeroId,
                    packet.PartyId);
            }
            return applied;
        }

        /// <summary>
        /// Returns true when the remove is finished, including when no party exists, and false when
        /// destruction is held by battle tracking or fails. The host snapshot drops the ids before
        /// any deferral, so a deferred remove already counts as absent from the host.
        /// </summary>
        private bool ApplyRemove(LordPartyRemovePacket packet)
        {
            if (string.IsNullOrEmpty(packet.HeroId) && string.IsNullOrEmpty(packet.PartyId))
                return true;
            var removeKey = GetRemovePacketKey(packet);
            RemoveAuthoritativeHostLord(packet.HeroId, packet.PartyId);

            var party = ResolvePartyForRemove(packet, out var resolvePath);
            if (party == null)
            {
                // With no party to destroy, the hero binding is only dropped when
                // ShouldRemoveHeroRegistryForRemove agrees, with "" as the resolved id. The party
                // alias is always dropped when given.
                if (ShouldRemoveHeroRegistryForRemove(packet, ""))
                {
                    PartyRegistry.RemoveByKey(packet.HeroId);
                }
                if (!string.IsNullOrEmpty(packet.PartyId))
                    PartyRegistry.RemoveByAlias(packet.PartyId);
                var nodSummary = ConsumeDeferredRemoveSummary(packet);
                RecordClientRemoveReceipt(removeKey, "no-party");
                DiagnosticLog2.Raw($"[LORDSYNC] ClientRemoveNoParty hero={packet.HeroId} party={packet.PartyId} resolve={resolvePath}{nodSummary}");
                BattleSyncBehavior.Instance?.NoteLordShellRemoveApplied(
                    packet.HeroId,
                    packet.PartyId,
                    "no-party");
                return true;
            }

            // Ghost parties are never destroyed here; only their registry bindings are removed.
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                DiagnosticLog2.Raw($"[LORDSYNC] ClientRemoveSkippedGhost hero={packet.HeroId} party={party.StringId}");
                PartyRegistry.RemoveByKey(packet.HeroId ?? "");
                if (!string.IsNullOrEmpty(packet.PartyId))
                    PartyRegistry.RemoveByAlias(packet.PartyId);
                RecordClientRemoveReceipt(removeKey, "ghost-skip");
                return true;
            }

            // Held by battle tracking. The reason text comes from the party's battle state, and
            // the false result keeps the remove queued.
            if (ShouldSuppressBattleTrackedMutation(party, "LordRemove"))
            {
                RecordClientRemoveReceipt(removeKey, "deferred");
                LogDeferredRemove(packet, BuildDeferredReason(party));
                return false;
            }

            // A remove that carries only a party id takes its hero from the resolved party so the
            // right binding can be dropped.
            var heroId = packet.HeroId ?? "";
            if (string.IsNullOrEmpty(heroId))
            {
                TryResolveTrackedLordHeroId(party, out heroId, out _);
            }

            var removeRegistry = ShouldRemoveHeroRegistryForRemove(packet, party.StringId);

            var destroyed = TryDestroyBoundParty(party, heroId, "remove", removeRegistry);
            if (destroyed)
            {
                var summary = ConsumeDeferredRemoveSummary(packet);
                RecordClientRemoveReceipt(removeKey, "applied");
                DiagnosticLog2.Info($"[LORDSYNC] ClientRemoveApplied hero={packet.HeroId} party={packet.PartyId} " +
                               $"resolvedParty={party.StringId} resolve={resolvePath}{summary}");
                BattleSyncBehavior.Instance?.NoteLordShellRemoveApplied(
                    packet.HeroId,
                    packet.PartyId,
                    "destroyed");
            }
            else
            {
                // A failed destroy returns false so the remove is queued. Its "destroy-failed"
                // receipt does not block a repeat of the same packet.
                RecordClientRemoveReceipt(removeKey, "destroy-failed");
                LogDeferredRemove(packet, "destroy-failed");
            }
            return destroyed;
        }

        /// <summary>
        /// When the packet has a party id, only party-id lookups are tried: the registry, then a
        /// tracked live party. When neither finds one, null is returned without trying the hero.
        /// Example: a remove for hero h with party p9, where p9 is gone, returns null even if h
        /// leads another party. The hero lookups run only for packets without a party id.
        /// </summary>
        private MobileParty ResolvePartyForRemove(LordPartyRemovePacket packet, out string resolvePath)
        {
            resolvePath = "none";
            if (Campaign.Current == null)
                return null;

            if (!string.IsNullOrEmpty(packet.PartyId))
            {
                var byId = PartyRegistry.FindMobilePartyById(packet.PartyId);
                if (byId != null)
                {
                    resolvePath = "registry-party";
                    return byId;
                }

                var livePartyById = Campaign.Current.MobileParties.FirstOrDefault(
                    p => p.StringId == packet.PartyId && IsTrackedLordParty(p));
                if (livePartyById != null)
                {
                    resolvePath = "live-party-id";
                    return livePartyById;
                }
                return null;
            }

            if (!string.IsNullOrEmpty(packet.HeroId))
            {
                var byHero = PartyRegistry.FindMobileParty(packet.HeroId);
                if (byHero != null)
                {
                    resolvePath = "registry-hero";
                    return byHero;
                }
            }

            if (!string.IsNullOrEmpty(packet.HeroId))
            {
                var liveByHero = Campaign.Current.MobileParties
                    .Where(IsTrackedLordParty)
                    .FirstOrDefault(p =>
                        p.LeaderHero?.StringId == packet.HeroId ||
                        (p.PartyComponent as LordPartyComponent)?.Owner?.StringId == packet.HeroId);
                if (liveByHero != null)
                {
                    resolvePath = "live-hero";
                    return liveByHero;
                }
            }

            return null;
        }

        /// <summary>
        /// Passes the packet's hero and party ids, the party id the registry binds to the hero (""
        /// when unbound) and the resolved party id to NameMatcher. Its answer decides whether the
        /// hero binding is removed.
        /// </summary>
        private static bool ShouldRemoveHeroRegistryForRemove(LordPartyRemovePacket packet, string resolvedPartyId)
        {
            var registeredPartyId = "";
            if (!string.IsNullOrEmpty(packet.HeroId) &&
                PartyRegistry.TryGetEntry(packet.HeroId, out var registryEntry))
            {
                registeredPartyId = registryEntry.Alias();
            }

            return NameMatcher.IsNameMatch(
                packet.HeroId ?? "",
                packet.PartyId ?? "",
                registeredPartyId,
                resolvedPartyId ?? "");
        }

        /// <summary>
        /// Throttled logging of deferred removes per hero or party key. Example: a deferral at t=0
        /// logs, calls at t=1, 2 and 3 with the same reason are counted (SuppressedSinceLog=3), and
        /// a call at t=5.5 logs "suppressed=3 age=5.5s" and resets the count. A change of reason
        /// logs at once and carries the pending count.
        /// </summary>
        private void LogDeferredRemove(LordPartyRemovePacket packet, string reason)
        {
            var key = GetRemoveLogKey(packet);
            var nowUtc = DateTime.UtcNow;
            if (!_deferredRemoveLogStates.TryGetValue(key, out var state))
            {
                state = new DeferredRemoveLogState
                {
                    Reason = reason,
                    FirstLoggedUtc = nowUtc,
                    LastLogUtc = nowUtc,
                    SuppressedSinceLog = 0
                };
                _deferredRemoveLogStates[key] = state;
                DiagnosticLog2.Raw($"[LORDSYNC] ClientRemoveDeferred hero={packet.HeroId} party={packet.PartyId} reason={reason}");
                return;
            }

            if (!string.Equals(state.Reason, reason, StringComparison.Ordinal))
            {
                var previousSuppressed = state.SuppressedSinceLog;
                state.Reason = reason;
                state.LastLogUtc = nowUtc;
                state.SuppressedSinceLog = 0;
                var carryNote = previousSuppressed > 0
                    ? $" suppressed={previousSuppressed}"
                    : "";
                DiagnosticLog2.Raw($"[LORDSYNC] ClientRemoveDeferred hero={packet.HeroId} party={packet.PartyId} reason={reason}{carryNote}");
                return;
            }

            if ((nowUtc - state.LastLogUtc).TotalSeconds < DeferredRemoveLogIntervalSeconds)
            {
                state.SuppressedSinceLog++;
                state.SuppressedTotal++;
                return;
            }

            var suppressed = state.SuppressedSinceLog;
            state.LastLogUtc = nowUtc;
            state.SuppressedSinceLog = 0;
            var suffix = suppressed > 0
                ? $" suppressed={suppressed}"
                : "";
            DiagnosticLog2.Raw($"[LORDSYNC] ClientRemoveDeferred hero={packet.HeroId} party={packet.PartyId} reason={reason}{suffix} age={(nowUtc - state.FirstLoggedUtc).TotalSeconds:F1}s");
        }

        /// <summary>
        /// Removes the log state and returns a suffix with the last reason, the time since the
        /// first deferral and the total suppressed count. Returns "" when the remove was never
        /// deferred.
        /// </summary>
        private string ConsumeDeferredRemoveSummary(LordPartyRemovePacket packet)
        {
            var key = GetRemoveLogKey(packet);
            if (!_deferredRemoveLogStates.TryGetValue(key, out var state))
                return "";

            _deferredRemoveLogStates.Remove(key);
            // Clamped at zero in case the wall clock stepped backwards since the first log.
            var ageSeconds = Math.Max(0.0, (DateTime.UtcNow - state.FirstLoggedUtc).TotalSeconds);
            return $" deferredReason={state.Reason} deferredAge={ageSeconds:F1}s deferredSuppressed={state.SuppressedTotal}";
        }

        /// <summary>
        /// Hero id takes priority over party id, so a remove with both is logged under the hero.
        /// </summary>
        private static string GetRemoveLogKey(LordPartyRemovePacket packet)
        {
            if (!string.IsNullOrEmpty(packet.HeroId))
                return "hero:" + packet.HeroId;
            if (!string.IsNullOrEmpty(packet.PartyId))
                return "party:" + packet.PartyId;
            return "empty";
        }

        /// <summary>
        /// Tag used in deferred-remove logs: "map-event" when the party is in a live map event,
        /// "battle-frozen" when BattleMembership excludes it, otherwise "battle-tracked".
        /// </summary>
        private static string BuildDeferredReason(MobileParty party)
        {
            if (party == null)
                return "battle-tracked";
            if (party.MapEvent != null)
                return "map-event";
            if (BattleMembership.IsExcluded(party.StringId))
                return "battle-frozen";

            BattleMembership.IsTrackedParty(party.StringId);
            return "battle-tracked";
        }

        /// <summary>
        /// Host: sends one remove for a destroyed lord party. Ghost parties are skipped. Because a
        /// captured party fails IsTrackedLordParty on the host, the capture check is what lets
        /// captured parties through. Every exit after this point clears the capture, whether the
        /// remove was sent or dropped.
        /// </summary>
        private void BroadcastHostRemove(MobileParty party, string source)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || party == null)
                return;
            if (CoopSession.GhostPartyIds.Contains(party.StringId) ||
                party.StringId.StartsWith("bt_ghost_"))
                return;

            var hadPendingCapture = _pendingHostRemovesByPartyId.TryGetValue(party.StringId, out var pendingRemove);
            if (!IsTrackedLordParty(party) && !hadPendingCapture)
                return;

            PruneExpiredHostRemoveDedup();

            // Seeding before resolving lets the registry fallback find a hero for parties that
            // lost both leader and owner.
            SeedHostRegistryFromTrackedLordParties("BroadcastHostRemove", logSummary: false);

            var heroId = hadPendingCapture ? pendingRemove.HeroId : "";
            var resolutionPath = hadPendingCapture ? pendingRemove.ResolutionPath : "";
            // The captured hero id wins; resolution is only tried when nothing was captured or the
            // captured id is empty.
            if (string.IsNullOrEmpty(heroId) &&
                !TryResolveTrackedLordHeroId(party, out heroId, out resolutionPath))
            {
                DiagnosticLog2.Info($"[LORDSYNC] HostRemoveDecision party={party.StringId} send=False reason=no-hero-id source={source}");
                _pendingHostRemovesByPartyId.Remove(party.StringId);
                return;
            }

            // Example: a remove for h|p sent at t=0 suppresses another destroy event for the same
            // pair at t=10, while one at t=16 is sent again.
            var key = GetHostRemoveKey(heroId, party.StringId);
            if (_hostRecentRemoveUtcByKey.TryGetValue(key, out var lastRemoveUtc))
            {
                var ageSeconds = (DateTime.UtcNow - lastRemoveUtc).TotalSeconds;
                if (ageSeconds < HostRemoveDedupWindowSeconds)
                {
                    DiagnosticLog2.Raw($"[LORDSYNC] HostRemoveDuplicateSuppressed hero={heroId} party={party.StringId} path={resolutionPath} source={source}");
                    _pendingHostRemovesByPartyId.Remove(party.StringId);
                    return;
                }
            }

            DiagnosticLog2.Raw($"[LORDSYNC] HostRemoveDecision party={party.StringId} hero={heroId} path={resolutionPath} send=True source={source}");
            CoopSession.Server.BroadcastRawReliable(
                PacketSerializer.SerializeLordPartyRemove(new LordPartyRemovePacket
                {
                    HeroId = heroId,
                    PartyId = party.StringId
                }));
            DiagnosticLog2.Raw($"[LORDSYNC] HostRemoveSent hero={heroId} party={party.StringId} path={resolutionPath} source={source}");
            DiagnosticLog2.Raw($"[LORDSYNC] Host remove hero={heroId} party={party.StringId}");
            // Host bindings are dropped only after the broadcast; a suppressed duplicate leaves
            // them untouched.
            PartyRegistry.RemoveByKey(heroId);
            PartyRegistry.RemoveByAlias(party.StringId);
            _hostRecentRemoveUtcByKey[key] = DateTime.UtcNow;
            _pendingHostRemovesByPartyId.Remove(party.StringId);
        }

        /// <summary>
        /// Same "hero|party" format as the host key and as ClearClientRemoveReceipt builds, so
        /// upserts can clear a receipt written by a remove.
        /// </summary>
        private static string GetRemovePacketKey(LordPartyRemovePacket packet)
        {
            return (packet.HeroId ?? "") + "|" + (packet.PartyId ?? "");
        }

        private static string GetHostRemoveKey(string heroId, string partyId)
        {
            return (heroId ?? "") + "|" + (partyId ?? "");
        }

        /// <summary>
        /// Each call overwrites the previous status and restarts its 15-second window.
        /// </summary>
        private void RecordClientRemoveReceipt(string key, string status)
        {
            if (string.IsNullOrEmpty(key))
                return;

            _clientRemoveReceiptsByKey[key] = new ClientRemoveReceipt
            {
                Status = status,
                StatusUtc = DateTime.UtcNow
            };
        }

        private void ClearClientRemoveReceipt(string heroId, string partyId)
        {
            if (string.IsNullOrEmpty(heroId) && string.IsNullOrEmpty(partyId))
                return;

            _clientRemoveReceiptsByKey.Remove((heroId ?? "") + "|" + (partyId ?? ""));
        }

        /// <summary>
        /// True means the packet is a repeat to ignore: a receipt for the same pair exists, is
        /// under 15 seconds old, and is not "destroy-failed".
        /// </summary>
        private bool TryHandleDuplicateClientRemove(LordPartyRemovePacket packet, string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            if (!_clientRemoveReceiptsByKey.TryGetValue(key, out var receipt))
                return false;

            var ageSeconds = (DateTime.UtcNow - receipt.StatusUtc).TotalSeconds;
            if (ageSeconds >= ClientRemoveDedupWindowSeconds)
                return false;

            if (receipt.Status == "deferred" ||
                receipt.Status == "applied" ||
                receipt.Status == "no-party" ||
                receipt.Status == "ghost-skip")
            {
                DiagnosticLog2.Raw($"[LORDSYNC] ClientRemoveDuplicateIgnored hero={packet.HeroId} party={packet.PartyId} status={receipt.Status}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes receipts whose 15-second window has passed; runs on each remove receive and each
        /// client tick.
        /// </summary>
        private void PruneExpiredClientRemoveReceipts()
        {
            var nowUtc = DateTime.UtcNow;
            foreach (var key in _clientRemoveReceiptsByKey
                         .Where(kvp => (nowUtc - kvp.Value.StatusUtc).TotalSeconds >= ClientRemoveDedupWindowSeconds)
                         .Select(kvp => kvp.Key)
                         .ToList())
            {
                _clientRemoveReceiptsByKey.Remove(key);
            }
        }

        /// <summary>
        /// Host counterpart, run before each broadcast decision.
        /// </summary>
        private void PruneExpiredHostRemoveDedup()
        {
            var nowUtc = DateTime.UtcNow;
            foreach (var key in _hostRecentRemoveUtcByKey
                         .Where(kvp => (nowUtc - kvp.Value).TotalSeconds >= HostRemoveDedupWindowSeconds)
                         .Select(kvp => kvp.Key)
                         .ToList())
            {
                _hostRecentRemoveUtcByKey.Remove(key);
            }
        }

        /// <summary>
        /// Client only. Rebuilds the three snapshot collections from the full sync's ids, skipping
        /// empty ids, and marks the snapshot as present.
        /// </summary>
        private void ReplaceAuthoritativeHostLordSnapshot(
            HashSet<string> heroIds,
            HashSet<string> partyIds,
            Dictionary<string, string> partyIdByHeroId)
        {
            if (!CoopSession.IsClient)
                return;

            _authoritativeHostLordHeroIds.Clear();
            _authoritativeHostLordPartyIds.Clear();
            _authoritativeHostLordPartyIdByHeroId.Clear();

            foreach (var id in heroIds)
            {
                if (!string.IsNullOrEmpty(id))
                    _authoritativeHostLordHeroIds.Add(id);
            }

            foreach (var id in partyIds)
            {
                if (!string.IsNullOrEmpty(id))
                    _authoritativeHostLordPartyIds.Add(id);
            }

            foreach (var kvp in partyIdByHeroId)
            {
                if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(kvp.Value))
                    _authoritativeHostLordPartyIdByHeroId[kvp.Key] = kvp.Value;
            }

            _hasAuthoritativeHostLordSnapshot = true;
        }

        /// <summary>
        /// Adds a hero or party id that a single upsert confirmed on the host. When both ids are
        /// present the hero-to-party map is updated too.
        /// </summary>
        private void AddAuthoritativeHostLord(string heroId, string partyId)
        {
            if (!CoopSession.IsClient || !_hasAuthoritativeHostLordSnapshot)
                return;

            if (!string.IsNullOrEmpty(heroId))
            {
                _authoritativeHostLordHeroIds.Add(heroId);
                if (!string.IsNullOrEmpty(partyId))
                    _authoritativeHostLordPartyIdByHeroId[heroId] = partyId;
            }

            if (!string.IsNullOrEmpty(partyId))
                _authoritativeHostLordPartyIds.Add(partyId);
        }

        /// <summary>
        /// The hero is dropped only when the snapshot has no party for it, the packet has no party
        /// id, or the ids match. Example: with h mapped to p2, a remove for h and p1 keeps h but
        /// still removes p1 from the party set.
        /// </summary>
        private void RemoveAuthoritativeHostLord(string heroId, string partyId)
        {
            if (!CoopSession.IsClient || !_hasAuthoritativeHostLordSnapshot)
                return;

            if (!string.IsNullOrEmpty(heroId))
            {
                if (!_authoritativeHostLordPartyIdByHeroId.TryGetValue(
                        heroId,
                        out var authoritativePartyId) ||
                    string.IsNullOrEmpty(partyId) ||
                    string.Equals(authoritativePartyId, partyId, StringComparison.Ordinal))
                {
                    _authoritativeHostLordHeroIds.Remove(heroId);
                    _authoritativeHostLordPartyIdByHeroId.Remove(heroId);
                }
            }

            if (!string.IsNullOrEmpty(partyId))
                _authoritativeHostLordPartyIds.Remove(partyId);
        }

        /// <summary>
        /// Checks every local party with a LordPartyComponent, tracked or not.
        /// TryDestroyObservedOnlyHostAbsentLordParty decides each one. The copy to a list is needed
        /// because parties are destroyed during the loop.
        /// </summary>
        private void CleanupObservedOnlyHostAbsentLordParties(string reason)
        {
            if (!CoopSession.IsClient || Campaign.Current == null || !IsMapReady())
                return;
            if (!_hasAuthoritativeHostLordSnapshot)
                return;

            foreach (var party in Campaign.Current.MobileParties
                         .Where(p => p?.PartyComponent is LordPartyComponent)
                         .ToList())
            {
                TryDestroyObservedOnlyHostAbsentLordParty(party, reason);
            }
        }

        /// <summary>
        /// Destroys a local lord party only when SyncPolicy allows it for the facts gathered here
        /// and battle suppression does not block it. The stale battle guard is tried first so a
        /// recovered party is reported as guard-exempt. When the party is destroyed, its ids also
        /// leave the host snapshot.
        /// </summary>
        private bool TryDestroyObservedOnlyHostAbsentLordParty(MobileParty party, string reason)
        {
            if (party == null)
                return false;

            TryResolveTrackedLordHeroId(party, out var heroId, out _);
            var partyId = party.StringId ?? "";
            // These two flags are read before recovery. The IsInBattle facts below are read again
            // afterwards, so they reflect any membership the recovery cleared.
            var battleTracked = BattleMembership.IsTrackedParty(partyId);
            var frozen = BattleMembership.IsExcluded(partyId);
            var recoveredStaleGuard = false;
            if (battleTracked || frozen)
            {
                recoveredStaleGuard = TryRecoverStaleLordBattleGuard(
                    party,
                    "LordObservedOnlyCleanup:" + reason,
                    battleTracked,
                    frozen);
            }

            var ghostOrCoop = CoopSession.GhostPartyIds.Contains(party.StringId ?? "") ||
                              party.StringId?.StartsWith("bt_ghost_", StringComparison.Ordinal) == true ||
                              party.PartyComponent is CoopPartyComponent;

            var facts = default(SyncFacts);
            facts.IsClient = CoopSession.IsClient;
            facts.HasHostSnapshot = _hasAuthoritativeHostLordSnapshot;
            facts.IsWorldPartyBound = HasWorldPartyBinding(party);
            facts.IsTrackedLord = IsTrackedLordParty(party);
            facts.IsMainParty = party == MobileParty.MainParty || party.IsMainParty;
            facts.IsGhostOrCoop = ghostOrCoop;
            facts.HasHero = !string.IsNullOrEmpty(heroId);
            facts.IsHeroOnHost = !string.IsNullOrEmpty(heroId) && _authoritativeHostLordHeroIds.Contains(heroId);
            facts.IsPartyOnHost = !string.IsNullOrEmpty(partyId) && _authoritativeHostLordPartyIds.Contains(partyId);
            facts.HasPendingUpsert = !string.IsNullOrEmpty(heroId) && _pendingUpserts.ContainsKey(heroId);
            facts.HasPendingRemove = !string.IsNullOrEmpty(heroId) && _pendingRemoves.ContainsKey(heroId);
            facts.IsLocallyActive = party.IsActive;
            facts.IsRemotelyActive = party.Party?.IsActive ?? false;
            facts.IsSettlement = party.CurrentSettlement != null;
            facts.IsMapEvent = party.MapEvent != null;
            facts.IsMapEventSide = party.Party?.MapEventSide != null;
            facts.IsInBattle = BattleMembership.IsTrackedParty(partyId);
            facts.IsInBattleSide = BattleMembership.IsExcluded(partyId);
            facts.IsBattleGuardExempt = recoveredStaleGuard;
            facts.IsArmy = party.Army != null;
            facts.IsAttached = party.AttachedTo != null;
            facts.IsAttachedSide = (party.AttachedParties?.Count ?? 0) > 0;
            facts.IsBesiegerCamp = party.BesiegerCamp != null;

            // The decision and its reason string come from SyncPolicy; only the reason is used
            // here, for logging.
            var verdict = SyncPolicy.Evaluate(in facts);
            if (!verdict.IsAllowed)
            {
                LogObservedOnlyCleanupSkipped(
                    party,
                    heroId,
                    verdict.Reason,
                    reason);
                return false;
            }

            // Suppression is checked even after an allowed verdict, so a party in a live map event
            // is never destroyed here.
            if (ShouldSuppressBattleTrackedMutation(party, "LordObservedOnlyCleanup:" + reason))
                return false;

            var applied = TryDestroyBoundParty(
                party,
                heroId,
                "observed-only:" + reason,
                removeHeroRegistry: true);
            if (applied)
            {
                RemoveAuthoritativeHostLord(heroId, partyId);
                BattleSyncBehavior.Instance?.NoteLordShellRemoveApplied(
                    heroId,
                    partyId,
                    "observed-only");
                DiagnosticLog2.Info($"[LORDSYNC] ObservedOnlyLordCleanupApplied hero={heroId} party={partyId} reason={reason}");
            }
            return applied;
        }

        /// <summary>
        /// The host-presence and not-tracked verdicts are the common case and are never logged;
        /// other reasons are throttled per party, reason and source.
        /// </summary>
        private void LogObservedOnlyCleanupSkipped(
            MobileParty party,
            string heroId,
            string decisionReason,
            string sourceReason)
        {
            if (decisionReason == "hero-present-on-host" ||
                decisionReason == "party-present-on-host" ||
                decisionReason == "not-tracked-lord")
            {
                return;
            }

            var key = party.StringId + ":" + decisionReason + ":" + sourceReason;
            var nowUtc = DateTime.UtcNow;
            if (_observedOnlyCleanupLogTimes.TryGetValue(key, out var lastUtc))
            {
                if ((nowUtc - lastUtc).TotalSeconds < ObservedOnlyCleanupLogIntervalSeconds)
                    return;
            }

            _observedOnlyCleanupLogTimes[key] = nowUtc;
            DiagnosticLog2.Raw($"[LORDSYNC] ObservedOnlyLordCleanupSkipped hero={heroId} party={party.StringId} " +
                          $"reason={decisionReason} source={sourceReason} active={party.IsActive} " +
                          $"mapEvent={party.MapEvent != null} mapEventSide={(party.Party?.MapEventSide != null ? 1 : 0)} " +
                          $"battle={BattleMembership.IsTrackedParty(party.StringId)} frozen={BattleMembership.IsExcluded(party.StringId)} " +
                          $"settlement={party.CurrentSettlement?.StringId ?? "none"} army={(party.Army != null ? 1 : 0)} " +
                          $"attached={(party.AttachedTo != null ? 1 : 0)} camp={(party.BesiegerCamp != null ? 1 : 0)}");
        }

        /// <summary>
        /// Prefers the party with the packet's id if it is a tracked lord outside battle tracking.
        /// Otherwise it takes the first such party whose leader or owner is the packet's hero.
        /// Returns null when none qualifies.
        /// </summary>
        private MobileParty TryAdoptExistingLocalParty(LordPartyUpsertPacket packet)
        {
            if (Campaign.Current == null)
                return null;

            var byParty = Campaign.Current.MobileParties.FirstOrDefault(
                p => p.StringId == packet.PartyId);
            if (byParty != null && IsTrackedLordParty(byParty) &&
                !BattleMembership.IsTrackedParty(byParty.StringId) &&
                !BattleMembership.IsExcluded(byParty.StringId))
            {
                return byParty;
            }

            return Campaign.Current.MobileParties
                .Where(IsTrackedLordParty)
                .Where(p => !BattleMembership.IsTrackedParty(p.StringId) &&
                            !BattleMembership.IsExcluded(p.StringId))
                .FirstOrDefault(p =>
                    p.LeaderHero?.StringId == packet.HeroId ||
                    (p.PartyComponent as LordPartyComponent)?.Owner?.StringId == packet.HeroId);
        }

        /// <summary>
        /// Resolves the hero. If the hero already belongs to a tracked lord party, that party is
        /// returned instead of creating a new one. Otherwise a lord party is created at the
        /// settlement gate, or at an accessible point near the packet position. The spawn radius is
        /// 0 inside a settlement and otherwise twice the encounter joining radius, or 8 without a
        /// campaign. Exceptions and missing heroes are logged once and return null.
        /// </summary>
        private MobileParty CreateLocalParty(LordPartyUpsertPacket packet)
        {
            try
            {
                var hero = HeroResolver.ResolveHero(
                    packet.HeroId, out var heroResolutionPath);
                if (hero == null)
                {
                    // The rebel check only feeds the log line below.
                    var isRebelContext = !string.IsNullOrEmpty(packet.CurrentSettlementId) &&
                                         Authority.SettlementOwnershipRules.IsRebelClanName(packet.CurrentSettlementId + "_rebel_clan");
                    LogClientFailure(packet.HeroId, "hero-missing",
                        $"[LORDSYNC] create pending hero={packet.HeroId} party={packet.PartyId} " +
                        $"settlement={packet.CurrentSettlementId ?? ""} rebelContext={(isRebelContext ? 1 : 0)} " +
                        $"heroResolve={heroResolutionPath}");
                    return null;
                }

                if (hero.PartyBelongedTo != null && IsTrackedLordParty(hero.PartyBelongedTo))
                    return hero.PartyBelongedTo;

                var settlement =
                    string.IsNullOrEmpty(packet.CurrentSettlementId)
                        ? null
                        : Settlement.Find(packet.CurrentSettlementId);
                var position = settlement?.GatePosition ?? GetAccessiblePosition(packet.X, packet.Y);

                return LordPartyComponent.CreateLordParty(
                    DerivePartyBaseId(packet),
                    hero,
                    position,
                    settlement == null
                        ? (Campaign.Current == null
                            ? 8f
                            : Campaign.Current.Models.EncounterModel.GetEncounterJoiningRadius * 2f)
                        : 0f,
                    settlement,
                    hero);
            }
            catch (Exception ex)
            {
                LogClientFailure(packet.HeroId, "create-error",
                    $"[LORDSYNC] create error hero={packet.HeroId} party={packet.PartyId} ex={ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Applies the roster, then the leader, then the settlement or map position, then marks the
        /// visual dirty. A missing settlement returns false after the roster and leader were
        /// already applied. The retry reapplies them harmlessly, since the roster is set to
        /// absolute target counts.
        /// </summary>
        private bool ApplyPacketState(MobileParty party, LordPartyUpsertPacket packet)
        {
            try
            {
                bool debug = DiagnosticLog2.IsDebugEnabled();
                if (debug)
                    DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: ApplyRoster hero={packet.HeroId}");
                ApplyRoster(party, packet);

                if (debug)
                    DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: EnsureLeader hero={packet.HeroId}");
                EnsureAuthoritativeLeader(party, packet);

                if (!string.IsNullOrEmpty(packet.CurrentSettlementId))
                {
                    var settlement = Settlement.Find(packet.CurrentSettlementId);
                    if (settlement == null)
                    {
                        LogClientFailure(packet.HeroId, "settlement-missing",
                            $"[LORDSYNC] state pending hero={packet.HeroId} party={packet.PartyId} settlement={packet.CurrentSettlementId}");
                        return false;
                    }

                    // Leaving and entering run inside a settlement authority scope and happen only
                    // when the party is not already in the target settlement.
                    if (!ReferenceEquals(party.CurrentSettlement, settlement))
                    {
                        using (Authority.SettlementAuthority.BeginSettlementScope("LordPartySyncBehavior.ApplyPacketState"))
                        {
                            if (party.CurrentSettlement != null)
                            {
                                if (debug)
                                    DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: LeaveSettlement hero={packet.HeroId} from={party.CurrentSettlement?.StringId}");
                                LeaveSettlementAction.ApplyForParty(party);
                            }

                            if (debug)
                                DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: EnterSettlement hero={packet.HeroId} to={packet.CurrentSettlementId}");
                            EnterSettlementAction.ApplyForParty(party, settlement);
                        }
                    }
                }
                else
                {
                    if (party.CurrentSettlement != null)
                    {
                        if (debug)
                            DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: LeaveSettlement(no-target) hero={packet.HeroId} from={party.CurrentSettlement?.StringId}");
                        using (Authority.SettlementAuthority.BeginSettlementScope("LordPartySyncBehavior.ApplyPacketState"))
                        {
                            LeaveSettlementAction.ApplyForParty(party);
                        }
                    }

                    if (debug)
                        DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: SnapPosition hero={packet.HeroId} x={packet.X} y={packet.Y}");
                    SnapPartyPosition(party, packet.X, packet.Y);
                }

                if (debug)
                    DiagnosticLog2.Raw($"[LORDSYNC] ApplyPacketState: SetVisualDirty hero={packet.HeroId}");
                // Both successful paths end by marking the party visual dirty before returning
                // true.
                party.Party.SetVisualAsDirty();
                return true;
            }
            catch (Exception ex)
            {
                LogClientFailure(packet.HeroId, "apply-state",
                    $"[LORDSYNC] apply state error hero={packet.HeroId} party={packet.PartyId} ex={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True only for a tracked lord party with the packet's party id whose leader or owner is
        /// the packet's hero.
        /// </summary>
        private static bool MetadataMatches(MobileParty party, LordPartyUpsertPacket packet)
        {
            if (!IsTrackedLordParty(party))
                return false;

            if (party.StringId != packet.PartyId)
                return false;

            return party.LeaderHero?.StringId == packet.HeroId ||
                   (party.PartyComponent as LordPartyComponent)?.Owner?.StringId == packet.HeroId;
        }

        /// <summary>
        /// Moves the roster to the packet's absolute counts. Only the shortest of the three arrays'
        /// length is read, and for a repeated troop id the last entry wins. Example: a party with
        /// 10 recruits (2 wounded) and 5 archers receives recruits 12/1 and cavalry 3/0. Recruits
        /// get +2 and -1 wounded, archers get -5 because a missing target defaults to (0,0), and
        /// cavalry is added with 3. Ids not found by CharacterObject.Find are skipped.
        /// </summary>
        private static void ApplyRoster(MobileParty party, LordPartyUpsertPacket packet)
        {
            var desired = new Dictionary<string, (int count, int wounded)>(StringComparer.Ordinal);
            var count = Math.Min(packet.TroopTypeIds?.Length ?? 0, Math.Min(packet.TroopCounts?.Length ?? 0, packet.TroopWounded?.Length ?? 0));
            for (var i = 0; i < count; i++)
            {
                var troopId = packet.TroopTypeIds[i] ?? "";
                if (string.IsNullOrEmpty(troopId))
                    continue;
                desired[troopId] = (packet.TroopCounts[i], packet.TroopWounded[i]);
            }

            foreach (var existing in party.MemberRoster.GetTroopRoster().ToList())
            {
                if (existing.Character is not { } troop)
                    continue;

                var troopId = troop.StringId;
                desired.TryGetValue(troopId, out var target);

                var count2 = target.count - existing.Number;
                var wounded = target.wounded - existing.WoundedNumber;
                if (count2 != 0 || wounded != 0)
                {
                    party.MemberRoster.AddToCounts(troop, count2, insertAtFront: false, woundedCount: wounded);
                }

                desired.Remove(troopId);
            }

            foreach (var kvp in desired)
            {
                var troop = CharacterObject.Find(kvp.Key);
                if (troop == null)
                    continue;

                party.MemberRoster.AddToCounts(troop, kvp.Value.count, insertAtFront: false, woundedCount: kvp.Value.wounded);
            }
        }

        /// <summary>
        /// Makes the packet's hero the party leader when the hero resolves, is not already leader,
        /// and Authority.PartyRosters.ValidateLeaderHero accepts the change. A rejection is logged
        /// only with debug logging and leaves the leader unchanged.
        /// </summary>
        private void EnsureAuthoritativeLeader(MobileParty party, LordPartyUpsertPacket packet)
        {
            var hero = HeroResolver.ResolveHero(
                packet.HeroId, out var heroResolutionPath);
            if (hero == null)
            {
                LogClientFailure(packet.HeroId, "leader-restore-miss",
                    $"[LORDSYNC] leader restore pending hero={packet.HeroId} party={packet.PartyId} heroResolve={heroResolutionPath}");
                return;
            }

            if (ReferenceEquals(party.LeaderHero, hero))
                return;

            if (!Authority.PartyRosters.ValidateLeaderHero(party, hero, out var rejectReason))
            {
                if (DiagnosticLog2.IsDebugEnabled())
                {
                    DiagnosticLog2.Raw($"[LORDSYNC] leader restore skipped hero={packet.HeroId} party={party.StringId} " +
                                  $"reason={rejectReason} mapEvent={party.MapEvent != null} active={party.IsActive} " +
                                  $"dead={hero.IsDead} prisoner={hero.IsPrisoner}");
                }
                return;
            }

            var previousLeader = party.LeaderHero?.StringId ?? "null";
            if (DiagnosticLog2.IsDebugEnabled())
            {
                DiagnosticLog2.Raw($"[LORDSYNC] ChangePartyLeader hero={packet.HeroId} party={party.StringId} " +
                                          $"prev={previousLeader} heroAlive={!hero.IsDead} heroIsActive={hero.IsActive}");
            }

            party.ChangePartyLeader(hero);
            if (DiagnosticLog2.IsDebugEnabled())
            {
                DiagnosticLog2.Raw($"[LORDSYNC] restored leader hero={packet.HeroId} party={party.StringId} previousLeader={previousLeader}");
            }
        }

        /// <summary>
        /// DestroyPartyAction runs only for an active party, but the registry unbinding happens in
        /// every case. The alias is always removed, and the hero key only when requested. An
        /// exception is logged once per hero and reason and returns false so the caller can retry.
        /// </summary>
        private bool TryDestroyBoundParty(MobileParty party, string heroId, string reason, bool removeHeroRegistry = true)
        {
            try
            {
                if (party.IsActive)
                    DestroyPartyAction.Apply(null, party);

                if (removeHeroRegistry && !string.IsNullOrEmpty(heroId))
                    PartyRegistry.RemoveByKey(heroId);
                PartyRegistry.RemoveByAlias(party.StringId);
                DiagnosticLog2.Info($"[LORDSYNC] Client destroy hero={heroId} party={party.StringId} reason={reason}");
                return true;
            }
            catch (Exception ex)
            {
                LogClientFailure(heroId, "destroy:" + reason, $"[LORDSYNC] destroy error hero={heroId} party={party.StringId} reason={reason} ex={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Base id passed to party creation. Example: "lord_x_party_1" becomes "lord_x". Any other
        /// party id gives the hero id, or the party id when the hero id is empty.
        /// </summary>
        private static string DerivePartyBaseId(LordPartyUpsertPacket packet)
        {
            if (!string.IsNullOrEmpty(packet.PartyId) && packet.PartyId.EndsWith("_party_1"))
            {
                return packet.PartyId.Substring(0, packet.PartyId.Length - "_party_1".Length);
            }

            return string.IsNullOrEmpty(packet.HeroId) ? packet.PartyId : packet.HeroId;
        }

        /// <summary>
        /// The position goes through GetAccessiblePosition. If the result still has no navigation
        /// face, the party is left where it is. Otherwise both position and move target are set, so
        /// the party does not walk back to an old target.
        /// </summary>
        private static void SnapPartyPosition(MobileParty party, float x, float y)
        {
            var mapScene = Campaign.Current?.MapSceneWrapper;
            if (mapScene == null)
                return;

            var position = GetAccessiblePosition(x, y);
            if (mapScene.GetFaceIndex(ref position).FaceIndex < 0)
                return;

            party.Position = position;
            party.MoveTargetPoint = position;
        }

        /// <summary>
        /// Builds the packet position and keeps it if the map scene finds a navigation face for it.
        /// Otherwise it asks for an accessible point within 5 units of it. Without a scene the raw
        /// position is returned.
        /// </summary>
        private static TaleWorlds.CampaignSystem.CampaignVec2 GetAccessiblePosition(float x, float y)
        {
            var pos = new TaleWorlds.CampaignSystem.CampaignVec2(
                new TaleWorlds.Library.Vec2(x, y),
                true);

            var mapScene = Campaign.Current?.MapSceneWrapper;
            var faceIndex = mapScene?.GetFaceIndex(ref pos);
            if (faceIndex == null || faceIndex.Value.FaceIndex < 0)
            {
                return mapScene?.GetAccessiblePointNearPosition(ref pos, 5f) ?? pos;
            }

            return pos;
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so each hero and reason pair is
        /// logged only once.
        /// </summary>
        private void LogClientFailure(string heroId, string reason, string message)
        {
            var key = heroId + ":" + reason;
            if (_loggedClientFailures.Add(key))
            {
                DiagnosticLog2.Info(message);
            }
        }

        /// <summary>
        /// Returns true when the party must not be changed now. With no battle flags at all, the
        /// recovery timer is cleared. A live map event or map event side always suppresses. Tracked
        /// or frozen alone suppresses only until TryRecoverStaleLordBattleGuard clears it.
        /// </summary>
        private bool ShouldSuppressBattleTrackedMutation(MobileParty party, string source)
        {
            if (party == null)
                return false;

            var partyId = party.StringId ?? "";
            var tracked = BattleMembership.IsTrackedParty(partyId);
            var frozen = BattleMembership.IsExcluded(partyId);
            var mapEvent = party.MapEvent != null;
            var mapEventSide = party.Party?.MapEventSide != null;
            if (!tracked && !frozen && !mapEvent && !mapEventSide)
            {
                _battleMutationSuppressedSinceUtc.Remove(partyId);
                return false;
            }

            if (!mapEvent && !mapEventSide &&
                TryRecoverStaleLordBattleGuard(party, source, tracked, frozen))
            {
                return false;
            }

            LogSuppressedBattleSync(source, party, tracked, frozen, mapEvent, mapEventSide);
            return true;
        }

        /// <summary>
        /// Client only. Clears battle membership for a party that stayed tracked or frozen without
        /// a map event for at least 2 seconds, unless battle sync asks to keep it. Example: the
        /// first suppression at t=0 stores the time, a check at t=1.2 still returns false, and one
        /// at t=2.3 clears membership and returns true. The main party, ghosts, and any party
        /// during a single-player native battle are never recovered.
        /// </summary>
        private bool TryRecoverStaleLordBattleGuard(
            MobileParty party,
            string source,
            bool tracked,
            bool frozen)
        {
            if (!CoopSession.IsClient)
                return false;
            if (!tracked && !frozen)
            {
                _battleMutationSuppressedSinceUtc.Remove(party.StringId);
                return false;
            }
            if (CoopSession.InSpNativeBattle)
                return false;
            if (party == MobileParty.MainParty)
                return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
                return false;
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
                return false;

            var nowUtc = DateTime.UtcNow;
            if (!_battleMutationSuppressedSinceUtc.TryGetValue(party.StringId, out var firstSeenUtc))
            {
                firstSeenUtc = nowUtc;
                _battleMutationSuppressedSinceUtc[party.StringId] = firstSeenUtc;
            }

            var suppressedSeconds = (nowUtc - firstSeenUtc).TotalSeconds;
            if (suppressedSeconds < StaleBattleGuardRecoveryDelaySeconds)
                return false;

            // When battle sync asks to keep the membership, the timer is not reset, so each later
            // check asks again.
            uint preserveBattleId = 0;
            string preserveReason = null;
            if (BattleSyncBehavior.Instance?.ShouldPreserveClientRemoteAuthorityBattleTracking(
                    party.StringId,
                    out preserveBattleId,
                    out preserveReason) == true)
            {
                LogStaleBattleGuardPreserved(
                    source,
                    party,
                    tracked,
                    frozen,
                    preserveBattleId,
                    preserveReason,
                    suppressedSeconds);
                return false;
            }

            var battleId = BattleMembership.TryGetBattle(party.StringId, out var trackedBattleId)
                ? trackedBattleId.ToString()
                : "none";
            BattleMembership.RemovePartyEverywhere(party.StringId);
            _battleMutationSuppressedSinceUtc.Remove(party.StringId);
            // A failure to mark the visual dirty is only logged; the membership has already been
            // cleared.
            try
            {
                party.Party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Raw($"[LORDSYNC] StaleBattleGuardRecovered visual dirty failed party={party.StringId}: {ex.Message}");
            }

            DiagnosticLog2.Info($"[LORDSYNC] StaleBattleGuardRecovered source={source} party={party.StringId} " +
                           $"leader={party.LeaderHero?.StringId ?? "none"} tracked={tracked} frozen={frozen} " +
                           $"battleId={battleId} suppressedSec={suppressedSeconds:F1}");
            return true;
        }

        /// <summary>
        /// Logs a preserved stale guard at most once every 10 seconds per source, party and battle
        /// id.
        /// </summary>
        private void LogStaleBattleGuardPreserved(
            string source,
            MobileParty party,
            bool tracked,
            bool frozen,
            uint battleId,
            string preserveReason,
            double suppressedSeconds)
        {
            var key = source + ":" + party.StringId + ":" + battleId;
            var nowUtc = DateTime.UtcNow;
            if (_staleBattleGuardPreserveLogTimes.TryGetValue(key, out var lastUtc) &&
                (nowUtc - lastUtc).TotalSeconds < StaleBattleGuardPreserveLogIntervalSeconds)
            {
                return;
            }

            _staleBattleGuardPreserveLogTimes[key] = nowUtc;
            DiagnosticLog2.Raw($"[LORDSYNC] StaleBattleGuardPreserved source={source} party={party.StringId} " +
                          $"leader={party.LeaderHero?.StringId ?? "none"} tracked={tracked} frozen={frozen} " +
                          $"battleId={battleId} suppressedSec={suppressedSeconds:F1} reason={preserveReason}");
        }

        /// <summary>
        /// Logs a suppressed mutation at most once every 5 seconds per source and party.
        /// </summary>
        private void LogSuppressedBattleSync(string source, MobileParty party, bool tracked, bool frozen, bool mapEvent, bool mapEventSide)
        {
            var key = source + ":" + party.StringId;
            var nowUtc = DateTime.UtcNow;
            if (_suppressedBattleSyncLogTimes.TryGetValue(key, out var lastUtc))
            {
                if ((nowUtc - lastUtc).TotalSeconds < SuppressedBattleSyncLogIntervalSeconds)
                    return;
            }

            _suppressedBattleSyncLogTimes[key] = nowUtc;
            DiagnosticLog2.Raw($"[SYNCGUARD] {source} party={party.StringId} tracked={tracked} frozen={frozen} " +
                          $"mapEvent={mapEvent} mapEventSide={(mapEventSide ? 1 : 0)} settlement={party.CurrentSettlement != null}");
        }
    }
}
