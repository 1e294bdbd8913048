/*
 * Keeps towns, castles and villages consistent between a co-op host and its clients by building,
 * sending and applying per-settlement snapshots and settlement-owner packets. The host pushes
 * snapshots when the main party enters a settlement, when it answers state requests, after
 * applying an incoming snapshot, and in an hourly rolling slice that covers every settlement over
 * about ten campaign hours. Clients request state on entry and push their own snapshot when the
 * fingerprint of the settlement they are in changes. Owner packets that cannot be applied yet are
 * kept per settlement and retried from the tick with backoff. Town roster updates that arrive
 * while a party-screen interaction blocks roster sync are held on the client and replayed when
 * that interaction is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using Diagnostics;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using TestCommands;

namespace BannerlordTogether
{
    /// <summary>
    /// Campaign behaviour holding the rolling-slice cursor, the tracked-settlement fingerprint and
    /// the pending-owner queue as instance state, while the log throttles, governor-miss keys and
    /// deferred roster snapshots are static and so shared by every instance.
    /// </summary>
    public class TownSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Target length, in campaign hours, of one pass over all settlements; OnTick truncates it
        /// to an int divisor of at least 1, so 10.0 splits the list into ten slices.
        /// </summary>
        private const double FullCycleHours = 10.0;
        /// <summary>
        /// Minimum campaign hours between two slices; with FullCycleHours at 10 a whole pass takes
        /// about ten campaign hours.
        /// </summary>
        private const double SliceIntervalHours = 1.0;
        /// <summary>
        /// After this many failed replays a pending owner change logs PendingOwnerStillMissing once
        /// and switches to the slower warned retry interval.
        /// </summary>
        private const int PendingOwnerWarningAttemptCount = 5;
        /// <summary>
        /// Start index of the next slice in _rollingSettlements; 0 means a new pass begins and the
        /// list is rebuilt first.
        /// </summary>
        private int _rollingIndex = 0;
        /// <summary>
        /// Settlement list captured at the start of each pass, so settlements that appear mid-pass
        /// wait for the next pass.
        /// </summary>
        private readonly List<Settlement> _rollingSettlements = new List<Settlement>();
        /// <summary>
        /// Campaign hour of the last slice; starting at double.MinValue makes the elapsed-time
        /// check pass on the first ready host tick.
        /// </summary>
        private double _lastSliceSentHours = double.MinValue;
        /// <summary>
        /// Outcome of one attempt to apply an owner packet; ShouldQueuePendingOwnerChange decides
        /// from it whether the packet is kept for retry.
        /// </summary>
        private enum PendingOwnerResult
        {
            Applied,
            Waiting,
            OwnerClanMissing,
            PlayerClanMissing,
            RemoteClanMissing,
            InvalidSettlement,
            ApplyError,
        }

        /// <summary>
        /// Retry record for one settlement's owner packet. QueuedUtc survives re-queueing and feeds
        /// the age shown in logs, while Attempts, Warned and NextRetryUtc restart when a newer
        /// packet replaces the old one.
        /// </summary>
        private sealed class PendingOwnerChange
        {
            public SettlementOwnerChangedPacket Packet;
            public DateTime QueuedUtc;
            public DateTime NextRetryUtc;
            public int Attempts;
            public bool Warned;
            public string LastReason = "";
        }

        /// <summary>
        /// Delay before the first retry and between retries until the warning threshold is reached.
        /// </summary>
        private static readonly TimeSpan PendingOwnerRetryInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Delay between retries once a pending change has been warned about.
        /// </summary>
        private static readonly TimeSpan PendingOwnerWarnedRetryInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Newest town snapshot held back on a client while roster sync is blocked; only the latest
        /// one is kept and UpdateCount counts how many arrived.
        /// </summary>
        private sealed class DeferredTownRosterSnapshot
        {
            public TownSnapshot Snapshot;
            public DateTime FirstQueuedUtc;
            public DateTime LastQueuedUtc;
            public int UpdateCount;
            public string Reason = "";
        }

        /// <summary>
        /// Governor-miss combinations already logged, so each role, settlement, incoming ID and
        /// current governor warns once; cleared only by the constructor.
        /// </summary>
        private static readonly HashSet<string> GovernorResolutionMissLogKeys =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Fingerprint of the tracked settlement: the Base64 form of its serialized snapshot,
        /// compared on each tick to detect local changes.
        /// </summary>
        private string _trackedSettlementFingerprint = "";
        /// <summary>
        /// Settlement the main party is tracked in; null means nothing is tracked and the
        /// fingerprint is empty.
        /// </summary>
        private string _trackedSettlementId = null;
        /// <summary>
        /// Reflection handle to the private ready-militia field; when the lookup yields null,
        /// mirrored militia is skipped with a ready-field-missing warning.
        /// </summary>
        private static readonly FieldInfo SettlementReadyMilitiaField =
            typeof(Settlement).GetField("_readyMilitia", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Next allowed log time per key for mirrored militia messages; accessed under a lock in
        /// ShouldLogMilitiaMirror.
        /// </summary>
        private static readonly Dictionary<string, DateTime> NextMilitiaMirrorLogUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Next allowed log time per settlement and reason for suppressed defender fields.
        /// </summary>
        private static readonly Dictionary<string, DateTime> NextDefenderFieldGuardLogUtcByKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Deferred roster snapshots keyed by settlement ID with ordinal comparison, one entry per
        /// settlement.
        /// </summary>
        private static readonly Dictionary<string, DeferredTownRosterSnapshot> DeferredTownRosterSnapshots =
            new Dictionary<string, DeferredTownRosterSnapshot>(StringComparer.Ordinal);
        private static readonly TimeSpan MilitiaMirrorLogInterval = TimeSpan.FromSeconds(30.0);
        private static readonly TimeSpan DefenderFieldGuardLogInterval = TimeSpan.FromSeconds(5.0);
        /// <summary>
        /// True while TryApplySettlementOwnerChanged writes an incoming owner, so
        /// SendClientSettlementOwnerChanged drops any send made during that write instead of
        /// reporting it back to the host.
        /// </summary>
        private bool _isApplyingSettlementSync = false;

        public static TownSyncBehavior Instance { get; private set; }

        /// <summary>
        /// Each new instance becomes Instance and empties the deferred roster snapshots and
        /// governor-miss keys, which are static and would otherwise carry over from an earlier
        /// instance.
        /// </summary>
        public TownSyncBehavior()
        {
            Instance = this;
            DeferredTownRosterSnapshots.Clear();
            GovernorResolutionMissLogKeys.Clear();
        }

        /// <summary>
        /// Listeners are non-serialized, so they exist only while this behaviour is registered. The
        /// owner-changed handler is chosen by role once, at registration: the host and client
        /// handlers differ, and a session that is neither gets no owner listener.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
            CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered);
            CampaignEvents.OnSettlementLeftEvent.AddNonSerializedListener(this, OnSettlementLeft);
            if (CoopSession.IsHost)
                CampaignEvents.OnSettlementOwnerChangedEvent.AddNonSerializedListener(this, OnSettlementOwnerChanged);
            if (CoopSession.IsClient)
                CampaignEvents.OnSettlementOwnerChangedEvent.AddNonSerializedListener(this, OnClientSettlementOwnerChanged);
        }

        /// <summary>
        /// Only the main party entering a town, village or castle counts. The host pushes a fresh
        /// snapshot to peers and records its fingerprint; the client records its current state and
        /// asks the host for its state, which arrives through HandleTownSnapshot or
        /// HandleVillageSnapshot.
        /// </summary>
        private void OnSettlementEntered(MobileParty party, Settlement settlement, Hero hero)
        {
            if (party != MobileParty.MainParty) return;
            // Only handle towns, villages, and castles
            if (!settlement.IsTown && !settlement.IsVillage && !settlement.IsCastle)
                return;

            if (CoopSession.IsHost)
            {
                if (settlement.IsTown)
                {
                    var snap = BuildTownSnapshot(settlement);
                    CoopSession.Server?.BroadcastTownSnapshot(snap);
                    TrackSettlementState(settlement);
                }
                else if (settlement.IsVillage)
                {
                    var snap = BuildVillageSnapshot(settlement);
                    CoopSession.Server?.BroadcastVillageSnapshot(snap);
                    TrackSettlementState(settlement);
                }
                else if (settlement.IsCastle)
                {
                    // Castles travel as town snapshots because the town snapshot reads
                    // settlement.Town, which castles also use.
                    var snap = BuildTownSnapshot(settlement);
                    CoopSession.Server?.BroadcastTownSnapshot(snap);
                    TrackSettlementState(settlement);
                }
            }
            else if (CoopSession.IsClient)
            {
                // Tracking starts before the request so the applied reply can refresh this
                // fingerprint through RefreshTrackedSettlementState.
                TrackSettlementState(settlement);
                if (settlement.IsTown)
                    CoopSession.Client?.SendTownStateRequest(settlement.StringId);
                else if (settlement.IsVillage)
                    CoopSession.Client?.SendVillageStateRequest(settlement.StringId);
                else if (settlement.IsCastle)
                    CoopSession.Client?.SendTownStateRequest(settlement.StringId);
            }
        }

        /// <summary>
        /// Tracking is cleared only if the settlement left is the tracked one, so a leave event for
        /// another settlement leaves current tracking alone.
        /// </summary>
        private void OnSettlementLeft(MobileParty party, Settlement settlement)
        {
            if (party != MobileParty.MainParty) return;
            ClearTrackedSettlementState(settlement);
        }

        /// <summary>
        /// On every ready tick both roles check the current settlement for local changes and retry
        /// due pending owner changes; the rolling broadcast below runs on the host only.
        /// </summary>
        private void OnTick(float dt)
        {
            if (!CoopSession.IsSessionReady) return;
            SyncActiveSettlementIfDirty();
            ReplayPendingSettlementOwnerChanges("town-tick");

            if (!CoopSession.IsHost || CoopSession.Server == null) return;

            // Slices are paced by campaign time, not real time, so no slice is sent while campaign
            // time stands still.
            double currentHours = CampaignTime.Now.ToHours;
            if (currentHours - _lastSliceSentHours < SliceIntervalHours) return;
            _lastSliceSentHours = currentHours;

            // The list is rebuilt only when a pass starts, keeping indices stable while a pass is
            // in progress.
            if (_rollingIndex == 0)
            {
                _rollingSettlements.Clear();
                foreach (var s in Settlement.All)
                {
                    if (s.IsTown || s.IsVillage || s.IsCastle)
                        _rollingSettlements.Add(s);
                }
            }
            if (_rollingSettlements.Count == 0)
                return;

            // Ceiling division spreads the list over the cycle: 95 settlements give perSlice
            // (95+9)/10 = 10, so slices 0-10, 10-20 up to 90-95, ten hourly slices per pass; 5
            // settlements give perSlice 1 and a five-hour pass.
            int cycle = Math.Max(1, (int)FullCycleHours);
            int perSlice = Math.Max(1, (_rollingSettlements.Count + cycle - 1) / cycle);
            int end = Math.Min(_rollingIndex + perSlice, _rollingSettlements.Count);

            int townsSent = 0, castlesSent = 0, villagesSent = 0;
            for (int i = _rollingIndex; i < end; i++)
            {
                var s = _rollingSettlements[i];
                if (s.IsTown)
                {
                    CoopSession.Server.BroadcastTownSnapshot(BuildTownSnapshot(s));
                    townsSent++;
                }
                else if (s.IsVillage)
                {
                    CoopSession.Server.BroadcastVillageSnapshot(BuildVillageSnapshot(s));
                    villagesSent++;
                }
                else if (s.IsCastle)
                {
                    CoopSession.Server.BroadcastTownSnapshot(BuildTownSnapshot(s));
                    castlesSent++;
                }
            }
            // Reaching the end sets the index back to 0, which makes the next slice rebuild the
            // list; the debug line shows the index after this update.
            _rollingIndex = end >= _rollingSettlements.Count ? 0 : end;
            DiagnosticLog2.Debug($"Rolling slice [{_rollingIndex}/{_rollingSettlements.Count}]: {townsSent}T {castlesSent}C {villagesSent}V");
        }

        /// <summary>
        /// Host-only: sends the current owner of every town and castle that has an owner clan, one
        /// packet each, as Default detail with no capturer; villages and ownerless fiefs are
        /// skipped. It uses the reliable ordered broadcast, while the live owner-change path uses
        /// BroadcastRawReliable.
        /// </summary>
        internal void SendSettlementOwnerFullSync(string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null || Campaign.Current == null)
                return;

            int sent = 0;
            foreach (var settlement in Settlement.All)
            {
                if ((settlement?.Town == null) || (!settlement.IsTown && !settlement.IsCastle))
                    continue;
                var owner = settlement.Town.OwnerClan;
                if (owner == null)
                    continue;

                var ownerPacket = new SettlementOwnerChangedPacket
                {
                    SettlementStringId = settlement.StringId,
                    NewOwnerClanStringId = owner.StringId,
                    CapturerHeroStringId = "",
                    Detail = (int)ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail.Default,
                    MapsToLocalPlayerClan = owner == Clan.PlayerClan,
                };
                CoopSession.Server.BroadcastRawReliableOrdered(PacketSerializer.SerializeSettlementOwnerChanged(ownerPacket));
                sent++;
            }

            DiagnosticLog2.Debug($"[TOWN][OWNERSHIP] OwnerFullSync sent={sent} reason={reason} " +
                $"mode={ClanModeSyncBehavior.Instance?.CurrentMode.ToString() ?? "unknown"}");
        }

        /// <summary>
        /// Host-only answer to a client's town request; the reply goes out through
        /// BroadcastTownSnapshot, and villages are refused here because they have their own
        /// request.
        /// </summary>
        public void HandleTownStateRequest(byte[] data)
        {
            if (!CoopSession.IsHost) return;
            var settlementId = PacketSerializer.DeserializeTownStateRequest(data);
            var settlement = Settlement.Find(settlementId);
            if (settlement == null || (!settlement.IsTown && !settlement.IsCastle)) return;
            var snap = BuildTownSnapshot(settlement);
            CoopSession.Server?.BroadcastTownSnapshot(snap);
        }

        /// <summary>
        /// Applies on either role, then refreshes the tracked fingerprint so the applied state is
        /// not taken for a local edit and sent back on the next tick. Pending owner changes get an
        /// immediate retry instead of waiting for the tick. On the host the resulting state is
        /// rebuilt and broadcast so all peers converge on it.
        /// </summary>
        public void HandleTownSnapshot(byte[] data)
        {
            var snap = PacketSerializer.DeserializeTownSnapshot(data);
            ApplyTownSnapshot(snap);
            RefreshTrackedSettlementState(snap.SettlementStringId);
            ReplayPendingSettlementOwnerChanges("town-snapshot");

            if (CoopSession.IsHost)
            {
                var settlement = Settlement.Find(snap.SettlementStringId);
                if (settlement != null && (settlement.IsTown || settlement.IsCastle))
                {
                    var refreshed = BuildTownSnapshot(settlement);
                    CoopSession.Server?.BroadcastTownSnapshot(refreshed);
                    RefreshTrackedSettlementState(settlement.StringId);
                }
            }
        }

        /// <summary>
        /// Called when a roster interaction on a settlement ends. A client first tries to send its
        /// own changed snapshot; only if there is nothing to send is the snapshot deferred during
        /// the interaction applied, so the local edit takes priority over held state. The host
        /// rebroadcasts the town or castle.
        /// </summary>
        internal void OnSettlementRosterInteractionReleased(string settlementId, string source)
        {
            if (string.IsNullOrEmpty(settlementId))
                return;

            if (CoopSession.IsClient)
            {
                if (!TrySendClientPostInteractionSnapshot(settlementId, source))
                    ReplayDeferredTownRosterSnapshot(settlementId, source);
                return;
            }

            if (!CoopSession.IsHost)
                return;

            var settlement = Settlement.Find(settlementId);
            if (settlement == null || (!settlement.IsTown && !settlement.IsCastle))
                return;

            var snapshot = BuildTownSnapshot(settlement);
            CoopSession.Server?.BroadcastTownSnapshot(snapshot);
            RefreshTrackedSettlementState(settlement.StringId);
            DiagnosticLog2.Debug(
                $"TownRosterSyncPostInteractionBroadcast settlement={settlement.StringId} " +
                $"source={source} garrisonTroops={snapshot.GarrisonTroopIds?.Length ?? 0}");
        }

        /// <summary>
        /// Host-only answer to a client's village request, mirroring HandleTownStateRequest for
        /// villages.
        /// </summary>
        public void HandleVillageStateRequest(byte[] data)
        {
            if (!CoopSession.IsHost) return;
            var settlementId = PacketSerializer.DeserializeVillageStateRequest(data);
            var settlement = Settlement.Find(settlementId);
            if (settlement == null || !settlement.IsVillage) return;
            var snap = BuildVillageSnapshot(settlement);
            CoopSession.Server?.BroadcastVillageSnapshot(snap);
        }

        /// <summary>
        /// Same apply, refresh and host rebroadcast sequence as HandleTownSnapshot, without the
        /// pending-owner retry.
        /// </summary>
        public void HandleVillageSnapshot(byte[] data)
        {
            var snap = PacketSerializer.DeserializeVillageSnapshot(data);
            // When RaidSyncBehavior claims the snapshot, nothing is applied, refreshed or
            // rebroadcast here.
            if (RaidSyncBehavior.Instance?.ShouldDeferVillageSnapshot(snap) == true)
                return;
            ApplyVillageSnapshot(snap);
            RefreshTrackedSettlementState(snap.SettlementStringId);

            if (CoopSession.IsHost)
            {
                var settlement = Settlement.Find(snap.SettlementStringId);
                if (settlement != null && settlement.IsVillage)
                {
                    var refreshed = BuildVillageSnapshot(settlement);
                    CoopSession.Server?.BroadcastVillageSnapshot(refreshed);
                    RefreshTrackedSettlementState(settlement.StringId);
                }
            }
        }

        /// <summary>
        /// Host listener for native owner changes. Changes to non-fiefs or to owners without a clan
        /// are ignored, and SiegeSyncBehavior can veto the broadcast. Otherwise a reliable owner
        /// packet goes out, followed by a fresh town snapshot, and SiegeSyncBehavior is told about
        /// the change last.
        /// </summary>
        private void OnSettlementOwnerChanged(
            Settlement settlement, bool openToClaim,
            Hero newOwner, Hero oldOwner, Hero capturerHero,
            ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail detail)
        {
            if (!CoopSession.IsHost) return;
            if (settlement?.Town == null) return;
            if (newOwner?.Clan == null) return;
            if (SiegeSyncBehavior.TryE2EBlockHostEmptyLordsHallOwnerChange(
                    settlement, newOwner, oldOwner,
                    $"TownSyncBehavior.OnSettlementOwnerChanged:{detail}"))
                return;

            var packet = new SettlementOwnerChangedPacket
            {
                SettlementStringId = settlement.StringId,
                NewOwnerClanStringId = newOwner.Clan.StringId,
                CapturerHeroStringId = capturerHero?.StringId ?? "",
                Detail = (int)detail,
                MapsToLocalPlayerClan = newOwner.Clan == Clan.PlayerClan,
            };
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeSettlementOwnerChanged(packet));
            BroadcastTownRefresh(settlement, "owner-changed");
            DiagnosticLog2.Debug($"Owner changed: {settlement.StringId} → {newOwner.Clan.StringId}");
            SiegeSyncBehavior.Instance?.NoteHostSettlementOwnerChanged(
                settlement, $"TownSyncBehavior.OnSettlementOwnerChanged:{detail}");
        }

        /// <summary>
        /// Client listener. When the client's own clan gains a fief and SiegeSyncBehavior asks to
        /// suppress the change, the change is reversed locally by applying a packet that names the
        /// host's owner clan; otherwise the change is reported to the host.
        /// </summary>
        private void OnClientSettlementOwnerChanged(
            Settlement settlement, bool openToClaim,
            Hero newOwner, Hero oldOwner, Hero capturerHero,
            ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail detail)
        {
            string restoreHostOwnerClanId = null;
            if (newOwner?.Clan == Clan.PlayerClan
                && SiegeSyncBehavior.Instance?.ShouldSuppressClientMergedSiegeOwnershipChange(
                    settlement.StringId,
                    out restoreHostOwnerClanId) == true)
            {
                DiagnosticLog2.Debug(
                    $"[TOWN][OWNERSHIP] SuppressedClientMergedSiegeAftermath mode=Separate settlement={settlement.StringId} " +
                    $"restoreOwnerClan={restoreHostOwnerClanId}");
                // The restore packet goes through HandleSettlementOwnerChanged, so it is applied,
                // queued or dropped by the same rules as a packet from the host;
                // MapsToLocalPlayerClan is false so the clan is looked up by its ID.
                HandleSettlementOwnerChanged(new SettlementOwnerChangedPacket
                {
                    SettlementStringId = settlement.StringId,
                    NewOwnerClanStringId = restoreHostOwnerClanId,
                    CapturerHeroStringId = "",
                    Detail = (int)detail,
                    MapsToLocalPlayerClan = false,
                });
                return;
            }

            SendClientSettlementOwnerChanged(settlement, newOwner, capturerHero, detail, "native-event");
        }

        /// <summary>
        /// Client-to-host owner report. Nothing is sent when not a client, while an incoming owner
        /// change is being applied, or when the settlement is not a fief. A null newOwner falls
        /// back to the fief's current owner clan, so callers can report the state after the fact.
        /// </summary>
        internal void SendClientSettlementOwnerChanged(
            Settlement settlement,
            Hero newOwner,
            Hero capturerHero,
            ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail detail,
            string reason)
        {
            if (!CoopSession.IsClient) return;
            if (_isApplyingSettlementSync) return;
            if (settlement?.Town == null) return;
            var owner = newOwner?.Clan ?? settlement.Town.OwnerClan;
            if (owner == null) return;

            var packet = new SettlementOwnerChangedPacket
            {
                SettlementStringId = settlement.StringId,
                NewOwnerClanStringId = owner.StringId,
                CapturerHeroStringId = capturerHero?.StringId ?? "",
                Detail = (int)detail,
                MapsToLocalPlayerClan = owner == Clan.PlayerClan,
            };
            CoopSession.Client?.SendRaw(PacketSerializer.SerializeSettlementOwnerChanged(packet));
            DiagnosticLog2.Debug($"Client settlement owner changed sent: {settlement.StringId} → {owner.StringId} " +
                            $"reason={reason} mapsToLocalPlayerClan={packet.MapsToLocalPlayerClan}");
        }

        /// <summary>
        /// Host-side transfer of a fief to the host's player clan, refused with a reason string
        /// unless it is a fief with no governor and no siege, raid or map event. On success the
        /// owner is set directly, map visuals and nameplates are refreshed, then the owner packet
        /// and a town snapshot are broadcast. Reason is set on every return and ends as transferred
        /// on success.
        /// </summary>
        internal bool TryApplyHostSharedClanFiefTransferRemapPrototype(Settlement settlement, out string reason)
        {
            reason = "";
            if (!CoopSession.IsHost)
            {
                reason = "not-host";
                return false;
            }

            if (settlement?.Town == null)
            {
                reason = "settlement-not-fief";
                return false;
            }

            if (Clan.PlayerClan == null)
            {
                reason = "player-clan-missing";
                return false;
            }

            if (settlement.Town.Governor != null)
            {
                reason = "governor-present";
                return false;
            }

            if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
            {
                reason = "siege-active";
                return false;
            }

            if (settlement.IsUnderRaid)
            {
                reason = "raid-active";
                return false;
            }

            if (settlement.Party?.MapEvent != null)
            {
                reason = "map-event-active";
                return false;
            }

            // The owner is written directly, without ChangeOwnerOfSettlementAction; the packet and
            // snapshot below carry the change to clients.
            settlement.Town.OwnerClan = Clan.PlayerClan;
            if (settlement.Town.Governor != null)
                settlement.Town.Governor = null;

            // Marking the fief and each bound village dirty makes their map visuals rebuild for
            // the new owner.
            settlement.Party?.SetVisualAsDirty();
            foreach (var village in settlement.BoundVillages)
                village.Settlement?.Party?.SetVisualAsDirty();
            SettlementNameplateRefreshBridgePatch.RefreshLiveInstances();

            var ownerPacket = new SettlementOwnerChangedPacket
            {
                SettlementStringId = settlement.StringId,
                NewOwnerClanStringId = Clan.PlayerClan.StringId,
                CapturerHeroStringId = "",
                Detail = (int)ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail.Default,
                MapsToLocalPlayerClan = true,
            };
            CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeSettlementOwnerChanged(ownerPacket));
            BroadcastTownRefresh(settlement, "shared-clan-fief-transfer-remap-prototype");
            DiagnosticLog2.Debug(
                $"[TOWN][OWNERSHIP] SharedClanFiefTransferRemapPrototype settlement={settlement.StringId} " +
                $"owner={Clan.PlayerClan.StringId}");
            reason = "transferred";
            return true;
        }

        /// <summary>
        /// Entry point for owner packets from the network. A success also drops any queued packet
        /// for that settlement, so an older pending change cannot later overwrite it. Failures
        /// accepted by ShouldQueuePendingOwnerChange are queued for replay; all others are dropped.
        /// </summary>
        public void HandleSettlementOwnerChanged(SettlementOwnerChangedPacket packet)
        {
            var result = TryApplySettlementOwnerChanged(packet, queueMissingRebelOwner: true, "packet", out var reason);
            if (result == PendingOwnerResult.Applied)
            {
                _pendingOwnerChanges.Remove(packet.SettlementStringId ?? "");
                return;
            }

            if (ShouldQueuePendingOwnerChange(packet, result))
                QueuePendingOwnerChange(packet, null, "packet", reason);
        }

        /// <summary>
        /// Retries every due pending change, driven by ticks and incoming town snapshots. Keys are
        /// copied first because entries are removed inside the loop. Timing example: a packet
        /// queued at t retries near t+2s, t+4s and so on; the fifth failure still schedules a 2 s
        /// retry, then sets Warned, so later retries wait 15 s.
        /// </summary>
        internal void ReplayPendingSettlementOwnerChanges(string source)
        {
            if (_pendingOwnerChanges.Count == 0)
                return;

            var now = DateTime.UtcNow;
            foreach (var key in _pendingOwnerChanges.Keys.ToList())
            {
                if (!_pendingOwnerChanges.TryGetValue(key, out var pending) || pending.NextRetryUtc > now)
                    continue;

                // Attempts counts replays only; the first try in HandleSettlementOwnerChanged is
                // not included.
                pending.Attempts++;
                // Passing queueMissingRebelOwner as false keeps a missing owner clan from being
                // logged again on every replay of a packet that qualifies for replay.
                var result = TryApplySettlementOwnerChanged(
                    pending.Packet,
                    queueMissingRebelOwner: false,
                    source,
                    out var reason);

                if (result == PendingOwnerResult.Applied)
                {
                    DiagnosticLog2.Debug(
                        $"[TOWN][OWNERSHIP] PendingOwnerReplayApplied settlement={pending.Packet.SettlementStringId} " +
                        $"owner={pending.Packet.NewOwnerClanStringId} attempts={pending.Attempts} " +
                        $"ageSeconds={(now - pending.QueuedUtc).TotalSeconds:F1} source={source}");
                    _pendingOwnerChanges.Remove(key);
                    continue;
                }

                // A result that no longer qualifies, such as a missing owner clan for a packet
                // that is not a foreign rebel takeover, or an apply error, ends retries for good.
                if (!ShouldQueuePendingOwnerChange(pending.Packet, result))
                {
                    DiagnosticLog2.Debug(
                        $"[TOWN][OWNERSHIP] PendingOwnerReplayDropped settlement={pending.Packet.SettlementStringId} " +
                        $"owner={pending.Packet.NewOwnerClanStringId} attempts={pending.Attempts} " +
                        $"source={source} reason={reason}");
                    _pendingOwnerChanges.Remove(key);
                    continue;
                }

                // NextRetryUtc uses Warned as it stands before the check below, so the attempt
                // that triggers the warning still waits the short interval.
                pending.LastReason = reason;
                pending.NextRetryUtc = now + (pending.Warned
                    ? PendingOwnerWarnedRetryInterval
                    : PendingOwnerRetryInterval);

                if (!pending.Warned && pending.Attempts >= PendingOwnerWarningAttemptCount)
                {
                    pending.Warned = true;
                    DiagnosticLog2.Debug(
                        $"[TOWN][OWNERSHIP] PendingOwnerStillMissing settlement={pending.Packet.SettlementStringId} " +
                        $"owner={pending.Packet.NewOwnerClanStringId} attempts={pending.Attempts} " +
                        $"ageSeconds={(now - pending.QueuedUtc).TotalSeconds:F1} source={source} lastReason={reason}");
                }
            }
        }

        /// <summary>
        /// Drops every pending owner change and logs how many were discarded; deferred roster
        /// snapshots are not touched here.
        /// </summary>
        internal void ClearPendingClientStateForResync(string reason)
        {
            var count = _pendingOwnerChanges.Count;
            _pendingOwnerChanges.Clear();
            if (count > 0)
                DiagnosticLog2.Debug($"[BT RESYNC] Town pending owner changes cleared reason={reason} pendingOwners={count}");
        }

        internal static bool IsLikelyRebelClanId(string clanId)
        {
            return SettlementOwnershipRules.IsRebelClanName(clanId);
        }

        /// <summary>
        /// The same rule picks OwnerClanMissing over PlayerClanMissing in
        /// TryApplySettlementOwnerChanged and lets ShouldQueuePendingOwnerChange keep such packets.
        /// </summary>
        internal static bool ShouldQueueMissingOwnerForReplay(SettlementOwnerChangedPacket packet)
        {
            return SettlementOwnershipRules.IsForeignRebelTakeover(packet);
        }

        /// <summary>
        /// Pending owner changes, one per settlement ID with ordinal comparison; a newer packet for
        /// the same settlement replaces the older one.
        /// </summary>
        private readonly Dictionary<string, PendingOwnerChange> _pendingOwnerChanges =
            new Dictionary<string, PendingOwnerChange>(StringComparer.Ordinal);

        /// <summary>
        /// Resolves the packet's owner to a local clan and writes it. Packets for the sender's
        /// player clan map to the local PlayerClan, or in ScopeKind.Value1 mode (logged as
        /// Separate) to the remote player's clan from RemoteClanSync. Other packets map to the
        /// local PlayerClan when, in Value1 mode, the ID is the key for this peer's slot, and
        /// otherwise to the clan with exactly that StringId.
        /// </summary>
        private PendingOwnerResult TryApplySettlementOwnerChanged(
            SettlementOwnerChangedPacket packet,
            bool queueMissingRebelOwner,
            string source,
            out string reason)
        {
            var settlement = Settlement.Find(packet.SettlementStringId);
            if (settlement == null || settlement.Town == null)
            {
                reason = "invalid-settlement";
                DiagnosticLog2.Debug(
                    $"[TOWN][OWNERSHIP] Ownership packet skipped reason={reason} settlement={packet.SettlementStringId} " +
                    $"owner={packet.NewOwnerClanStringId} source={source}");
                return PendingOwnerResult.InvalidSettlement;
            }

            Clan ownerClan;
            // Without ClanModeSyncBehavior the mode is ScopeKind.Value0, which takes the plain
            // player-clan and clan-ID branches below unless IsSafeOwnerChange asks for a wait
            // first.
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            var pendingOwnerReplay = ShouldQueueMissingOwnerForReplay(packet);
            if (packet.MapsToLocalPlayerClan)
            {
                // When SettlementOwnershipRules.IsSafeOwnerChange is true for this packet and
                // mode, the packet is held as Waiting with reason clan-mode-unknown, and Waiting
                // is always requeued.
                if (SettlementOwnershipRules.IsSafeOwnerChange(packet, mode))
                {
                    reason = "clan-mode-unknown";
                    DiagnosticLog2.Debug($"[TOWN][OWNERSHIP] Ownership packet waiting reason={reason} settlement={packet.SettlementStringId} owner={packet.NewOwnerClanStringId} source={source}");
                    return PendingOwnerResult.Waiting;
                }

                if (mode == ScopeKind.Value1)
                {
                    ownerClan = RemoteClanSync.FindRemoteClan();
                    if (ownerClan == null)
                    {
                        reason = "remote-player-clan-missing";
                        DiagnosticLog2.Debug(
                            $"Ownership: remote player clan not found for settlement={packet.SettlementStringId} " +
                            $"senderClan={packet.NewOwnerClanStringId} currentOwner={settlement.Town.OwnerClan?.StringId ?? "none"}");
                        return PendingOwnerResult.RemoteClanMissing;
                    }
                    DiagnosticLog2.Info(
                        $"[TOWN][OWNERSHIP] MappedRemotePlayerClan mode=Separate settlement={packet.SettlementStringId} " +
                        $"senderClan={packet.NewOwnerClanStringId} remoteClan={ownerClan.StringId}");
                }
                else
                {
                    ownerClan = Clan.PlayerClan;
                }
            }
            else
            {
                if (SettlementOwnershipRules.IsSafeOwnerChange(packet, mode))
                {
                    reason = "clan-mode-unknown";
                    DiagnosticLog2.Debug($"[TOWN][OWNERSHIP] Ownership packet waiting reason={reason} settlement={packet.SettlementStringId} owner={packet.NewOwnerClanStringId} source={source}");
                    return PendingOwnerResult.Waiting;
                }

                // In Value1 mode an owner ID that RemoteClanSync recognises as this peer's slot
                // key stands for the local player's clan, even though MapsToLocalPlayerClan is
                // false.
                if (mode == ScopeKind.Value1
                    && RemoteClanSync.IsKeyForSlot(packet.NewOwnerClanStringId, RemoteClanSync.GetLocalSlot()))
                {
                    if (Clan.PlayerClan == null)
                    {
                        reason = "player-clan-missing";
                        DiagnosticLog2.Debug($"[TOWN][OWNERSHIP] Ownership packet skipped reason={reason} settlement={packet.SettlementStringId} owner={packet.NewOwnerClanStringId} source={source}");
                        return PendingOwnerResult.PlayerClanMissing;
                    }

                    ownerClan = Clan.PlayerClan;
                    DiagnosticLog2.Info(
                        $"[TOWN][OWNERSHIP] MappedSyntheticLocalPlayerClan mode=Separate settlement={packet.SettlementStringId} " +
                        $"senderClan={packet.NewOwnerClanStringId} localClan={ownerClan.StringId}");
                }
                else
                {
                    // Exact, case-sensitive match on StringId across all clans.
                    ownerClan = Clan.All.FirstOrDefault(c => string.Equals(c.StringId, packet.NewOwnerClanStringId, StringComparison.Ordinal));
                    if (ownerClan == null)
                    {
                        reason = "owner-clan-missing";
                        if (queueMissingRebelOwner || !pendingOwnerReplay)
                            LogMissingOwnerClan(packet, settlement, source, pendingOwnerReplay);
                        // Only packets that qualify for replay report OwnerClanMissing and are
                        // retried; any other missing clan reports PlayerClanMissing, which is
                        // dropped.
                        return pendingOwnerReplay
                            ? PendingOwnerResult.OwnerClanMissing
                            : PendingOwnerResult.PlayerClanMissing;
                    }
                }
            }

            // The flag is reset in the finally block, so it clears even when the write throws.
            _isApplyingSettlementSync = true;
            try
            {
                // The old leader is read before the overwrite so the raised event can report the
                // previous owner.
                var oldLeader  = settlement.Town.OwnerClan?.Leader;
                settlement.Town.OwnerClan = ownerClan;
                // The governor is cleared on every owner change applied here.
                if (settlement.Town.Governor != null)
                    settlement.Town.Governor = null;
                settlement.Party.SetVisualAsDirty();
                foreach (var village in settlement.BoundVillages)
                    village.Settlement.Party.SetVisualAsDirty();
                SettlementNameplateRefreshBridgePatch.RefreshLiveInstances();

                // Only a non-client raises the owner-changed campaign event, so campaign listeners
                // on the host see remote changes; the new owner falls back to the main hero when
                // the clan has no leader, and openToClaim and capturer are always false and null.
                if (!CoopSession.IsClient)
                {
                    CampaignEventDispatcher.Instance.OnSettlementOwnerChanged(
                        settlement,
                        false,
                        ownerClan.Leader ?? Hero.MainHero,
                        oldLeader,
                        null,
                        (ChangeOwnerOfSettlementAction.ChangeOwnerOfSettlementDetail)packet.Detail);
                }
                DiagnosticLog2.Debug($"Ownership applied: {settlement.StringId} → {ownerClan.StringId}");
                reason = "applied";
                // After a successful write SiegeSyncBehavior drops its defender-field guard for
                // the settlement and receives the ownership as siege evidence.
                SiegeSyncBehavior.Instance?.ClearClientDefenderAssaultDefenderFieldSyncGuard(
                    settlement.StringId,
                    "ownership-applied");
                SiegeSyncBehavior.Instance?.HandleClientMergedSiegeTerminalEvidence(
                    settlement.StringId,
                    "ownership-applied");
            }
            catch (Exception ex)
            {
                // A throwing write is shown on screen and logged; ApplyError is never requeued, so
                // the packet is dropped.
                InformationManager.DisplayMessage(new InformationMessage($"[BT] Ownership apply error ({settlement.Name}): {ex.Message}", Colors.Red));
                DiagnosticLog2.Debug($"Ownership apply error settlement={settlement.StringId}: {ex}");
                reason = $"apply-error:{ex.GetType().Name}";
                return PendingOwnerResult.ApplyError;
            }
            finally { _isApplyingSettlementSync = false; }

            return PendingOwnerResult.Applied;
        }

        /// <summary>
        /// Retry rule: Waiting always; RemoteClanMissing only for packets mapping to the player
        /// clan, which is the only path that returns it; OwnerClanMissing only for packets that
        /// qualify for replay.
        /// </summary>
        private static bool ShouldQueuePendingOwnerChange(
            SettlementOwnerChangedPacket packet,
            PendingOwnerResult result)
        {
            if (result == PendingOwnerResult.Waiting)
                return true;

            if (result == PendingOwnerResult.RemoteClanMissing && packet.MapsToLocalPlayerClan)
                return true;

            if (result == PendingOwnerResult.OwnerClanMissing && ShouldQueueMissingOwnerForReplay(packet))
                return true;

            return false;
        }

        /// <summary>
        /// Stores or replaces the pending packet for its settlement. Replacing keeps QueuedUtc, so
        /// ages in later logs count from the first queueing, but restarts attempts and the warning.
        /// Packets without a settlement ID are ignored, and the settlement argument only feeds the
        /// log and may be null.
        /// </summary>
        private void QueuePendingOwnerChange(
            SettlementOwnerChangedPacket packet,
            Settlement settlement,
            string source,
            string reason)
        {
            var settlementId = packet.SettlementStringId ?? "";
            if (string.IsNullOrEmpty(settlementId))
                return;

            var now = DateTime.UtcNow;
            if (_pendingOwnerChanges.TryGetValue(settlementId, out var pending))
            {
                pending.Packet = packet;
                pending.NextRetryUtc = now + PendingOwnerRetryInterval;
                pending.Attempts = 0;
                pending.Warned = false;
                pending.LastReason = reason;
                DiagnosticLog2.Debug($"[TOWN][OWNERSHIP] PendingOwnerUpdated settlement={packet.SettlementStringId} " +
                                $"owner={packet.NewOwnerClanStringId} attempts={pending.Attempts} source={source}");
                return;
            }

            _pendingOwnerChanges[settlementId] = new PendingOwnerChange
            {
                Packet = packet,
                QueuedUtc = now,
                NextRetryUtc = now + PendingOwnerRetryInterval,
                LastReason = reason,
            };
            DiagnosticLog2.Debug(
                $"[TOWN][OWNERSHIP] PendingOwnerQueued settlement={packet.SettlementStringId} " +
                $"owner={packet.NewOwnerClanStringId} currentOwner={settlement?.Town?.OwnerClan?.StringId ?? "none"} " +
                $"currentMapFaction={settlement?.MapFaction?.StringId ?? "none"} " +
                $"inRebelliousState={((settlement?.Town?.InRebelliousState ?? false) ? 1 : 0)} " +
                $"detail={packet.Detail} source={source}");
        }

        /// <summary>
        /// Logs the missing owner with the fief's current owner, map faction and rebellious state
        /// for diagnosing why no local clan matched.
        /// </summary>
        private static void LogMissingOwnerClan(
            SettlementOwnerChangedPacket packet,
            Settlement settlement,
            string source,
            bool isLikelyRebelOwner)
        {
            DiagnosticLog2.Debug(
                $"[TOWN][OWNERSHIP] MissingOwnerClan settlement={packet.SettlementStringId} " +
                $"owner={packet.NewOwnerClanStringId} rebel={(isLikelyRebelOwner ? 1 : 0)} " +
                $"detail={packet.Detail} currentOwner={settlement.Town.OwnerClan?.StringId ?? "none"} " +
                $"currentMapFaction={settlement.MapFaction?.StringId ?? "none"} " +
                $"inRebelliousState={(settlement.Town.InRebelliousState ? 1 : 0)} " +
                $"source={source}");
        }

        /// <summary>
        /// Host-only push of a fresh town snapshot for a town or castle after an ownership change.
        /// </summary>
        private void BroadcastTownRefresh(Settlement settlement, string reason)
        {
            if (!CoopSession.IsHost || settlement == null)
                return;
            if (!settlement.IsTown && !settlement.IsCastle)
                return;

            CoopSession.Server?.BroadcastTownSnapshot(BuildTownSnapshot(settlement));
            DiagnosticLog2.Debug($"Town refresh broadcast: {settlement.StringId} reason={reason}");
        }

        /// <summary>
        /// Flattens the item roster into parallel ID and amount arrays, dropping entries with no
        /// item or a non-positive amount. Only the base item ID is kept, so two entries of one item
        /// with amounts 3 and 2 arrive as two pairs and are added back as 5 of that item.
        /// </summary>
        private static (string[] itemIds, int[] itemAmounts) BuildItemRosterArrays(Settlement settlement)
        {
            var ids = new System.Collections.Generic.List<string>();
            var amounts = new System.Collections.Generic.List<int>();
            foreach (var item in settlement.ItemRoster)
            {
                if (item.Amount <= 0) continue;
                var obj = item.EquipmentElement.Item;
                if (obj == null) continue;
                ids.Add(obj.StringId);
                amounts.Add(item.Amount);
            }
            return (ids.ToArray(), amounts.ToArray());
        }

        // Six volunteer slots per notable, flattened in notable order; empty slots become "".
        private static string[] ExtractVolunteerTypeIds(System.Collections.Generic.IList<Hero> notables)
        {
            // Example: notables A and B give a 12-element array with A at 0-5 and B at 6-11; a
            // notable with null VolunteerTypes contributes six empty strings, keeping later
            // notables aligned.
            return notables
                .SelectMany(hero => Enumerable.Range(0, 6).Select(slot =>
                    hero.VolunteerTypes == null || hero.VolunteerTypes[slot] == null
                        ? ""
                        : hero.VolunteerTypes[slot].StringId))
                .ToArray();
        }

        /// <summary>
        /// Reverses ExtractVolunteerTypeIds: notable i reads indices i*6 to i*6+5, so B's slot 2 is
        /// index 8. A notable that cannot be found is skipped without shifting the ones after it,
        /// and a short array stops filling at its end. Empty IDs clear the slot.
        /// </summary>
        private static void ApplyVolunteerTypes(string[] notableHeroIds, string[] volunteerTypeIds)
        {
            for (int i = 0; i < notableHeroIds.Length; i++)
            {
                var hero = Hero.FindFirst(h => h.StringId == notableHeroIds[i]);
                if (hero?.VolunteerTypes == null)
                    continue;

                for (int slot = 0; slot < 6; slot++)
                {
                    int flatIndex = i * 6 + slot;
                    if (flatIndex >= volunteerTypeIds.Length)
                        break;
                    var typeId = volunteerTypeIds[flatIndex];
                    hero.VolunteerTypes[slot] = string.IsNullOrEmpty(typeId)
                        ? null
                        : MBObjectManager.Instance.GetObject<CharacterObject>(typeId);
                }
            }
        }

        /// <summary>
        /// Matches a settlement's militia to the host's value on a client by writing only the ready
        /// part through reflection: ready equals the target minus members of an active militia
        /// party, floored at minus that count. Example: target 40 with 25 active gives ready 15;
        /// target 10 gives ready -15. Returns false, leaving militia as it was, when the field is
        /// missing or the write throws.
        /// </summary>
        internal static bool TryApplyMirroredMilitiaTotal(
            Settlement settlement,
            float targetMilitia,
            string snapshotKind,
            string source)
        {
            if (settlement == null)
                return false;

            if (SettlementReadyMilitiaField == null)
            {
                LogMirroredMilitiaWarning(settlement, snapshotKind, source, targetMilitia, "ready-field-missing");
                return false;
            }

            int activeMilitia = GetActiveMilitiaMemberCount(settlement);
            float readyMilitia = targetMilitia - activeMilitia;
            if (readyMilitia < -activeMilitia)
                readyMilitia = -activeMilitia;

            // Differences beyond one militia are logged as bypassed, labelled transfer-ready when
            // a militia party component existed and spawn-party when none did.
            bool bypassedSideEffect = readyMilitia < -1f || readyMilitia > 1f;
            bool hadComponent = settlement.MilitiaPartyComponent != null;
            bool hadActiveParty = settlement.MilitiaPartyComponent?.MobileParty?.IsActive == true;

            try
            {
                SettlementReadyMilitiaField.SetValue(settlement, readyMilitia);
            }
            catch (Exception ex)
            {
                LogMirroredMilitiaWarning(settlement, snapshotKind, source, targetMilitia,
                    $"ready-set-failed:{ex.GetType().Name}");
                return false;
            }

            // Both log branches run only with extended logging; the bypass line is throttled per
            // settlement, snapshot kind and label, the applied line is not.
            if (DiagnosticLog2.IsExtendedLoggingEnabled() && bypassedSideEffect)
            {
                var sideEffect = hadComponent ? "transfer-ready" : "spawn-party";
                var key = settlement.StringId + "|" + snapshotKind + "|bypass|" + sideEffect;
                if (ShouldLogMilitiaMirror(key, MilitiaMirrorLogInterval))
                {
                    DiagnosticLog2.Info(
                        $"[TOWN] MirroredMilitiaBypass settlement={settlement.StringId} snap={snapshotKind} source={source} " +
                        $"target={targetMilitia:F1} active={activeMilitia} ready={readyMilitia:F1} sideEffect={sideEffect} " +
                        $"militiaPartyActive={hadActiveParty}");
                }
            }
            else if (DiagnosticLog2.IsExtendedLoggingEnabled())
            {
                DiagnosticLog2.Info(
                    $"[TOWN] MirroredMilitiaApplied settlement={settlement.StringId} snap={snapshotKind} source={source} " +
                    $"target={targetMilitia:F1} active={activeMilitia} ready={readyMilitia:F1} militiaPartyActive={hadActiveParty}");
            }

            return true;
        }

        /// <summary>
        /// Re-enters the named menu only when the player is inside that settlement with a menu
        /// context open, so the shown text reflects the applied values; RaidSyncBehavior can veto
        /// the refresh.
        /// </summary>
        private static void RefreshSettlementMenuIfActive(string settlementId, string menuName)
        {
            if (RaidSyncBehavior.Instance?.ShouldSuppressVillageMenuRefresh(settlementId, menuName) == true)
                return;

            if (Settlement.CurrentSettlement?.StringId == settlementId)
            {
                var ctx = Campaign.Current?.CurrentMenuContext;
                if (ctx != null)
                    GameMenu.SwitchToMenu(menuName);
            }
        }

        private static string ComputeSettlementFingerprint(Settlement settlement)
        {
            // Serialize the same snapshot we'd send — cheap strings comparison is
            // more reliable than comparing hand-picked fields, and catches everything
            // the network would replicate anyway.
            if (settlement.IsTown || settlement.IsCastle)
                return Convert.ToBase64String(PacketSerializer.SerializeTownSnapshot(BuildTownSnapshot(settlement)));
            if (settlement.IsVillage)
                return Convert.ToBase64String(PacketSerializer.SerializeVillageSnapshot(BuildVillageSnapshot(settlement)));
            // Other settlement kinds get an empty fingerprint.
            return "";
        }

        /// <summary>
        /// Captures what is replicated for towns and castles: economy values, militia, governor ID
        /// (empty when none), market roster, garrison, and notables with their flattened volunteer
        /// slots. Without a garrison party the garrison arrays are empty rather than null, which
        /// ApplyTownSnapshot reads as clearing any existing garrison.
        /// </summary>
        internal static TownSnapshot BuildTownSnapshot(Settlement settlement)
        {
            var t = settlement.Town;
            var snapshot = new TownSnapshot
            {
                SettlementStringId = settlement.StringId,
                Security = t.Security,
                Loyalty = t.Loyalty,
                Prosperity = t.Prosperity,
                Gold = t.Gold,
                FoodStocks = t.FoodStocks,
                Militia = settlement.Militia,
                GovernorStringId = t.Governor?.StringId ?? "",
            };
            (snapshot.MarketItemIds, snapshot.MarketItemAmounts) = BuildItemRosterArrays(settlement);

            var garrison = t.GarrisonParty;
            if (garrison != null)
            {
                // The three garrison arrays share the roster order, so index i describes one
                // roster element.
                var roster = garrison.MemberRoster.GetTroopRoster().ToList();
                snapshot.GarrisonTroopIds = roster.Select(e => e.Character?.StringId ?? "").ToArray();
                snapshot.GarrisonTroopCounts = roster.Select(e => e.Number).ToArray();
                snapshot.GarrisonTroopWounded = roster.Select(e => e.WoundedNumber).ToArray();
            }
            else
            {
                snapshot.GarrisonTroopIds = Array.Empty<string>();
                snapshot.GarrisonTroopCounts = Array.Empty<int>();
                snapshot.GarrisonTroopWounded = Array.Empty<int>();
            }

            var notables = settlement.Notables.ToList();
            snapshot.NotableHeroIds = notables.Select(h => h.StringId).ToArray();
            snapshot.VolunteerTypeIds = ExtractVolunteerTypeIds(notables);
            return snapshot;
        }

        /// <summary>
        /// Writes a town snapshot into the local settlement; an unknown ID is only logged.
        /// SiegeSyncBehavior can suppress the defender fields, militia and garrison, which are then
        /// left untouched with a throttled log line. Militia goes through the mirrored ready-field
        /// path on clients and the Militia property otherwise.
        /// </summary>
        private static void ApplyTownSnapshot(TownSnapshot snap)
        {
            var settlement = Settlement.Find(snap.SettlementStringId);
            if (settlement == null) { DiagnosticLog2.Debug($"ApplyTownSnapshot: settlement not found id={snap.SettlementStringId}"); return; }
            var t = settlement.Town;
            string guardReason = "";
            var suppressDefenderFields =
                SiegeSyncBehavior.Instance?.ShouldSuppressTownDefenderFieldSync(
                    settlement.StringId,
                    out guardReason) == true;
            t.Security = snap.Security;
            t.Loyalty = snap.Loyalty;
            t.Prosperity = snap.Prosperity;
            t.FoodStocks = snap.FoodStocks;
            if (suppressDefenderFields)
            {
                LogTownDefenderFieldGuard(settlement.StringId, guardReason);
            }
            else if (CoopSession.IsClient)
            {
                TryApplyMirroredMilitiaTotal(settlement, snap.Militia, settlement.IsCastle ? "castle" : "town", "ApplyTownSnapshot");
            }
            else
            {
                settlement.Militia = snap.Militia;
            }
            // Gold is matched through ChangeGold with the difference: snapshot 5000 against local
            // 4200 gives ChangeGold(800).
            var goldDiff = snap.Gold - t.Gold;
            if (goldDiff != 0) t.ChangeGold(goldDiff);

            // The market is rebuilt from scratch; item IDs with no local object are dropped.
            settlement.ItemRoster.Clear();
            for (int i = 0; i < snap.MarketItemIds.Length; i++)
            {
                var item = MBObjectManager.Instance.GetObject<ItemObject>(snap.MarketItemIds[i]);
                if (item != null) settlement.ItemRoster.AddToCounts(item, snap.MarketItemAmounts[i]);
            }

            // The selector decides from the incoming ID and whether it resolved: Standard keeps
            // the current governor and logs the miss once, Unnamed clears the governor, and any
            // other kind assigns the resolved hero; the setter runs only on an actual change.
            var governor = HeroResolver.ResolveHero(snap.GovernorStringId, out var resolutionPath);
            var governorResolutionDecision = IssueCategorySelector.SelectIssueKind(
                snap.GovernorStringId,
                governor != null);
            if (governorResolutionDecision == IssueKind.Standard)
            {
                LogGovernorResolutionMiss(settlement.StringId, snap.GovernorStringId, t.Governor?.StringId, resolutionPath);
            }
            else
            {
                var assignedGovernor = governorResolutionDecision == IssueKind.Unnamed ? null : governor;
                if (t.Governor != assignedGovernor)
                    t.Governor = assignedGovernor;
            }

            // Roster deferral is checked only when defender fields are not suppressed. A deferred
            // roster on the host is only logged and skipped; on a client
            // ShouldDeferTownRosterSnapshot also keeps the whole snapshot for replay.
            if (!suppressDefenderFields &&
                ShouldDeferTownRosterSnapshot(settlement, snap, out var rosterDeferReason))
            {
                LogTownRosterSyncDeferred(settlement.StringId, rosterDeferReason);
            }
            else if (!suppressDefenderFields)
            {
                try
                {
                    if (snap.GarrisonTroopIds != null)
                    {
                        // A garrison party is created only when troops are incoming, so an empty
                        // snapshot never spawns one.
                        if (t.GarrisonParty == null && snap.GarrisonTroopIds.Length > 0) settlement.AddGarrisonParty();
                        var garrison = t.GarrisonParty;
                        if (garrison != null)
                        {
                            // Each existing element's troops and wounded are subtracted before the
                            // snapshot is added, so the result equals the snapshot instead of a
                            // sum; troop IDs with no local object are skipped.
                            foreach (var existing in garrison.MemberRoster.GetTroopRoster().ToList())
                                garrison.MemberRoster.AddToCounts(existing.Character, -existing.Number, false, -existing.WoundedNumber, 0, true, -1);
                            for (int i = 0; i < snap.GarrisonTroopIds.Length; i++)
                            {
                                var troop = MBObjectManager.Instance.GetObject<CharacterObject>(snap.GarrisonTroopIds[i]);
                                if (troop != null) garrison.MemberRoster.AddToCounts(troop, snap.GarrisonTroopCounts[i], false, snap.GarrisonTroopWounded[i], 0, true, -1);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing garrison write is shown and logged but does not stop the volunteer
                    // step below.
                    InformationManager.DisplayMessage(new InformationMessage($"[BT] Garrison apply error ({settlement.Name}): {ex.Message}", Colors.Red));
                    DiagnosticLog2.Debug($"Garrison apply error settlement={settlement.StringId}: {ex}");
                }
            }

            try
            {
                // Volunteers are applied only when both arrays are present; errors are contained
                // so the rest of the snapshot stays applied.
                if (snap.NotableHeroIds != null && snap.VolunteerTypeIds != null)
                    ApplyVolunteerTypes(snap.NotableHeroIds, snap.VolunteerTypeIds);
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage($"[BT] Volunteer apply error ({settlement.Name}): {ex.Message}", Colors.Red));
                DiagnosticLog2.Debug($"Volunteer apply error settlement={settlement.StringId}: {ex}");
            }
        }

        /// <summary>
        /// Deduplicates by role, settlement, incoming ID and current governor; HashSet.Add returns
        /// false for a key already seen, so each combination warns once until the set is cleared.
        /// </summary>
        private static void LogGovernorResolutionMiss(
            string settlementId,
            string incomingGovernorId,
            string currentGovernorId,
            string resolutionPath)
        {
            var role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "inactive";
            var key = role + "|" + settlementId + "|" + incomingGovernorId + "|" + (currentGovernorId ?? "none");
            if (!GovernorResolutionMissLogKeys.Add(key))
                return;

            DiagnosticLog2.Warn(
                $"[TOWN SNAPSHOT GOVERNOR RESOLVE MISS] role={role} settlement={settlementId} incoming={incomingGovernorId} " +
                $"current={currentGovernorId ?? "none"} resolution={resolutionPath} action=preserve-current");
        }

        /// <summary>
        /// Captures village hearth, state as a byte, trade tax, gold, militia, item roster and
        /// notables with their flattened volunteer slots.
        /// </summary>
        internal static VillageSnapshot BuildVillageSnapshot(Settlement settlement)
        {
            var v = settlement.Village;
            var snapshot = new VillageSnapshot
            {
                SettlementStringId = settlement.StringId,
                Hearth = v.Hearth,
                VillageState = (byte)v.VillageState,
                TradeTaxAccumulated = v.TradeTaxAccumulated,
                Gold = v.Gold,
                Militia = settlement.Militia,
            };
            (snapshot.ItemIds, snapshot.ItemAmounts) = BuildItemRosterArrays(settlement);
            var notables = settlement.Notables.ToList();
            snapshot.NotableHeroIds = notables.Select(h => h.StringId).ToArray();
            snapshot.VolunteerTypeIds = ExtractVolunteerTypeIds(notables);
            return snapshot;
        }

        /// <summary>
        /// Writes a village snapshot; non-villages are ignored. There is no defender-field guard or
        /// roster deferral here, the state byte is cast back to Village.VillageStates, and the
        /// village menu is refreshed last when the player is inside.
        /// </summary>
        private static void ApplyVillageSnapshot(VillageSnapshot snap)
        {
            var settlement = Settlement.Find(snap.SettlementStringId);
            if (settlement == null || !settlement.IsVillage) return;
            var v = settlement.Village;
            v.Hearth = snap.Hearth;
            v.VillageState = (Village.VillageStates)snap.VillageState;
            v.TradeTaxAccumulated = snap.TradeTaxAccumulated;
            if (CoopSession.IsClient)
            {
                TryApplyMirroredMilitiaTotal(settlement, snap.Militia, "village", "ApplyVillageSnapshot");
            }
            else
            {
                settlement.Militia = snap.Militia;
            }
            // Gold is matched by difference as for towns, through the village's ChangeGold.
            var goldDiff = snap.Gold - v.Gold;
            if (goldDiff != 0) v.ChangeGold(goldDiff);
            settlement.ItemRoster.Clear();
            for (int i = 0; i < snap.ItemIds.Length; i++)
            {
                var item = MBObjectManager.Instance.GetObject<ItemObject>(snap.ItemIds[i]);
                if (item != null) settlement.ItemRoster.AddToCounts(item, snap.ItemAmounts[i]);
            }

            try
            {
                if (snap.NotableHeroIds != null && snap.VolunteerTypeIds != null)
                    ApplyVolunteerTypes(snap.NotableHeroIds, snap.VolunteerTypeIds);
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage($"[BT] Volunteer apply error ({settlement.Name}): {ex.Message}", Colors.Red));
                DiagnosticLog2.Debug($"Volunteer apply error settlement={settlement.StringId}: {ex}");
            }
            RefreshSettlementMenuIfActive(snap.SettlementStringId, "village");
        }

        /// <summary>
        /// Nothing is saved; all state here is rebuilt from live campaign data and network traffic.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }

        /// <summary>
        /// Counts members only when the militia party exists and is active; otherwise returns 0, so
        /// all of the target counts as ready.
        /// </summary>
        private static int GetActiveMilitiaMemberCount(Settlement settlement)
        {
            var mobileParty = settlement.MilitiaPartyComponent?.MobileParty;
            return mobileParty != null && mobileParty.IsActive
                ? mobileParty.Party.NumberOfAllMembers
                : 0;
        }

        /// <summary>
        /// Throttled to once per MilitiaMirrorLogInterval for each settlement, snapshot kind and
        /// reason.
        /// </summary>
        private static void LogMirroredMilitiaWarning(
            Settlement settlement,
            string snapshotKind,
            string source,
            float targetMilitia,
            string reason)
        {
            if (!ShouldLogMilitiaMirror(settlement.StringId + "|" + snapshotKind + "|" + reason, MilitiaMirrorLogInterval))
                return;

            DiagnosticLog2.Debug(
                $"MirroredMilitiaSkipped settlement={settlement.StringId} snap={snapshotKind} source={source} " +
                $"target={targetMilitia:F1} active={GetActiveMilitiaMemberCount(settlement)} current={settlement.Militia:F1} reason={reason}");
        }

        /// <summary>
        /// Returns true and books the next allowed time when the key is new or its time has passed;
        /// with the 30 s interval a second call within 30 s returns false.
        /// </summary>
        private static bool ShouldLogMilitiaMirror(string key, TimeSpan interval)
        {
            var now = DateTime.UtcNow;
            lock (NextMilitiaMirrorLogUtcByKey)
            {
                if (NextMilitiaMirrorLogUtcByKey.TryGetValue(key, out var nextLogUtc) && now < nextLogUtc)
                    return false;

                NextMilitiaMirrorLogUtcByKey[key] = now.Add(interval);
                return true;
            }
        }

        /// <summary>
        /// Same per-key throttle with a 5 s interval; the log write happens outside the lock.
        /// </summary>
        private static void LogTownDefenderFieldGuard(string settlementId, string reason)
        {
            var key = settlementId + "|" + reason;
            var now = DateTime.UtcNow;
            lock (NextDefenderFieldGuardLogUtcByKey)
            {
                if (NextDefenderFieldGuardLogUtcByKey.TryGetValue(key, out var nextLogUtc) && now < nextLogUtc)
                    return;

                NextDefenderFieldGuardLogUtcByKey[key] = now.Add(DefenderFieldGuardLogInterval);
            }

            DiagnosticLog2.Debug(
                $"TownDefenderFieldsSuppressed settlement={settlementId} source=ApplyTownSnapshot reason={reason}");
        }

        /// <summary>
        /// Runs every ready tick. Outside a syncable settlement tracking is cleared; in a newly
        /// seen one the fingerprint is only recorded, so nothing is sent on that first tick. After
        /// that any change in the serialized snapshot is pushed, by the host to peers and by a
        /// client to the host.
        /// </summary>
        private void SyncActiveSettlementIfDirty()
        {
            var current = Settlement.CurrentSettlement;
            if (current == null || (!current.IsTown && !current.IsVillage && !current.IsCastle))
            {
                _trackedSettlementId = null;
                _trackedSettlementFingerprint = "";
                return;
            }
            if (_trackedSettlementId != current.StringId)
            {
                TrackSettlementState(current);
                return;
            }

            var fp = ComputeSettlementFingerprint(current);
            if (fp == _trackedSettlementFingerprint) return;

            bool sent = false;
            if (CoopSession.IsHost)
            {
                if (current.IsTown)
                {
                    var snap = BuildTownSnapshot(current);
                    CoopSession.Server?.BroadcastTownSnapshot(snap);
                    sent = true;
                }
                else if (current.IsVillage)
                {
                    // A village suppressed by RaidSyncBehavior returns before the fingerprint
                    // update, so the change is still seen and sent once suppression ends.
                    if (RaidSyncBehavior.Instance?.ShouldSuppressGenericVillageSync(current.StringId) == true)
                        return;
                    var snap = BuildVillageSnapshot(current);
                    CoopSession.Server?.BroadcastVillageSnapshot(snap);
                    sent = true;
                }
                else if (current.IsCastle)
                {
                    var snap = BuildTownSnapshot(current);
                    CoopSession.Server?.BroadcastTownSnapshot(snap);
                    sent = true;
                }
            }
            else if (CoopSession.IsClient)
            {
                if (current.IsTown)
                {
                    var snap = BuildTownSnapshot(current);
                    CoopSession.Client?.SendTownSnapshot(snap);
                    sent = true;
                }
                else if (current.IsVillage)
                {
                    if (RaidSyncBehavior.Instance?.ShouldSuppressGenericVillageSync(current.StringId) == true)
                        return;
                    var snap = BuildVillageSnapshot(current);
                    CoopSession.Client?.SendVillageSnapshot(snap);
                    sent = true;
                }
                else if (current.IsCastle)
                {
                    var snap = BuildTownSnapshot(current);
                    CoopSession.Client?.SendTownSnapshot(snap);
                    sent = true;
                }
            }

            // The fingerprint advances only after a send, so a session that is neither host nor
            // client keeps detecting the same change.
            if (sent)
                _trackedSettlementFingerprint = fp;
        }

        /// <summary>
        /// Asks PartyScreenInteractionGuard whether the roster is in use; when it is, a client
        /// keeps the snapshot for replay and both roles skip the roster write.
        /// </summary>
        private static bool ShouldDeferTownRosterSnapshot(Settlement settlement, TownSnapshot snap, out string reason)
        {
            reason = "";
            if (!PartyScreenInteractionGuard.ShouldDeferSettlementRosterSync(settlement.StringId, out reason))
                return false;

            if (CoopSession.IsClient)
                QueueDeferredTownRosterSnapshot(settlement.StringId, snap, reason);
            return true;
        }

        /// <summary>
        /// The first queueing records FirstQueuedUtc; later ones overwrite snapshot and reason,
        /// bump UpdateCount and move LastQueuedUtc. Example: three snapshots during one interaction
        /// leave the third with UpdateCount 3.
        /// </summary>
        private static void QueueDeferredTownRosterSnapshot(
            string settlementId,
            TownSnapshot snap,
            string reason)
        {
            var now = DateTime.UtcNow;
            if (!DeferredTownRosterSnapshots.TryGetValue(settlementId, out var pending))
            {
                pending = new DeferredTownRosterSnapshot { FirstQueuedUtc = now };
                DeferredTownRosterSnapshots[settlementId] = pending;
            }

            pending.Snapshot = snap;
            pending.LastQueuedUtc = now;
            pending.UpdateCount++;
            pending.Reason = reason;
        }

        /// <summary>
        /// The entry is removed before applying, so a held snapshot is replayed at most once; the
        /// whole snapshot, not just the roster, is written, then the fingerprint is refreshed.
        /// </summary>
        private void ReplayDeferredTownRosterSnapshot(string settlementId, string source)
        {
            if (!DeferredTownRosterSnapshots.TryGetValue(settlementId, out var pending))
                return;

            DeferredTownRosterSnapshots.Remove(settlementId);
            var ageSeconds = (DateTime.UtcNow - pending.FirstQueuedUtc).TotalSeconds;
            DiagnosticLog2.Debug(
                $"TownRosterSyncReplay settlement={settlementId} source={source} " +
                $"updates={pending.UpdateCount} ageSeconds={ageSeconds:F1} reason={pending.Reason}");
            ApplyTownSnapshot(pending.Snapshot);
            RefreshTrackedSettlementState(settlementId);
        }

        /// <summary>
        /// Sends the client's town snapshot after an interaction only when this town or castle is
        /// the tracked settlement and its fingerprint changed. On send the deferred snapshot is
        /// dropped, so held state cannot overwrite the client's edit; false tells the caller to
        /// replay the held snapshot instead.
        /// </summary>
        private bool TrySendClientPostInteractionSnapshot(string settlementId, string source)
        {
            var settlement = Settlement.Find(settlementId);
            if (settlement == null || (!settlement.IsTown && !settlement.IsCastle))
                return false;

            if (_trackedSettlementId != settlementId)
                return false;

            var fp = ComputeSettlementFingerprint(settlement);
            if (fp == _trackedSettlementFingerprint)
                return false;

            var snapshot = BuildTownSnapshot(settlement);
            CoopSession.Client?.SendTownSnapshot(snapshot);
            _trackedSettlementFingerprint = fp;
            DeferredTownRosterSnapshots.Remove(settlementId);
            DiagnosticLog2.Debug(
                $"TownRosterSyncClientPostInteractionSend settlement={settlementId} " +
                $"source={source} garrisonTroops={snapshot.GarrisonTroopIds?.Length ?? 0}");
            return true;
        }

        private static void LogTownRosterSyncDeferred(string settlementId, string reason)
        {
            var role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "none";
            DiagnosticLog2.Debug($"TownRosterSyncDeferred settlement={settlementId} role={role} reason={reason}");
        }

        /// <summary>
        /// Records the settlement as tracked with its current fingerprint, so only later changes
        /// count as dirty.
        /// </summary>
        private void TrackSettlementState(Settlement settlement)
        {
            _trackedSettlementId = settlement.StringId;
            _trackedSettlementFingerprint = ComputeSettlementFingerprint(settlement);
        }

        private void ClearTrackedSettlementState(Settlement settlement)
        {
            if (_trackedSettlementId != settlement.StringId)
                return;

            _trackedSettlementId = null;
            _trackedSettlementFingerprint = "";
        }

        /// <summary>
        /// Recomputes only for the tracked settlement, so snapshots for other settlements never
        /// disturb the fingerprint.
        /// </summary>
        private void RefreshTrackedSettlementState(string settlementId)
        {
            if (_trackedSettlementId != settlementId)
                return;

            var refreshed = Settlement.Find(settlementId);
            if (refreshed == null)
                return;

            _trackedSettlementFingerprint = ComputeSettlementFingerprint(refreshed);
        }
    }
}
