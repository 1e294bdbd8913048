/*
 * Mirrors the host's non-player world parties (patrols, villagers, caravans and war parties) onto
 * each client. On the host, campaign party-created and party-destroyed events broadcast single
 * upsert or remove packets, and SendFullSync broadcasts a snapshot of every tracked party. On the
 * client, the Handle methods apply packets at once when the map scene exists; otherwise, or when
 * applying fails, they park them by sync id and OnClientTick retries them. An upsert binds a local
 * party in WorldPartyRegistry by adopting or creating one, then copies roster, leader, settlement
 * and position and repairs clan and companion identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether
{
    public class WorldPartySyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Assigned in RegisterEvents, so it stays null until the campaign registers this behavior.
        /// A later registration replaces the earlier instance.
        /// </summary>
        public static WorldPartySyncBehavior Instance { get; private set; }

        /// <summary>
        /// Client-side retry queue keyed by sync id. A newer packet for the same party overwrites
        /// the older one, so only the latest state is ever retried.
        /// </summary>
        private readonly Dictionary<ulong, WorldPartyUpsertPacket> _pendingUpserts = new Dictionary<ulong, WorldPartyUpsertPacket>();
        /// <summary>
        /// Client-side retry queue for removals, keyed by sync id like the upsert queue.
        /// HandleWorldPartyRemove also drops any queued upsert for the same id, so a removed party
        /// is not recreated on the next tick.
        /// </summary>
        private readonly Dictionary<ulong, WorldPartyRemovePacket> _pendingRemoves = new Dictionary<ulong, WorldPartyRemovePacket>();
        /// <summary>
        /// Holds "syncId:reason" keys already logged by LogClientFailure and
        /// LogPendingMetadataFailure, which share it. Each failure therefore logs once until
        /// ClearPendingClientStateForResync empties the set.
        /// </summary>
        private readonly HashSet<string> _loggedClientFailures = new HashSet<string>();
        /// <summary>
        /// Maps "source:partyId" to the last time a battle-suppression trace was written, so each
        /// pair traces at most once per SuppressedBattleSyncLogIntervalSeconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> _suppressedBattleSyncLogTimes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Maps "partyId:reason" to the last preserve log time. It throttles both the log line and
        /// the full-sync request that PreserveObservedOnlyCompositionCandidate issues.
        /// </summary>
        private readonly Dictionary<string, DateTime> _observedOnlyCompositionPreserveLogTimes = new Dictionary<string, DateTime>();
        private const double SuppressedBattleSyncLogIntervalSeconds = 5.0;
        private const double ObservedOnlyCompositionPreserveLogIntervalSeconds = 30.0;
        /// <summary>
        /// Shared spacing for the client sending full-sync requests and for the host answering
        /// them. For example, a host that accepts a request at t=0 drops every request until t=6s.
        /// </summary>
        private const double ObservedOnlyFullSyncRequestIntervalSeconds = 6.0;
        /// <summary>
        /// Only the newest full sync received before the map is ready is kept. A second one
        /// overwrites the first, and OnClientTick applies it once the map exists.
        /// </summary>
        private WorldPartyFullSyncPacket? _pendingFullSync;
        /// <summary>
        /// Earliest time RepairRemoteOwnedPartyIdentities may run again. DateTime.MinValue lets the
        /// first tick run it at once, and each run pushes this one second ahead.
        /// </summary>
        private DateTime _nextRemoteOwnedIdentityRepairUtc = DateTime.MinValue;
        private DateTime _nextClientObservedOnlyFullSyncRequestUtc = DateTime.MinValue;
        private DateTime _nextHostObservedOnlyFullSyncResponseUtc = DateTime.MinValue;

        /// <summary>
        /// Subscribes by role: the host listens for party creation and destruction, and the client
        /// listens for the campaign tick that drains its queues. A session that is neither host nor
        /// client subscribes to nothing.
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
        /// Persists nothing, so pending queues, failure logs and throttle times all start empty
        /// after a load.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// Host-only broadcast of every tracked party. The four restore, audit and recovery calls
        /// run first so that the snapshot is built from whatever state they restore. Any party for
        /// which BuildUpsertPacket fails is left out, and clients remove tracked bindings missing
        /// from a full sync, so leaving a party out makes clients drop it.
        /// </summary>
        public void SendFullSync(string reason = "initial-or-requested")
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
            {
                return;
            }

            ClientCaravanCreationBehavior.Instance?.RestorePersistentMetadataIfNeeded("world-full-sync");
            ClientWarPartyCreationBehavior.Instance?.RestorePersistentMetadataIfNeeded("world-full-sync");
            PartyLookup.AuditGeneratedCaravanOwnershipInvariant("world-full-sync");
            Authority.PartyRegistry.RecoverOrphanMetadata("world-full-sync");

            // Building each packet also registers parties that have no sync id yet
            // (TryGetWorldPartyIdentity registers on the host), so taking the snapshot assigns ids
            // as a side effect.
            WorldPartyUpsertPacket[] parties = Campaign.Current.MobileParties
                .Where(IsTrackedWorldParty)
                .Select(BuildUpsertPacketSafe)
                .Where(packet => packet.HasValue)
                .Select(packet => packet!.Value)
                .ToArray();

            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeWorldPartyFullSync(new WorldPartyFullSyncPacket
            {
                Parties = parties
            }));

            DiagnosticLog2.Log($"[WORLDPARTY] Host full sync count={parties.Length} reason={reason}");
        }

        /// <summary>
        /// Builds the same snapshot as SendFullSync but sends it to one peer through the server's
        /// bypass-battle-gate send. The returned flag is only logged, and a failed send is not
        /// retried here.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
            {
                return;
            }

            ClientCaravanCreationBehavior.Instance?.RestorePersistentMetadataIfNeeded("spectator-world-full-sync");
            ClientWarPartyCreationBehavior.Instance?.RestorePersistentMetadataIfNeeded("spectator-world-full-sync");
            PartyLookup.AuditGeneratedCaravanOwnershipInvariant("spectator-world-full-sync");
            Authority.PartyRegistry.RecoverOrphanMetadata("spectator-world-full-sync");

            var parties = Campaign.Current.MobileParties
                .Where(IsTrackedWorldParty)
                .Select(BuildUpsertPacketSafe)
                .Where(packet => packet.HasValue)
                .Select(packet => packet!.Value)
                .ToArray();

            var sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                peerId,
                PacketSerializer.SerializeWorldPartyFullSync(new WorldPartyFullSyncPacket { Parties = parties }));
            DiagnosticLog2.Log(
                $"[WORLDPARTY] Host spectator full sync targetPeer={peerId} sent={sent} " +
                $"count={parties.Length} reason={reason}");
        }

        /// <summary>
        /// Client entry for a single upsert. When the map is not ready or ApplyUpsert returns
        /// false, the packet is stored by sync id for OnClientTick, replacing any older queued
        /// upsert for the same party.
        /// </summary>
        public void HandleWorldPartyUpsert(WorldPartyUpsertPacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!IsMapReady())
            {
                _pendingUpserts[packet.WorldPartySyncId] = packet;
                return;
            }

            if (!ApplyUpsert(packet))
            {
                _pendingUpserts[packet.WorldPartySyncId] = packet;
            }
        }

        public void HandleWorldPartyRemove(WorldPartyRemovePacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            // Drops a queued upsert first, so the retry loop cannot recreate a party whose removal
            // has already arrived.
            _pendingUpserts.Remove(packet.WorldPartySyncId);

            if (!IsMapReady())
            {
                _pendingRemoves[packet.WorldPartySyncId] = packet;
                return;
            }

            if (!ApplyRemove(packet))
            {
                _pendingRemoves[packet.WorldPartySyncId] = packet;
            }
        }

        /// <summary>
        /// Client entry for a full snapshot. Before the map is ready the snapshot supersedes every
        /// queued single packet, so both queues are cleared and only the snapshot waits.
        /// </summary>
        public void HandleWorldPartyFullSync(WorldPartyFullSyncPacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            if (!IsMapReady())
            {
                _pendingFullSync = packet;
                _pendingUpserts.Clear();
                _pendingRemoves.Clear();
                return;
            }

            // Queued single packets for parties listed in this full sync are older than it.
            foreach (var listed in packet.Parties ?? Array.Empty<WorldPartyUpsertPacket>())
            {
                _pendingUpserts.Remove(listed.WorldPartySyncId);
            }

            ApplyFullSync(packet);
        }

        /// <summary>
        /// Host answer to a client's full-sync request. A single timestamp throttles responses
        /// across all clients, and a throttled request is dropped rather than deferred. The
        /// requesting client therefore has to ask again after its own 6-second spacing.
        /// </summary>
        public void HandleWorldPartyFullSyncRequest(WorldPartyFullSyncRequestPacket packet)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (now < _nextHostObservedOnlyFullSyncResponseUtc)
            {
                DiagnosticLog2.Log(
                    $"[WORLDPARTY] Host full sync request throttled " +
                    $"party={packet.PartyId ?? ""} " +
                    $"kind={(WorldPartyKind)packet.Kind} reason={packet.Reason ?? ""}");
                return;
            }

            _nextHostObservedOnlyFullSyncResponseUtc =
                now.AddSeconds(ObservedOnlyFullSyncRequestIntervalSeconds);

            DiagnosticLog2.Log(
                $"[WORLDPARTY] Host full sync request accepted " +
                $"party={packet.PartyId ?? ""} " +
                $"kind={(WorldPartyKind)packet.Kind} reason={packet.Reason ?? ""}");

            // The reply is a broadcast, so every client receives the full sync, not only the one
            // that asked.
            SendFullSync("client-request:" + packet.Reason);
        }

        /// <summary>
        /// Empties the client retry state and failure-log keys before a resync. The counts are read
        /// first because the log line reports what was discarded. The preserve-log times and the
        /// throttle timestamps are left as they are.
        /// </summary>
        internal void ClearPendingClientStateForResync(string reason)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            var fullSyncPending = _pendingFullSync.HasValue ? 1 : 0;
            var upserts = _pendingUpserts.Count;
            var removes = _pendingRemoves.Count;
            _pendingFullSync = null;
            _pendingUpserts.Clear();
            _pendingRemoves.Clear();
            _loggedClientFailures.Clear();
            _suppressedBattleSyncLogTimes.Clear();
            DiagnosticLog2.Log(
                $"[BT RESYNC] WorldParty pending client state cleared reason={reason} " +
                $"fullSync={fullSyncPending} upserts={upserts} removes={removes}");
        }

        /// <summary>
        /// Per-tick client drain. A pending full sync is applied first, because any single packets
        /// still queued arrived after it (receiving it cleared both queues). Each queue is copied
        /// with ToList because entries are removed during the loop. Packets that fail again stay
        /// queued and are retried on every later tick.
        /// </summary>
        private void OnClientTick(float dt)
        {
            using var perf = PerfProbe.BeginScope("WorldPartySyncBehavior.OnClientTick");
            if (!CoopSession.IsClient || !IsMapReady())
            {
                return;
            }

            if (_pendingFullSync.HasValue)
            {
                var packet = _pendingFullSync.Value;
                _pendingFullSync = null;
                ApplyFullSync(packet);
            }

            foreach (var packet in _pendingUpserts.Values.ToList())
            {
                if (ApplyUpsert(packet))
                {
                    _pendingUpserts.Remove(packet.WorldPartySyncId);
                }
            }

            foreach (var packet in _pendingRemoves.Values.ToList())
            {
                if (ApplyRemove(packet))
                {
                    _pendingRemoves.Remove(packet.WorldPartySyncId);
                }
            }

            // Runs on every ready tick even when nothing is queued. The method throttles itself to
            // once per second.
            RepairRemoteOwnedPartyIdentities();
        }

        /// <summary>
        /// Applies a snapshot in three passes: upsert every listed party, remove each tracked
        /// binding whose id is not listed, then destroy any local tracked-kind party that has no
        /// binding. Example: the snapshot lists ids 5 and 7 while the registry holds 5, 7 and 9, so
        /// 9 is removed.
        /// </summary>
        private void ApplyFullSync(WorldPartyFullSyncPacket packet)
        {
            var keep = new HashSet<ulong>();
            foreach (var protoPacket in packet.Parties ?? Array.Empty<WorldPartyUpsertPacket>())
            {
                // Ids go into keep before the upsert is tried, so a listed party whose upsert
                // fails is queued for retry and keeps its binding in the second pass.
                keep.Add(protoPacket.WorldPartySyncId);
                if (!ApplyUpsert(protoPacket))
                {
                    _pendingUpserts[protoPacket.WorldPartySyncId] = protoPacket;
                }
            }

            // The registry entries are copied because ApplyRemove and TryDestroyBoundParty delete
            // entries during the loop.
            foreach (var binding in WorldPartyRegistry.Entries().ToList())
            {
                if (WorldPartyRegistry.IsTrackedKind(binding.Kind) && !keep.Contains(binding.SyncId))
                {
                    var removePacket = new WorldPartyRemovePacket
                    {
                        WorldPartySyncId = binding.SyncId,
                        Kind = (byte)binding.Kind
                    };
                    if (!ApplyRemove(removePacket))
                    {
                        _pendingRemoves[binding.SyncId] = removePacket;
                    }
                }
            }

            // Third pass. Any tracked-kind party still unbound after the first two passes is
            // destroyed unless battle state holds it. Battle-held parties are skipped and are only
            // looked at again on the next full sync.
            foreach (var party in Campaign.Current.MobileParties.ToList())
            {
                if (IsTrackedWorldParty(party) && !WorldPartyRegistry.TryGetRegisteredParty(party, out _, out _))
                {
                    if (ShouldSuppressBattleTrackedMutation(party, "WorldFullSyncCleanup"))
                    {
                        continue;
                    }

                    TryDestroyUnboundLocalParty(party, "full-sync-cleanup");
                }
            }

            // The count is the number of listed parties, including ones that failed and were
            // queued for retry.
            DiagnosticLog2.Log($"[WORLDPARTY] Client full sync apply count={keep.Count}");
        }

        /// <summary>
        /// Host hook: each newly created party of a tracked kind is broadcast as an upsert with
        /// reason "created".
        /// </summary>
        private void OnMobilePartyCreated(MobileParty party)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            if (!IsTrackedWorldParty(party))
            {
                return;
            }

            SendPartyUpsert(party, "created");
        }

        /// <summary>
        /// Host broadcast of one party's current state. It returns silently when the party is
        /// untracked or BuildUpsertPacket declines it, as for a war party with neither an authority
        /// record nor clan mode.
        /// </summary>
        public void SendPartyUpsert(MobileParty party, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            if (!IsTrackedWorldParty(party))
            {
                return;
            }

            if (!BuildUpsertPacket(party, out var packet))
            {
                return;
            }

            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeWorldPartyUpsert(packet));
            DiagnosticLog2.Log(
                $"[WORLDPARTY] Host upsert syncId={packet.WorldPartySyncId} kind={(WorldPartyKind)packet.Kind} " +
                $"reason={reason} debug={WorldPartyRegistry.BuildPartyDebugLabel(party)} " +
                $"ownerSlot={(LayerKind)packet.OwnerSlot} leader={packet.LeaderHeroId ?? ""}");
        }

        /// <summary>
        /// Host hook for destroyed parties. Only parties that already have a sync id produce a
        /// remove packet. The debug label is built before the lookup, authority and registry
        /// entries are dropped, because the label reads that state.
        /// </summary>
        private void OnMobilePartyDestroyed(MobileParty party, PartyBase? destroyerParty)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
            {
                return;
            }

            if (!WorldPartyRegistry.TryGetRegisteredParty(party, out var syncId, out var kind))
            {
                return;
            }

            var debug = WorldPartyRegistry.BuildPartyDebugLabel(party);
            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeWorldPartyRemove(new WorldPartyRemovePacket
            {
                WorldPartySyncId = syncId,
                Kind = (byte)kind
            }));

            DiagnosticLog2.Log($"[WORLDPARTY] Host remove syncId={syncId} kind={kind} debug={debug}");
            PartyLookup.ForgetParty(party);
            Authority.PartyRegistry.RemoveParty(party);
            WorldPartyRegistry.RemoveEntry(syncId);
        }

        /// <summary>
        /// Resolves a party's sync id and kind. On the host a miss falls through to
        /// TryRegisterParty, so asking for an identity can assign a new one. On the client only
        /// existing bindings count, and a miss yields 0 and WorldPartyKind.None.
        /// </summary>
        internal static bool TryGetWorldPartyIdentity(
            MobileParty party,
            out ulong syncId,
            out WorldPartyKind kind)
        {
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out syncId, out kind))
            {
                return true;
            }

            if (CoopSession.IsHost)
            {
                return WorldPartyRegistry.TryRegisterParty(party, out syncId, out kind);
            }

            syncId = 0;
            kind = WorldPartyKind.None;
            return false;
        }

        /// <summary>
        /// Every client apply path is gated on the map scene wrapper existing. Until it does,
        /// packets are only queued.
        /// </summary>
        private static bool IsMapReady()
        {
            return Campaign.Current?.MapSceneWrapper != null;
        }

        /// <summary>
        /// A party counts as tracked when WorldPartyRegistry's kind for it is a tracked kind. The
        /// nullable parameter is handed straight to GetPartyKind.
        /// </summary>
        private static bool IsTrackedWorldParty(MobileParty? party)
        {
            return WorldPartyRegistry.IsTrackedKind(WorldPartyRegistry.GetPartyKind(party));
        }

        /// <summary>
        /// Turns the bool-and-out form into a nullable so that the LINQ snapshot pipelines can
        /// filter out failures.
        /// </summary>
        private WorldPartyUpsertPacket? BuildUpsertPacketSafe(MobileParty party)
        {
            return BuildUpsertPacket(party, out var packet) ? packet : null;
        }

        /// <summary>
        /// Fills the fields common to every kind (id, kind, position, settlement, roster), then the
        /// fields for the party's kind, then records the chosen owner slot in the registry. When it
        /// returns false the packet stays default and the registration is not updated.
        /// </summary>
        private bool BuildUpsertPacket(MobileParty party, out WorldPartyUpsertPacket packet)
        {
            packet = default;

            if (!TryGetWorldPartyIdentity(party, out var syncId, out var kind))
            {
                return false;
            }

            // Produces three parallel arrays indexed alike: element i of TroopTypeIds, TroopCounts
            // and TroopWounded all describe roster entry i. A roster entry with no character gets
            // an empty id.
            var roster = party.MemberRoster.GetTroopRoster().ToList();
            packet = new WorldPartyUpsertPacket
            {
                WorldPartySyncId = syncId,
                Kind = (byte)kind,
                X = party.Position.X,
                Y = party.Position.Y,
                CurrentSettlementId = party.CurrentSettlement?.StringId ?? "",
                TroopTypeIds = roster.Select(p => p.Character?.StringId ?? "").ToArray(),
                TroopCounts = roster.Select(p => p.Number).ToArray(),
                TroopWounded = roster.Select(p => p.WoundedNumber).ToArray()
            };

            switch (kind)
            {
                case WorldPartyKind.Patrol:
                {
                    // The patrol template is worked out again from the settlement patrol model for
                    // the home settlement and naval flag. It is empty when there is no home
                    // settlement.
                    var patrol = party.PatrolPartyComponent;
                    packet.HomeSettlementId = patrol?.HomeSettlement?.StringId ?? "";
                    packet.IsNaval = patrol?.IsNaval ?? false;
                    var template = patrol?.HomeSettlement != null
                        ? Campaign.Current?.Models.SettlementPatrolModel.GetPartyTemplateForPatrolParty(patrol.HomeSettlement, patrol.IsNaval)
                        : null;
                    packet.TemplateStringId = template?.StringId ?? "";

                    break;
                }
                case WorldPartyKind.Villager:
                    packet.VillageSettlementId = party.VillagerPartyComponent?.Village?.Settlement?.StringId ?? "";
                    break;
                case WorldPartyKind.Caravan:
                {
                    // OwnerHeroId starts as the component's owner. A claim, or the host-player
                    // caravan case, can overwrite it below. If neither applies, OwnerSlot stays
                    // default, which IsLocalOwnerSlot and IsRemotePlayerOwnerSlot treat as neither
                    // side.
                    var caravan = party.PartyComponent as CaravanPartyComponent;
                    packet.OwnerHeroId = caravan?.Owner?.StringId ?? "";
                    packet.HomeSettlementId = caravan?.HomeSettlement?.StringId ?? "";
                    packet.LeaderHeroId = party.LeaderHero?.StringId ?? "";
                    packet.LeaderName = party.LeaderHero?.Name?.ToString() ?? "";
                    packet.IsElite = caravan?.IsElite ?? false;
                    packet.IsNaval = IsNavalCaravanParty(party);
                    packet.TemplateStringId = ResolveCaravanTemplateStringId(caravan, packet.IsNaval);
                    // A claimed caravan takes its owner slot and leader from the claim. When the
                    // slot is Value2, the owner id becomes the host's main hero id, or the literal
                    // fallback when there is no main hero.
                    if (PartyLookup.TryGetClaim(party, out var caravanClaim))
                    {
                        packet.OwnerSlot = (byte)caravanClaim.OwnerSlot();
                        packet.OwnerHeroId = caravanClaim.OwnerSlot() == LayerKind.Value2
                            ? Hero.MainHero?.StringId ?? "main_hero"
                            : packet.OwnerHeroId;
                        packet.LeaderHeroId = caravanClaim.LeaderHeroId();
                    }
                    else if (IsSeparateModeHostPlayerCaravan(caravan))
                    {
                        // A host-player caravan with no claim, in ScopeKind Value1 or Value2, is
                        // sent as slot Value1 owned by the main hero.
                        packet.OwnerSlot = (byte)LayerKind.Value1;
                        packet.OwnerHeroId = Hero.MainHero?.StringId ?? "main_hero";
                    }

                    break;
                }
                case WorldPartyKind.WarParty:
                {
                    // Only two kinds of war party are synced: those with an authority record (slot
                    // Value2, owner from the record's HostProxy) and clan-mode war parties (slot
                    // Value1, owner the main hero). Any other lord party returns false, so it is
                    // never broadcast and full syncs leave it out.
                    if (Authority.PartyRegistry.TryGetRecord(party, out var warRecord))
                    {
                        packet.OwnerSlot = (byte)LayerKind.Value2;
                        packet.LeaderHeroId = PartyIdResolver.ResolveLeaderHeroId(party);
                        packet.OwnerHeroId = warRecord.HostProxy();
                        packet.LeaderName = ResolveWarPartyLeaderName(party);
                    }
                    else if (WorldPartyRegistry.IsClanModeWarParty(party))
                    {
                        packet.OwnerSlot = (byte)LayerKind.Value1;
                        packet.LeaderHeroId = ResolveWarPartyLeaderHeroId(party);
                        packet.OwnerHeroId = Hero.MainHero?.StringId ?? "main_hero";
                        packet.LeaderName = ResolveWarPartyLeaderName(party);
                    }
                    else
                    {
                        return false;
                    }

                    break;
                }
            }

            // The registration is refreshed on every build, so the registry's authority slot
            // always follows the most recent packet built for this party.
            WorldPartyRegistry.UpdateRegistration(syncId, kind, party, WorldPartyRegistry.BuildPartyDebugLabel(party), (LayerKind)packet.OwnerSlot);
            return true;
        }

        /// <summary>
        /// The leader id falls back from the party's leader hero to the lord component owner, and
        /// then to an empty string when neither exists.
        /// </summary>
        private static string ResolveWarPartyLeaderHeroId(MobileParty party)
        {
            var lordComponent = party.PartyComponent as LordPartyComponent;
            return party.LeaderHero?.StringId
                ?? lordComponent?.Owner?.StringId
                ?? "";
        }

        private static string ResolveWarPartyLeaderName(MobileParty party)
        {
            var lordComponent = party.PartyComponent as LordPartyComponent;
            return (party.LeaderHero ?? lordComponent?.Owner)?.Name?.ToString() ?? "";
        }

        /// <summary>
        /// Picks the owner culture's first caravan template whose ship-hull presence equals the
        /// naval flag, else the first template. Example: a naval caravan with templates [land, sea]
        /// gets sea, and if every template is land it gets the first land one.
        /// </summary>
        private static string ResolveCaravanTemplateStringId(CaravanPartyComponent? caravan, bool isNaval)
        {
            if (caravan?.Owner?.Culture == null)
            {
                return "";
            }

            var templates = caravan.IsElite
                ? caravan.Owner.Culture.EliteCaravanPartyTemplates
                : caravan.Owner.Culture.CaravanPartyTemplates;
            var template = templates.FirstOrDefault(t => t.ShipHulls.Any() == isNaval) ?? templates.FirstOrDefault();
            return template?.StringId ?? "";
        }

        /// <summary>
        /// A caravan counts as naval when it is at sea, on a raft, or unable to navigate on land.
        /// </summary>
        private static bool IsNavalCaravanParty(MobileParty party)
        {
            return party.IsCurrentlyAtSea || party.IsInRaftState || !party.HasLandNavigationCapability;
        }

        /// <summary>
        /// Returns true when the packet is finished with, including packets that are deliberately
        /// ignored, and false when it should be retried from the queue. An untracked kind or sync
        /// id 0 returns true, so such packets never sit in the queue.
        /// </summary>
        private bool ApplyUpsert(WorldPartyUpsertPacket packet)
        {
            var kind = (WorldPartyKind)packet.Kind;
            if (!WorldPartyRegistry.IsTrackedKind(kind) || packet.WorldPartySyncId == 0)
            {
                return true;
            }

            var incomingDebug = WorldPartyRegistry.BuildPacketLabel(packet);
            var party = WorldPartyRegistry.FindRegisteredParty(packet.WorldPartySyncId, kind);
            // The first of three native-lord checks (pre-bind, post-metadata-mismatch and
            // pre-apply). A rejection unbinds any existing party without destroying it and returns
            // true, so the packet is not retried.
            if (ShouldRejectNativeLordWarPartyPacket(packet, kind, party, "pre-bind"))
            {
                if (party != null)
                {
                    WorldPartyRegistry.RemoveEntry(packet.WorldPartySyncId);
                    UntrackClientFinanceProxy(packet.WorldPartySyncId, "native-lord-reject");
                }

                return true;
            }

            // A bound party that no longer fits the packet's metadata is destroyed and rebuilt
            // below. If battle state holds it, false is returned so that the whole packet retries
            // later.
            if (party != null && !MetadataMatches(party, packet, kind))
            {
                LogClientFailure(
                    packet.WorldPartySyncId,
                    "metadata-mismatch:" + incomingDebug,
                    $"[WORLDPARTY] metadata mismatch syncId={packet.WorldPartySyncId} debug={incomingDebug} local={WorldPartyRegistry.BuildPartyDebugLabel(party)}");

                if (ShouldSuppressBattleTrackedMutation(party, "WorldUpsertMetadataMismatch"))
                {
                    return false;
                }

                TryDestroyBoundParty(party, packet.WorldPartySyncId, "metadata-mismatch");
                party = null;
                // After the destroy, the check runs again with no party, so only the packet's own
                // hero ids decide.
                if (ShouldRejectNativeLordWarPartyPacket(packet, kind, null, "post-metadata-mismatch"))
                {
                    return true;
                }
            }

            if (party == null)
            {
                // Before creating anything, tries to bind an unbound local party that already
                // matches, so that a party the client's campaign already holds is not duplicated.
                party = TryAdoptExistingLocalParty(packet, kind);
                if (party != null)
                {
                    WorldPartyRegistry.UpdateRegistration(packet.WorldPartySyncId, kind, party, incomingDebug, (LayerKind)packet.OwnerSlot);
                    TrackClientFinanceProxy(party, kind, packet.WorldPartySyncId, (LayerKind)packet.OwnerSlot, "adopt");
                    TryDestroyStaleWarPartyProxyDuplicates(packet, party, "adopt");
                    DiagnosticLog2.Trace($"[WORLDPARTY] Client adopt syncId={packet.WorldPartySyncId} kind={kind} debug={incomingDebug} party={party.StringId}");
                }
            }

            if (party == null)
            {
                // Creation failure is usually missing metadata and is logged once per reason.
                // Returning false queues the packet, so creation is tried again on later ticks.
                party = CreateLocalParty(packet, kind);
                if (party == null)
                {
                    return false;
                }

                WorldPartyRegistry.UpdateRegistration(packet.WorldPartySyncId, kind, party, incomingDebug, (LayerKind)packet.OwnerSlot);
                TrackClientFinanceProxy(party, kind, packet.WorldPartySyncId, (LayerKind)packet.OwnerSlot, "create");
                TryDestroyStaleWarPartyProxyDuplicates(packet, party, "create");
                DiagnosticLog2.Trace($"[WORLDPARTY] Client create syncId={packet.WorldPartySyncId} kind={kind} debug={incomingDebug} party={party.StringId}");
            }

            // Checked after binding, so a newly created or adopted party stays bound while its
            // state update waits for the battle to end.
            if (ShouldSuppressBattleTrackedMutation(party, "WorldUpsert"))
            {
                return false;
            }

            // This check now sees the bound party's actual leader and lord owner, which the
            // pre-bind check could not when no party was bound yet.
            if (ShouldRejectNativeLordWarPartyPacket(packet, kind, party, "pre-apply"))
            {
                WorldPartyRegistry.RemoveEntry(packet.WorldPartySyncId);
                UntrackClientFinanceProxy(packet.WorldPartySyncId, "native-lord-reject");
                return true;
            }

            // Captured before ApplyPacketState because RestoreLeader may change the leader.
            // ReleaseStaleLocalOwnerProxyHero needs the hero that led the party before the apply.
            var preApplyLeader = party.LeaderHero;
            if (!ApplyPacketState(party, packet, kind))
            {
                return false;
            }

            // Identity repair runs after the state is applied, in this order: release stale proxy
            // heroes, normalize the clan, release companions with the same name, and destroy
            // duplicate war parties for the proxy.
            ReleaseStaleLocalOwnerProxyHero(party, packet, kind, preApplyLeader, "apply");
            NormalizeClientOwnedPartyIdentity(party, packet, kind, "apply");
            ReleaseStaleNoPartyCompanionNameDuplicates(party, packet, kind, "apply");
            TryDestroyStaleWarPartyProxyDuplicates(packet, party, "apply");
            return true;
        }

        /// <summary>
        /// A remove for a party that is no longer bound only clears the finance proxy and the
        /// registry entry, then reports success. A battle-held party returns false and retries.
        /// Otherwise the result is TryDestroyBoundParty's.
        /// </summary>
        private bool ApplyRemove(WorldPartyRemovePacket packet)
        {
            var kind = (WorldPartyKind)packet.Kind;
            if (!WorldPartyRegistry.IsTrackedKind(kind) || packet.WorldPartySyncId == 0)
            {
                return true;
            }

            var party = WorldPartyRegistry.FindRegisteredParty(packet.WorldPartySyncId, kind);
            if (party == null)
            {
                UntrackClientFinanceProxy(packet.WorldPartySyncId, "remove-missing");
                WorldPartyRegistry.RemoveEntry(packet.WorldPartySyncId);
                return true;
            }

            if (ShouldSuppressBattleTrackedMutation(party, "WorldRemove"))
            {
                return false;
            }

            return TryDestroyBoundParty(party, packet.WorldPartySyncId, "remove");
        }

        /// <summary>
        /// Narrows the matching unbound parties in stages: war-party leader preference, then the
        /// packet's settlement, then distance to the packet position with a 0.1 margin. Null makes
        /// the caller create a new party, and an ambiguous tie is also logged once.
        /// </summary>
        private MobileParty? TryAdoptExistingLocalParty(WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            var candidates = Campaign.Current.MobileParties
                .Where(party => IsBootstrapCandidate(party, packet, kind))
                .Where(party => !WorldPartyRegistry.TryGetRegisteredParty(party, out _, out _))
                .Where(party => !ShouldRejectNativeLordWarPartyPacket(packet, kind, party, "adopt-candidate"))
                .ToList();

            // Only war parties with more than one candidate get the leader preference; other kinds
            // go straight to the settlement and distance stages.
            if (kind == WorldPartyKind.WarParty && candidates.Count > 1)
            {
                candidates = PreferClientWarPartyLeaderCandidates(candidates, packet);
            }

            if (candidates.Count == 0)
            {
                LogCaravanAdoptMissDetails(packet, kind);
                return null;
            }

            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            // Settlement filtering is used only when it keeps at least one candidate. With no
            // settlement matches, all candidates go on to the distance stage.
            if (!string.IsNullOrEmpty(packet.CurrentSettlementId))
            {
                var settlementCandidates = candidates
                    .Where(party => party.CurrentSettlement?.StringId == packet.CurrentSettlementId)
                    .ToList();
                if (settlementCandidates.Count == 1)
                {
                    return settlementCandidates[0];
                }

                if (settlementCandidates.Count > 0)
                {
                    candidates = settlementCandidates;
                }
            }

            var target = new Vec2(packet.X, packet.Y);
            var orderedCandidates = candidates
                .OrderBy(party => party.Position.ToVec2().Distance(target))
                .ToList();
            if (orderedCandidates.Count == 1)
            {
                return orderedCandidates[0];
            }

            var bestDistance = orderedCandidates[0].Position.ToVec2().Distance(target);
            var nextDistance = orderedCandidates[1].Position.ToVec2().Distance(target);
            // The nearest candidate wins only when it is more than 0.1 closer than the next.
            // Example: 2.0 against 2.05 is ambiguous and returns null, while 2.0 against 2.2 picks
            // the nearest.
            if (bestDistance + 0.1f < nextDistance)
            {
                return orderedCandidates[0];
            }

            LogClientFailure(
                packet.WorldPartySyncId,
                "ambiguous-adopt",
                $"[WORLDPARTY] ambiguous adopt syncId={packet.WorldPartySyncId} debug={WorldPartyRegistry.BuildPacketLabel(packet)} candidates={string.Join(",", orderedCandidates.Select(c => c.StringId))}");
            return null;
        }

        /// <summary>
        /// Shared filter for adoption. It excludes inactive parties, parties in a map event, ghost
        /// parties and parties tracked or excluded by BattleMembership, then checks the kind's
        /// metadata.
        /// </summary>
        private static bool IsBootstrapCandidate(MobileParty party, WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            if (!party.IsActive || party.MapEvent != null)
            {
                return false;
            }

            if (IsGhostParty(party))
            {
                return false;
            }

            if (BattleMembership.IsTrackedParty(party.StringId) || BattleMembership.IsExcluded(party.StringId))
            {
                return false;
            }

            switch (kind)
            {
                case WorldPartyKind.Patrol:
                    return party.PartyComponent is PatrolPartyComponent patrol &&
                           patrol.HomeSettlement?.StringId == packet.HomeSettlementId &&
                           patrol.IsNaval == packet.IsNaval;
                case WorldPartyKind.Villager:
                    return party.PartyComponent is VillagerPartyComponent villager &&
                           villager.Village?.Settlement?.StringId == packet.VillageSettlementId;
                case WorldPartyKind.Caravan:
                    return party.PartyComponent is CaravanPartyComponent caravan && CaravanMetadataMatches(caravan, packet);
                case WorldPartyKind.WarParty:
                    // && binds tighter than ||, so a war party matches on its leader id, or, when
                    // CanAdoptWarPartyByOwnerHero allows it, on the owner id.
                    return party.PartyComponent is LordPartyComponent &&
                           !string.IsNullOrEmpty(packet.LeaderHeroId) &&
                           (WarPartyLeaderMatches(party, packet.LeaderHeroId) || CanAdoptWarPartyByOwnerHero(packet) && WarPartyLeaderMatches(party, packet.OwnerHeroId));
                default:
                    return false;
            }
        }

        private static bool IsGhostParty(MobileParty party)
        {
            return WorldPartyRegistry.IsGhostParty(party);
        }

        /// <summary>
        /// Returns the candidates whose leader matches exactly. Failing that, it returns those
        /// matching the permitted owner alias, and failing that the list unchanged, so later stages
        /// still get every candidate.
        /// </summary>
        private static List<MobileParty> PreferClientWarPartyLeaderCandidates(
            List<MobileParty> candidates,
            WorldPartyUpsertPacket packet)
        {
            var exactLeaderCandidates = candidates
                .Where(party => WarPartyLeaderMatches(party, packet.LeaderHeroId))
                .ToList();
            if (exactLeaderCandidates.Count > 0)
            {
                return exactLeaderCandidates;
            }

            var ownerAliasCandidates = candidates
                .Where(party => CanAdoptWarPartyByOwnerHero(packet) && WarPartyLeaderMatches(party, packet.OwnerHeroId))
                .ToList();
            return ownerAliasCandidates.Count > 0 ? ownerAliasCandidates : candidates;
        }

        /// <summary>
        /// Owner-id aliasing needs a non-empty owner id. It is always allowed unless the packet's
        /// slot is the remote player's. In that case it is refused when the owner id is the
        /// "main_hero" literal or this machine's main hero id, so a remote packet never adopts a
        /// party by matching the local main hero.
        /// </summary>
        private static bool CanAdoptWarPartyByOwnerHero(WorldPartyUpsertPacket packet)
        {
            if (string.IsNullOrEmpty(packet.OwnerHeroId))
            {
                return false;
            }

            if (!IsRemotePlayerOwnerSlot(packet))
            {
                return true;
            }

            return !string.Equals(packet.OwnerHeroId, "main_hero", StringComparison.Ordinal)
                && !string.Equals(packet.OwnerHeroId, Hero.MainHero?.StringId ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Diagnostic only, for client caravan packets the client treats as its own. It lists every
        /// caravan with the same home together with the filter state that kept it out, logged once
        /// per sync id.
        /// </summary>
        private void LogCaravanAdoptMissDetails(WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            if (!CoopSession.IsClient || kind != WorldPartyKind.Caravan)
            {
                return;
            }

            if (!IsClientLocalCaravanOwnerPacket(packet) && !IsLocalOwnerSlot(packet))
            {
                return;
            }

            var candidates = Campaign.Current
                ?.MobileParties
                .Where(party => party?.PartyComponent is CaravanPartyComponent caravan &&
                                caravan.HomeSettlement?.StringId == packet.HomeSettlementId)
                .Select(party =>
                {
                    var component = (CaravanPartyComponent)party.PartyComponent;
                    var bound = WorldPartyRegistry.TryGetRegisteredParty(party, out var boundId, out var boundKind);
                    return $"{party.StringId}:active={party.IsActive}:mapEvent={party.MapEvent != null}:battle={BattleMembership.IsTrackedParty(party.StringId)}:" +
                           $"frozen={BattleMembership.IsExcluded(party.StringId)}:owner={component.Owner?.StringId ?? "none"}:" +
                           $"ownerClan={component.Owner?.Clan?.StringId ?? "none"}:" +
                           $"leader={party.LeaderHero?.StringId ?? component.Leader?.StringId ?? "none"}:" +
                           $"bound={(bound ? $"{boundId}/{boundKind}" : "none")}:" +
                           $"metadata={CaravanMetadataMatches(component, packet)}";
                })
                .ToList();

            LogClientFailure(
                packet.WorldPartySyncId,
                "caravan-adopt-miss-detail",
                $"[WORLDPARTY] caravan adopt miss syncId={packet.WorldPartySyncId} debug={WorldPartyRegistry.BuildPacketLabel(packet)} " +
                $"ownerSlot={(LayerKind)packet.OwnerSlot} localPacket={IsClientLocalCaravanOwnerPacket(packet)} " +
                $"home={packet.HomeSettlementId} candidates={string.Join(" | ", candidates ?? new List<string>())}");
        }

        /// <summary>
        /// Tries four matches in turn: direct leader or lord-owner id, the resolved hero by
        /// reference, the resolved hero's PartyBelongedTo, and finally party id equal to
        /// leaderHeroId plus "_party_1". Example: leader id "abc" matches a party with id
        /// "abc_party_1". An empty id never matches.
        /// </summary>
        private static bool WarPartyLeaderMatches(MobileParty party, string? leaderHeroId)
        {
            if (string.IsNullOrEmpty(leaderHeroId))
            {
                return false;
            }

            var lordComponent = party.PartyComponent as LordPartyComponent;
            if (party.LeaderHero?.StringId == leaderHeroId || lordComponent?.Owner?.StringId == leaderHeroId)
            {
                return true;
            }

            var leaderHero = HeroResolver.ResolveHero(leaderHeroId, out _);
            if (leaderHero != null)
            {
                if (leaderHero == party.LeaderHero || leaderHero == lordComponent?.Owner)
                {
                    return true;
                }

                if (leaderHero.PartyBelongedTo == party)
                {
                    return true;
                }
            }

            return string.Equals(
                party.StringId,
                leaderHeroId + "_party_1",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a new local party for each kind. When required metadata cannot be resolved, it
        /// logs once per sync id and reason and returns null, so the caller queues the packet.
        /// Exceptions are logged once per kind and return null, except that a war party first tries
        /// adoption again.
        /// </summary>
        private MobileParty? CreateLocalParty(WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            try
            {
                switch (kind)
                {
                    case WorldPartyKind.Patrol:
                    {
                        var home = Settlement.Find(packet.HomeSettlementId);
                        var template = ResolvePatrolTemplate(packet, home);
                        if (home == null || template == null)
                        {
                            LogPendingMetadataFailure(
                                packet.WorldPartySyncId,
                                "patrol-metadata",
                                $"[WORLDPARTY] create pending syncId={packet.WorldPartySyncId} kind={kind} debug={WorldPartyRegistry.BuildPacketLabel(packet)} homeMissing={home == null} templateMissing={template == null}");
                            return null;
                        }

                        // The party id is a fixed prefix plus the sync id, so each synced patrol
                        // gets a distinct id. The position is moved onto the nav mesh first.
                        return PatrolPartyComponent.CreatePatrolParty(
                            "bt_world_patrol_" + packet.WorldPartySyncId,
                            GetAccessiblePosition(packet.X, packet.Y),
                            8f * Campaign.Current!.EstimatedAverageBanditPartySpeed,
                            home,
                            template);
                    }
                    case WorldPartyKind.Villager:
                    {
                        var village = Settlement.Find(packet.VillageSettlementId);
                        if (village?.Village == null)
                        {
                            LogPendingMetadataFailure(
                                packet.WorldPartySyncId,
                                "villager-metadata",
                                $"[WORLDPARTY] create pending syncId={packet.WorldPartySyncId} kind={kind} debug={WorldPartyRegistry.BuildPacketLabel(packet)} villageMissing={village == null} villageObjectMissing={village != null && village.Village == null}");
                            return null;
                        }

                        // Villager parties get the same prefix-plus-sync-id naming as patrols.
                        return VillagerPartyComponent.CreateVillagerParty("bt_world_villager_" + packet.WorldPartySyncId, village.Village);
                    }
                    case WorldPartyKind.Caravan:
                    {
                        var owner = ResolveCaravanOwner(packet, out var ownerResolve);
                        var home = Settlement.Find(packet.HomeSettlementId);
                        var template = ResolveCaravanTemplate(packet, owner);
                        if (owner == null || home == null || template == null)
                        {
                            LogPendingMetadataFailure(
                                packet.WorldPartySyncId,
                                "caravan-metadata",
                                $"[WORLDPARTY] create pending syncId={packet.WorldPartySyncId} kind={kind} debug={WorldPartyRegistry.BuildPacketLabel(packet)} ownerMissing={owner == null} ownerResolve={ownerResolve} homeMissing={home == null} templateMissing={template == null}");
                            return null;
                        }

                        // The leader comes from ResolveCaravanLeader, which may be null; a null
                        // leader is passed through as is.
                        var caravan = CaravanPartyComponent.CreateCaravanParty(
                            owner,
                            home,
                            template,
                            false,
                            ResolveCaravanLeader(packet),
                            null,
                            packet.IsElite);
                        // ActualClan is overridden only on a client and only when the owner slot
                        // resolves to a clan. Otherwise the clan set at creation is kept.
                        var caravanActualClan = ResolveCaravanActualClan(packet);
                        if (caravan != null && CoopSession.IsClient && caravanActualClan != null)
                        {
                            caravan.ActualClan = caravanActualClan;
                        }
                        return caravan;
                    }
                    case WorldPartyKind.WarParty:
                    {
                        // A war party needs a leader hero with a CharacterObject. Remote-owned
                        // leaders have their remote identity repaired, and locally owned leaders
                        // their companion identity, before the party is created.
                        var leader = ResolveWarPartyLeader(packet, out var leaderResolvePath);
                        var isLocalOwner = IsLocalOwnerSlot(packet);
                        var isRemoteOwner = IsRemotePlayerOwnerSlot(packet);
                        if (leader?.CharacterObject == null)
                        {
                            LogPendingMetadataFailure(
                                packet.WorldPartySyncId,
                                "warparty-metadata",
                                $"[WORLDPARTY] create pending syncId={packet.WorldPartySyncId} kind={kind} debug={WorldPartyRegistry.BuildPacketLabel(packet)} leaderMissing=True leaderResolve={leaderResolvePath}");
                            return null;
                        }

                        var remoteLeaderClan = isRemoteOwner
                            ? ResolveRemoteWarPartyLeaderClan()
                            : null;
                        if (isRemoteOwner && remoteLeaderClan != null)
                        {
                            CompanionHeroGuard.RepairRemoteIdentity(
                                leader,
                                $"warparty-create:{packet.WorldPartySyncId}");
                        }

                        if (CoopSession.IsClient && Clan.PlayerClan != null && isLocalOwner)
                        {
                            CompanionMirror.RepairCompanionIdentity(
                                leader,
                                $"warparty-create:{packet.WorldPartySyncId}");
                        }

                        // The intercept flag is reset in finally so that an exception during
                        // creation cannot leave it on. It is reset to false rather than to an
                        // earlier value.
                        ClientWarPartyCreationBehavior.SuppressIntercept = true;
                        try
                        {
                            var currentSettlement = string.IsNullOrEmpty(packet.CurrentSettlementId)
                                ? null
                                : Settlement.Find(packet.CurrentSettlementId);
                            // Spawns at the listed settlement's gate when that settlement is
                            // found. Otherwise it spawns at the nearest accessible point to the
                            // packet position.
                            var createPosition = currentSettlement?.GatePosition ?? GetAccessiblePosition(packet.X, packet.Y);
                            var party = LordPartyComponent.CreateLordParty(leader.CharacterObject.StringId, leader, createPosition, 0f, currentSettlement, leader);
                            var actualClan = ResolveWarPartyActualClan(packet);
                            if (party != null && CoopSession.IsClient && actualClan != null)
                            {
                                party.ActualClan = actualClan;
                                // After the clan is overridden, the move target is pinned to the
                                // party's current position.
                                party.MoveTargetPoint = party.Position;
                            }

                            return party;
                        }
                        finally
                        {
                            ClientWarPartyCreationBehavior.SuppressIntercept = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogClientFailure(
                    packet.WorldPartySyncId,
                    $"create-ex:{kind}",
                    $"[WORLDPARTY] create error syncId={packet.WorldPartySyncId} kind={kind} debug={WorldPartyRegistry.BuildPacketLabel(packet)} ex={ex.GetType().Name}:{ex.Message}");

                if (kind == WorldPartyKind.WarParty)
                {
                    // Any exception in war-party creation falls back to adopting an existing
                    // matching party, and the party found is returned as the created one.
                    var repaired = TryAdoptExistingLocalParty(packet, kind);
                    if (repaired != null)
                    {
                        return repaired;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the clan found by RemoteClanSync, else the remote ghost hero's clan, else null.
        /// </summary>
        private static Clan? ResolveRemoteWarPartyLeaderClan()
        {
            return RemoteClanSync.FindRemoteClan()
                ?? CoopCampaignBehavior.Instance?.RemoteGhostHero?.Clan;
        }

        /// <summary>
        /// Tries, in order: a claimed-side reference for remote-slot packets on a client, then
        /// HeroResolver by id, then a companion mirror for local-slot packets or a second
        /// claimed-side lookup for remote ones. resolutionPath reports the last attempt made.
        /// </summary>
        private static Hero? ResolveWarPartyLeader(WorldPartyUpsertPacket packet, out string resolutionPath)
        {
            resolutionPath = "empty";
            if (string.IsNullOrEmpty(packet.LeaderHeroId))
            {
                return null;
            }

            if (CoopSession.IsClient && IsRemotePlayerOwnerSlot(packet))
            {
                var remoteLeader = CompanionHeroGuard.ResolveClaimedSideReference(
                    packet.LeaderHeroId,
                    packet.LeaderName,
                    out resolutionPath,
                    "",
                    null,
                    "");
                if (remoteLeader != null)
                {
                    return remoteLeader;
                }
            }

            var leader = HeroResolver.ResolveHero(packet.LeaderHeroId, out resolutionPath);
            if (leader == null && CoopSession.IsClient && IsLocalOwnerSlot(packet))
            {
                // A mirror is created under the packet's leader name, or under the leader id when
                // the name is blank.
                leader = CompanionMirror.GetOrCreateMirror(
                    packet.LeaderHeroId,
                    string.IsNullOrWhiteSpace(packet.LeaderName) ? packet.LeaderHeroId : packet.LeaderName,
                    out resolutionPath,
                    "",
                    null,
                    "");
            }
            else if (leader == null && CoopSession.IsClient && IsRemotePlayerOwnerSlot(packet))
            {
                leader = CompanionHeroGuard.ResolveClaimedSideReference(
                    packet.LeaderHeroId,
                    packet.LeaderName,
                    out resolutionPath,
                    "",
                    null,
                    "");
            }

            return leader;
        }

        /// <summary>
        /// Looks the template up by the packet's id first. When that is missing or unknown, it asks
        /// the settlement patrol model for the home and naval flag, mirroring how the host derived
        /// the id.
        /// </summary>
        private static PartyTemplateObject? ResolvePatrolTemplate(WorldPartyUpsertPacket packet, Settlement? home)
        {
            if (!string.IsNullOrEmpty(packet.TemplateStringId))
            {
                var template = MBObjectManager.Instance.GetObject<PartyTemplateObject>(packet.TemplateStringId);
                if (template != null)
                {
                    return template;
                }
            }

            if (home != null)
            {
                return Campaign.Current?.Models.SettlementPatrolModel.GetPartyTemplateForPatrolParty(home, packet.IsNaval);
            }

            return null;
        }

        /// <summary>
        /// Looks up by id first, then applies the host's rule from ResolveCaravanTemplateStringId:
        /// the first template of the owner's culture whose naval flag matches, else the first
        /// template.
        /// </summary>
        private static PartyTemplateObject? ResolveCaravanTemplate(WorldPartyUpsertPacket packet, Hero? owner)
        {
            if (!string.IsNullOrEmpty(packet.TemplateStringId))
            {
                var byId = MBObjectManager.Instance.GetObject<PartyTemplateObject>(packet.TemplateStringId);
                if (byId != null)
                {
                    return byId;
                }
            }

            var culture = owner?.Culture;
            if (culture == null)
            {
                return null;
            }

            var templates = packet.IsElite ? culture.EliteCaravanPartyTemplates : culture.CaravanPartyTemplates;
            return templates.FirstOrDefault(t => t.ShipHulls.Any() == packet.IsNaval) ?? templates.FirstOrDefault();
        }

        /// <summary>
        /// A local slot resolves to this machine's main hero. A remote slot resolves to the ghost
        /// hero if it has a clan, else the remote clan's leader, else null. A default slot resolves
        /// the owner id through HeroResolver. resolutionPath names the branch taken.
        /// </summary>
        private static Hero? ResolveCaravanOwner(WorldPartyUpsertPacket packet, out string resolutionPath)
        {
            if (IsLocalOwnerSlot(packet))
            {
                resolutionPath = "local-owner-slot";
                return Hero.MainHero;
            }

            if (IsRemotePlayerOwnerSlot(packet))
            {
                var ghost = CoopCampaignBehavior.Instance?.RemoteGhostHero;
                if (ghost?.Clan != null)
                {
                    resolutionPath = "remote-owner-slot:ghost";
                    return ghost;
                }

                var ghostClan = RemoteClanSync.FindRemoteClan();
                if (ghostClan?.Leader != null)
                {
                    resolutionPath = "remote-owner-slot:clan-leader";
                    return ghostClan.Leader;
                }

                resolutionPath = "remote-owner-slot:missing";
                return null;
            }

            return HeroResolver.ResolveHero(packet.OwnerHeroId, out resolutionPath);
        }

        /// <summary>
        /// Uses the same lookup order as ResolveWarPartyLeader, but logs when nothing resolves and
        /// returns null instead of blocking creation.
        /// </summary>
        private static Hero? ResolveCaravanLeader(WorldPartyUpsertPacket packet)
        {
            if (string.IsNullOrEmpty(packet.LeaderHeroId))
            {
                return null;
            }

            Hero? leader = null;
            var resolution = "empty";
            if (CoopSession.IsClient && IsRemotePlayerOwnerSlot(packet))
            {
                leader = CompanionHeroGuard.ResolveClaimedSideReference(
                    packet.LeaderHeroId,
                    packet.LeaderName,
                    out resolution,
                    "",
                    null,
                    "");
                if (leader != null)
                {
                    return leader;
                }
            }

            leader = HeroResolver.ResolveHero(packet.LeaderHeroId, out resolution);
            if (leader == null && CoopSession.IsClient && IsLocalOwnerSlot(packet))
            {
                leader = CompanionMirror.GetOrCreateMirror(
                    packet.LeaderHeroId,
                    string.IsNullOrWhiteSpace(packet.LeaderName) ? packet.LeaderHeroId : packet.LeaderName,
                    out resolution,
                    "",
                    null,
                    "");
            }
            else if (leader == null && CoopSession.IsClient && IsRemotePlayerOwnerSlot(packet))
            {
                leader = CompanionHeroGuard.ResolveClaimedSideReference(
                    packet.LeaderHeroId,
                    packet.LeaderName,
                    out resolution,
                    "",
                    null,
                    "");
            }

            if (leader == null)
            {
                DiagnosticLog2.Log(
                    $"[WORLDPARTY] caravan leader unresolved leader={packet.LeaderHeroId} " +
                    $"ownerSlot={(LayerKind)packet.OwnerSlot} resolve={resolution}");
            }

            return leader;
        }

        /// <summary>
        /// Client only. A local slot maps to the player clan and a remote slot to the remote clan.
        /// A default slot, or a host, gets null, so the created party's clan is left as it is.
        /// </summary>
        private static Clan? ResolveWarPartyActualClan(WorldPartyUpsertPacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return null;
            }

            if (IsLocalOwnerSlot(packet))
            {
                return Clan.PlayerClan;
            }

            if (!IsRemotePlayerOwnerSlot(packet))
            {
                return null;
            }

            return ResolveRemoteWarPartyLeaderClan();
        }

        /// <summary>
        /// Same as the war-party rule, except that a caravan whose owner resolves to the main hero
        /// also counts as local.
        /// </summary>
        private static Clan? ResolveCaravanActualClan(WorldPartyUpsertPacket packet)
        {
            if (!CoopSession.IsClient)
            {
                return null;
            }

            if (IsLocalOwnerSlot(packet) || IsClientLocalCaravanOwnerPacket(packet))
            {
                return Clan.PlayerClan;
            }

            if (!IsRemotePlayerOwnerSlot(packet))
            {
                return null;
            }

            return ResolveRemoteWarPartyLeaderClan();
        }

        private static bool IsLocalOwnerSlot(WorldPartyUpsertPacket packet)
        {
            return IsLocalOwnerSlot((LayerKind)packet.OwnerSlot);
        }

        /// <summary>
        /// The slot meaning flips with role: Value1 is local on the host and Value2 is local on a
        /// client. Example: a Value2 packet is local on a client and remote on the host. The
        /// default slot is neither.
        /// </summary>
        private static bool IsLocalOwnerSlot(LayerKind slot)
        {
            if (slot == default(LayerKind))
            {
                return false;
            }

            if (CoopSession.IsHost)
            {
                return slot == LayerKind.Value1;
            }

            return CoopSession.IsClient && slot == LayerKind.Value2;
        }

        private static bool IsRemotePlayerOwnerSlot(WorldPartyUpsertPacket packet)
        {
            return IsRemotePlayerOwnerSlot((LayerKind)packet.OwnerSlot);
        }

        /// <summary>
        /// Mirror of IsLocalOwnerSlot: Value2 is remote on the host, Value1 is remote on a client,
        /// and the default slot is never remote.
        /// </summary>
        private static bool IsRemotePlayerOwnerSlot(LayerKind slot)
        {
            if (slot == default(LayerKind))
            {
                return false;
            }

            if (CoopSession.IsHost)
            {
                return slot == LayerKind.Value2;
            }

            return CoopSession.IsClient && slot == LayerKind.Value1;
        }

        /// <summary>
        /// Client-only guard for war-party packets in the local slot. It rejects the packet when
        /// the packet's leader or owner id, or the bound party's leader or lord owner, looks like a
        /// native campaign lord. Each rejection is logged without throttling.
        /// </summary>
        private static bool ShouldRejectNativeLordWarPartyPacket(
            WorldPartyUpsertPacket packet,
            WorldPartyKind kind,
            MobileParty? party,
            string source)
        {
            if (!CoopSession.IsClient || kind != WorldPartyKind.WarParty)
            {
                return false;
            }

            if (!IsLocalOwnerSlot(packet))
            {
                return false;
            }

            var lordComponent = party?.PartyComponent as LordPartyComponent;
            var leader = party?.LeaderHero ?? lordComponent?.Owner;
            var packetLeaderLooksNative = LooksLikeNativeCampaignLordPacketHero(packet.LeaderHeroId);
            var packetOwnerLooksNative = LooksLikeNativeCampaignLordPacketHero(packet.OwnerHeroId);
            var leaderLooksNative = LooksLikeNativeCampaignLord(leader);
            var ownerLooksNative = LooksLikeNativeCampaignLord(lordComponent?.Owner);
            if (!packetLeaderLooksNative && !packetOwnerLooksNative && !leaderLooksNative && !ownerLooksNative)
            {
                return false;
            }

            DiagnosticLog2.Log(
                "[WORLDPARTY] NativeLordWarPartyPacketRejected source=" + source + " " +
                $"syncId={packet.WorldPartySyncId} ownerSlot={(LayerKind)packet.OwnerSlot} " +
                "packetLeader=" + (packet.LeaderHeroId ?? "") + " packetOwner=" + (packet.OwnerHeroId ?? "") +
                " party=" + (party?.StringId ?? "none") +
                " leader=" + (leader?.StringId ?? "none") +
                " leaderClan=" + (leader?.Clan?.StringId ?? "none") +
                " leaderOccupation=" + (leader?.CharacterObject?.Occupation.ToString() ?? "none") +
                " lordOwner=" + (lordComponent?.Owner?.StringId ?? "none") +
                " lordOwnerClan=" + (lordComponent?.Owner?.Clan?.StringId ?? "none") +
                " actualClan=" + (party?.ActualClan?.StringId ?? "none") +
                " mapFaction=" + (party?.MapFaction is Clan mapFaction ? mapFaction.StringId : party?.MapFaction?.StringId ?? "none"));
            return true;
        }

        /// <summary>
        /// Same test as the packet guard, but with no packet it looks only at the party's own
        /// leader and lord owner, and takes the owner slot directly from the registry binding.
        /// </summary>
        private static bool ShouldRejectNativeLordWarPartyRepair(
            MobileParty? party,
            WorldPartyKind kind,
            ulong syncId,
            LayerKind ownerSlot,
            string source)
        {
            if (!CoopSession.IsClient || kind != WorldPartyKind.WarParty)
            {
                return false;
            }

            if (!IsLocalOwnerSlot(ownerSlot))
            {
                return false;
            }

            var lordComponent = party?.PartyComponent as LordPartyComponent;
            var leader = party?.LeaderHero ?? lordComponent?.Owner;
            var leaderLooksNative = LooksLikeNativeCampaignLord(leader);
            var ownerLooksNative = LooksLikeNativeCampaignLord(lordComponent?.Owner);
            if (!leaderLooksNative && !ownerLooksNative)
            {
                return false;
            }

            DiagnosticLog2.Log(
                "[WORLDPARTY] NativeLordWarPartyRepairRejected source=" + source + " " +
                $"syncId={syncId} ownerSlot={ownerSlot} party={party?.StringId ?? "none"} " +
                "leader=" + (leader?.StringId ?? "none") +
                " leaderClan=" + (leader?.Clan?.StringId ?? "none") +
                " leaderOccupation=" + (leader?.CharacterObject?.Occupation.ToString() ?? "none") +
                " lordOwner=" + (lordComponent?.Owner?.StringId ?? "none") +
                " lordOwnerClan=" + (lordComponent?.Owner?.Clan?.StringId ?? "none") +
                " actualClan=" + (party?.ActualClan?.StringId ?? "none") +
                " mapFaction=" + (party?.MapFaction is Clan mapFaction ? mapFaction.StringId : party?.MapFaction?.StringId ?? "none"));
            return true;
        }

        /// <summary>
        /// Throttled client pass, once per second. For each caravan and war party whose registry
        /// slot is remote, it forces ActualClan to the remote clan and repairs the leader's remote
        /// identity. It does nothing while no remote clan can be found.
        /// </summary>
        private void RepairRemoteOwnedPartyIdentities()
        {
            if (!CoopSession.IsClient || Clan.PlayerClan == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (now < _nextRemoteOwnedIdentityRepairUtc)
            {
                return;
            }

            _nextRemoteOwnedIdentityRepairUtc = now.AddSeconds(1);

            var remoteClan = ResolveRemoteWarPartyLeaderClan();
            if (remoteClan == null)
            {
                return;
            }

            foreach (var binding in WorldPartyRegistry.Entries().ToList())
            {
                // Skips an entry that is neither a caravan nor a war party, or whose recorded
                // authority is not the remote player's slot.
                if (binding.Kind != WorldPartyKind.Caravan && binding.Kind != WorldPartyKind.WarParty ||
                    !IsRemotePlayerOwnerSlot(binding.Authority))
                {
                    continue;
                }

                var party = WorldPartyRegistry.FindRegisteredParty(binding.SyncId, binding.Kind);
                if (party == null || !party.IsActive)
                {
                    continue;
                }

                RepairRemoteOwnedPartyIdentity(
                    party,
                    binding.Kind,
                    binding.SyncId,
                    binding.Authority,
                    remoteClan,
                    "tick");
            }
        }

        /// <summary>
        /// Records the old clan, leader clan and companion-of values first, so the single log line
        /// written when something changed can show before and after.
        /// </summary>
        private static void RepairRemoteOwnedPartyIdentity(
            MobileParty party,
            WorldPartyKind kind,
            ulong syncId,
            LayerKind ownerSlot,
            Clan remoteClan,
            string source)
        {
            if (ShouldRejectNativeLordWarPartyRepair(party, kind, syncId, ownerSlot, "remote-" + source))
            {
                return;
            }

            var changed = false;
            var oldActualClan = party.ActualClan?.StringId ?? "none";
            var oldLeaderClan = party.LeaderHero?.Clan?.StringId ?? "none";
            var oldCompanionOf = party.LeaderHero?.CompanionOf?.StringId ?? "none";

            if (kind == WorldPartyKind.WarParty)
            {
                if (remoteClan != null && !ReferenceEquals(party.ActualClan, remoteClan))
                {
                    party.ActualClan = remoteClan;
                    changed = true;
                }
            }
            else if (kind == WorldPartyKind.Caravan)
            {
                if (remoteClan != null && !ReferenceEquals(party.ActualClan, remoteClan))
                {
                    party.ActualClan = remoteClan;
                    changed = true;
                }
            }

            // The |= on bools does not short-circuit, so the leader repair always runs even when
            // the clan already changed.
            changed |= CompanionHeroGuard.RepairRemoteIdentity(
                party.LeaderHero,
                $"world-party-remote-{source}:{syncId}");
            // The caravan's own leader is repaired separately only when it is a different hero
            // from the party leader, so the same hero is not repaired twice.
            if (kind == WorldPartyKind.Caravan && party.PartyComponent is CaravanPartyComponent caravan &&
                !ReferenceEquals(caravan.Leader, party.LeaderHero))
            {
                changed |= CompanionHeroGuard.RepairRemoteIdentity(
                    caravan.Leader,
                    $"world-party-remote-caravan-{source}:{syncId}");
            }

            if (!changed)
            {
                return;
            }

            DiagnosticLog2.Log(
                $"[WORLDPARTY] RemoteOwnedIdentityRepair source={source} syncId={syncId} " +
                $"kind={kind} party={party.StringId} ownerSlot={ownerSlot} " +
                "actualClan=" + oldActualClan + "->" + (party.ActualClan?.StringId ?? "none") +
                " leader=" + (party.LeaderHero?.StringId ?? "none") +
                " leaderClan=" + oldLeaderClan + "->" + (party.LeaderHero?.Clan?.StringId ?? "none") +
                " companionOf=" + oldCompanionOf + "->" + (party.LeaderHero?.CompanionOf?.StringId ?? "none"));
        }

        /// <summary>
        /// Host-only test. It uses ScopeKind.Value0 when no clan-mode behavior exists, and Value1
        /// or Value2 is required for the caravan to count.
        /// </summary>
        private static bool IsSeparateModeHostPlayerCaravan(CaravanPartyComponent? caravan)
        {
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            return CoopSession.IsHost
                && (mode == ScopeKind.Value1 || mode == ScopeKind.Value2)
                && caravan?.Owner == Hero.MainHero;
        }

        /// <summary>
        /// When the packet's owner resolves, the heroes are compared by reference. Otherwise the
        /// local owner's id is compared with the packet's owner id, and an empty packet owner never
        /// matches.
        /// </summary>
        private static bool CaravanOwnerMatches(Hero? localOwner, WorldPartyUpsertPacket packet)
        {
            if (localOwner == null)
            {
                return false;
            }

            var resolvedOwner = ResolveCaravanOwner(packet, out _);
            if (resolvedOwner != null)
            {
                return ReferenceEquals(localOwner, resolvedOwner);
            }

            return !string.IsNullOrEmpty(packet.OwnerHeroId)
                && string.Equals(localOwner.StringId, packet.OwnerHeroId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The home settlement must match first. A caravan owned by this machine's main hero then
        /// matches only a packet in the local slot. When the owner does not match, the
        /// save-transfer rule below decides.
        /// </summary>
        private static bool CaravanMetadataMatches(CaravanPartyComponent caravan, WorldPartyUpsertPacket packet)
        {
            if (caravan.HomeSettlement?.StringId != packet.HomeSettlementId)
            {
                return false;
            }

            if (CaravanOwnerMatches(caravan.Owner, packet))
            {
                return caravan.Owner != Hero.MainHero || IsLocalOwnerSlot(packet);
            }

            return IsClientOwnedSaveTransferCaravanCandidate(caravan, packet);
        }

        /// <summary>
        /// Client-only fallback for a caravan the client regards as its own but whose owner is
        /// another hero. It accepts on a matching leader, a matching owner id, an unbound caravan
        /// in the local slot, or an owner clan whose id RemoteClanSync treats as remote, checked in
        /// that order.
        /// </summary>
        private static bool IsClientOwnedSaveTransferCaravanCandidate(CaravanPartyComponent caravan, WorldPartyUpsertPacket packet)
        {
            if (!CoopSession.IsClient
                || (!IsLocalOwnerSlot(packet) && !IsClientLocalCaravanOwnerPacket(packet))
                || caravan.Owner == null)
            {
                return false;
            }

            if (caravan.Owner == Hero.MainHero)
            {
                return false;
            }

            var packetLeaderId = packet.LeaderHeroId ?? "";
            if (!string.IsNullOrEmpty(packetLeaderId))
            {
                if (string.Equals(caravan.Leader?.StringId, packetLeaderId, StringComparison.Ordinal)
                    || string.Equals(caravan.MobileParty?.LeaderHero?.StringId, packetLeaderId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            var packetOwnerId = packet.OwnerHeroId ?? "";
            if (!string.IsNullOrEmpty(packetOwnerId) && string.Equals(caravan.Owner.StringId, packetOwnerId, StringComparison.Ordinal))
            {
                return true;
            }

            if (IsLocalOwnerSlot(packet)
                && caravan.MobileParty != null
                && !WorldPartyRegistry.TryGetRegisteredParty(caravan.MobileParty, out _, out _))
            {
                return true;
            }

            return caravan.Owner.Clan != null
                && RemoteClanSync.IsRemoteKey(caravan.Owner.Clan.StringId);
        }

        /// <summary>
        /// A caravan packet is local on a client when its slot is local or when its owner resolves
        /// to this machine's main hero.
        /// </summary>
        private static bool IsClientLocalCaravanOwnerPacket(WorldPartyUpsertPacket packet)
        {
            if (!CoopSession.IsClient || packet.Kind != (byte)WorldPartyKind.Caravan)
            {
                return false;
            }

            if (IsLocalOwnerSlot(packet))
            {
                return true;
            }

            var resolvedOwner = ResolveCaravanOwner(packet, out _);
            return resolvedOwner != null && resolvedOwner == Hero.MainHero;
        }

        /// <summary>
        /// Applies roster, leader, settlement or position, then marks the visual dirty. A missing
        /// settlement or any exception returns false so the packet retries. Roster and leader
        /// changes made before such a return stay, and are simply applied again on the retry.
        /// </summary>
        private bool ApplyPacketState(MobileParty party, WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            var debug = $"syncId={packet.WorldPartySyncId} kind={kind} party={party.StringId}";

            try
            {
                DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: ApplyRoster {debug}");
                ApplyRoster(party, packet);

                if (!string.IsNullOrEmpty(packet.LeaderHeroId))
                {
                    // The leader is materialized first so that RestoreLeader can find the hero to
                    // place.
                    EnsureClientOwnedAuthoritativeLeaderMaterialized(packet, kind);
                    PartyRosters.RestoreLeader(party, packet.LeaderHeroId, "[WORLDPARTY]");
                }

                if (!string.IsNullOrEmpty(packet.CurrentSettlementId))
                {
                    var settlement = Settlement.Find(packet.CurrentSettlementId);
                    if (settlement == null)
                    {
                        LogPendingMetadataFailure(
                            packet.WorldPartySyncId,
                            "settlement-missing",
                            $"[WORLDPARTY] state pending syncId={packet.WorldPartySyncId} kind={kind} settlement={packet.CurrentSettlementId}");
                        return false;
                    }

                    // A party moving between settlements leaves the old one before entering the
                    // new one, and both steps run inside a single settlement authority scope.
                    if (!ReferenceEquals(party.CurrentSettlement, settlement))
                    {
                        using (SettlementAuthority.BeginSettlementScope("WorldPartySyncBehavior.ApplyPacketState"))
                        {
                            if (party.CurrentSettlement != null)
                            {
                                DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: LeaveSettlement {debug} from={party.CurrentSettlement.StringId}");
                                LeaveSettlementAction.ApplyForParty(party);
                            }

                            DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: EnterSettlement {debug} to={packet.CurrentSettlementId}");
                            EnterSettlementAction.ApplyForParty(party, settlement);
                        }
                    }
                }
                else
                {
                    // With no settlement in the packet, the party leaves any settlement it is in
                    // and is snapped to the packet position.
                    if (party.CurrentSettlement != null)
                    {
                        DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: LeaveSettlement(no-target) {debug} from={party.CurrentSettlement.StringId}");
                        using var _scope = SettlementAuthority.BeginSettlementScope("WorldPartySyncBehavior.ApplyPacketState");
                        LeaveSettlementAction.ApplyForParty(party);
                    }

                    DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: SnapPosition {debug} x={packet.X} y={packet.Y}");
                    SnapPartyPosition(party, packet.X, packet.Y);
                }

                DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: SetVisualDirty {debug}");
                party.Party.SetVisualAsDirty();
                DiagnosticLog2.Trace($"[WORLDPARTY] ApplyPacketState: done {debug}");
                return true;
            }
            catch (Exception ex)
            {
                LogClientFailure(
                    packet.WorldPartySyncId,
                    $"apply-state:{kind}",
                    $"[WORLDPARTY] apply state error syncId={packet.WorldPartySyncId} kind={kind} debug={WorldPartyRegistry.BuildPacketLabel(packet)} ex={ex.Message}");
                return false;
            }
        }

        private static void ApplyRoster(MobileParty party, WorldPartyUpsertPacket packet)
        {
            PartyRosters.RestoreRosterCounts(
                party,
                packet.TroopTypeIds,
                packet.TroopCounts,
                packet.TroopWounded,
                packet.LeaderHeroId,
                false);
        }

        /// <summary>
        /// Moves the party and its move target onto the accessible point. If even that point has no
        /// nav face, or the map is missing, the party is left where it is.
        /// </summary>
        private static void SnapPartyPosition(MobileParty party, float x, float y)
        {
            var mapScene = Campaign.Current?.MapSceneWrapper;
            if (mapScene == null)
            {
                return;
            }

            var target = GetAccessiblePosition(x, y);
            var faceIndex = mapScene.GetFaceIndex(ref target);
            if (faceIndex.FaceIndex < 0)
            {
                return;
            }

            party.Position = target;
            party.MoveTargetPoint = target;
        }

        /// <summary>
        /// Returns the point itself when it lies on a nav face. Otherwise it returns the nearest
        /// accessible point within 5 units, or the raw point when there is no map scene.
        /// </summary>
        private static CampaignVec2 GetAccessiblePosition(float x, float y)
        {
            var position = new CampaignVec2(new Vec2(x, y), true);
            var mapScene = Campaign.Current?.MapSceneWrapper;
            var faceIndex = mapScene?.GetFaceIndex(ref position);
            if (faceIndex == null || faceIndex.Value.FaceIndex < 0)
            {
                return mapScene?.GetAccessiblePointNearPosition(ref position, 5f) ?? position;
            }

            return position;
        }

        /// <summary>
        /// Uses the same checks for each kind as IsBootstrapCandidate, except that a war party must
        /// match on its leader id, since owner-id aliasing is not accepted here.
        /// </summary>
        private static bool MetadataMatches(MobileParty party, WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            switch (kind)
            {
                case WorldPartyKind.Patrol:
                    return party.PartyComponent is PatrolPartyComponent patrol &&
                           patrol.HomeSettlement?.StringId == packet.HomeSettlementId &&
                           patrol.IsNaval == packet.IsNaval;
                case WorldPartyKind.Villager:
                    return party.PartyComponent is VillagerPartyComponent villager &&
                           villager.Village?.Settlement?.StringId == packet.VillageSettlementId;
                case WorldPartyKind.Caravan:
                    return party.PartyComponent is CaravanPartyComponent caravan && CaravanMetadataMatches(caravan, packet);
                case WorldPartyKind.WarParty:
                    return party.PartyComponent is LordPartyComponent && !string.IsNullOrEmpty(packet.LeaderHeroId) &&
                           WarPartyLeaderMatches(party, packet.LeaderHeroId);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A ghost party is only unbound. A party now bound to a different id only loses the stale
        /// id's entry. Otherwise finance tracking is cleared, an active party is destroyed, and the
        /// entry removed. Exceptions return false for retry.
        /// </summary>
        private bool TryDestroyBoundParty(MobileParty party, ulong syncId, string reason)
        {
            try
            {
                var kind = WorldPartyRegistry.GetPartyKind(party);
                if (IsGhostParty(party))
                {
                    WorldPartyRegistry.RemoveEntry(syncId);
                    DiagnosticLog2.Log($"[WORLDPARTY] skip destroy ghost syncId={syncId} reason={reason} party={party.StringId}");
                    return true;
                }

                if (WorldPartyRegistry.TryGetRegisteredParty(party, out var currentSyncId, out var currentKind) &&
                    currentSyncId != 0)
                {
                    if (currentSyncId != syncId)
                    {
                        WorldPartyRegistry.RemoveEntry(syncId);
                        DiagnosticLog2.Trace(
                            $"[WORLDPARTY] skip destroy syncId={syncId} reason={reason} party={party.StringId} reboundTo={currentSyncId} reboundKind={currentKind}");
                        return true;
                    }

                    kind = currentKind;
                }

                UntrackClientFinanceProxy(party, kind, syncId, "destroy:" + reason);
                if (party.IsActive)
                {
                    // The disband-intercept flag is forced on for caravans and restored to its
                    // earlier value in finally, even when DestroyPartyAction throws.
                    var wasSuppressed = ClientCaravanCreationBehavior.SuppressDisbandIntercept;
                    ClientCaravanCreationBehavior.SuppressDisbandIntercept = kind == WorldPartyKind.Caravan || wasSuppressed;
                    try
                    {
                        DestroyPartyAction.Apply(null, party);
                    }
                    finally
                    {
                        ClientCaravanCreationBehavior.SuppressDisbandIntercept = wasSuppressed;
                    }
                }

                WorldPartyRegistry.RemoveEntry(syncId);
                DiagnosticLog2.Trace($"[WORLDPARTY] Client destroy syncId={syncId} reason={reason} party={party.StringId}");
                return true;
            }
            catch (Exception ex)
            {
                LogClientFailure(
                    syncId,
                    "destroy:" + reason,
                    $"[WORLDPARTY] destroy error syncId={syncId} reason={reason} party={party.StringId} ex={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Client-side veto for cleanup code: it returns true for any tracked-kind party, telling
        /// the caller to keep it. The log and the full-sync request fire at most once per 30
        /// seconds for each party and reason, and the request is also subject to the 6-second
        /// global spacing.
        /// </summary>
        internal bool PreserveObservedOnlyCompositionCandidate(MobileParty? party, string reason)
        {
            if (!CoopSession.IsClient || party == null)
            {
                return false;
            }

            if (!IsTrackedWorldParty(party))
            {
                return false;
            }

            var key = party.StringId + ":" + reason;
            var now = DateTime.UtcNow;
            if (_observedOnlyCompositionPreserveLogTimes.TryGetValue(key, out var lastLog) &&
                (now - lastLog).TotalSeconds < ObservedOnlyCompositionPreserveLogIntervalSeconds)
            {
                return true;
            }

            _observedOnlyCompositionPreserveLogTimes[key] = now;
            DiagnosticLog2.Log(
                $"[WORLDPARTY] Observed-only composition cleanup suppressed " +
                $"party={party.StringId} debug={WorldPartyRegistry.BuildPartyDebugLabel(party)} " +
                $"reason={reason} action=preserve-await-world-owner");
            RequestWorldPartyFullSyncFromHost(party, reason);
            return true;
        }

        /// <summary>
        /// The throttle time is advanced only once every check has passed, so an untracked party
        /// never uses up the request slot.
        /// </summary>
        private void RequestWorldPartyFullSyncFromHost(MobileParty party, string reason)
        {
            if (!CoopSession.IsClient || CoopSession.Client == null || party == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (now < _nextClientObservedOnlyFullSyncRequestUtc)
            {
                return;
            }

            var kind = WorldPartyRegistry.GetPartyKind(party);
            if (!WorldPartyRegistry.IsTrackedKind(kind))
            {
                return;
            }

            _nextClientObservedOnlyFullSyncRequestUtc =
                now.AddSeconds(ObservedOnlyFullSyncRequestIntervalSeconds);

            var packet = new WorldPartyFullSyncRequestPacket
            {
                Reason = reason ?? "",
                PartyId = party.StringId ?? "",
                Kind = (byte)kind
            };

            CoopSession.Client.SendRaw(PacketSerializer.SerializeWorldPartyFullSyncRequest(packet));
            DiagnosticLog2.Log(
                $"[WORLDPARTY] Client requested full sync " +
                $"party={packet.PartyId} kind={kind} reason={packet.Reason}");
        }

        /// <summary>
        /// Sync id 0 is passed because the party has no binding. Destruction errors are logged and
        /// swallowed, so full-sync cleanup carries on with the remaining parties.
        /// </summary>
        private void TryDestroyUnboundLocalParty(MobileParty party, string reason)
        {
            if (ShouldSuppressBattleTrackedMutation(party, "WorldDestroyUnbound:" + reason))
            {
                return;
            }

            try
            {
                var kind = WorldPartyRegistry.GetPartyKind(party);
                UntrackClientFinanceProxy(party, kind, 0, "destroy-unbound:" + reason);
                if (party.IsActive)
                {
                    DestroyPartyAction.Apply(null, party);
                }

                DiagnosticLog2.Log($"[WORLDPARTY] Client destroy unbound party={party.StringId} debug={WorldPartyRegistry.BuildPartyDebugLabel(party)} reason={reason}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[WORLDPARTY] destroy unbound failed party={party.StringId} reason={reason} ex={ex.Message}");
            }
        }

        /// <summary>
        /// For a locally owned war party whose packet owner differs from its leader, this destroys
        /// every other active, unbound lord party led by that owner hero. The main party and ghost
        /// parties, by id set or "bt_ghost_" prefix, are never touched.
        /// </summary>
        private void TryDestroyStaleWarPartyProxyDuplicates(WorldPartyUpsertPacket packet, MobileParty? boundParty, string source)
        {
            if (!CoopSession.IsClient || boundParty == null)
            {
                return;
            }

            if (packet.Kind != (byte)WorldPartyKind.WarParty || !IsLocalOwnerSlot(packet))
            {
                return;
            }

            var proxyHero = packet.OwnerHeroId ?? "";
            if (string.IsNullOrEmpty(proxyHero) || string.Equals(proxyHero, packet.LeaderHeroId, StringComparison.Ordinal))
            {
                return;
            }

            var duplicates = Campaign.Current
                ?.MobileParties
                .Where(party =>
                    party != null &&
                    !ReferenceEquals(party, boundParty) &&
                    party.IsActive &&
                    party != MobileParty.MainParty &&
                    party.PartyComponent is LordPartyComponent &&
                    !CoopSession.GhostPartyIds.Contains(party.StringId) &&
                    party.StringId?.StartsWith("bt_ghost_", StringComparison.Ordinal) != true &&
                    !WorldPartyRegistry.TryGetRegisteredParty(party, out _, out _) &&
                    WarPartyLeaderMatches(party, proxyHero))
                .ToList();
            if (duplicates == null || duplicates.Count == 0)
            {
                return;
            }

            foreach (var duplicate in duplicates)
            {
                DiagnosticLog2.Log(
                    $"[WORLDPARTY] Client stale war-party proxy duplicate syncId={packet.WorldPartySyncId} " +
                    $"source={source} proxyHero={proxyHero} clientLeader={packet.LeaderHeroId} bound={boundParty.StringId} duplicate={duplicate.StringId}");
                TryDestroyUnboundLocalParty(duplicate, $"warparty-proxy-duplicate:{source}:{packet.WorldPartySyncId}");
            }
        }

        /// <summary>
        /// Considers two heroes for release: the leader before the apply, and the packet's owner
        /// hero unless that is empty, the leader, or the main hero. The owner is found by Hero.Find
        /// first and then by scanning living heroes.
        /// </summary>
        private static void ReleaseStaleLocalOwnerProxyHero(
            MobileParty? party,
            WorldPartyUpsertPacket packet,
            WorldPartyKind kind,
            Hero? preApplyLeader,
            string source)
        {
            if (!CoopSession.IsClient || party == null || Clan.PlayerClan == null)
            {
                return;
            }

            if (kind != WorldPartyKind.Caravan && kind != WorldPartyKind.WarParty)
            {
                return;
            }

            if (!IsLocalOwnerSlot(packet) && !(kind == WorldPartyKind.Caravan && IsClientLocalCaravanOwnerPacket(packet)))
            {
                return;
            }

            var authoritativeLeader = packet.LeaderHeroId ?? "";
            ReleaseIfStaleLocalOwnerProxyHero(
                preApplyLeader,
                party,
                packet.WorldPartySyncId,
                authoritativeLeader,
                $"world-party-preapply-proxy-release:{source}:{packet.WorldPartySyncId}");

            var ownerHeroId = packet.OwnerHeroId ?? "";
            if (string.IsNullOrEmpty(ownerHeroId) ||
                string.Equals(ownerHeroId, authoritativeLeader, StringComparison.Ordinal) ||
                string.Equals(ownerHeroId, "main_hero", StringComparison.Ordinal) ||
                string.Equals(ownerHeroId, Hero.MainHero?.StringId ?? "", StringComparison.Ordinal))
            {
                return;
            }

            ReleaseIfStaleLocalOwnerProxyHero(
                Hero.Find(ownerHeroId) ??
                Hero.AllAliveHeroes.FirstOrDefault(h => h != null && string.Equals(h.StringId, ownerHeroId, StringComparison.Ordinal)),
                party,
                packet.WorldPartySyncId,
                authoritativeLeader,
                $"world-party-owner-proxy-release:{source}:{packet.WorldPartySyncId}");
        }

        /// <summary>
        /// Releases a hero only when it is not the main hero, not the authoritative leader, no
        /// longer leads the party, and is a client companion mirror. A non-mirror is logged and
        /// left alone.
        /// </summary>
        private static void ReleaseIfStaleLocalOwnerProxyHero(
            Hero? hero,
            MobileParty party,
            ulong syncId,
            string authoritativeLeaderId,
            string source)
        {
            if (hero == null || ReferenceEquals(hero, Hero.MainHero))
            {
                return;
            }

            if (!string.IsNullOrEmpty(authoritativeLeaderId) &&
                string.Equals(hero.StringId, authoritativeLeaderId, StringComparison.Ordinal))
            {
                return;
            }

            if (ReferenceEquals(party.LeaderHero, hero))
            {
                return;
            }

            if (!CompanionMirror.TryFindMirrorKey(hero, out _))
            {
                DiagnosticLog2.Log(
                    $"[WORLDPARTY] ClientOwnedProxyIdentityReleaseSkipped source={source} syncId={syncId} " +
                    $"party={party.StringId} proxyHero={hero.StringId} authoritativeLeader={authoritativeLeaderId} " +
                    "reason=not-client-companion-mirror");
                return;
            }

            if (CompanionMirror.ReleaseCompanionIdentity(hero, source))
            {
                DiagnosticLog2.Log(
                    $"[WORLDPARTY] ClientOwnedProxyIdentityRelease source={source} syncId={syncId} " +
                    $"party={party.StringId} proxyHero={hero.StringId} authoritativeLeader={authoritativeLeaderId}");
            }
        }

        /// <summary>
        /// After a local caravan or war party gets its leader, this releases living player-clan
        /// companions with no party who share that leader's exact name, but only companion mirrors.
        /// Example: leader "Aldric" and a party-less mirror "Aldric" means the mirror is released.
        /// </summary>
        private static void ReleaseStaleNoPartyCompanionNameDuplicates(
            MobileParty? party,
            WorldPartyUpsertPacket packet,
            WorldPartyKind kind,
            string source)
        {
            if (!CoopSession.IsClient || party == null || Clan.PlayerClan == null)
            {
                return;
            }

            if (kind != WorldPartyKind.Caravan && kind != WorldPartyKind.WarParty)
            {
                return;
            }

            if (!IsLocalOwnerSlot(packet) && !(kind == WorldPartyKind.Caravan && IsClientLocalCaravanOwnerPacket(packet)))
            {
                return;
            }

            var leader = party.LeaderHero;
            if (leader == null || ReferenceEquals(leader, Hero.MainHero))
            {
                return;
            }

            var leaderName = leader.Name?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(leaderName))
            {
                return;
            }

            var duplicates = Clan.PlayerClan.Companions
                .Where(hero =>
                    hero != null &&
                    !ReferenceEquals(hero, Hero.MainHero) &&
                    !ReferenceEquals(hero, leader) &&
                    hero.IsAlive &&
                    hero.PartyBelongedTo == null &&
                    string.Equals(hero.Name?.ToString() ?? "", leaderName, StringComparison.Ordinal))
                .Distinct()
                .ToList();
            if (duplicates.Count == 0)
            {
                return;
            }

            foreach (var duplicate in duplicates)
            {
                if (!CompanionMirror.TryFindMirrorKey(duplicate, out _))
                {
                    DiagnosticLog2.Log(
                        "[WORLDPARTY] ClientOwnedAssetNameDuplicateReleaseSkipped source=" + source + " " +
                        $"syncId={packet.WorldPartySyncId} party={party.StringId} kind={kind} " +
                        "leader=" + leader.StringId + " duplicate=" + duplicate.StringId + " name=" + leaderName +
                        " reason=not-client-companion-mirror");
                    continue;
                }

                if (CompanionMirror.ReleaseCompanionIdentity(
                        duplicate,
                        $"world-party-stale-asset-name-duplicate:{source}:{packet.WorldPartySyncId}"))
                {
                    DiagnosticLog2.Log(
                        "[WORLDPARTY] ClientOwnedAssetNameDuplicateRelease source=" + source + " " +
                        $"syncId={packet.WorldPartySyncId} party={party.StringId} kind={kind} " +
                        "leader=" + leader.StringId + " duplicate=" + duplicate.StringId + " name=" + leaderName);
                }
            }
        }

        /// <summary>
        /// Client-only. When a local caravan or war party leader does not resolve to a hero with a
        /// CharacterObject, it runs the matching leader resolver, whose mirror creation makes the
        /// hero exist. The result is only logged.
        /// </summary>
        private static void EnsureClientOwnedAuthoritativeLeaderMaterialized(WorldPartyUpsertPacket packet, WorldPartyKind kind)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(packet.LeaderHeroId))
            {
                return;
            }

            if (kind != WorldPartyKind.Caravan && kind != WorldPartyKind.WarParty)
            {
                return;
            }

            if (!IsLocalOwnerSlot(packet) && !(kind == WorldPartyKind.Caravan && IsClientLocalCaravanOwnerPacket(packet)))
            {
                return;
            }

            var existing = HeroResolver.ResolveHero(packet.LeaderHeroId, out var existingResolve);
            if (existing?.CharacterObject != null)
            {
                return;
            }

            Hero? materialized;
            string resolve;
            if (kind == WorldPartyKind.WarParty)
            {
                materialized = ResolveWarPartyLeader(packet, out resolve);
            }
            else
            {
                materialized = ResolveCaravanLeader(packet);
                resolve = materialized == null ? "caravan-leader-miss" : "caravan-leader-resolved";
            }

            DiagnosticLog2.Log(
                $"[WORLDPARTY] ClientOwnedLeaderMaterialize syncId={packet.WorldPartySyncId} kind={kind} " +
                "leader=" + packet.LeaderHeroId + " existing=" + existingResolve +
                " result=" + (materialized?.StringId ?? "none") + " resolve=" + resolve);
        }

        /// <summary>
        /// Logs once per sync id and reason, sharing its key set with LogClientFailure, until a
        /// resync clears the set.
        /// </summary>
        private void LogPendingMetadataFailure(ulong syncId, string reason, string message)
        {
            var key = $"{syncId}:{reason}";
            if (_loggedClientFailures.Add(key))
            {
                DiagnosticLog2.Log(message);
            }
        }

        private void LogClientFailure(ulong syncId, string reason, string message)
        {
            var key = $"{syncId}:{reason}";
            if (_loggedClientFailures.Add(key))
            {
                DiagnosticLog2.Log(message);
            }
        }

        /// <summary>
        /// Despite the caravan names, this covers both caravans and war parties. A local-slot party
        /// is removed from SyncedCaravanIds and both finance caches. A remote or default-slot party
        /// is added to SyncedCaravanIds, and only the first add is logged.
        /// </summary>
        private static void TrackClientFinanceProxy(MobileParty party, WorldPartyKind kind, ulong syncId, LayerKind ownerSlot, string source)
        {
            if (!CoopSession.IsClient || (kind != WorldPartyKind.Caravan && kind != WorldPartyKind.WarParty) || party == null)
            {
                return;
            }

            if (IsLocalOwnerSlot(ownerSlot))
            {
                if (CoopSession.SyncedCaravanIds.Remove(party.StringId))
                {
                    CaravanFinanceCache.Remove(syncId);
                    WarPartyFinanceBridge.RemoveCacheEntry(syncId);
                    DiagnosticLog2.Log($"[WORLDPARTY] Client local-owned finance proxy skipped syncId={syncId} source={source} party={party.StringId} ownerSlot={ownerSlot}");
                }
                return;
            }

            if (CoopSession.SyncedCaravanIds.Add(party.StringId))
            {
                var caravan = party.PartyComponent as CaravanPartyComponent;
                DiagnosticLog2.Log($"[WORLDPARTY] Client caravan finance proxy registered syncId={syncId} source={source} party={party.StringId} owner={caravan?.Owner?.StringId ?? "none"} home={caravan?.HomeSettlement?.StringId ?? "none"}");
            }
        }

        /// <summary>
        /// For a non-local packet with a remote slot, applies the remote clan and repairs the
        /// leader's identity. For a local one, forces the player clan, reties a caravan's ownership
        /// to the main hero, and repairs the leader's clan or companion identity. One log line is
        /// written when anything changed.
        /// </summary>
        private static void NormalizeClientOwnedPartyIdentity(MobileParty party, WorldPartyUpsertPacket packet, WorldPartyKind kind, string source)
        {
            if (!CoopSession.IsClient || party == null || Clan.PlayerClan == null)
            {
                return;
            }

            if (kind != WorldPartyKind.Caravan && kind != WorldPartyKind.WarParty)
            {
                return;
            }

            var authoritativeClan = Clan.PlayerClan;
            var changed = false;
            var oldActualClan = party.ActualClan?.StringId ?? "none";
            var oldLeaderClan = party.LeaderHero?.Clan?.StringId ?? "none";
            var oldCompanionOf = party.LeaderHero?.CompanionOf?.StringId ?? "none";

            if (!IsLocalOwnerSlot(packet) && !(kind == WorldPartyKind.Caravan && IsClientLocalCaravanOwnerPacket(packet)))
            {
                if (IsRemotePlayerOwnerSlot(packet))
                {
                    if (ShouldRejectNativeLordWarPartyPacket(packet, kind, party, "remote-identity-" + source))
                    {
                        return;
                    }

                    if (kind == WorldPartyKind.WarParty)
                    {
                        var remoteActualClan = ResolveWarPartyActualClan(packet);
                        if (remoteActualClan != null && !ReferenceEquals(party.ActualClan, remoteActualClan))
                        {
                            party.ActualClan = remoteActualClan;
                            changed = true;
                        }
                    }
                    else if (kind == WorldPartyKind.Caravan)
                    {
                        var remoteActualClan = ResolveCaravanActualClan(packet);
                        if (remoteActualClan != null && !ReferenceEquals(party.ActualClan, remoteActualClan))
                        {
                            party.ActualClan = remoteActualClan;
                            changed = true;
                        }
                    }

                    changed |= CompanionHeroGuard.RepairRemoteIdentity(
                        party.LeaderHero,
                        $"world-party-remote-{source}:{packet.WorldPartySyncId}");
                    if (kind == WorldPartyKind.Caravan && party.PartyComponent is CaravanPartyComponent remoteCaravan &&
                        !ReferenceEquals(remoteCaravan.Leader, party.LeaderHero))
                    {
                        changed |= CompanionHeroGuard.RepairRemoteIdentity(
                            remoteCaravan.Leader,
                            $"world-party-remote-caravan-{source}:{packet.WorldPartySyncId}");
                    }

                    if (changed)
                    {
                        DiagnosticLog2.Log(
                            $"[WORLDPARTY] RemoteOwnedIdentityRepair source={source} syncId={packet.WorldPartySyncId} " +
                            $"kind={kind} party={party.StringId} ownerSlot={(LayerKind)packet.OwnerSlot} " +
                            "actualClan=" + oldActualClan + "->" + (party.ActualClan?.StringId ?? "none") +
                            " leader=" + (party.LeaderHero?.StringId ?? "none") +
                            " leaderClan=" + oldLeaderClan + "->" + (party.LeaderHero?.Clan?.StringId ?? "none") +
                            " companionOf=" + oldCompanionOf + "->" + (party.LeaderHero?.CompanionOf?.StringId ?? "none"));
                    }
                }

                return;
            }

            if (ShouldRejectNativeLordWarPartyPacket(packet, kind, party, "local-identity-" + source))
            {
                return;
            }

            // Locally owned parties always end up in this client's player clan, whatever clan
            // creation or adoption gave them.
            if (!ReferenceEquals(party.ActualClan, authoritativeClan))
            {
                party.ActualClan = authoritativeClan;
                changed = true;
            }

            // Ownership is retied only when the caravan has another owner, a main hero exists and
            // a home settlement is known. A failed transfer is logged and not rethrown.
            if (kind == WorldPartyKind.Caravan && party.PartyComponent is CaravanPartyComponent caravan &&
                caravan.Owner != Hero.MainHero &&
                Hero.MainHero != null &&
                caravan.HomeSettlement != null)
            {
                var oldCaravanOwner = caravan.Owner?.StringId ?? "none";
                try
                {
                    CaravanPartyComponent.TransferCaravanOwnership(party, Hero.MainHero, caravan.HomeSettlement);
                    changed = true;
                    DiagnosticLog2.Log(
                        $"[WORLDPARTY] ClientOwnedCaravanOwnerRetie source={source} syncId={packet.WorldPartySyncId} " +
                        $"party={party.StringId} owner={oldCaravanOwner}->{Hero.MainHero.StringId} home={caravan.HomeSettlement.StringId}");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Log(
                        $"[WORLDPARTY] ClientOwnedCaravanOwnerRetieFailed source={source} syncId={packet.WorldPartySyncId} " +
                        $"party={party.StringId} owner={oldCaravanOwner} ex={ex.GetType().Name}:{ex.Message}");
                }
            }

            var leader = party.LeaderHero;
            if (leader != null)
            {
                // The main hero as leader only gets its clan set. Any other leader goes through
                // the companion mirror repair.
                if (ReferenceEquals(leader, Hero.MainHero))
                {
                    if (!ReferenceEquals(leader.Clan, authoritativeClan))
                    {
                        leader.Clan = authoritativeClan;
                        changed = true;
                    }
                }
                else
                {
                    changed |= CompanionMirror.RepairCompanionIdentity(
                        leader,
                        $"world-party-{source}:{packet.WorldPartySyncId}");
                }
            }

            if (changed)
            {
                DiagnosticLog2.Log(
                    $"[WORLDPARTY] ClientOwnedIdentityRepair source={source} syncId={packet.WorldPartySyncId} " +
                    $"kind={kind} party={party.StringId} actualClan={oldActualClan}->{party.ActualClan?.StringId ?? "none"} " +
                    $"leader={leader?.StringId ?? "none"} leaderClan={oldLeaderClan}->{leader?.Clan?.StringId ?? "none"} companionOf={oldCompanionOf}->{leader?.CompanionOf?.StringId ?? "none"}");
            }
        }

        /// <summary>
        /// An id starting with "lord_" counts as native, an id starting with "CharacterObject_"
        /// never does, and otherwise the character's Occupation must read "Lord". A null hero
        /// yields an empty id and no occupation, so it returns false.
        /// </summary>
        private static bool LooksLikeNativeCampaignLord(Hero? hero)
        {
            var heroId = hero?.StringId ?? "";
            if (LooksLikeNativeCampaignLordId(heroId))
            {
                return true;
            }

            if (heroId.StartsWith("CharacterObject_", StringComparison.Ordinal))
            {
                return false;
            }

            return string.Equals(hero?.CharacterObject?.Occupation.ToString(), "Lord", StringComparison.Ordinal);
        }

        private static bool LooksLikeNativeCampaignLordId(string? heroId)
        {
            if (string.IsNullOrWhiteSpace(heroId))
            {
                return false;
            }

            return heroId.StartsWith("lord_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Works from a bare id: blank or "CharacterObject_" ids are not native, "lord_" ids are,
        /// and any other id is resolved to a hero and checked by occupation.
        /// </summary>
        private static bool LooksLikeNativeCampaignLordPacketHero(string? heroId)
        {
            if (string.IsNullOrWhiteSpace(heroId))
            {
                return false;
            }

            if (heroId.StartsWith("CharacterObject_", StringComparison.Ordinal))
            {
                return false;
            }

            if (LooksLikeNativeCampaignLordId(heroId))
            {
                return true;
            }

            return LooksLikeNativeCampaignLord(HeroResolver.ResolveHero(heroId, out _));
        }

        /// <summary>
        /// Clears both finance caches for the id unconditionally. SyncedCaravanIds is cleared only
        /// when the registry entry for the id still exists, because the party id is read from that
        /// entry.
        /// </summary>
        private static void UntrackClientFinanceProxy(ulong syncId, string source)
        {
            if (!CoopSession.IsClient || syncId == 0)
            {
                return;
            }

            CaravanFinanceCache.Remove(syncId);
            WarPartyFinanceBridge.RemoveCacheEntry(syncId);
            if (!WorldPartyRegistry.TryGetEntry(syncId, out var entry))
            {
                return;
            }

            if ((entry.Kind != WorldPartyKind.Caravan && entry.Kind != WorldPartyKind.WarParty) || string.IsNullOrEmpty(entry.PartyId))
            {
                return;
            }

            if (CoopSession.SyncedCaravanIds.Remove(entry.PartyId))
            {
                DiagnosticLog2.Trace($"[WORLDPARTY] Client caravan finance proxy unregistered syncId={syncId} source={source} party={entry.PartyId}");
            }
        }

        /// <summary>
        /// The variant for a known party: the caller supplies the kind, and party.StringId is
        /// removed from SyncedCaravanIds directly, with no registry lookup.
        /// </summary>
        private static void UntrackClientFinanceProxy(MobileParty party, WorldPartyKind kind, ulong syncId, string source)
        {
            if (!CoopSession.IsClient || (kind != WorldPartyKind.Caravan && kind != WorldPartyKind.WarParty) || party == null)
            {
                return;
            }

            CaravanFinanceCache.Remove(syncId);
            WarPartyFinanceBridge.RemoveCacheEntry(syncId);
            if (CoopSession.SyncedCaravanIds.Remove(party.StringId))
            {
                DiagnosticLog2.Trace($"[WORLDPARTY] Client caravan finance proxy unregistered syncId={syncId} source={source} party={party.StringId}");
            }
        }

        /// <summary>
        /// A party counts as battle-held when BattleMembership tracks or excludes it, or when it is
        /// in a map event. Callers then skip the change and usually retry later. A null party is
        /// never held.
        /// </summary>
        private bool ShouldSuppressBattleTrackedMutation(MobileParty party, string source)
        {
            if (party == null)
            {
                return false;
            }

            var tracked = BattleMembership.IsTrackedParty(party.StringId);
            var frozen = BattleMembership.IsExcluded(party.StringId);
            var mapEvent = party.MapEvent != null;

            if (!tracked && !frozen && !mapEvent)
            {
                return false;
            }

            LogSuppressedBattleSync(source, party, tracked, frozen, mapEvent);
            return true;
        }

        /// <summary>
        /// Traces at most once per 5 seconds for each source and party pair, so a party held
        /// through a long battle does not flood the log on every retry tick.
        /// </summary>
        private void LogSuppressedBattleSync(string source, MobileParty party, bool tracked, bool frozen, bool mapEvent)
        {
            var key = source + ":" + party.StringId;
            var now = DateTime.UtcNow;
            if (_suppressedBattleSyncLogTimes.TryGetValue(key, out var lastLog) &&
                (now - lastLog).TotalSeconds < SuppressedBattleSyncLogIntervalSeconds)
            {
                return;
            }

            _suppressedBattleSyncLogTimes[key] = now;
            DiagnosticLog2.Trace($"[SYNCGUARD] {source} party={party.StringId} tracked={tracked} frozen={frozen} mapEvent={mapEvent} settlement={party.CurrentSettlement != null}");
        }

        /// <summary>
        /// The owner slot name of the local player's clan: Value1 on the host, Value2 on a client.
        /// </summary>
        internal static string GetPlayerClanSideString()
        {
            return (CoopSession.IsClient ? LayerKind.Value2 : LayerKind.Value1).ToString();
        }
    }
}
