/*
 * Mirrors the host's bandit and deserter parties onto clients and keeps hideout clears in step
 * between them. The host announces each bandit-like party once through spawn packets, using the
 * party-created event and a one-second scan of all parties, and broadcasts a full snapshot every
 * 30 seconds. Clients create, repair or keep a local mirror under the host's StringId, and remove
 * local bandits a snapshot leaves out when CleanupPolicy allows it. Packets that arrive before the
 * map scene exists are buffered until a tick finds it ready. Hideout clears go from client request
 * to host validation, defender destruction and broadcast, while two flags stop the behavior's own
 * deactivations from echoing through OnHideoutDeactivated. After an SP-native battle win the host
 * arms a pending deactivation that runs when the matching map event commits, and a static
 * settlement latch plus a client watchdog clean up the leftover hideout campaign state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Network;
using BannerlordTogether.SpNativeBattle;

namespace BannerlordTogether
{
    /// <summary>
    /// Instance points at whichever behavior last ran RegisterEvents, so static callers reach the
    /// live campaign's copy; the hideout latch properties are static and outlive any single
    /// instance.
    /// </summary>
    public class BanditSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Outcome of CreateIfMissing. Existing counts as neither success nor failure, and Detail
        /// is the reason key that ApplyPartyList groups failures by.
        /// </summary>
        private readonly struct SpawnResult
        {
            private readonly SpawnResultKind _kind;
            private readonly string _detail;

            private SpawnResult(SpawnResultKind kind, string detail)
            {
                _kind = kind;
                // A null detail becomes "" so Detail can always serve as a Dictionary key in
                // ApplyPartyList, where a null key would throw.
                _detail = detail ?? "";
            }

            internal SpawnResultKind Kind => _kind;
            internal string Detail => _detail;
            /// <summary>
            /// Created and Repaired both count as success; Existing is tallied separately by
            /// ApplyPartyList.
            /// </summary>
            internal bool IsSuccess => Kind == SpawnResultKind.Created || Kind == SpawnResultKind.Repaired;
            internal bool IsFailure => Kind == SpawnResultKind.Failed;

            /// <summary>
            /// One factory per kind, so a SpawnResult is only built with a known kind and a
            /// non-null detail.
            /// </summary>
            internal static SpawnResult Existing(string detail) { return new SpawnResult(SpawnResultKind.Existing, detail); }
            internal static SpawnResult Created(string detail) { return new SpawnResult(SpawnResultKind.Created, detail); }
            internal static SpawnResult Repaired(string detail) { return new SpawnResult(SpawnResultKind.Repaired, detail); }
            internal static SpawnResult Failed(string detail) { return new SpawnResult(SpawnResultKind.Failed, detail); }
        }

        private enum SpawnResultKind
        {
            Existing,
            Created,
            Repaired,
            Failed
        }

        /// <summary>
        /// Host record of a won SP-native hideout battle waiting for its result to commit. It keeps
        /// both the MapEvent object and its StringId so the commit can be matched by reference or
        /// by id.
        /// </summary>
        private sealed class PendingHideoutDeactivation
        {
            /// <summary>
            /// Compared by reference in TryRunPendingSpNativeHideoutWinDeactivation.
            /// </summary>
            public MapEvent PendingMapEvent;
            /// <summary>
            /// Only read to log the pending record's age when it is cleared.
            /// </summary>
            public DateTime ArmedAtUtc;
            public string SettlementId = string.Empty;
            public string BattleId = string.Empty;
            public string MapEventId = string.Empty;
            public string Reason = string.Empty;
        }

        /// <summary>
        /// Set in RegisterEvents; the setter is private, so only registration replaces it.
        /// </summary>
        public static BanditSyncBehavior Instance { get; private set; }
        /// <summary>
        /// Latch naming the last hideout deactivated after an SP-native win. The client's
        /// OnHideoutDeactivated skips one request for this id and then empties it, and the client
        /// watchdog uses it as its target settlement.
        /// </summary>
        public static string LastSpNativeWinSettlementId { get; private set; } = "";
        public static string LastSpNativeWinReason { get; private set; } = "";
        /// <summary>
        /// Period of the host's catch-up snapshot, compared against _lastHostCatchupFullSyncUtc on
        /// each tick.
        /// </summary>
        private const double HostCatchupFullSyncIntervalSeconds = 30.0;
        /// <summary>
        /// Client buffer of spawn packets received before the map scene exists. OnTick flushes it
        /// through ApplyPartyList, so the buffered list is treated as the full expected set and
        /// local bandits missing from it become stale-removal candidates.
        /// </summary>
        private List<BanditSpawnPacket> _pendingSync;
        /// <summary>
        /// True while a client applies a host deactivation packet; an OnHideoutDeactivated raised
        /// in that window is not turned back into a request to the host.
        /// </summary>
        private bool _applyingRemoteHideoutDeactivation;
        /// <summary>
        /// True while the host deactivates a hideout itself and broadcasts the real destroyed
        /// count; it stops OnHideoutDeactivated from sending a second broadcast with count 0.
        /// </summary>
        private bool _applyingClientHideoutClearRequest;
        /// <summary>
        /// At most one pending record; arming again replaces it.
        /// </summary>
        private PendingHideoutDeactivation _pendingSpNativeHideoutDeactivation;
        /// <summary>
        /// End of the client post-win cleanup window; DateTime.MinValue means the watchdog is
        /// disarmed.
        /// </summary>
        private DateTime _clientHideoutPostWinCleanupUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Earliest time of the next watchdog pass, which spaces passes 0.5 seconds apart.
        /// </summary>
        private DateTime _clientHideoutPostWinCleanupNextUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue, so the first host tick with a ready session sends a catch-up
        /// snapshot at once.
        /// </summary>
        private DateTime _lastHostCatchupFullSyncUtc = DateTime.MinValue;
        private const double HostDiscoveryScanIntervalSeconds = 1.0;
        private DateTime _lastHostDiscoveryScanUtc = DateTime.MinValue;
        /// <summary>
        /// StringId of each announced party mapped to the object announced under it, compared with
        /// Ordinal rules. SendFullSync rebuilds it, and EnsureHostPartyAnnounced uses it to skip
        /// repeats.
        /// </summary>
        private readonly Dictionary<string, MobileParty> _hostAnnouncedParties =
            new Dictionary<string, MobileParty>(StringComparer.Ordinal);

        /// <summary>
        /// The host listens for ticks, party creation and hideout deactivation, and a client
        /// listens for ticks and hideout deactivation; with neither role no listener is added. All
        /// are non-serialized, so they are not stored in saves.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;

            if (CoopSession.IsHost)
            {
                CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
                CampaignEvents.MobilePartyCreated.AddNonSerializedListener(this, OnMobilePartyCreated);
                CampaignEvents.OnHideoutDeactivatedEvent.AddNonSerializedListener(this, OnHideoutDeactivated);
            }

            if (CoopSession.IsClient)
            {
                CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
                CampaignEvents.OnHideoutDeactivatedEvent.AddNonSerializedListener(this, OnHideoutDeactivated);
            }

        }

        /// <summary>
        /// Nothing is written to or read from the save data store, so every field here starts fresh
        /// whenever the behavior is constructed.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// Host ticks run the two throttled senders. Client ticks run the post-win watchdog first,
        /// then flush any buffered packets once the map scene wrapper exists.
        /// </summary>
        private void OnTick(float dt)
        {
            if (CoopSession.IsHost)
            {
                MaybeSendHostCatchupFullSync();
                MaybeSendHostDiscoverySpawns();
            }

            if (!CoopSession.IsClient) return;

            TickClientHideoutPostWinCleanup();

            if (_pendingSync == null) return;
            if (Campaign.Current?.MapSceneWrapper == null) return;

            // The buffer is detached before applying, so new arrivals start a fresh list and an
            // exception inside ApplyPartyList does not retry the same list on every tick.
            var pending = _pendingSync;
            _pendingSync = null;
            ApplyPartyList(pending.ToArray());
        }

        private void MaybeSendHostCatchupFullSync()
        {
            // Needs a ready session and a live server, so nothing is sent during connection setup.
            if (!CoopSession.IsHost || !CoopSession.IsSessionReady || CoopSession.Server == null) return;
            if (Campaign.Current == null) return;

            // The host owns the actual bandit parties.  Keep a low-rate full sync
            // going so the host's authoritative bandit set reaches clients that
            // joined late.
            if ((DateTime.UtcNow - _lastHostCatchupFullSyncUtc).TotalSeconds < HostCatchupFullSyncIntervalSeconds)
                return;

            // SendFullSync resets _lastHostCatchupFullSyncUtc, so a requested full sync also
            // pushes the next catch-up 30 seconds out.
            SendFullSync("catchup");
        }

        private void MaybeSendHostDiscoverySpawns()
        {
            // Uses the same gates as the catch-up sender.
            if (!CoopSession.IsHost || !CoopSession.IsSessionReady || CoopSession.Server == null) return;
            if (Campaign.Current == null) return;

            DateTime now = DateTime.UtcNow;
            // Throttle: with the last scan at t, nothing runs again before t + 1 second.
            if ((now - _lastHostDiscoveryScanUtc).TotalSeconds < HostDiscoveryScanIntervalSeconds)
                return;
            // Stamped before the scan, so a scan that throws still waits a full interval before
            // the next try.
            _lastHostDiscoveryScanUtc = now;

            // Poll the host party list cheaply and announce any bandit-like parties
            // that were never observed by either the created event or a previous
            // full-sync catchup.
            var parties = Campaign.Current.MobileParties.ToList();
            // Parties already announced under the same object return early, so the steady-state
            // cost is one dictionary lookup per bandit-like party.
            for (int i = 0; i < parties.Count; i++)
                EnsureHostPartyAnnounced(parties[i], "host-discovery-scan", false);
        }

        /// <summary>
        /// Host only, because the listener is registered only in host mode.
        /// </summary>
        private void OnMobilePartyCreated(MobileParty party)
        {
            EnsureHostPartyAnnounced(party, "created-event", false);
        }

        /// <summary>
        /// Sends one spawn packet for a bandit-like party with a usable StringId. Unordered calls
        /// skip a party already recorded under the same object; ordered calls always resend on the
        /// ordered channel. It returns true only when a packet went out, and on an exception the
        /// party stays unrecorded, so the next discovery scan tries again.
        /// </summary>
        internal bool EnsureHostPartyAnnounced(MobileParty party, string reason, bool ordered = false)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return false;
            if (!IsDisposableBanditLike(party)) return false;
            if (party == null) return false;
            if (string.IsNullOrWhiteSpace(party.StringId))
            {
                DiagnosticLog2.Info("Skip spawn announce reason=" + reason + " party-id-missing");
                return false;
            }

            MobileParty already;
            // Deduplication is by object identity: a new party object that reuses an announced id
            // is announced again.
            if (!ordered && _hostAnnouncedParties.TryGetValue(party.StringId, out already) &&
                ReferenceEquals(already, party))
                return false;

            try
            {
                // Serialization or the broadcast may throw; the catch below turns that into a
                // logged false.
                BanditSpawnPacket packet = BuildSpawnPacket(party);
                byte[] bytes = PacketSerializer.SerializeBanditSpawn(packet);
                if (ordered)
                    CoopSession.Server.BroadcastRawReliableOrdered(bytes);
                else
                    CoopSession.Server.BroadcastRawReliable(bytes);
                // Recorded only after the broadcast call returns, so failed sends are not
                // remembered as announced.
                _hostAnnouncedParties[party.StringId] = party;

                // Logs the deserter flag and total troops from the packet, not from the live
                // party.
                DiagnosticLog2.Info("Sent spawn id=" + packet.StringId + " clan=" + packet.ClanStringId + " " +
                         "deserter=" + (IsDeserterPacket(packet) ? 1 : 0) +
                         " troops=" + PacketTroopCount(packet) + " " +
                         "reason=" + reason + " ordered=" + (ordered ? 1 : 0));
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("Spawn announce failed id=" + party.StringId + " reason=" + reason + " " +
                         "ordered=" + (ordered ? 1 : 0) + " ex=" + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Client side: a local hideout clear becomes a request to the host, unless it comes from
        /// applying a host packet or the latch shows the host already cleared it. Host side: the
        /// clear is broadcast unless one of the host's own deactivation paths, which broadcast
        /// themselves, is running.
        /// </summary>
        private void OnHideoutDeactivated(Settlement hideout)
        {
            // Ignores settlements without a Hideout and any event before the session is ready.
            if (!CoopSession.IsSessionReady || hideout?.Hideout == null) return;

            if (CoopSession.IsClient)
            {
                if (_applyingRemoteHideoutDeactivation) return;

                // The latch holds the last hideout the host reported cleared after an SP-native
                // win; a matching event needs no request.
                if (string.Equals(LastSpNativeWinSettlementId, hideout.StringId, StringComparison.Ordinal))
                {
                    DiagnosticLog2.Info(
                        "Client skipped hideout clear sync settlement=" + hideout.StringId +
                        " reason=already-host-authoritative-spnative-win lastReason=" + LastSpNativeWinReason);
                    // Emptying the latch means only the first matching event is skipped, and the
                    // watchdog disarms on its next pass because its target id is gone.
                    LastSpNativeWinSettlementId = "";
                    LastSpNativeWinReason = "";
                    return;
                }

                // The count is taken when the event fires, counting active bandit and boss parties
                // still in the settlement; the host only logs it.
                ClientHideoutClearedPacket packet = new ClientHideoutClearedPacket
                {
                    SettlementStringId = hideout.StringId,
                    ClientDestroyedDefenderCount = CountHideoutDefenders(hideout),
                    Reason = "client-hideout-deactivated-event"
                };
                // With no client connection the request is silently not sent.
                CoopSession.Client?.SendRaw(PacketSerializer.SerializeClientHideoutCleared(packet));
                DiagnosticLog2.Info("Client requested hideout clear sync settlement=" + hideout.StringId);
                return;
            }

            // Host-only path from here on.
            if (!CoopSession.IsHost || _applyingClientHideoutClearRequest) return;
            // Zero is sent as the destroyed count because this path destroyed nothing itself.
            BroadcastHideoutDeactivated(hideout.StringId, 0, "host-hideout-deactivated-event");
        }

        public void SendFullSync()
        {
            SendFullSync("initial-or-requested");
        }

        /// <summary>
        /// Sends the same snapshot as SendFullSync, but to one peer on the ordered channel past the
        /// battle gate. It leaves _hostAnnouncedParties and the catch-up timer unchanged.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (Campaign.Current == null) return;

            // Snapshot of every bandit-like party on the host.
            var parties = Campaign.Current.MobileParties
                .Where(IsDisposableBanditLike)
                .Select(BuildSpawnPacket)
                .ToArray();

            byte[] bytes = PacketSerializer.SerializeBanditFullSync(new BanditFullSyncPacket
            {
                Parties = parties
            });
            // The send result is only logged; nothing is retried here.
            bool sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(peerId, bytes);

            DiagnosticLog2.Info($"Sent spectator full sync targetPeer={peerId} sent={sent} parties={parties.Length} " +
                     $"deserters={parties.Count(IsDeserterPacket)} reason={reason}");
        }

        /// <summary>
        /// Builds the snapshot of every bandit-like party and broadcasts it reliably, then rebuilds
        /// the announce map from the live parties and restarts the catch-up timer.
        /// </summary>
        private void SendFullSync(string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (Campaign.Current == null) return;

            var parties = Campaign.Current.MobileParties
                .Where(IsDisposableBanditLike)
                .Select(BuildSpawnPacket)
                .ToArray();

            byte[] bytes = PacketSerializer.SerializeBanditFullSync(new BanditFullSyncPacket
            {
                Parties = parties
            });
            // Parties with an empty StringId are still in the packet; clients reject them as
            // packet-missing-party-id.
            CoopSession.Server.BroadcastRawReliable(bytes);

            // Cleared and rebuilt so the map holds only current parties, which drops entries for
            // parties destroyed since the last sync.
            _hostAnnouncedParties.Clear();
            foreach (MobileParty p in Campaign.Current.MobileParties.Where(IsDisposableBanditLike))
                if (!string.IsNullOrWhiteSpace(p.StringId))
                    _hostAnnouncedParties[p.StringId] = p;
            // Stamped after the broadcast, so a throw during build or send leaves the timer alone
            // and the next tick retries.
            _lastHostCatchupFullSyncUtc = DateTime.UtcNow;

            DiagnosticLog2.Info($"Sent full sync: {parties.Length} parties " +
                     $"deserters={parties.Count(IsDeserterPacket)} " +
                     $"reason={reason}");
        }

        // ── Client: receives one bandit spawn from host ───────────────────────
        public void ApplyBanditSpawn(BanditSpawnPacket packet)
        {
            // Before the map scene exists a single spawn is appended to the buffer; a deferred
            // full sync arriving later replaces the whole buffer, these entries included.
            if (Campaign.Current?.MapSceneWrapper == null)
            {
                if (_pendingSync == null) _pendingSync = new List<BanditSpawnPacket>();
                _pendingSync.Add(packet);
                return;
            }

            // Only failures are logged here; CreateIfMissing logs creations and repairs itself.
            SpawnResult result = CreateIfMissing(packet);
            if (result.IsFailure)
                LogBanditMirrorApplyFailure("spawn", packet, result);
        }

        // ── Client: receives the full snapshot ────────────────────────────────
        public void ApplyBanditFullSync(BanditFullSyncPacket sync)
        {
            // A null list is ignored, but an empty array is applied, which makes every local
            // bandit-like party a stale-removal candidate.
            if (sync.Parties == null) return;

            // If map isn't loaded yet, stash it — we'll apply after scene loads.
            if (Campaign.Current?.MapSceneWrapper == null)
            {
                // Replaces the buffer with a copy of the snapshot, discarding any single spawns
                // buffered earlier.
                _pendingSync = new List<BanditSpawnPacket>(sync.Parties);
                DiagnosticLog2.Info($"Full sync deferred — map not ready ({sync.Parties.Length} parties)");
                return;
            }

            ApplyPartyList(sync.Parties);
        }

        /// <summary>
        /// Host handler for a client's hideout clear request. The client's defender count is only
        /// logged; the host destroys its own defenders, refusing if any is in an active map event,
        /// and broadcasts its own destroyed count.
        /// </summary>
        public void HandleClientHideoutCleared(ClientHideoutClearedPacket packet)
        {
            if (!CoopSession.IsHost || string.IsNullOrWhiteSpace(packet.SettlementStringId)) return;

            // Unknown ids and non-hideout settlements are rejected with a log line only; the
            // client gets no reply.
            Settlement settlement = Settlement.Find(packet.SettlementStringId);
            if (settlement?.Hideout == null)
            {
                DiagnosticLog2.Info("Reject client hideout clear: unknown hideout settlement=" + packet.SettlementStringId);
                return;
            }

            // Set so the host's own OnHideoutDeactivated does not broadcast a second time with
            // count 0.
            _applyingClientHideoutClearRequest = true;
            try
            {
                // Uses the strict overload: any defender still in a map event blocks the clear.
                if (!TryDeactivateHideout(settlement, out var destroyed, out var blocked))
                {
                    DiagnosticLog2.Info("Reject client hideout clear settlement=" + settlement.StringId +
                             " reason=" + blocked + " " +
                             "clientDestroyed=" + packet.ClientDestroyedDefenderCount);
                    return;
                }

                DiagnosticLog2.Info("Accepted client hideout clear settlement=" + settlement.StringId +
                         " destroyed=" + destroyed + " " +
                         "clientDestroyed=" + packet.ClientDestroyedDefenderCount +
                         " reason=" + packet.Reason);
                // Clients receive the host's count, not the count the client sent.
                BroadcastHideoutDeactivated(settlement.StringId, destroyed, "client-hideout-clear");
            }
            finally
            {
                // Reset in finally so an exception cannot leave host broadcasts suppressed.
                _applyingClientHideoutClearRequest = false;
            }
        }

        /// <summary>
        /// Empties the latch so a clear for the same hideout in a new battle is requested normally.
        /// </summary>
        public static void ResetSpNativeWinLatchForBattle()
        {
            LastSpNativeWinSettlementId = "";
            LastSpNativeWinReason = "";
        }

        /// <summary>
        /// Client handler for a host broadcast. It destroys local defenders even if they are in a
        /// map event, sets the latch and arms the post-win watchdog; the flag keeps the resulting
        /// local event from being sent back as a request.
        /// </summary>
        public void ApplyHideoutDeactivated(HideoutDeactivatedPacket packet)
        {
            if (!CoopSession.IsClient || string.IsNullOrWhiteSpace(packet.SettlementStringId)) return;

            Settlement settlement = Settlement.Find(packet.SettlementStringId);
            // Settlements unknown to this client are ignored without a log line.
            if (settlement?.Hideout == null) return;

            _applyingRemoteHideoutDeactivation = true;
            try
            {
                // allowDuringActiveMapEvent is true because the host has already decided the
                // outcome.
                if (TryDeactivateHideout(settlement, allowDuringActiveMapEvent: true, out var localDestroyed, out var blocked))
                {
                    // Latched after the flag window, so an OnHideoutDeactivated for this
                    // settlement raised outside it is skipped once instead of re-requested.
                    LastSpNativeWinSettlementId = settlement.StringId;
                    LastSpNativeWinReason = packet.Reason ?? "";
                    // Arms only after a successful apply; a skipped apply leaves the watchdog
                    // untouched.
                    ArmClientHideoutPostWinCleanup("hideout-deactivated-packet");
                    DiagnosticLog2.Info("Applied hideout deactivation settlement=" + settlement.StringId + " destroyed=" + localDestroyed + " " +
                             "hostDestroyed=" + packet.DestroyedDefenderCount + " reason=" + packet.Reason);
                }
                else
                {
                    DiagnosticLog2.Info("Skipped hideout deactivation settlement=" + settlement.StringId +
                             " reason=" + blocked + " " +
                             "hostDestroyed=" + packet.DestroyedDefenderCount);
                }
            }
            finally
            {
                // Reset in finally so a throw cannot leave requests to the host suppressed.
                _applyingRemoteHideoutDeactivation = false;
            }
        }

        /// <summary>
        /// Opens a 90-second window and makes the next tick run a pass at once.
        /// </summary>
        private void ArmClientHideoutPostWinCleanup(string reason)
        {
            if (!CoopSession.IsClient) return;
            DateTime now = DateTime.UtcNow;
            // Example: armed at t, the window closes at t + 90 s unless a mission or SP-native
            // battle extends it.
            _clientHideoutPostWinCleanupUntilUtc = now.AddSeconds(90.0);
            _clientHideoutPostWinCleanupNextUtc = now;
            DiagnosticLog2.Info("Armed client hideout post-win cleanup settlement=" + LastSpNativeWinSettlementId + " " +
                     "reason=" + reason + " until=" + _clientHideoutPostWinCleanupUntilUtc.ToString("O"));
        }

        /// <summary>
        /// Client watchdog run every tick. While armed and latched it makes a pass every 0.5
        /// seconds, invoking the campaign-state cleanup and disarming once the main party is clear
        /// of the latched hideout; it disarms on expiry or when the latch empties.
        /// </summary>
        private void TickClientHideoutPostWinCleanup()
        {
            if (_clientHideoutPostWinCleanupUntilUtc == DateTime.MinValue) return;
            // An empty latch means there is no target, so the window is closed.
            if (string.IsNullOrWhiteSpace(LastSpNativeWinSettlementId))
            {
                _clientHideoutPostWinCleanupUntilUtc = DateTime.MinValue;
                return;
            }

            DateTime now = DateTime.UtcNow;
            // On expiry the state is captured only for the log and the window is closed without
            // further cleanup.
            if (now > _clientHideoutPostWinCleanupUntilUtc)
            {
                string expiredCurrentSettlement = MobileParty.MainParty?.CurrentSettlement?.StringId ?? "";
                string expiredEncounterSettlement = PlayerEncounter.EncounterSettlement?.StringId ?? "";
                string expiredMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
                string expiredMapEvent = MobileParty.MainParty?.MapEvent?.EventType.ToString() ?? "";
                _clientHideoutPostWinCleanupUntilUtc = DateTime.MinValue;
                DiagnosticLog2.Info("Client hideout post-win cleanup expired settlement=" + LastSpNativeWinSettlementId +
                         " menu=" + expiredMenu +
                         " currentSettlement=" + expiredCurrentSettlement +
                         " encounterSettlement=" + expiredEncounterSettlement +
                         " mapEvent=" + expiredMapEvent);
                return;
            }

            // Spaces passes: a pass at t schedules the next for t + 0.5 s.
            if (now < _clientHideoutPostWinCleanupNextUtc) return;
            _clientHideoutPostWinCleanupNextUtc = now.AddSeconds(0.5);

            // During a mission or SP-native battle no cleanup runs and the window restarts at 90
            // seconds from now, so a long battle keeps it open.
            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                _clientHideoutPostWinCleanupUntilUtc = now.AddSeconds(90.0);
                return;
            }

            // Runs before the check below, so each pass tests the state left by this cleanup.
            SpNativeBattleClientMissionBehavior.CleanupClientHideoutCampaignState(
                "bandit-hideout-post-win-watchdog",
                true);

            string currentSettlement = MobileParty.MainParty?.CurrentSettlement?.StringId ?? "";
            string encounterSettlement = PlayerEncounter.EncounterSettlement?.StringId ?? "";
            string menu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
            // Clean means the main party is not in the latched settlement, the encounter is not
            // there, the menu id does not start with "hideout_", and the main party is not in a
            // hideout-type map event. Missing values become "", which counts as not matching.
            bool cleaned =
                !string.Equals(currentSettlement, LastSpNativeWinSettlementId, StringComparison.Ordinal) &&
                !string.Equals(encounterSettlement, LastSpNativeWinSettlementId, StringComparison.Ordinal) &&
                !menu.StartsWith("hideout_", StringComparison.Ordinal) &&
                MobileParty.MainParty?.MapEvent?.EventType != MapEvent.BattleTypes.Hideout;
            if (cleaned)
            {
                // Disarms but keeps the latch, so OnHideoutDeactivated can still skip one request
                // for this hideout.
                _clientHideoutPostWinCleanupUntilUtc = DateTime.MinValue;
                DiagnosticLog2.Info("Client hideout post-win cleanup complete settlement=" + LastSpNativeWinSettlementId +
                         " menu=" + menu +
                         " currentSettlement=" + currentSettlement +
                         " encounterSettlement=" + encounterSettlement);
            }
        }

        // ── Core apply logic ─────────────────────────────────────────────────
        private void ApplyPartyList(BanditSpawnPacket[] parties)
        {
            // Applies a full list: each packet goes through CreateIfMissing, then local
            // bandit-like parties whose ids the list lacks are destroyed where CleanupPolicy
            // allows. Counts and grouped failure reasons end up in one summary log line.
            int count = 0;
            int existing = 0;
            int failed = 0;
            // Keyed by Detail, which often carries a suffix such as a clan id, so each clan or
            // hideout gets its own tally.
            Dictionary<string, int> failures = new Dictionary<string, int>();
            foreach (var p in parties)
            {
                SpawnResult result = CreateIfMissing(p);
                if (result.IsSuccess)
                {
                    count++;
                }
                else if (result.Kind == SpawnResultKind.Existing)
                {
                    existing++;
                }
                else
                {
                    failed++;
                    // First sighting starts at 0 so the increment below gives 1.
                    if (!failures.ContainsKey(result.Detail))
                        failures[result.Detail] = 0;
                    failures[result.Detail]++;
                    LogBanditMirrorApplyFailure("full-sync", p, result);
                }
            }

            // Remove any bandits on the client that the host has since wiped.
            var expectedIds = new HashSet<string>(parties.Select(p => p.StringId));
            // Counts only parties actually destroyed; ones the policy refuses or whose destroy
            // throws are left out.
            int removed = 0;
            // Copied to a list because DestroyPartyAction changes the campaign's party collection
            // during the loop.
            foreach (var p in Campaign.Current.MobileParties.ToList())
            {
                // Only bandit-like parties absent from the list are considered; all others are
                // never touched here.
                if (!IsDisposableBanditLike(p)) continue;
                if (expectedIds.Contains(p.StringId)) continue;

                // Facts are gathered per party at this moment, and CleanupPolicy makes the
                // decision.
                var facts = BuildObservedOnlyCleanupFacts(p);
                CleanupDecision plan = CleanupPolicy.Apply(in facts);
                if (!plan.IsAllowed) continue;

                try
                {
                    // Destroyed with a null destroyer; a failure is logged and the loop goes on.
                    DestroyPartyAction.Apply(null, p);
                    removed++;
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Info("Full sync stale cleanup failed party=" + p.StringId + " ex=" + ex.GetBaseException().Message);
                }
            }

            // Most frequent reason first, e.g.
            // "clan-not-found:x:3,create-ex:NullReferenceException:1".
            string failureDetail = failures.Count == 0
                ? ""
                : " failures=" + string.Join(",", failures.OrderByDescending(x => x.Value).Select(x => x.Key + ":" + x.Value));
            DiagnosticLog2.Info($"Full sync applied: {count}/{parties.Length} created-or-repaired, " +
                     $"{removed} stale removed, existing={existing}, failed={failed}{failureDetail}");
        }

        /// <summary>
        /// Destroys one party under the same CleanupPolicy decision as full-sync stale removal.
        /// Returns true only when DestroyPartyAction completed without throwing.
        /// </summary>
        internal bool TryDestroyObservedOnlyBanditParty(MobileParty party, string reason)
        {
            if (party == null) return false;
            // A refusal from the policy returns false without a log line.
            var facts = BuildObservedOnlyCleanupFacts(party);
            CleanupDecision plan = CleanupPolicy.Apply(in facts);
            if (!plan.IsAllowed) return false;

            try
            {
                DestroyPartyAction.Apply(null, party);
                DiagnosticLog2.Info("Observed-only bandit cleanup party=" + party.StringId + " reason=" + reason);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("Observed-only bandit cleanup failed party=" + party.StringId + " reason=" + reason + " ex=" + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Records the party's role, battle, settlement and attachment state as CleanupFacts for
        /// CleanupPolicy, and makes no decision itself.
        /// </summary>
        private static CleanupFacts BuildObservedOnlyCleanupFacts(MobileParty party)
        {
            var facts = new CleanupFacts();
            facts.SetIsClient(CoopSession.IsClient);
            facts.SetIsDisposableKind(IsDisposableBanditLike(party));
            // Main party is checked both by reference and by flag.
            facts.SetIsMain(ReferenceEquals(party, MobileParty.MainParty) || party.IsMainParty);
            // A party counts as a co-op party if its id is among the session's ghost ids or its
            // component is CoopPartyComponent.
            facts.SetIsCoopParty(CoopSession.GhostPartyIds.Contains(party.StringId) || party.PartyComponent is CoopPartyComponent);
            facts.SetActiveState(party.IsActive);
            // A missing Party is recorded as inactive.
            facts.SetPartyActiveState(party.Party?.IsActive ?? false);
            facts.SetOnSettlement(party.CurrentSettlement != null);
            facts.SetInBattle(party.MapEvent != null);
            facts.SetHasMapEventSide(party.Party?.MapEventSide != null);
            // The two BattleMembership lookups record whether the id is tracked for a battle or
            // excluded as a settlement-assault party.
            facts.SetCounterpart(BattleMembership.IsTrackedParty(party.StringId));
            facts.SetSettlementAssault(BattleMembership.IsExcluded(party.StringId));
            facts.SetInvolvedArmy(party.Army != null);
            facts.SetLinkedParty(party.AttachedTo != null);
            // A null AttachedParties list gives false.
            facts.SetHasDependents(party.AttachedParties?.Count > 0);
            facts.SetOnBesiegerCamp(party.BesiegerCamp != null);
            return facts;
        }

        /// <summary>
        /// Bandit-like means bandit or boss flags, a BanditPartyComponent, or both the "deserters"
        /// clan and an id containing "deserter" (case-insensitive). Example: "Deserter_party_3" in
        /// clan "Deserters" passes; the same id in another clan fails. IsDeserterPacket accepts
        /// either condition, so it is looser than this check.
        /// </summary>
        private static bool IsDisposableBanditLike(MobileParty party)
        {
            if (party == null) return false;
            if (party.IsBandit || party.IsBanditBossParty) return true;
            if (party.PartyComponent is BanditPartyComponent) return true;

            string id = party.StringId ?? "";
            return string.Equals(party.ActualClan?.StringId, "deserters", StringComparison.OrdinalIgnoreCase) &&
                   id.IndexOf("deserter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Strict overload: any defender in an active map event blocks the clear.
        /// </summary>
        private static bool TryDeactivateHideout(Settlement settlement, out int destroyedDefenderCount, out string blockedReason)
        {
            return TryDeactivateHideout(settlement, false, out destroyedDefenderCount, out blockedReason);
        }

        /// <summary>
        /// Destroys every active bandit or boss party in the hideout, then hides it. The first
        /// exception stops the loop and returns false; defenders already destroyed stay destroyed,
        /// destroyedDefenderCount counts them, and the hideout keeps its visibility.
        /// </summary>
        private static bool TryDeactivateHideout(Settlement settlement, bool allowDuringActiveMapEvent,
            out int destroyedDefenderCount, out string blockedReason)
        {
            destroyedDefenderCount = 0;
            blockedReason = "";

            if (settlement?.Hideout == null)
            {
                blockedReason = "settlement is not a hideout";
                return false;
            }

            // Listed up front because destroying a defender changes settlement.Parties while the
            // loop runs.
            var defenders = GetHideoutDefenders(settlement).ToList();
            // With no defenders the check passes and the hideout is hidden straight away.
            if (!allowDuringActiveMapEvent &&
                defenders.Any(p => p.MapEvent != null))
            {
                blockedReason = "hideout defender is in active map event";
                return false;
            }

            foreach (MobileParty defender in defenders)
            {
                try
                {
                    DestroyPartyAction.Apply(null, defender);
                    destroyedDefenderCount++;
                }
                catch (Exception ex)
                {
                    // Names the defender whose destroy threw, for the caller's log.
                    blockedReason = "destroy failed party=" + defender.StringId +
                                    " error=" + ex.GetBaseException().Message;
                    return false;
                }
            }

            // Both flags false is exactly what the host paths treat as already deactivated.
            settlement.Hideout.IsSpotted = false;
            settlement.IsVisible = false;
            // Marks the settlement visual dirty so the map can redraw it as hidden.
            settlement.Party?.SetVisualAsDirty();
            return true;
        }

        private static IEnumerable<MobileParty> GetHideoutDefenders(Settlement settlement)
        {
            // Only active parties with the bandit or boss flag count; a party that is bandit-like
            // only through its component or the deserter rule is not a defender.
            return settlement.Parties.Where(p => p != null && p.IsActive && (p.IsBandit || p.IsBanditBossParty));
        }

        private static int CountHideoutDefenders(Settlement settlement)
        {
            // Used for logs and the client's request; runs the same query as the destroy loop.
            return GetHideoutDefenders(settlement).Count();
        }

        /// <summary>
        /// Host-only broadcast of a cleared hideout; callers pass the destroyed count they
        /// observed, or 0.
        /// </summary>
        private static void BroadcastHideoutDeactivated(string settlementId, int destroyedDefenderCount, string reason)
        {
            // Clients and empty ids send nothing.
            if (!CoopSession.IsHost || CoopSession.Server == null || string.IsNullOrWhiteSpace(settlementId)) return;

            HideoutDeactivatedPacket packet = new HideoutDeactivatedPacket
            {
                SettlementStringId = settlementId,
                DestroyedDefenderCount = destroyedDefenderCount,
                Reason = reason
            };
            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeHideoutDeactivated(packet));
            DiagnosticLog2.Info($"Broadcast hideout deactivated settlement={settlementId} destroyed={destroyedDefenderCount} reason={reason}");
        }

        /// <summary>
        /// Immediate host clear after an SP-native win. An already hidden hideout counts as success
        /// and is still broadcast with count 0; otherwise defenders are destroyed even if in
        /// battle, the real count is broadcast and the latch is set. detail explains any false
        /// result.
        /// </summary>
        public bool DeactivateHideoutAfterSpNativeWin(string settlementId, string reason, out string detail)
        {
            detail = "";
            if (!CoopSession.IsHost || string.IsNullOrWhiteSpace(settlementId))
            {
                detail = $"role-check failed: isHost={CoopSession.IsHost} id='{settlementId}'";
                return false;
            }
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement?.Hideout == null)
            {
                detail = $"settlement '{settlementId}' not a hideout";
                return false;
            }

            // Already cleared (spotted == false) -> idempotent success.
            if (!settlement.Hideout.IsSpotted && !settlement.IsVisible)
            {
                detail = "already deactivated";
                // Broadcast anyway so clients that missed the earlier clear still receive it; the
                // latch is not changed on this branch.
                BroadcastHideoutDeactivated(settlementId, 0, reason ?? "spnative-win-already-cleared");
                return true;
            }

            // Suppresses the host's own OnHideoutDeactivated broadcast, since the real count is
            // broadcast below.
            _applyingClientHideoutClearRequest = true;
            try
            {
                // allowDuringActiveMapEvent is true because the battle that produced the win may
                // still be attached to the defenders.
                if (!TryDeactivateHideout(settlement, true, out var destroyed, out var blocked))
                {
                    detail = "TryDeactivateHideout blocked: " + blocked;
                    return false;
                }
                BroadcastHideoutDeactivated(settlementId, destroyed, reason ?? "spnative-win");
                // Latched after the broadcast; clients set their own latch when they apply the
                // packet.
                LastSpNativeWinSettlementId = settlement.StringId;
                LastSpNativeWinReason = reason ?? "spnative-win";
                detail = $"destroyed={destroyed}";
                return true;
            }
            finally { _applyingClientHideoutClearRequest = false; }
        }

        /// <summary>
        /// Records a won hideout battle so TryRunPendingSpNativeHideoutWinDeactivation can clear
        /// the hideout once the result commits. A non-attacker winner drops any earlier pending
        /// record, and a new arm replaces an old one.
        /// </summary>
        public bool ArmSpNativeHideoutWinDeactivation(Settlement settlement, MapEvent battle, string reason, out string detail)
        {
            detail = "";
            if (!CoopSession.IsHost)
            {
                detail = "role-check failed: not host";
                return false;
            }

            if (settlement?.Hideout == null || string.IsNullOrWhiteSpace(settlement.StringId))
            {
                detail = $"settlement '{settlement?.StringId ?? "(null)"}' not a hideout";
                return false;
            }

            if (battle == null)
            {
                detail = "battle is null";
                return false;
            }

            // The attacker must be the winning side; any other value, none included, is treated as
            // not a win.
            if (battle.WinningSide != BattleSideEnum.Attacker)
            {
                // Drops a stale record so a later commit cannot act on an earlier battle.
                ClearPendingSpNativeHideoutWinDeactivation("arm-non-win:" + reason);
                detail = "non-attacker win winner=" + battle.WinningSide;
                return false;
            }

            // Counted only for the log; the clear itself happens later.
            int defendersBeforeClear = CountHideoutDefenders(settlement);
            // Missing battle or map event ids are stored as "", which only the reference match can
            // then satisfy.
            _pendingSpNativeHideoutDeactivation = new PendingHideoutDeactivation
            {
                SettlementId = settlement.StringId,
                BattleId = CoopSession.SpNativeBattleId ?? string.Empty,
                MapEventId = battle.StringId ?? string.Empty,
                PendingMapEvent = battle,
                Reason = reason ?? "spnative-win",
                ArmedAtUtc = DateTime.UtcNow
            };

            DiagnosticLog2.Info("[HOST HIDEOUT END] armed hideout deactivation settlement=" + settlement.StringId +
                     " battleId=" + _pendingSpNativeHideoutDeactivation.BattleId +
                     " mapEvent=" + _pendingSpNativeHideoutDeactivation.MapEventId + " " +
                     "winningSide=" + battle.WinningSide + " " +
                     "defenders=" + defendersBeforeClear +
                     " reason=" + reason);
            DiagnosticLog2.Info("[HOST HIDEOUT END] defer hideout deactivation until result commit settlement=" + settlement.StringId);
            detail = $"armed defenders={defendersBeforeClear}";
            return true;
        }

        /// <summary>
        /// Runs the armed deactivation once the committed map event matches the pending one. A
        /// mismatch keeps the record for a later commit; a non-attacker result or a missing hideout
        /// drops it. A blocked clear also keeps it so the next call can retry; a success
        /// broadcasts, latches and clears it.
        /// </summary>
        public bool TryRunPendingSpNativeHideoutWinDeactivation(MapEvent committedMapEvent, string source)
        {
            PendingHideoutDeactivation pending = _pendingSpNativeHideoutDeactivation;
            // With nothing armed this returns false at once, so it can be called on every result
            // commit.
            if (pending == null) return false;

            // The record is kept on a non-host, since only the host may act on it.
            if (!CoopSession.IsHost)
            {
                DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation skipped reason=not-host pendingBattle=" + pending.BattleId +
                         " committedMapEvent=" + (committedMapEvent?.StringId ?? "(null)") + " source=" + source);
                return false;
            }

            string committedMapEventId = committedMapEvent?.StringId ?? string.Empty;
            // Example: the same object matches even if its id is ""; a different object matches
            // only if both ids are equal and non-empty.
            bool sameMapEvent = committedMapEvent != null && ReferenceEquals(committedMapEvent, pending.PendingMapEvent);
            bool sameMapEventId = !string.IsNullOrWhiteSpace(pending.MapEventId) &&
                                  string.Equals(pending.MapEventId, committedMapEventId, StringComparison.Ordinal);
            if (!sameMapEvent && !sameMapEventId)
            {
                DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation skipped reason=map-event-mismatch pendingBattle=" + pending.BattleId +
                         " pendingMapEvent=" + pending.MapEventId +
                         " committedMapEvent=" + committedMapEventId +
                         " source=" + source);
                return false;
            }

            // Re-checked at commit, because the winner seen when arming may differ from the
            // committed result.
            if (committedMapEvent == null || committedMapEvent.WinningSide != BattleSideEnum.Attacker)
            {
                DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation skipped reason=non-attacker-win pendingBattle=" + pending.BattleId +
                         " committedMapEvent=" + committedMapEventId +
                         " winner=" + (committedMapEvent?.WinningSide.ToString() ?? "(null)") +
                         " source=" + source);
                // Dropped so a later commit cannot deactivate the hideout for a battle that was
                // not won.
                _pendingSpNativeHideoutDeactivation = null;
                return false;
            }

            Settlement settlement = Settlement.Find(pending.SettlementId);
            if (settlement?.Hideout == null)
            {
                DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation skipped reason=settlement-not-hideout settlement=" + pending.SettlementId +
                         " pendingBattle=" + pending.BattleId +
                         " committedMapEvent=" + committedMapEventId +
                         " source=" + source);
                _pendingSpNativeHideoutDeactivation = null;
                return false;
            }

            // Already hidden: broadcast with count 0 and latch, then finish as a success.
            if (!settlement.Hideout.IsSpotted && !settlement.IsVisible)
            {
                BroadcastHideoutDeactivated(pending.SettlementId, 0, pending.Reason ?? "spnative-win-already-cleared");
                LastSpNativeWinSettlementId = settlement.StringId;
                LastSpNativeWinReason = pending.Reason ?? "spnative-win-already-cleared";
                DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation complete settlement=" + settlement.StringId + " " +
                         "destroyed=0 postVisible=" + settlement.IsVisible + " postSpotted=" + settlement.Hideout.IsSpotted + " " +
                         "reason=already-deactivated " +
                         "source=" + source);
                _pendingSpNativeHideoutDeactivation = null;
                return true;
            }

            int defendersBeforeClear = CountHideoutDefenders(settlement);
            DiagnosticLog2.Info("[HOST HIDEOUT END] running deferred hideout deactivation settlement=" + settlement.StringId +
                     " source=" + source + " pendingBattle=" + pending.BattleId +
                     " mapEvent=" + committedMapEventId + " " +
                     "preDefenders=" + defendersBeforeClear);

            // Suppresses the host's own event broadcast during this clear.
            _applyingClientHideoutClearRequest = true;
            try
            {
                if (!TryDeactivateHideout(settlement, true, out var destroyed, out var blocked))
                {
                    DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation skipped reason=try-deactivate-blocked settlement=" + settlement.StringId +
                             " blocked=" + blocked + " source=" + source + " pendingBattle=" + pending.BattleId + " " +
                             "committedMapEvent=" + committedMapEventId);
                    // Returns without clearing the pending record, so another commit call can
                    // retry.
                    return false;
                }

                // Broadcast before latching and clearing the record; both happen only on this
                // success path.
                BroadcastHideoutDeactivated(settlement.StringId, destroyed, pending.Reason ?? "spnative-win");
                LastSpNativeWinSettlementId = settlement.StringId;
                LastSpNativeWinReason = pending.Reason ?? "spnative-win";
                DiagnosticLog2.Info("[HOST HIDEOUT END] deferred hideout deactivation complete settlement=" + settlement.StringId + " " +
                         "destroyed=" + destroyed + " postVisible=" + settlement.IsVisible + " " +
                         "postSpotted=" + settlement.Hideout.IsSpotted + " source=" + source);
                // Cleared only after a completed clear.
                _pendingSpNativeHideoutDeactivation = null;
                return true;
            }
            finally
            {
                _applyingClientHideoutClearRequest = false;
            }
        }

        /// <summary>
        /// Drops the armed record with a log of its age; a call with nothing armed does nothing.
        /// </summary>
        public void ClearPendingSpNativeHideoutWinDeactivation(string source)
        {
            var pending = _pendingSpNativeHideoutDeactivation;
            if (pending == null) return;
            DiagnosticLog2.Info("[HOST HIDEOUT END] clear pending hideout deactivation " +
                     "source=" + source + " settlement=" + pending.SettlementId + " battleId=" + pending.BattleId + " " +
                     "mapEvent=" + pending.MapEventId + " ageSeconds=" + (DateTime.UtcNow - pending.ArmedAtUtc).TotalSeconds.ToString("0.0"));
            _pendingSpNativeHideoutDeactivation = null;
        }


        /// <summary>
        /// Packs a party for the wire: id, clan, home hideout and boss flag from a
        /// BanditPartyComponent (empty or false without one), map position, and parallel arrays of
        /// troop ids and counts.
        /// </summary>
        private static BanditSpawnPacket BuildSpawnPacket(MobileParty party)
        {
            BanditPartyComponent comp = party.PartyComponent as BanditPartyComponent;
            // Wounded numbers are not carried, and null characters become "", which the client's
            // lookup cannot match.
            var troopElements = party.MemberRoster.GetTroopRoster().ToList();
            return new BanditSpawnPacket
            {
                StringId = party.StringId,
                ClanStringId = party.ActualClan?.StringId ?? "",
                HomeHideoutStringId = comp?.Hideout?.Settlement?.StringId ?? "",
                IsBossParty = comp?.IsBossParty ?? false,
                X = party.Position.X,
                Y = party.Position.Y,
                TroopTypeIds = troopElements.Select(t => t.Character?.StringId ?? "").ToArray(),
                TroopCounts = troopElements.Select(t => t.Number).ToArray()
            };
        }

        /// <summary>
        /// Creates the MobileParty on the client if it doesn't already exist.
        /// Copies the host's party ID so both sides reference the same entity.
        /// </summary>
        private static SpawnResult CreateIfMissing(BanditSpawnPacket packet)
        {
            // Failure details are short keys so ApplyPartyList can tally them.
            if (Campaign.Current == null)
                return SpawnResult.Failed("campaign-null");

            if (string.IsNullOrWhiteSpace(packet.StringId))
                return SpawnResult.Failed("packet-missing-party-id");

            // A clan id is required, because the mirror is created for that clan.
            if (string.IsNullOrWhiteSpace(packet.ClanStringId))
                return SpawnResult.Failed("packet-missing-clan-id");

            // Searches the whole party list by exact StringId.
            MobileParty existing = Campaign.Current.MobileParties
                .FirstOrDefault(p => p.StringId == packet.StringId);
            if (existing != null)
            {
                // An active bandit-like party with this id is kept: with troops its AI locks are
                // refreshed, empty and in battle it is left alone, and empty otherwise it is
                // refilled from the packet.
                if (existing.IsActive && IsDisposableBanditLike(existing))
                {
                    if (existing.MemberRoster?.TotalManCount > 0)
                    {
                        ApplyPacketAiLocks(existing);
                        return SpawnResult.Existing("existing-active-disposable");
                    }
                    // Battle-guarded empty parties are not refilled, so a party in a map event
                    // keeps its roster.
                    if (existing.MapEvent != null || existing.Party?.MapEventSide != null ||
                        BattleMembership.IsTrackedParty(existing.StringId) ||
                        BattleMembership.IsExcluded(existing.StringId))
                    {
                        ApplyPacketAiLocks(existing);
                        return SpawnResult.Existing("existing-empty-battle-guarded");
                    }

                    // Refills the roster from the packet in place instead of recreating the party.
                    if (ApplyPacketRosterAndAi(existing, packet, out var repairFailureReason))
                    {
                        DiagnosticLog2.Info("Repaired empty bandit mirror id=" + packet.StringId);
                        return SpawnResult.Repaired("existing-empty-repaired");
                    }
                    return SpawnResult.Failed("existing-repair-failed:" + repairFailureReason);
                }

                // An inactive or non-bandit-like party holding the id must be removed first; if
                // removal is blocked the packet fails rather than creating a second party with the
                // same id.
                if (!TryRemoveStaleSameIdBanditMirror(existing, packet.StringId, "full-sync-recreate", out var removeReason))
                    return SpawnResult.Failed("stale-same-id-remove-blocked:" + removeReason);
            }

            try
            {
                // Find the matching clan.
                var clan = Campaign.Current.Clans.FirstOrDefault(c => c.StringId == packet.ClanStringId);
                // Clans are matched by exact StringId.
                if (clan == null) return SpawnResult.Failed("clan-not-found:" + packet.ClanStringId);

                // Use the clan's default bandit party template.
                var template = clan.DefaultPartyTemplate
                    ?? MBObjectManager.Instance.GetObjectTypeList<PartyTemplateObject>().FirstOrDefault();
                // Uses the clan's default template, or the first PartyTemplateObject loaded; the
                // roster is replaced from the packet afterwards.
                if (template == null) return SpawnResult.Failed("party-template-not-found:" + packet.ClanStringId);

                // Resolve a valid map position near the host's location.
                var rawPos = new CampaignVec2(new Vec2(packet.X, packet.Y), true);
                // A position on a navigation face (index 0 or more) is used as is; otherwise the
                // nearest accessible point within 5 units is taken. Without a scene wrapper both
                // lookups yield null and the raw position is kept.
                var resolvedPos = Campaign.Current.MapSceneWrapper?.GetFaceIndex(ref rawPos) is { FaceIndex: >= 0 } fi
                    ? rawPos
                    : Campaign.Current.MapSceneWrapper?.GetAccessiblePointNearPosition(ref rawPos, 5f) ?? rawPos;

                MobileParty party;

                // A home hideout id selects CreateBanditParty; an empty one selects
                // CreateLooterParty.
                if (!string.IsNullOrEmpty(packet.HomeHideoutStringId))
                {
                    var hideout = Settlement.Find(packet.HomeHideoutStringId)?.Hideout;
                    // An unknown home hideout fails the packet instead of falling back.
                    if (hideout == null) return SpawnResult.Failed("hideout-not-found:" + packet.HomeHideoutStringId);
                    party = BanditPartyComponent.CreateBanditParty(
                        packet.StringId, clan, hideout, packet.IsBossParty, template, resolvedPos);
                }
                else
                {
                    // No home hideout: deserter/looter party — create as a simple bandit roaming party.
                    var anyHideout = Campaign.Current.Settlements.FirstOrDefault(s => s.IsHideout);
                    if (anyHideout == null) return SpawnResult.Failed("stand-in-hideout-not-found");

                    party = BanditPartyComponent.CreateLooterParty(
                        packet.StringId, clan, anyHideout, packet.IsBossParty, template, resolvedPos);
                }

                // The factory result is checked before anything touches the party.
                if (party == null)
                    return SpawnResult.Failed("factory-returned-null");

                // The mirror must keep the host's id, or later packets and cleanups could not find
                // it.
                if (!string.Equals(party.StringId, packet.StringId, StringComparison.Ordinal))
                    return SpawnResult.Failed("created-id-mismatch:" + party.StringId);

                // Replace the random roster with the host's exact troop list.
                if (!ApplyPacketRosterAndAi(party, packet, out var createFailureReason))
                    return SpawnResult.Failed("created-apply-failed:" + createFailureReason);

                // Logs packet values, not the final roster.
                DiagnosticLog2.Info("Created bandit mirror id=" + packet.StringId + " clan=" + packet.ClanStringId + " " +
                         "deserter=" + (IsDeserterPacket(packet) ? 1 : 0) + " troops=" + PacketTroopCount(packet));
                return SpawnResult.Created("created");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("Create error id=" + packet.StringId + ": " + ex.GetBaseException().Message);
                // Any party left under this id by the failed attempt is removed so the next packet
                // can create it cleanly; a blocked removal is only logged.
                var zombie = Campaign.Current?.MobileParties.FirstOrDefault(p => p.StringId == packet.StringId);
                if (zombie != null && !TryRemoveStaleSameIdBanditMirror(zombie, packet.StringId, "create-error-zombie", out var removeReason))
                    DiagnosticLog2.Info("Create error zombie cleanup blocked id=" + packet.StringId + " reason=" + removeReason);
                // The detail carries only the exception type name, so ApplyPartyList groups
                // failures by type.
                return SpawnResult.Failed("create-ex:" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Removes a mirror that blocks recreation under the same id. It refuses the main party,
        /// non-bandit components, parties in battle or battle-guarded, and parties tied to a
        /// settlement, army, attachment or siege camp. It then destroys the party if active and
        /// unregisters it through the non-public RemoveParty if it is still listed, and succeeds
        /// only when no party with that id remains.
        /// </summary>
        private static bool TryRemoveStaleSameIdBanditMirror(MobileParty party, string expectedPartyId, string reason, out string blockedReason)
        {
            blockedReason = "";
            // Refuses to act without a party and an expected id.
            if (party == null || string.IsNullOrWhiteSpace(expectedPartyId))
            {
                blockedReason = "missing-party-or-expected-id";
                return false;
            }

            // Guards against removing a party that does not hold the id being recreated.
            if (!string.Equals(party.StringId, expectedPartyId, StringComparison.Ordinal))
            {
                blockedReason = "id-mismatch";
                return false;
            }

            if (ReferenceEquals(party, MobileParty.MainParty) || party.IsMainParty)
            {
                blockedReason = "main-party";
                return false;
            }

            // Only BanditPartyComponent parties may be removed here; the block reason names the
            // actual component type.
            if (!(party.PartyComponent is BanditPartyComponent))
            {
                blockedReason = "component:" + (party.PartyComponent?.GetType().Name ?? "none");
                return false;
            }

            // Both the map event and the map event side must be absent.
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                blockedReason = "map-event:" + (party.MapEvent != null) + ":side:" + (party.Party?.MapEventSide != null);
                return false;
            }

            // Same battle-membership guard used for repair in CreateIfMissing.
            if (BattleMembership.IsTrackedParty(party.StringId) ||
                BattleMembership.IsExcluded(party.StringId))
            {
                blockedReason = "battle-guard";
                return false;
            }

            // The block reason spells out which attachment stopped the removal, to help diagnosis.
            if (party.CurrentSettlement != null || party.Army != null || party.AttachedTo != null || party.BesiegerCamp != null)
            {
                blockedReason = "owned-state:settlement:" + (party.CurrentSettlement?.StringId ?? "none") + ":" +
                                "army:" + (party.Army != null ? 1 : 0) + ":" +
                                "attached:" + (party.AttachedTo?.StringId ?? "none") + ":" +
                                "besieger:" + (party.BesiegerCamp != null ? 1 : 0);
                return false;
            }

            string partyId = party.StringId;
            bool destroyed = false;
            bool removed = false;
            try
            {
                // Only active parties are destroyed; inactive ones go straight to the unregister
                // step.
                if (party.IsActive)
                {
                    destroyed = true;
                    DestroyPartyAction.Apply(null, party);
                }

                // Checked by reference, for inactive parties or ones still listed after destroy.
                if (Campaign.Current?.MobileParties.Any(p => ReferenceEquals(p, party)) == true)
                {
                    removed = true;
                    // RemoveParty is looked up by reflection as a non-public instance method; if
                    // it cannot be found the call fails with "remove-method-missing".
                    MethodInfo removeMethod = typeof(MobileParty).GetMethod("RemoveParty", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (removeMethod == null)
                    {
                        blockedReason = "remove-method-missing";
                        return false;
                    }
                    removeMethod.Invoke(party, Array.Empty<object>());
                }

                // Checked by id, so any remaining party with this id, not only this object, counts
                // as not cleared.
                bool cleared = Campaign.Current?.MobileParties.Any(p => string.Equals(p.StringId, partyId, StringComparison.Ordinal)) != true;
                DiagnosticLog2.Info("Stale bandit mirror cleanup party=" + partyId + " reason=" + reason + " " +
                         "cleared=" + (cleared ? 1 : 0) + " destroy=" + (destroyed ? 1 : 0) + " remove=" + (removed ? 1 : 0));
                // The blocked reason records which steps ran, e.g.
                // "cleanup-not-cleared:destroy:1:remove:0".
                if (!cleared)
                    blockedReason = "cleanup-not-cleared:destroy:" + (destroyed ? 1 : 0) + ":remove:" + (removed ? 1 : 0);
                return cleared;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("Stale bandit mirror cleanup failed party=" + partyId + " reason=" + reason + " " +
                         "destroy=" + (destroyed ? 1 : 0) + " remove=" + (removed ? 1 : 0) + " ex=" + ex.GetBaseException().Message);
                blockedReason = "ex:" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Replaces the roster with the packet's troops when the packet has any, then applies the
        /// AI locks. It returns true even if no troop id resolves; the only failure is a missing
        /// member roster.
        /// </summary>
        private static bool ApplyPacketRosterAndAi(MobileParty party, BanditSpawnPacket packet, out string failureReason)
        {
            failureReason = "";
            if (party.MemberRoster == null)
            {
                failureReason = "member-roster-null";
                return false;
            }
            // A packet with no troop ids leaves the existing roster as it is.
            if (packet.TroopTypeIds != null && packet.TroopCounts != null && packet.TroopTypeIds.Length > 0)
            {
                // Clear the party's auto-generated roster before applying the packet.
                foreach (var elem in party.MemberRoster.GetTroopRoster().ToList())
                    if (elem.Character != null)
                        party.MemberRoster.AddToCounts(elem.Character, -elem.Number, false, -elem.WoundedNumber);

                // Pairs are read up to the shorter array. Example: ids [a, b, c] with counts [5,
                // 2] add 5 a and 2 b, and c is ignored.
                int itemCount = Math.Min(packet.TroopTypeIds.Length, packet.TroopCounts.Length);
                for (int i = 0; i < itemCount; i++)
                {
                    // Ids that resolve to no character are skipped, which can leave the party with
                    // fewer troops than the host's.
                    var ch = CharacterObject.Find(packet.TroopTypeIds[i]);
                    if (ch != null) party.MemberRoster.AddToCounts(ch, packet.TroopCounts[i], false);
                }
            }

            // Locks are applied whether or not the roster changed.
            ApplyPacketAiLocks(party);
            return true;
        }

        /// <summary>
        /// Stops the mirror's AI from making new decisions and keeps it from attacking the main
        /// party for 9999 hours, so its movement stays under the host's control.
        /// </summary>
        private static void ApplyPacketAiLocks(MobileParty party)
        {
            party.Ai.SetDoNotMakeNewDecisions(true);
            party.Ai.SetDoNotAttackMainParty(hours: 9999);
        }

        private static void LogBanditMirrorApplyFailure(string source, BanditSpawnPacket packet,
                                                        SpawnResult result)
        {
            // Logs packet contents with the position to two decimals, so a failed mirror can be
            // checked against the host's spawn log.
            DiagnosticLog2.Info("Mirror apply failed source=" + source + " id=" + packet.StringId + " clan=" + packet.ClanStringId + " " +
                     "deserter=" + (IsDeserterPacket(packet) ? 1 : 0) + " hideout=" + (packet.HomeHideoutStringId ?? "") + " " +
                     "pos=(" + packet.X.ToString("0.00") + "," + packet.Y.ToString("0.00") + ") " +
                     "troops=" + PacketTroopCount(packet) + " reason=" + result.Detail);
        }

        /// <summary>
        /// True if either the clan is "deserters" or the id contains "deserter" (case-insensitive);
        /// used only in logs.
        /// </summary>
        private static bool IsDeserterPacket(BanditSpawnPacket packet)
        {
            return string.Equals(packet.ClanStringId, "deserters", StringComparison.OrdinalIgnoreCase) ||
                   (packet.StringId?.IndexOf("deserter", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        /// <summary>
        /// Sum of all troop counts; a null array gives 0. Used only in logs.
        /// </summary>
        private static int PacketTroopCount(BanditSpawnPacket packet)
        {
            return packet.TroopCounts?.Sum() ?? 0;
        }
    }
}
