/*
 * Carries a client's request to turn a companion's local party into a war party that the host
 * creates and owns, and later to disband it. On the client, RegisterPendingCreation fills a single
 * pending slot; the next tick tops up the leader's gold, serializes the roster, and sends a
 * numbered create request. On the host, HandleClientWarPartyCreateRequest checks mode, owner and
 * commander limit, builds or reuses a leader proxy hero, spawns a lord party, fills its roster,
 * and broadcasts the result. A rejection makes the client return the troops and destroy its local
 * party. The host also broadcasts finance snapshots and deltas, and saves registry metadata
 * through SyncData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public class ClientWarPartyCreationBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Incremented before each use, so the first request id is 1; it is not cleared by
        /// ResetRuntimeState, so ids keep rising within a process.
        /// </summary>
        private static uint _nextRequestId;

        /// <summary>
        /// A single pending slot shared by every caller: whatever RegisterPendingCreation stored
        /// last before a tick is what ProcessPendingCreation sends.
        /// </summary>
        private static MobileParty? _pendingParty;
        private static Hero? _pendingHero;

        /// <summary>
        /// Maps a client hero's StringId to the host-side proxy hero built for it, so repeated
        /// requests for the same companion reuse one proxy while it is alive.
        /// </summary>
        private static readonly Dictionary<string, Hero> LeaderProxiesByClientLeaderId = new Dictionary<string, Hero>();
        /// <summary>
        /// Ids of client parties whose create request has not yet been answered. They are added on
        /// registration and removed when a result for their request id arrives.
        /// </summary>
        private static readonly HashSet<string> _pendingPartyIds = new HashSet<string>();
        /// <summary>
        /// Links each outgoing request id to its local party id, so a broadcast result can be
        /// matched back to this client's party; results for ids not in the map are ignored for
        /// cleanup.
        /// </summary>
        private static readonly Dictionary<uint, string> _pendingRequestToPartyId = new Dictionary<uint, string>();
        /// <summary>
        /// Sync ids with a disband request in flight. An entry is added when a request is sent and
        /// removed when any notification for that sync id arrives, so each party gets at most one
        /// outstanding request.
        /// </summary>
        private static readonly HashSet<ulong> _pendingDisbandRequestSyncIds = new HashSet<ulong>();
        /// <summary>
        /// Serialized registry metadata round-tripped through the save. It is written only by the
        /// host on save and applied once after load by RestorePersistentMetadataIfNeeded.
        /// </summary>
        private string _persistedClientWarPartyMetadata = "";
        /// <summary>
        /// False after a load until the metadata has been applied, or found empty, on the host;
        /// this gates the per-tick restore attempt.
        /// </summary>
        private bool _persistentMetadataRestored;

        /// <summary>
        /// Set in RegisterEvents so the static packet handlers elsewhere can reach the live
        /// behavior instance.
        /// </summary>
        public static ClientWarPartyCreationBehavior Instance { get; private set; }

        /// <summary>
        /// True only while CreateHostClientWarParty runs LordPartyComponent.CreateLordParty; a
        /// finally block clears it even if creation throws.
        /// </summary>
        internal static bool SuppressIntercept { get; set; }

        public override void RegisterEvents()
        {
            // Instance is assigned on every RegisterEvents call, so after a campaign reload it
            // points at the newest behavior.
            Instance = this;
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
            // Only the host subscribes to the hourly tick, because finance snapshots are computed
            // and broadcast from host state.
            if (CoopSession.IsHost)
                CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, OnHourlyTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
            // Only the host exports fresh metadata before saving; a client saves whatever string
            // the field already holds.
            if (dataStore.IsSaving && CoopSession.IsHost)
                _persistedClientWarPartyMetadata = PartyRegistry.ExportMetadata();

            // The key must stay the same for saves written under it to load this value back.
            dataStore.SyncData("bt_client_warparty_metadata_v1", ref _persistedClientWarPartyMetadata);

            // Resetting the flag after a load makes the next host tick re-apply the loaded
            // metadata instead of relying on state from the previous session.
            if (dataStore.IsLoading)
                _persistentMetadataRestored = false;
        }

        /// <summary>
        /// Applies the saved metadata at most once per load, on the host only; the source string is
        /// passed through to the registry.
        /// </summary>
        internal void RestorePersistentMetadataIfNeeded(string source)
        {
            // Clients never restore, and once the flag is set every later call returns
            // immediately.
            if (_persistentMetadataRestored || !CoopSession.IsHost) return;
            if (string.IsNullOrWhiteSpace(_persistedClientWarPartyMetadata))
            {
                // An empty or whitespace string means nothing was saved, so the restore is marked
                // done without touching the registry.
                _persistentMetadataRestored = true;
                return;
            }

            // Without a map scene the method returns without setting the flag, so OnTick retries
            // every frame until the scene exists.
            if (Campaign.Current?.MapSceneWrapper == null) return;

            PartyRegistry.RestorePersistentMetadata(_persistedClientWarPartyMetadata, source);
            _persistentMetadataRestored = true;
        }

        internal static bool IsPendingWarParty(MobileParty party)
        {
            // True between RegisterPendingCreation and the host's result for that party; a null
            // party is treated as not pending.
            return party != null && _pendingPartyIds.Contains(party.StringId);
        }

        /// <summary>
        /// Sends a disband request for a host-created war party from the client side. It returns
        /// true when a request was sent or is already pending, and false when any precondition
        /// fails, when the party is not a registered war party, or when no client connection
        /// exists.
        /// </summary>
        internal static bool TryRequestClientWarPartyDisband(MobileParty party, string reason)
        {
            if (!CoopSession.IsClient || !CoopSession.IsActive) return false;
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
            // Disbanding is offered only in the two clan modes the host also accepts for creation.
            if (mode != ScopeKind.Value1 && mode != ScopeKind.Value2) return false;
            if (party == null || !party.IsActive) return false;
            if (!WorldPartyRegistry.TryGetRegisteredParty(party, out ulong syncId, out WorldPartyKind kind))
                return false;
            if (kind != WorldPartyKind.WarParty) return false;
            // The request passes if the registry entry has an active authority, or if the party id
            // is in SyncedCaravanIds, which RegisterPendingCreation also fills.
            if (!(WorldPartyRegistry.TryGetEntry(syncId, out var entry) &&
                  WorldPartyRegistry.IsActiveAuthority(entry.Authority)) &&
                !CoopSession.SyncedCaravanIds.Contains(party.StringId))
                return false;
            if (CoopSession.Client == null)
            {
                DiagnosticLog2.WriteLine("[CLIENT WARPARTY] ClientDisbandIntent result=not-sent reason=no-client " +
                    $"party={party.StringId} syncId={syncId}");
                return false;
            }
            // HashSet.Add returns false for a sync id already in flight; the method then reports
            // success without sending a second packet.
            if (!_pendingDisbandRequestSyncIds.Add(syncId))
            {
                DiagnosticLog2.WriteLine("[CLIENT WARPARTY] ClientDisbandIntent result=already-pending " +
                    $"party={party.StringId} syncId={syncId} reason={reason}");
                return true;
            }

            // A null reason is sent as an empty string so the packet always carries a non-null
            // value.
            CoopSession.Client.SendRaw(PacketSerializer.SerializeClientWarPartyDisbandRequest(
                new ClientWarPartyDisbandRequestPacket
                {
                    WorldPartySyncId = syncId,
                    Reason = reason ?? "",
                }));
            DiagnosticLog2.WriteLine("[CLIENT WARPARTY] ClientDisbandIntent result=sent " +
                $"party={party.StringId} syncId={syncId} reason={reason}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] War party disband request sent to host.", Colors.Cyan));
            return true;
        }

        /// <summary>
        /// Client entry point that queues a companion's newly created local party for a create
        /// request on the next tick. Marking its id as synced and pending lets other code recognise
        /// it before the host answers.
        /// </summary>
        internal static void RegisterPendingCreation(Hero hero, MobileParty party)
        {
            _pendingParty = party;
            _pendingHero = hero;
            _pendingPartyIds.Add(party.StringId);
            CoopSession.SyncedCaravanIds.Add(party.StringId);
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] PendingCreation party={party.StringId} hero={hero.StringId}");
        }

        private void OnTick(float dt)
        {
            // The metadata restore is attempted every host tick, but it only does work until it
            // succeeds once.
            if (CoopSession.IsHost)
                RestorePersistentMetadataIfNeeded("host-tick");
            // Nothing is sent unless a creation was queued since the last tick.
            if (_pendingParty == null) return;
            ProcessPendingCreation();
        }

        /// <summary>
        /// Drains the pending slot and sends one create request. Both fields are cleared before any
        /// check, so a request that fails the client or session checks is dropped rather than
        /// retried.
        /// </summary>
        private void ProcessPendingCreation()
        {
            var party = _pendingParty!;
            var hero = _pendingHero!;
            _pendingParty = null;
            _pendingHero = null;
            if (party == null || hero == null) return;
            // Only an active client sends requests; on the host the queued party is discarded
            // here.
            if (!CoopSession.IsClient || !CoopSession.IsActive) return;

            // Gold is topped up before the packet is built, so LeaderGold reports the leader's
            // balance after the transfer, and the host copies that value onto its proxy and the
            // new party.
            int leaderGold = EnsureLeaderReserveGold(hero);
            var troops = SerializeRoster(party.MemberRoster, hero);
            uint requestId = ++_nextRequestId;

            // The hero's settlement is preferred over the party's; with neither, an empty id is
            // sent and the host falls back to the requested coordinates.
            var settlement = hero.CurrentSettlement ?? party.CurrentSettlement;

            var packet = new ClientWarPartyCreateRequestPacket
            {
                RequestId = requestId,
                LeaderHeroId = hero.StringId,
                LeaderCharacterId = hero.CharacterObject?.StringId ?? "",
                LeaderName = hero.Name?.ToString() ?? hero.StringId,
                LeaderCultureId = hero.Culture?.StringId ?? "",
                LeaderIsFemale = hero.IsFemale,
                LeaderGold = leaderGold,
                SpawnSettlementId = settlement?.StringId ?? "",
                SpawnX = party.Position.X,
                SpawnY = party.Position.Y,
                TroopCount = troops.Length,
                Troops = troops,
            };

            // The mapping is recorded before sending, so it exists by the time a result for this
            // request id can arrive.
            _pendingRequestToPartyId[requestId] = party.StringId;
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeClientWarPartyCreateRequest(packet));

            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] ClientWarPartyIntent request={requestId} " +
                $"leader={packet.LeaderHeroId} troops={troops.Length} " +
                $"leaderGold={packet.LeaderGold} spawn={packet.SpawnSettlementId} " +
                $"pos=({packet.SpawnX:F0},{packet.SpawnY:F0})");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] War party request sent to host.", Colors.Cyan));
        }

        /// <summary>
        /// Tops up the leader from the main hero to the finance model's party gold threshold, or to
        /// 5000 when no model is available, and returns the leader's gold afterwards. For example,
        /// with a threshold of 5000 and a leader holding 1200, needed is 3800 and GiveGoldAction
        /// moves that amount from the main hero.
        /// </summary>
        private static int EnsureLeaderReserveGold(Hero hero)
        {
            int threshold = Campaign.Current?.Models?.ClanFinanceModel?.PartyGoldLowerThreshold ?? 5000;
            // Negative balances are counted as 0, so a leader at -300 against a 5000 threshold
            // needs the full 5000.
            int leaderGoldBefore = Math.Max(0, hero.Gold);
            var mainHero = Hero.MainHero;
            // The leader's own gold is reported as is when no main hero exists or the leader
            // already has at least the threshold.
            if (mainHero == null || leaderGoldBefore >= threshold)
            {
                DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] LeaderGoldReserve result=noop leader={hero.StringId} " +
                    $"leaderGold={leaderGoldBefore} threshold={threshold} mainGold={mainHero?.Gold ?? 0}");
                return leaderGoldBefore;
            }

            int mainGoldBefore = Math.Max(0, mainHero.Gold);
            int needed = threshold - leaderGoldBefore;
            GiveGoldAction.ApplyBetweenCharacters(mainHero, hero, needed, disableNotification: false);

            // The balance is read again after the transfer rather than assumed to be before plus
            // needed, so the log and the return value show what actually moved.
            int leaderGoldAfter = Math.Max(0, hero.Gold);
            int mainGoldAfter = Math.Max(0, mainHero.Gold);
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] LeaderGoldReserve result=applied leader={hero.StringId} " +
                $"needed={needed} transferred={leaderGoldAfter - leaderGoldBefore} " +
                $"leaderGold={leaderGoldBefore}->{leaderGoldAfter} mainGold={mainGoldBefore}->{mainGoldAfter} " +
                $"threshold={threshold}");

            return leaderGoldAfter;
        }

        /// <summary>
        /// Builds the wire form of a roster, leaving out the leader hero's own entry and any entry
        /// with no troops, because the host creates the leader separately as a proxy.
        /// </summary>
        private static TroopEntry[] SerializeRoster(TroopRoster roster, Hero leaderHero)
        {
            List<TroopEntry> entries = new List<TroopEntry>();
            foreach (var elem in roster.GetTroopRoster())
            {
                // Comparing against the leader's CharacterObject removes only the leader; other
                // hero entries in the roster are still sent.
                if (elem.Character == null || elem.Character == leaderHero.CharacterObject)
                    continue;
                if (elem.Number <= 0)
                    continue;
                entries.Add(new TroopEntry
                {
                    StringId = elem.Character.StringId,
                    Count = elem.Number,
                    WoundedCount = elem.WoundedNumber,
                });
            }
            return entries.ToArray();
        }

        /// <summary>
        /// Host handler for a create request. Each failure path broadcasts a rejection with a
        /// reason string; success broadcasts an accepted result with the new party's sync id and
        /// then an initial finance snapshot. Any exception unregisters the proxy and is reported as
        /// a rejection named after the exception type.
        /// </summary>
        public void HandleClientWarPartyCreateRequest(ClientWarPartyCreateRequestPacket packet)
        {
            if (!CoopSession.IsHost) return;

            // Declared outside the try so the catch block can unregister a proxy that was
            // registered before the failure.
            string pendingLeaderHeroId = "";
            try
            {
                // A missing clan mode behavior falls back to Value0, which the next check rejects.
                var hostMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
                if (hostMode != ScopeKind.Value1 && hostMode != ScopeKind.Value2)
                {
                    Reject(packet, $"mode-not-supported:{hostMode}");
                    return;
                }

                var remoteOwner = ResolveRemoteClientOwner();
                if (remoteOwner?.Clan == null)
                {
                    Reject(packet, "remote-owner-missing");
                    return;
                }

                var remoteClan = remoteOwner.Clan;
                int commanderLimit = remoteClan.CommanderLimit;
                // Only real war parties count toward the clan's commander limit; parties listed in
                // GhostPartyIds or whose id starts with "bt_ghost_" are skipped. With a limit of 3
                // and three real parties, currentCommands is 3 and the request is rejected.
                int currentCommands = remoteClan.WarPartyComponents.Count(d =>
                    d.MobileParty != null &&
                    !CoopSession.GhostPartyIds.Contains(d.MobileParty.StringId) &&
                    !(d.MobileParty.StringId?.StartsWith("bt_ghost_") ?? false));
                if (currentCommands >= commanderLimit)
                {
                    Reject(packet, $"commander-limit commander={currentCommands}/{commanderLimit}");
                    return;
                }

                var leaderProxy = ResolveOrCreateLeaderProxy(packet, remoteClan);
                if (leaderProxy == null)
                {
                    Reject(packet, "leader-missing");
                    return;
                }

                var spawnSettlement = !string.IsNullOrEmpty(packet.SpawnSettlementId)
                    ? Settlement.Find(packet.SpawnSettlementId)
                    : null;

                // A reused proxy may be in another state, so it is made active before a party is
                // built around it.
                leaderProxy.ChangeState(Hero.CharacterStates.Active);
                // The proxy's gold is overwritten with the client's reported balance, with
                // negative values treated as 0, so host and client agree on the leader's purse.
                int syncedLeaderGold = Math.Max(0, packet.LeaderGold);
                if (leaderProxy.Gold != syncedLeaderGold)
                {
                    DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostLeaderGoldApply leaderProxy={leaderProxy.StringId} " +
                        $"clientLeader={packet.LeaderHeroId} gold={leaderProxy.Gold}->{syncedLeaderGold}");
                    leaderProxy.Gold = syncedLeaderGold;
                }

                pendingLeaderHeroId = leaderProxy.StringId;
                // The proxy is registered against the client hero, owner and request before the
                // party exists, and UnregisterProxy undoes this if creation returns null or
                // throws.
                PartyRegistry.RegisterProxy(pendingLeaderHeroId, packet.LeaderHeroId, remoteOwner.StringId, packet.RequestId);
                var party = CreateHostClientWarParty(packet, leaderProxy, remoteClan, spawnSettlement);
                if (party == null)
                {
                    PartyRegistry.UnregisterProxy(pendingLeaderHeroId);
                    Reject(packet, "party-creation-failed");
                    return;
                }

                // The roster is filled only after creation succeeds, so a failed creation leaves
                // no troops behind on the host.
                PopulateRoster(party, packet.Troops);

                // The world-party upsert goes out before the result, so clients can already know
                // the party when they receive its sync id.
                WorldPartySyncBehavior.Instance?.SendPartyUpsert(party, "client-warparty-create");

                // If no identity is found, syncedId keeps its default and that value is sent in
                // the accepted result.
                WorldPartySyncBehavior.TryGetWorldPartyIdentity(party, out ulong syncedId, out WorldPartyKind _);
                // The result is broadcast to every client; each client matches it by request id in
                // its own map.
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeClientWarPartyCreateResult(
                    new ClientWarPartyCreateResultPacket
                    {
                        RequestId = packet.RequestId,
                        Accepted = true,
                        WorldPartySyncId = syncedId,
                        Reason = "created",
                    }));

                DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostClientWarPartyCreate request={packet.RequestId} result=created " +
                    $"syncId={syncedId} party={party.StringId} remoteClan={remoteClan.StringId} " +
                    $"leaderProxy={leaderProxy.StringId} clientLeader={packet.LeaderHeroId} " +
                    $"troops={packet.TroopCount} leaderGold={leaderProxy.Gold} partyTradeGold={party.PartyTradeGold}");
                // An initial snapshot tagged "create" follows creation, so the owning client gets
                // finance data before the first hourly tick.
                SendWarPartyFinanceSnapshot(party, "create");
            }
            catch (Exception ex)
            {
                PartyRegistry.UnregisterProxy(pendingLeaderHeroId);
                Reject(packet, $"exception:{ex.GetType().Name}");
                DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostClientWarPartyCreate exception request={packet.RequestId} ex={ex}");
            }
        }

        /// <summary>
        /// Client handler for a create result. On acceptance, only the pending bookkeeping is
        /// cleared and the local party is left in place. On rejection of one of this client's
        /// requests, the troops go back to the main party and the local party is destroyed.
        /// </summary>
        public void HandleClientWarPartyCreateResult(ClientWarPartyCreateResultPacket packet)
        {
            if (!CoopSession.IsClient) return;

            if (packet.Accepted)
            {
                // A result for another client's request id is not in this map, so only the message
                // and log apply.
                if (_pendingRequestToPartyId.TryGetValue(packet.RequestId, out string partyId))
                {
                    _pendingRequestToPartyId.Remove(packet.RequestId);
                    _pendingPartyIds.Remove(partyId);
                }

                DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] ClientWarPartyAccepted request={packet.RequestId} " +
                    $"syncId={packet.WorldPartySyncId} reason={packet.Reason}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Host created your companion's war party.", Colors.Cyan));
            }
            else
            {
                if (_pendingRequestToPartyId.TryGetValue(packet.RequestId, out string partyId))
                {
                    _pendingRequestToPartyId.Remove(packet.RequestId);
                    _pendingPartyIds.Remove(partyId);
                    // Removing the id from SyncedCaravanIds undoes the marking made in
                    // RegisterPendingCreation.
                    CoopSession.SyncedCaravanIds.Remove(partyId);

                    var failedParty = MobileParty.All.FirstOrDefault(p => p.StringId == partyId);
                    if (failedParty != null)
                    {
                        // The troops are moved back before DestroyPartyAction runs, while the
                        // failed party's roster can still be read.
                        ReturnTroopsToMainParty(failedParty);
                        DestroyPartyAction.Apply(null, failedParty);
                        DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] ClientWarPartyRejected request={packet.RequestId} " +
                            $"reason={packet.Reason} party={partyId} troopsReturned=true");
                    }
                    else
                        DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] ClientWarPartyRejected request={packet.RequestId} " +
                            $"reason={packet.Reason} party={partyId} troopsReturned=false (party gone)");
                }

                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Host could not create war party: " + packet.Reason + ". Troops returned.",
                    Colors.Yellow));
            }
        }

        /// <summary>
        /// Host handler for a client disband request. The outcome reaches clients only through the
        /// notification that TryDisbandHostClientWarParty broadcasts.
        /// </summary>
        public void HandleClientWarPartyDisbandRequest(ClientWarPartyDisbandRequestPacket packet)
        {
            if (!CoopSession.IsHost) return;
            TryDisbandHostClientWarParty(
                packet.WorldPartySyncId,
                packet.Reason,
                sendNotification: true,
                out _);
        }

        /// <summary>
        /// Entry point for shared clan cleanup. It runs the same checks and also broadcasts
        /// notifications, but unlike the packet handler it returns the outcome and its reason.
        /// </summary>
        internal bool TryDisbandHostClientWarPartyForSharedClanCleanup(
            ulong worldPartySyncId,
            string reason,
            out string resultReason)
        {
            return TryDisbandHostClientWarParty(
                worldPartySyncId,
                reason,
                sendNotification: true,
                out resultReason);
        }

        /// <summary>
        /// Validates, then destroys, a host war party created for a client. The checks run in
        /// order: registry entry exists, kind is war party, party is found and active, party is
        /// tracked by PartyRegistry. The first failure sets a "rejected:" reason and returns false;
        /// success sets "destroyed:" plus the request reason.
        /// </summary>
        private bool TryDisbandHostClientWarParty(
            ulong worldPartySyncId,
            string reason,
            bool sendNotification,
            out string resultReason)
        {
            resultReason = "";
            if (!WorldPartyRegistry.TryGetEntry(worldPartySyncId, out var entry))
            {
                resultReason = "rejected:not-found";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, "");
                DiagnosticLog2.WriteLine("[CLIENT WARPARTY] HostDisbandRequest result=rejected reason=not-found " +
                    $"syncId={worldPartySyncId} requestReason={reason}");
                return false;
            }

            if (entry.Kind != WorldPartyKind.WarParty)
            {
                resultReason = "rejected:not-warparty";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, "");
                DiagnosticLog2.WriteLine("[CLIENT WARPARTY] HostDisbandRequest result=rejected reason=not-warparty " +
                    $"syncId={worldPartySyncId} kind={entry.Kind} requestReason={reason}");
                return false;
            }

            // The live party is looked up by the registry's stored party id with a linear scan
            // over all parties.
            var party = MobileParty.All.FirstOrDefault(p => p.StringId == entry.PartyId);
            if (party == null || !party.IsActive)
            {
                resultReason = "rejected:party-missing";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, "");
                DiagnosticLog2.WriteLine("[CLIENT WARPARTY] HostDisbandRequest result=rejected reason=party-missing " +
                    $"syncId={worldPartySyncId} requestReason={reason}");
                return false;
            }

            // Only parties recorded in PartyRegistry can be disbanded here, so ordinary host war
            // parties with a sync id are refused.
            if (!PartyRegistry.IsTracked(party))
            {
                resultReason = "rejected:not-client-warparty";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, party.LeaderHero?.StringId ?? "");
                DiagnosticLog2.WriteLine("[CLIENT WARPARTY] HostDisbandRequest result=rejected reason=not-client-warparty " +
                    $"syncId={worldPartySyncId} party={party.StringId} requestReason={reason}");
                return false;
            }

            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostDisbandRequest result=accepted syncId={worldPartySyncId} " +
                $"party={party.StringId} reason={reason}");
            // The leader id is captured before destruction so the notification can name the
            // companion.
            string companionHeroId = party.LeaderHero?.StringId ?? "";
            DestroyPartyAction.Apply(null, party);
            resultReason = "destroyed:" + reason;
            if (sendNotification)
                SendDisbandNotification(worldPartySyncId, resultReason, companionHeroId);
            return true;
        }

        /// <summary>
        /// Client handler for disband notifications. Any notification clears the pending flag for
        /// its sync id, so a new request can follow a rejection; the message is chosen by the
        /// reason prefix.
        /// </summary>
        public void HandleClientWarPartyDisbandNotification(ClientWarPartyDisbandNotificationPacket packet)
        {
            if (!CoopSession.IsClient) return;
            _pendingDisbandRequestSyncIds.Remove(packet.WorldPartySyncId);
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] ClientDisbandNotification syncId={packet.WorldPartySyncId} " +
                $"reason={packet.Reason} companion={packet.CompanionHeroId}");

            // Prefixes are matched ordinally; a null or unknown reason shows no message but still
            // clears the pending flag.
            if (packet.Reason?.StartsWith("rejected:", StringComparison.Ordinal) == true)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Host could not disband war party: " + packet.Reason + ".", Colors.Yellow));
            }
            else if (packet.Reason?.StartsWith("started:", StringComparison.Ordinal) == true)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Host started disbanding your companion war party.", Colors.Cyan));
            }
            else if (packet.Reason?.StartsWith("destroyed:", StringComparison.Ordinal) == true)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[BT] Host removed your companion war party.", Colors.Cyan));
            }
        }

        /// <summary>
        /// Client side of the finance broadcast; the packet is handed to WarPartyFinanceBridge and
        /// then logged.
        /// </summary>
        public void HandleClientWarPartyFinanceSnapshot(ClientWarPartyFinanceSnapshotPacket packet)
        {
            if (!CoopSession.IsClient) return;

            WarPartyFinanceBridge.LogFinanceSnapshot(packet);

            DiagnosticLog2.WriteLine("[CLIENT WARPARTY] FinanceSnapshot syncId=" + packet.WorldPartySyncId +
                " snapshot=" + (packet.IsSnapshot ? 1 : 0) +
                " income=" + packet.Income + " expense=" + packet.Expense +
                " ownerIncome=" + packet.OwnerIncome + " wage=" + packet.Wage);
        }

        /// <summary>
        /// Forwards only positive income as a delta; zero or negative values are ignored.
        /// </summary>
        internal static void SendSeparateModeClientWarPartyIncome(
            MobileParty party,
            Clan clan,
            int income,
            bool applyWithdrawals)
        {
            if (income <= 0) return;
            SendSeparateModeClientWarPartyFinanceDelta(
                party,
                clan,
                income,
                applyWithdrawals,
                "income");
        }

        /// <summary>
        /// Forwards only negative amounts as an expense delta, so a caller passing a positive cost
        /// sends nothing.
        /// </summary>
        internal static void SendSeparateModeClientWarPartyExpense(
            MobileParty party,
            Clan clan,
            int expense,
            bool applyWithdrawals)
        {
            if (expense >= 0) return;
            SendSeparateModeClientWarPartyFinanceDelta(
                party,
                clan,
                expense,
                applyWithdrawals,
                "expense");
        }

        /// <summary>
        /// Broadcasts a non-snapshot finance delta for a host war party owned through the registry.
        /// It is sent only on the host, in clan mode Value1, when withdrawals are applied, for a
        /// party whose record has owner slot Value2 and whose world identity is a war party.
        /// </summary>
        private static void SendSeparateModeClientWarPartyFinanceDelta(
            MobileParty party,
            Clan clan,
            int delta,
            bool applyWithdrawals,
            string source)
        {
            if (!CoopSession.IsHost || !applyWithdrawals || delta == 0) return;
            var clanModeSync = ClanModeSyncBehavior.Instance;
            if (clanModeSync == null || clanModeSync.CurrentMode != ScopeKind.Value1) return;
            if (!PartyRegistry.TryGetRecord(party, out var registration)) return;
            if (registration.OwnerSlot() != LayerKind.Value2) return;
            if (!WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                    party,
                    out ulong syncId,
                    out WorldPartyKind kind)) return;
            if (kind != WorldPartyKind.WarParty) return;

            // The signed delta is split into the two fields: +250 becomes Income 250 and Expense
            // 0; -400 becomes Income 0 and Expense -400.
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeClientWarPartyFinanceSnapshot(
                new ClientWarPartyFinanceSnapshotPacket
                {
                    WorldPartySyncId = syncId,
                    Income = delta > 0 ? delta : 0,
                    Expense = delta < 0 ? delta : 0,
                    OwnerIncome = 0,
                    Wage = Math.Max(0, party.TotalWage),
                    IsSnapshot = false,
                }));
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostWarPartyFinanceDelta syncId={syncId} party={party.StringId} " +
                $"source={source} delta={delta} wage={Math.Max(0, party.TotalWage)} " +
                "clientLeader=" + registration.ClientLeader() + " clan=" + (clan?.StringId ?? "none"));
        }

        /// <summary>
        /// Once per in-game hour in clan mode Value1, the host broadcasts a snapshot for each
        /// active war party of the clan returned by RemoteClanSync.FindRemoteClan.
        /// </summary>
        private void OnHourlyTick()
        {
            if (!CoopSession.IsHost || Campaign.Current == null) return;
            var clanModeSync = ClanModeSyncBehavior.Instance;
            if (clanModeSync == null || clanModeSync.CurrentMode != ScopeKind.Value1) return;
            var hostClan = RemoteClanSync.FindRemoteClan();
            if (hostClan == null) return;

            // Enumerating a copy keeps the loop valid even if the clan's component list changes
            // while snapshots are sent.
            foreach (var warPartyComponent in hostClan.WarPartyComponents.ToList())
            {
                if (warPartyComponent.MobileParty == null || !warPartyComponent.MobileParty.IsActive)
                    continue;
                SendWarPartyFinanceSnapshot(warPartyComponent.MobileParty, "hourly");
            }
        }

        /// <summary>
        /// Broadcasts a full finance snapshot for any party with a world identity; unlike the delta
        /// path, it does not check the party kind or the registry record.
        /// </summary>
        internal static void SendWarPartyFinanceSnapshot(MobileParty party, string source)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (!WorldPartySyncBehavior.TryGetWorldPartyIdentity(
                    party,
                    out ulong syncId,
                    out WorldPartyKind kind)) return;

            int wage = 0;
            try
            {
                // If reading TotalWage throws, the snapshot is still sent with a wage of 0.
                wage = Math.Max(0, party.TotalWage);
            }
            catch
            {
            }

            int income = CalculateWarPartyIncome(party);
            int expense = CalculateWarPartyExpense(party, wage);

            var packet = new ClientWarPartyFinanceSnapshotPacket
            {
                WorldPartySyncId = syncId,
                Income = Math.Max(0, income),
                Expense = expense,
                OwnerIncome = 0,
                Wage = wage,
                IsSnapshot = true,
            };

            CoopSession.Server.BroadcastRawReliable(
                PacketSerializer.SerializeClientWarPartyFinanceSnapshot(packet));
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostWarPartyFinanceSnapshot syncId={syncId} party={party.StringId} " +
                $"source={source} income={income} expense={expense} ownerIncome={0} " +
                $"wage={wage} tradeGold={party.PartyTradeGold}");
        }

        /// <summary>
        /// Income is a tenth of the trade gold above 10000, and only for lord, garrison or caravan
        /// parties. At 13500 gold this is (13500 - 10000) / 10 = 350; integer division makes 10009
        /// gold yield 0.
        /// </summary>
        private static int CalculateWarPartyIncome(MobileParty party)
        {
            if (party == null || !party.IsActive) return 0;
            if (!party.IsLordParty && !party.IsGarrison && !party.IsCaravan) return 0;
            if (party.PartyTradeGold <= 10000) return 0;
            return (party.PartyTradeGold - 10000) / 10;
        }

        /// <summary>
        /// Expense is the negative shortfall of trade gold below the threshold once wages are paid.
        /// With a threshold of 5000, trade gold of 6000 and a wage of 1500, goldAfterWage is 4500
        /// and the result is -500; at or above the threshold the result is 0.
        /// </summary>
        private static int CalculateWarPartyExpense(MobileParty party, int wage)
        {
            if (party == null || !party.IsActive || wage <= 0) return 0;

            int threshold = Campaign.Current?.Models.ClanFinanceModel.PartyGoldLowerThreshold ?? 5000;
            int goldAfterWage = party.PartyTradeGold - wage;
            if (goldAfterWage >= threshold) return 0;
            return -(threshold - goldAfterWage);
        }

        /// <summary>
        /// Rejections are broadcast with sync id 0; the requesting client recognises its own by
        /// request id.
        /// </summary>
        private static void Reject(ClientWarPartyCreateRequestPacket packet, string reason)
        {
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeClientWarPartyCreateResult(
                new ClientWarPartyCreateResultPacket
                {
                    RequestId = packet.RequestId,
                    Accepted = false,
                    WorldPartySyncId = 0,
                    Reason = reason,
                }));
            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostClientWarPartyCreate request={packet.RequestId} " +
                $"result=rejected reason={reason} leader={packet.LeaderHeroId}");
        }

        /// <summary>
        /// A null companion id is sent as an empty string, so the packet always carries a non-null
        /// value.
        /// </summary>
        private static void SendDisbandNotification(ulong syncId, string reason, string companionHeroId)
        {
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeClientWarPartyDisbandNotification(
                new ClientWarPartyDisbandNotificationPacket
                {
                    WorldPartySyncId = syncId,
                    Reason = reason,
                    CompanionHeroId = companionHeroId ?? "",
                }));
        }

        /// <summary>
        /// The runtime remote ghost hero is preferred when it has a clan; otherwise the leader of
        /// the clan found by RemoteClanSync is used, which may be null.
        /// </summary>
        private static Hero? ResolveRemoteClientOwner()
        {
            var runtimeOwner = CoopCampaignBehavior.Instance?.RemoteGhostHero;
            if (runtimeOwner?.Clan != null)
                return runtimeOwner;

            var hostClan = RemoteClanSync.FindRemoteClan();
            return hostClan?.Leader;
        }

        /// <summary>
        /// Returns a living cached proxy for the client's leader id, moved into the remote clan;
        /// otherwise it creates a new special hero aged 30 from a resolved template. Null is
        /// returned only when no template is found.
        /// </summary>
        private static Hero? ResolveOrCreateLeaderProxy(ClientWarPartyCreateRequestPacket packet, Clan remoteClan)
        {
            if (!string.IsNullOrEmpty(packet.LeaderHeroId) &&
                LeaderProxiesByClientLeaderId.TryGetValue(packet.LeaderHeroId, out var existing) &&
                existing != null &&
                !existing.IsDead)
            {
                existing.Clan = remoteClan;
                return existing;
            }

            var template = ResolveLeaderTemplate(packet);
            if (template == null) return null;

            var leader = HeroCreator.CreateSpecialHero(
                template,
                null,
                null,
                null,
                30);
            // The race is copied from the template onto the new hero's character.
            leader.CharacterObject.Race = template.Race;
            leader.ChangeState(Hero.CharacterStates.Active);
            leader.Clan = remoteClan;
            // The client's display name is used for both name arguments, so the proxy shows the
            // same name the client sees.
            leader.SetName(new TextObject(packet.LeaderName), new TextObject(packet.LeaderName));

            // Proxies are cached only under a non-empty client id; a request without one creates a
            // fresh proxy every time.
            if (!string.IsNullOrEmpty(packet.LeaderHeroId))
                LeaderProxiesByClientLeaderId[packet.LeaderHeroId] = leader;

            DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] CreatedLeaderProxy proxy={leader.StringId} clientLeader={packet.LeaderHeroId} " +
                $"template={template.StringId} clan={remoteClan.StringId}");
            return leader;
        }

        /// <summary>
        /// Picks a template character, widening the search step by step: the exact id, then a lord
        /// of the same sex and culture (any culture when none is given), a lord of the same sex, a
        /// wanderer of the same sex, any lord, any wanderer, and finally the object with id
        /// "looter".
        /// </summary>
        private static CharacterObject? ResolveLeaderTemplate(ClientWarPartyCreateRequestPacket packet)
        {
            if (!string.IsNullOrEmpty(packet.LeaderCharacterId))
            {
                var byId = CharacterObject.Find(packet.LeaderCharacterId);
                if (byId != null) return byId;
            }

            return CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Lord &&
                       c.IsFemale == packet.LeaderIsFemale &&
                       (string.IsNullOrEmpty(packet.LeaderCultureId) ||
                        c.Culture?.StringId == packet.LeaderCultureId)) ??
                   CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Lord &&
                       c.IsFemale == packet.LeaderIsFemale) ??
                   CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Wanderer &&
                       c.IsFemale == packet.LeaderIsFemale) ??
                   CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Lord) ??
                   CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Wanderer) ??
                   CharacterObject.Find("looter");
        }

        /// <summary>
        /// Creates the host party with the proxy as owner and leader, at a validated spawn
        /// position. It returns null when the leader, its character, or the clan is missing, or
        /// when CreateLordParty returns null.
        /// </summary>
        private static MobileParty? CreateHostClientWarParty(
            ClientWarPartyCreateRequestPacket packet,
            Hero leader,
            Clan remoteClan,
            Settlement spawnSettlement)
        {
            if (leader?.CharacterObject == null || remoteClan == null) return null;
            leader.Clan = remoteClan;

            var spawnPosition = ResolveRequestedSpawnPosition(packet, spawnSettlement);

            SuppressIntercept = true;
            try
            {
                var party = LordPartyComponent.CreateLordParty(
                    leader.CharacterObject.StringId,
                    leader,
                    spawnPosition,
                    0f,
                    spawnSettlement,
                    leader);
                if (party == null) return null;

                party.ActualClan = remoteClan;
                // The party's trade gold starts at the leader gold sent by the client, with
                // negative values treated as 0.
                party.PartyTradeGold = Math.Max(0, packet.LeaderGold);
                // The move target is set to the party's current position, so the new party starts
                // out holding its ground.
                party.MoveTargetPoint = party.Position;

                PartyRegistry.PartyRecord registration;
                PartyRegistry.TryGetRecord(party, out registration);
                DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] HostWarPartyIdentity party={party.StringId} " +
                    $"leaderProxy={leader.StringId} " +
                    $"actualClan={party.ActualClan?.StringId ?? "none"} " +
                    $"mapFaction={party.MapFaction?.StringId ?? "none"} " +
                    $"remoteClan={remoteClan.StringId} " +
                    $"remoteMapFaction={remoteClan.MapFaction?.StringId ?? "none"} " +
                    $"leaderGold={leader.Gold} partyTradeGold={party.PartyTradeGold} " +
                    $"requested=({packet.SpawnX:F2},{packet.SpawnY:F2}) " +
                    $"created=({party.Position.X:F2},{party.Position.Y:F2}) " +
                    $"spawnSettlement={spawnSettlement?.StringId ?? "none"}");
                return party;
            }
            finally
            {
                SuppressIntercept = false;
            }
        }

        /// <summary>
        /// Uses the client's coordinates when they are valid and lie on a navigation face. A point
        /// off the mesh is moved to an accessible point within 5 units. The fallback is the spawn
        /// settlement's gate, then the main party's position, then zero.
        /// </summary>
        private static CampaignVec2 ResolveRequestedSpawnPosition(
            ClientWarPartyCreateRequestPacket packet,
            Settlement spawnSettlement)
        {
            var fallback = spawnSettlement?.GatePosition ?? MobileParty.MainParty?.Position ?? CampaignVec2.Zero;
            var requested = new CampaignVec2(new Vec2(packet.SpawnX, packet.SpawnY), true);
            // An invalid vector skips the map query and uses the fallback directly.
            if (!requested.IsValid()) return fallback;

            var mapScene = Campaign.Current?.MapSceneWrapper;
            var faceIndex = mapScene?.GetFaceIndex(ref requested);
            if (faceIndex == null || faceIndex.Value.FaceIndex < 0)
            {
                // With no map scene, the null-propagated call yields null and the fallback is
                // used.
                return mapScene?.GetAccessiblePointNearPosition(ref requested, 5f) ?? fallback;
            }

            return requested;
        }

        /// <summary>
        /// Adds each named troop type to the host party. Entries with an empty id, a non-positive
        /// count or an unknown character are skipped; the unknown ones are logged.
        /// </summary>
        private static void PopulateRoster(MobileParty party, TroopEntry[] troops)
        {
            if (troops == null) return;
            foreach (var entry in troops)
            {
                if (string.IsNullOrEmpty(entry.StringId) || entry.Count <= 0)
                    continue;
                var character = MBObjectManager.Instance.GetObject<CharacterObject>(entry.StringId);
                if (character == null)
                {
                    DiagnosticLog2.WriteLine($"[CLIENT WARPARTY] TroopNotFound stringId={entry.StringId} count={entry.Count}");
                    continue;
                }
                // The wounded count is clamped to between 0 and the total: Count 10 with
                // WoundedCount 14 adds 10 wounded, and WoundedCount -2 adds 0.
                int wounded = Math.Max(0, Math.Min(entry.WoundedCount, entry.Count));
                party.MemberRoster.AddToCounts(character, entry.Count, false, wounded, 0, true);
            }
        }

        /// <summary>
        /// Adds every non-hero troop stack, with its wounded count and XP, to the main party.
        /// Heroes, including the leader, stay with the party that is about to be destroyed.
        /// </summary>
        private static void ReturnTroopsToMainParty(MobileParty party)
        {
            if (MobileParty.MainParty == null) return;
            foreach (var elem in party.MemberRoster.GetTroopRoster())
            {
                if (elem.Character == null || elem.Number <= 0 || elem.Character.IsHero) continue;
                MobileParty.MainParty.MemberRoster.AddToCounts(
                    elem.Character, elem.Number, false, elem.WoundedNumber, elem.Xp, true);
            }
        }

        /// <summary>
        /// Clears all static pending and proxy state, which otherwise outlives the behavior
        /// instance; the request id counter is left unchanged.
        /// </summary>
        internal static void ResetRuntimeState()
        {
            _pendingParty = null;
            _pendingHero = null;
            _pendingPartyIds.Clear();
            _pendingRequestToPartyId.Clear();
            _pendingDisbandRequestSyncIds.Clear();
            LeaderProxiesByClientLeaderId.Clear();
        }
    }
}
