/*
 * Keeps kingdom-level campaign state the same on a co-op host and its clients. The host turns
 * campaign events, an hourly timer and forwarded client requests into full snapshots of kingdoms,
 * war and tribute stances, clan memberships, alliances and call-to-war agreements, each stamped
 * with a rising sequence number. Clients drop stale snapshots, defer any that arrive off the map,
 * and write the rest straight into campaign objects through setters and reflection. Player-clan
 * kingdom moves, renown and influence travel as separate packets, and wars or peace involving the
 * local player are also sent as projection packets. Static depth counters and flags stop applied
 * changes from being sent again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Patches;

namespace BannerlordTogether
{
    /// <summary>
    /// Registered as a campaign behavior. State is split in two: the sequence numbers, the pending
    /// snapshot and the projection keys live on the instance, which RegisterEvents publishes
    /// through Instance. The reflection caches and loop guards are statics shared by all callers.
    /// </summary>
    public class KingdomSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Overwritten each time RegisterEvents runs, so it points at the most recently registered
        /// behavior. It stays null until then, and ResetRuntimeState checks for that.
        /// </summary>
        public static KingdomSyncBehavior Instance { get; private set; }

        /// <summary>
        /// Used by the nested AllianceReplay class, which gives it one key per unresolved kingdom
        /// reference. Repeated misses across successive full syncs are therefore logged only as
        /// often as the throttle allows with AllianceSyncWarningInterval.
        /// </summary>
        private static readonly Diagnostics.LogThrottle AllianceSyncWarningThrottle = new Diagnostics.LogThrottle();
        private static readonly TimeSpan AllianceSyncWarningInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Host-side counter. BuildSnapshot pre-increments it, so the first packet of a session
        /// carries 1, and a client whose last applied value starts at 0 accepts it. Targeted
        /// per-peer sends also go through BuildSnapshot and use up numbers, so other clients can
        /// see gaps; their greater-than check accepts gaps.
        /// </summary>
        private uint _sequenceNumber = 0;
        /// <summary>
        /// Campaign hour of the last periodic broadcast. Because it starts at 0, the first hourly
        /// tick after campaign hour 6 broadcasts at once.
        /// </summary>
        private double _lastPeriodicBroadcastHours = 0;
        // Client side: discard out-of-order / duplicate kingdom syncs. Any host sync
        // supersedes all earlier ones, so within a session sequenceNumber is strictly increasing.
        private uint _lastAppliedSequence = 0;
        /// <summary>
        /// Single-slot client buffer for a snapshot that could not be applied yet. A newer packet
        /// replaces whatever is waiting, so at most one deferred snapshot exists, and it is the
        /// newest one received.
        /// </summary>
        private KingdomFullSyncPacket? _pendingFullSync = null;
        /// <summary>
        /// The map-state or clan-mode reason the slot was filled for; it is read only by the flush
        /// log line.
        /// </summary>
        private string _pendingFullSyncReason = "";
        /// <summary>
        /// Compared against a difference in CampaignTime hours, not wall-clock time. For example,
        /// after a broadcast at hour 120 the next one happens at the first hourly tick at or after
        /// hour 126.
        /// </summary>
        private const double PeriodicIntervalHours = 6.0; // broadcast every 6 h
        /// <summary>
        /// Real seconds of host ticks between forced re-sends of every player war projection.
        /// Between forced passes, only wars whose key is not yet in the known set are sent.
        /// </summary>
        private const float PlayerWarProjectionPeriodicRepairSeconds = 30f;
        /// <summary>
        /// Normalized "idA|idB" keys, built from the player clan id and the target id, for player
        /// wars already projected to clients. The ordinal comparer matches the ordinal ordering
        /// used in NormalizeStancePair.
        /// </summary>
        private readonly HashSet<string> _knownPlayerWarProjectionKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Adds up tick dt in OnHostTick. It is reset to zero when it reaches the periodic
        /// threshold, or when the clan mode leaves the repair modes.
        /// </summary>
        private float _playerWarProjectionRepairElapsedSeconds = 0f;

        // ── Shared reflection caches ─────────────────────────────────────────
        private static FieldInfo _isEliminatedField = null;
        /// <summary>
        /// Like the other reflection caches here, this is filled lazily by EnsureReflectionCache. A
        /// null value means the member was not found, and the lookup is tried again on the next
        /// call.
        /// </summary>
        private static FieldInfo _clanTierField = null;
        private static FieldInfo _clanCurrentStrengthField = null;
        private static FieldInfo _clanIsUnderMercenaryServiceField = null;
        /// <summary>
        /// Holds the FactionManager's private stance container. Its GetStanceLinks method, cached
        /// below, lets snapshots, war listing and peace enforcement walk stance links between any
        /// factions, not only kingdom pairs.
        /// </summary>
        private static FieldInfo _factionManagerStancesField = null;
        private static MethodInfo _factionManagerGetStanceLinksMethod = null;
        /// <summary>
        /// Both ApplyInternal handles are invoked statically with the faction pair and a detail
        /// value. This lets forwarded requests and remote projections apply war and peace without
        /// going through the public Apply entry points.
        /// </summary>
        private static MethodInfo _declareWarApplyInternalMethod = null;
        private static MethodInfo _makePeaceApplyInternalMethod = null;

        // Host-only loop guard: client/forwarded paths must not immediately rebroadcast
        // the same stance transition as a new host event.
        private static int _hostEventBroadcastSuppressionDepth = 0;

        // Loop guards while applying a peer's renown / influence change
        private static int _playerClanRenownSyncDepth = 0;
        /// <summary>
        /// Like the renown counter, this is a depth rather than a flag. Nested guarded calls
        /// therefore stay guarded until the outermost one finishes.
        /// </summary>
        private static int _playerClanInfluenceSyncDepth = 0;

        /// <summary>
        /// True while a snapshot, a remote stance projection or a client war preview is being
        /// written on this machine; OnClanChangedKingdom reads it to skip broadcasting. The
        /// projection and preview paths save and restore the previous value, while
        /// ApplyKingdomFullSync always sets it back to false.
        /// </summary>
        internal static bool IsApplyingSync { get; private set; } = false;

        /// <summary>
        /// Set only inside HandlePlayerClanAction, around the host's vanilla apply or the client's
        /// direct write. It makes OnPlayerClanChangedKingdom ignore the change instead of sending
        /// the received action back out.
        /// </summary>
        internal static bool IsApplyingPlayerClanSync { get; private set; } = false;
        /// <summary>
        /// Reports whether a peer's renown gain is being applied. It stays true for the whole of
        /// RunWithPlayerClanRenownSyncGuard, including nested calls.
        /// </summary>
        internal static bool IsApplyingPlayerClanRenownSync =>
            _playerClanRenownSyncDepth > 0;
        /// <summary>
        /// Influence counterpart of IsApplyingPlayerClanRenownSync, backed by its own depth
        /// counter.
        /// </summary>
        internal static bool IsApplyingPlayerClanInfluenceSync =>
            _playerClanInfluenceSyncDepth > 0;

        // ── Lifecycle ────────────────────────────────────────────────────────

        public override void RegisterEvents()
        {
            // Set before any role check, so the instance is reachable on host and client alike.
            // The clan-changed listener added next is registered on every role and filters to the
            // player clan inside its handler.
            Instance = this;
            // Register unconditionally — event fires on both client and host
            CampaignEvents.OnClanChangedKingdomEvent.AddNonSerializedListener(this,
                new Action<Clan, Kingdom, Kingdom,
                    ChangeKingdomAction.ChangeKingdomActionDetail, bool>(
                    (c, old, newK, d, show) => OnPlayerClanChangedKingdom(c, old, newK, d)));

            // Client: flush deferred full syncs
            if (CoopSession.IsClient)
            {
                // Only clients poll every tick. A deferred snapshot can be flushed only once
                // CanApplyClientFullSyncNow passes, and that depends on the current game state
                // rather than on any event.
                CampaignEvents.TickEvent.AddNonSerializedListener(this, OnClientTick);
            }

            // Host only: broadcast kingdom state changes
            if (!CoopSession.IsHost) return;

            // From here on everything is host-only. The host tick drives player war projection
            // repair, not snapshot flushing.
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnHostTick);

            // ── War / peace ──────────────────────────────────────────────────
            CampaignEvents.WarDeclared.AddNonSerializedListener(this,
                new Action<IFaction, IFaction,
                    DeclareWarAction.DeclareWarDetail>(
                    (f1, f2, d) => OnHostWarDeclared(f1, f2, d)));

            // War and peace listeners do more than broadcast: OnHostWarDeclared and
            // OnHostPeaceMade also send player projection packets.
            CampaignEvents.MakePeace.AddNonSerializedListener(this,
                new Action<IFaction, IFaction,
                    MakePeaceAction.MakePeaceDetail>(
                    (f1, f2, d) => OnHostPeaceMade(f1, f2, d)));

            // ── Structural changes ───────────────────────────────────────────
            CampaignEvents.KingdomDestroyedEvent.AddNonSerializedListener(this,
                new Action<Kingdom>(k => QueueOrBroadcastKingdomState()));

            // Kingdom creation and destruction change the set that BuildSnapshot iterates. Both
            // trigger an immediate full broadcast unless a suppression scope is active.
            CampaignEvents.KingdomCreatedEvent.AddNonSerializedListener(this,
                new Action<Kingdom>(k => QueueOrBroadcastKingdomState()));

            // Second listener on the same event, registered on the host only. Any clan's kingdom
            // change causes a full broadcast, while the first listener sends the player clan's own
            // action packet.
            CampaignEvents.OnClanChangedKingdomEvent.AddNonSerializedListener(this,
                new Action<Clan, Kingdom, Kingdom,
                    ChangeKingdomAction.ChangeKingdomActionDetail, bool>(
                    (c, old, newK, d, b) => OnClanChangedKingdom()));

            // The detail enum is turned into text only for logging.
            CampaignEvents.OnMercenaryServiceStartedEvent.AddNonSerializedListener(this,
                new Action<Clan, StartMercenaryServiceAction.StartMercenaryServiceActionDetails>(
                    (clan, detail) => OnMercenaryServiceChanged(clan, "started", detail.ToString())));

            CampaignEvents.OnMercenaryServiceEndedEvent.AddNonSerializedListener(this,
                new Action<Clan, EndMercenaryServiceAction.EndMercenaryServiceActionDetails>(
                    (clan, detail) => OnMercenaryServiceChanged(clan, "ended", detail.ToString())));

            // ── Ruling clan / policies ────────────────────────────────────────
            CampaignEvents.RulingClanChanged.AddNonSerializedListener(this,
                new Action<Kingdom, Clan>((k, c) => QueueOrBroadcastKingdomState()));

            // A kingdom decision can change policies, ruling clans or stances, all of which the
            // full snapshot carries. The whole state is re-sent rather than the decision itself.
            CampaignEvents.KingdomDecisionConcluded.AddNonSerializedListener(this,
                new Action<KingdomDecision,
                           DecisionOutcome, bool>(
                    (dec, outcome, player) => QueueOrBroadcastKingdomState()));

            // Periodic top-up
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, OnHourlyTick);
        }

        /// <summary>
        /// Runs on the host when a war is declared. The full broadcast goes through
        /// QueueOrBroadcastKingdomState and so respects suppression. The war projection call right
        /// after it does not check the suppression depth.
        /// </summary>
        private void OnHostWarDeclared(IFaction faction1, IFaction faction2, DeclareWarAction.DeclareWarDetail detail)
        {
            QueueOrBroadcastKingdomState();
            BroadcastLocalPlayerWarProjectionIfNeeded(faction1, faction2, detail);
        }

        /// <summary>
        /// This event supplies no tribute figures here, so the peace projection always carries 0
        /// for both the daily tribute and its duration.
        /// </summary>
        private void OnHostPeaceMade(IFaction faction1, IFaction faction2, MakePeaceAction.MakePeaceDetail detail)
        {
            QueueOrBroadcastKingdomState();
            BroadcastLocalPlayerPeaceProjectionIfNeeded(faction1, faction2, 0, 0, detail);
        }

        /// <summary>
        /// Public entry point for a host-wide full broadcast. Unlike QueueOrBroadcastKingdomState,
        /// it ignores the suppression depth.
        /// </summary>
        public void SendFullSync() => BroadcastKingdomState();

        /// <summary>
        /// Sends one snapshot to a single peer through the server's battle-gate-bypassing reliable
        /// ordered send. It works only on the host with a live server. Building the snapshot uses
        /// up a sequence number, and any exception is logged and swallowed.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            try
            {
                var pkt = BuildSnapshot();
                // The result is only logged; a failed send is not retried here.
                bool sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                    peerId, PacketSerializer.SerializeKingdomFullSync(pkt));
                global::Diagnostics.DiagnosticLog2.WriteLine(
                    $"[BT SPECTATOR SYNC] Kingdom full sync targetPeer={peerId} sent={sent} " +
                    $"kingdoms={pkt.Kingdoms?.Length ?? 0} stances={pkt.Stances?.Length ?? 0} " +
                    $"clans={pkt.ClanMemberships?.Length ?? 0} reason={reason}");
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[BT SPECTATOR SYNC] Kingdom full sync failed targetPeer={peerId} reason={reason} error={ex.Message}");
            }
        }

        // ── Client auto-send ──────────────────────────────────────────────────

        private void OnClanChangedKingdom()
        {
            // This listener is registered only on the host, where it skips the broadcast while a
            // sync is being written.
            if (IsApplyingSync) return;
            QueueOrBroadcastKingdomState();
        }

        /// <summary>
        /// Host-only. For the player clan it logs the projection repair, broadcasts, and then
        /// forces a projection repair so clients see the player's wars after the mercenary change.
        /// For any other clan it only logs and broadcasts.
        /// </summary>
        private void OnMercenaryServiceChanged(Clan clan, string state, string detail)
        {
            if (!CoopSession.IsHost || clan == null) return;

            if (clan == Clan.PlayerClan)
            {
                // Falls back to Value0 when ClanModeSyncBehavior has no instance. Value0 is not a
                // repair mode, so RepairPlayerWarProjectionDrift then returns immediately.
                var playerMode = ClanModeSyncBehavior.Instance?.CurrentMode ?? global::Authority.ScopeKind.Value0;
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][DRIFT] PlayerMercenaryProjectionRepair state={state} detail={detail} " +
                    $"mode={playerMode} kingdom={clan.Kingdom?.StringId ?? "none"} merc={(clan.IsUnderMercenaryService ? 1 : 0)} award={clan.MercenaryAwardMultiplier}");
                QueueOrBroadcastKingdomState();
                // forceRefresh re-sends every current player war, even if its key is already
                // known.
                RepairPlayerWarProjectionDrift(playerMode, forceRefresh: true, reason: $"player-mercenary-{state}");
                return;
            }

            global::Diagnostics.DiagnosticLog2.WriteLine("[KINGDOM][CLANSTATE] HostMercenaryServiceChanged " +
                $"clan={clan.StringId} kingdom={clan.Kingdom?.StringId ?? "none"} state={state} detail={detail} " +
                $"minor={(clan.IsMinorFaction ? 1 : 0)} award={clan.MercenaryAwardMultiplier}");
            QueueOrBroadcastKingdomState();
        }

        /// <summary>
        /// Runs on host and client for every clan-kingdom change but acts only for the player clan.
        /// It turns the change into a PlayerClanActionPacket so peers reproduce it: the host
        /// broadcasts the packet, a client sends it to the host.
        /// </summary>
        private void OnPlayerClanChangedKingdom(Clan clan,
            Kingdom oldKingdom, Kingdom newKingdom,
            ChangeKingdomAction.ChangeKingdomActionDetail detail)
        {
            if (clan != Clan.PlayerClan) return;

            // Skips echoes: while a received action is being applied, the resulting event must not
            // be sent back.
            if (IsApplyingPlayerClanSync) return;

            var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
            // In ScopeKind.Value1, which the logs call Separate, player-clan kingdom moves are
            // neither sent here nor accepted in HandlePlayerClanAction.
            if (mode == global::Authority.ScopeKind.Value1)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANKINGDOM] SuppressedSend mode=Separate detail={detail} " +
                          $"kingdom={newKingdom?.StringId ?? "none"} " +
                          $"oldKingdom={oldKingdom?.StringId ?? "none"}");
                return;
            }

            // Empty strings stand for "no kingdom", and the receiver maps empty back to null. The
            // award factor is whatever Marriage.MarriageRuleChecks.ResolveLimit returns for this
            // detail and the clan's current multiplier.
            var pkt = new PlayerClanActionPacket
            {
                ActionDetail = (int)detail,
                KingdomStringId = newKingdom?.StringId ?? "",
                OldKingdomStringId = oldKingdom?.StringId ?? "",
                MercenaryAwardFactor = Marriage.MarriageRuleChecks.ResolveLimit((int)detail, clan.MercenaryAwardMultiplier)
            };

            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastPlayerClanAction(pkt);
            else
                CoopSession.Client?.SendPlayerClanAction(pkt);
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] PlayerClanAction sent: {detail}, kingdom={pkt.KingdomStringId} mercAward={pkt.MercenaryAwardFactor}");
        }

        /// <summary>
        /// Receives a player-clan action. The host re-runs the matching vanilla kingdom action on
        /// its own player clan and broadcasts one snapshot only if that changed something. A client
        /// writes the outcome directly onto its player clan. Exceptions are logged and swallowed.
        /// </summary>
        public void HandlePlayerClanAction(byte[] data)
        {
            if (CoopSession.IsActive == false) return;
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
            if (mode == global::Authority.ScopeKind.Value1)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANKINGDOM] SuppressedRecv mode=Separate (dropped incoming PlayerClanAction)");
                return;
            }

            try
            {
                var pkt = PacketSerializer.DeserializePlayerClanAction(data);
                var detail = (ChangeKingdomAction.ChangeKingdomActionDetail)pkt.ActionDetail;
                // Linear search over Kingdom.All. An id that matches nothing gives null, the same
                // as an empty id, and the join cases treat null as a missing target.
                var newKingdom = string.IsNullOrEmpty(pkt.KingdomStringId) ? null
                    : Kingdom.All.FirstOrDefault(k => k.StringId == pkt.KingdomStringId);
                var oldKingdom = string.IsNullOrEmpty(pkt.OldKingdomStringId) ? null
                    : Kingdom.All.FirstOrDefault(k => k.StringId == pkt.OldKingdomStringId);

                // Set before either branch and cleared in finally, so an exception inside the
                // apply cannot leave the echo guard switched on.
                IsApplyingPlayerClanSync = true;
                try
                {
                    if (CoopSession.IsHost)
                    {
                        bool appliedOnHost = false;
                        // While the action runs, any QueueOrBroadcastKingdomState it reaches
                        // returns early. The single BroadcastKingdomState below replaces those
                        // per-event broadcasts.
                        RunWithHostEventBroadcastSuppressed(() =>
                        {
                            appliedOnHost = TryApplyPlayerClanActionOnHost(
                                detail,
                                oldKingdom,
                                newKingdom,
                                pkt.MercenaryAwardFactor);
                        });

                        // No broadcast happens when the action was already in effect, lacked a
                        // target kingdom, was not handled, or threw.
                        if (appliedOnHost)
                            BroadcastKingdomState();
                    }
                    else
                    {
                        ApplyPlayerClanActionDirectOnClient(detail, newKingdom, pkt.MercenaryAwardFactor);
                    }
                }
                finally
                {
                    IsApplyingPlayerClanSync = false;
                }

                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] PlayerClanAction applied: {detail}");
            }
            catch (Exception ex) { global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] HandlePlayerClanAction error: {ex.Message}"); }
        }

        // ── Client-direct player-clan kingdom action ─────────────────────────
        // On the client the packet is the host's decision and is written directly
        // onto the player clan, without re-running the vanilla kingdom action.
        private static void ApplyPlayerClanActionDirectOnClient(
            ChangeKingdomAction.ChangeKingdomActionDetail detail,
            Kingdom newKingdom, int mercenaryAwardFactor)
        {
            // Every case resets ShouldStayInKingdomUntil to CampaignTime.Zero. Except for a
            // mercenary join with an unknown kingdom, every case also reconciles mercenary service
            // with the detail.
            switch (detail)
            {
                case ChangeKingdomAction.ChangeKingdomActionDetail.JoinKingdom:
                case ChangeKingdomAction.ChangeKingdomActionDetail.JoinKingdomByDefection:
                    // A null target leaves the kingdom as it is, but the mercenary service still
                    // ends below.
                    if (newKingdom != null && Clan.PlayerClan.Kingdom != newKingdom)
                    {
                        Clan.PlayerClan.Kingdom = newKingdom;
                    }
                    Clan.PlayerClan.ShouldStayInKingdomUntil = CampaignTime.Zero;
                    if (Clan.PlayerClan.IsUnderMercenaryService)
                        Clan.PlayerClan.EndMercenaryService(false);
                    break;

                case ChangeKingdomAction.ChangeKingdomActionDetail.JoinAsMercenary:
                    // An unknown or empty kingdom id skips the whole mercenary case, so nothing
                    // changes on the client.
                    if (newKingdom != null)
                    {
                        if (Clan.PlayerClan.Kingdom != newKingdom)
                            Clan.PlayerClan.Kingdom = newKingdom;
                        // A factor of 0 or less falls back to 50, the same fallback
                        // TryApplyPlayerClanActionOnHost uses. Host and client therefore end with
                        // the same multiplier for such a packet.
                        Clan.PlayerClan.MercenaryAwardMultiplier =
                            mercenaryAwardFactor > 0 ? mercenaryAwardFactor : 50;
                        Clan.PlayerClan.ShouldStayInKingdomUntil = CampaignTime.Zero;
                        if (!Clan.PlayerClan.IsUnderMercenaryService)
                            Clan.PlayerClan.StartMercenaryService();
                        // The next renewal is set 30 in-game days after the current campaign time,
                        // written as 30 times HoursInDay.
                        Campaign.Current.KingdomManager.PlayerMercenaryServiceNextRenewalDay =
                            Campaign.CurrentTime + 30f * CampaignTime.HoursInDay;
                    }
                    break;

                // These two details and LeaveAsMercenary below all produce the same client state:
                // no kingdom, no stay-until time and no mercenary service.
                case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveKingdom:
                case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveWithRebellion:
                    if (Clan.PlayerClan.Kingdom != null) Clan.PlayerClan.Kingdom = null;
                    Clan.PlayerClan.ShouldStayInKingdomUntil = CampaignTime.Zero;
                    if (Clan.PlayerClan.IsUnderMercenaryService)
                        Clan.PlayerClan.EndMercenaryService(false);
                    break;

                case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveAsMercenary:
                    if (Clan.PlayerClan.Kingdom != null) Clan.PlayerClan.Kingdom = null;
                    Clan.PlayerClan.ShouldStayInKingdomUntil = CampaignTime.Zero;
                    if (Clan.PlayerClan.IsUnderMercenaryService)
                        Clan.PlayerClan.EndMercenaryService(false);
                    break;
            }
        }

        /// <summary>
        /// Host side of a player-clan action. It first checks whether the host already matches the
        /// requested end state, then runs the ChangeKingdomAction variant for the detail. It
        /// returns true only when a vanilla action ran without throwing. Joins without a resolvable
        /// kingdom, unhandled details and exceptions return false, each with a log line.
        /// </summary>
        private static bool TryApplyPlayerClanActionOnHost(
            ChangeKingdomAction.ChangeKingdomActionDetail detail,
            Kingdom oldKingdom,
            Kingdom newKingdom,
            int mercenaryAwardFactor)
        {
            if (IsPlayerClanActionAlreadyApplied(detail, newKingdom))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] PlayerClanAction no-op on host detail={detail} " +
                          $"kingdom={newKingdom?.StringId ?? "none"}");
                return false;
            }

            try
            {
                switch (detail)
                {
                    case ChangeKingdomAction.ChangeKingdomActionDetail.JoinKingdom:
                        if (newKingdom == null)
                        {
                            global::Diagnostics.DiagnosticLog2.WriteLine("[KINGDOM] PlayerClanAction join kingdom missing target kingdom");
                            return false;
                        }
                        ChangeKingdomAction.ApplyByJoinToKingdom(Clan.PlayerClan, newKingdom, default, true);
                        break;

                    case ChangeKingdomAction.ChangeKingdomActionDetail.JoinKingdomByDefection:
                        if (newKingdom == null)
                        {
                            global::Diagnostics.DiagnosticLog2.WriteLine("[KINGDOM] PlayerClanAction defection missing target kingdom");
                            return false;
                        }

                        // With no old kingdom, a defection request falls back to a plain join,
                        // because the defection apply takes the kingdom being left as an argument.
                        if (oldKingdom != null)
                            ChangeKingdomAction.ApplyByJoinToKingdomByDefection(Clan.PlayerClan, oldKingdom, newKingdom, default, true);
                        else
                            ChangeKingdomAction.ApplyByJoinToKingdom(Clan.PlayerClan, newKingdom, default, true);
                        break;

                    case ChangeKingdomAction.ChangeKingdomActionDetail.JoinAsMercenary:
                        if (newKingdom == null)
                        {
                            global::Diagnostics.DiagnosticLog2.WriteLine("[KINGDOM] PlayerClanAction mercenary join missing target kingdom");
                            return false;
                        }

                        // Uses the same fallback of 50 as the client path when the factor is not
                        // positive.
                        ChangeKingdomAction.ApplyByJoinFactionAsMercenary(
                            Clan.PlayerClan,
                            newKingdom,
                            default,
                            mercenaryAwardFactor > 0 ? mercenaryAwardFactor : 50,
                            true);
                        break;

                    case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveKingdom:
                        ChangeKingdomAction.ApplyByLeaveKingdom(Clan.PlayerClan, true);
                        break;

                    case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveWithRebellion:
                        ChangeKingdomAction.ApplyByLeaveWithRebellionAgainstKingdom(Clan.PlayerClan, true);
                        break;

                    case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveAsMercenary:
                        ChangeKingdomAction.ApplyByLeaveKingdomAsMercenary(Clan.PlayerClan, true);
                        break;

                    default:
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] PlayerClanAction detail not handled on host: {detail}");
                        return false;
                }

                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] PlayerClanAction vanilla-applied on host detail={detail} " +
                          $"kingdom={newKingdom?.StringId ?? "none"} " +
                          $"oldKingdom={oldKingdom?.StringId ?? "none"} " +
                          $"mercAward={mercenaryAwardFactor}");
                return true;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] PlayerClanAction host apply failed detail={detail} " +
                          $"kingdom={newKingdom?.StringId ?? "none"} " +
                          $"oldKingdom={oldKingdom?.StringId ?? "none"} " +
                          $"mercAward={mercenaryAwardFactor} ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Idempotency test on the host's player clan. A JoinAsMercenary into kingdom K, when the
        /// clan is already in K under mercenary service, returns true, so no action runs and
        /// nothing is broadcast. The same request while in K without mercenary service returns
        /// false, so the action runs. Leave details ignore the target kingdom.
        /// </summary>
        private static bool IsPlayerClanActionAlreadyApplied(
            ChangeKingdomAction.ChangeKingdomActionDetail detail,
            Kingdom newKingdom)
        {
            switch (detail)
            {
                case ChangeKingdomAction.ChangeKingdomActionDetail.JoinKingdom:
                case ChangeKingdomAction.ChangeKingdomActionDetail.JoinKingdomByDefection:
                    return Clan.PlayerClan.Kingdom == newKingdom && !Clan.PlayerClan.IsUnderMercenaryService;

                case ChangeKingdomAction.ChangeKingdomActionDetail.JoinAsMercenary:
                    return Clan.PlayerClan.Kingdom == newKingdom && Clan.PlayerClan.IsUnderMercenaryService;

                case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveKingdom:
                case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveWithRebellion:
                case ChangeKingdomAction.ChangeKingdomActionDetail.LeaveAsMercenary:
                    return Clan.PlayerClan.Kingdom == null && !Clan.PlayerClan.IsUnderMercenaryService;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends a renown gain of the local player clan: the host broadcasts it, a client sends it
        /// to the host. Only a Ready session sends. In any other active state the delta is logged
        /// and dropped, not queued.
        /// </summary>
        public void SendPlayerClanRenown(float deltaRenown)
        {
            if (!CoopSession.IsActive) return;

            if (CoopSession.State != CoopSessionState.Ready)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][RENOWN] SuppressedSend state={CoopSession.State} delta={deltaRenown:F3}");
                return;
            }

            // The negated comparison also rejects NaN, because every comparison with NaN is false.
            // Only finite deltas above 0.001 get through: 0.0005, 0 and -2 are dropped, 1.5 is
            // sent.
            if (!(deltaRenown > 0.001f)
                || float.IsNaN(deltaRenown)
                || float.IsInfinity(deltaRenown)) return;

            var pkt = new PlayerClanRenownPacket { DeltaRenown = deltaRenown };
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastPlayerClanRenown(pkt);
            else
                CoopSession.Client?.SendPlayerClanRenown(pkt);

            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][RENOWN] Send role={(CoopSession.IsHost ? "host" : "client")} " +
                      $"delta={deltaRenown:F3} {DescribeClanState(Clan.PlayerClan)}");
        }

        /// <summary>
        /// Applies a peer's renown gain to the local player clan through AddRenown inside the
        /// renown guard. It repeats the sender's finite-and-above-0.001 filter and drops everything
        /// in Value1 mode. The before values are captured only for the log.
        /// </summary>
        public void HandlePlayerClanRenown(byte[] data)
        {
            if (!CoopSession.IsActive) return;

            try
            {
                var pkt = PacketSerializer.DeserializePlayerClanRenown(data);
                if (!(pkt.DeltaRenown > 0.001f)
                    || float.IsNaN(pkt.DeltaRenown)
                    || float.IsInfinity(pkt.DeltaRenown)) return;
                var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
                if (mode == global::Authority.ScopeKind.Value1)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][RENOWN] SuppressedRecv mode=Separate delta={pkt.DeltaRenown:F3}");
                    return;
                }

                var clan = Clan.PlayerClan;
                float beforeRenown = clan?.Renown ?? 0f;
                int beforeTier = clan?.Tier ?? 0;
                float beforeStrength = clan?.CurrentTotalStrength ?? 0f;
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][RENOWN] Recv role={(CoopSession.IsHost ? "host" : "client")} " +
                          $"delta={pkt.DeltaRenown:F3} beforeRenown={beforeRenown:F3} beforeTier={beforeTier} " +
                          $"beforeStrength={beforeStrength:F1}");

                RunWithPlayerClanRenownSyncGuard(() =>
                {
                    Clan.PlayerClan?.AddRenown(pkt.DeltaRenown, false);
                });

                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][RENOWN] Applied role={(CoopSession.IsHost ? "host" : "client")} " +
                          $"delta={pkt.DeltaRenown:F3} {DescribeClanState(Clan.PlayerClan)}");
            }
            catch (Exception ex) { global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] HandlePlayerClanRenown error: {ex.Message}"); }
        }

        /// <summary>
        /// Influence counterpart of SendPlayerClanRenown, with the same Ready-state rule and the
        /// same delta filter.
        /// </summary>
        public void SendPlayerClanInfluence(float deltaInfluence)
        {
            if (!CoopSession.IsActive) return;

            if (CoopSession.State != CoopSessionState.Ready)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][INFLUENCE] SuppressedSend state={CoopSession.State} delta={deltaInfluence:F3}");
                return;
            }

            if (!(deltaInfluence > 0.001f)
                || float.IsNaN(deltaInfluence)
                || float.IsInfinity(deltaInfluence)) return;

            var pkt = new PlayerClanInfluencePacket { DeltaInfluence = deltaInfluence };
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastPlayerClanInfluence(pkt);
            else
                CoopSession.Client?.SendPlayerClanInfluence(pkt);

            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][INFLUENCE] Send role={(CoopSession.IsHost ? "host" : "client")} " +
                      $"delta={deltaInfluence:F3} {DescribeClanState(Clan.PlayerClan)}");
        }

        /// <summary>
        /// Applies a peer's influence gain through ChangeClanInfluenceAction inside the influence
        /// guard. It mirrors HandlePlayerClanRenown, including the Value1 drop and doing nothing
        /// when there is no player clan.
        /// </summary>
        public void HandlePlayerClanInfluence(byte[] data)
        {
            if (!CoopSession.IsActive) return;

            try
            {
                var pkt = PacketSerializer.DeserializePlayerClanInfluence(data);
                if (!(pkt.DeltaInfluence > 0.001f)
                    || float.IsNaN(pkt.DeltaInfluence)
                    || float.IsInfinity(pkt.DeltaInfluence)) return;
                var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
                if (mode == global::Authority.ScopeKind.Value1)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][INFLUENCE] SuppressedRecv mode=Separate delta={pkt.DeltaInfluence:F3}");
                    return;
                }

                float beforeInfluence = Clan.PlayerClan?.Influence ?? 0f;
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][INFLUENCE] Recv role={(CoopSession.IsHost ? "host" : "client")} " +
                          $"delta={pkt.DeltaInfluence:F3} beforeInfluence={beforeInfluence:F3}");

                RunWithPlayerClanInfluenceSyncGuard(() =>
                {
                    if (Clan.PlayerClan != null)
                    {
                        TaleWorlds.CampaignSystem.Actions.ChangeClanInfluenceAction
                            .Apply(Clan.PlayerClan, pkt.DeltaInfluence);
                    }
                });

                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][INFLUENCE] Applied role={(CoopSession.IsHost ? "host" : "client")} " +
                          $"delta={pkt.DeltaInfluence:F3} {DescribeClanState(Clan.PlayerClan)}");
            }
            catch (Exception ex) { global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] HandlePlayerClanInfluence error: {ex.Message}"); }
        }

        // ── Periodic full sync ───────────────────────────────────────────────

        private void OnHourlyTick()
        {
            // Registered only on the host. Time comes from CampaignTime.Now, so the 6-hour spacing
            // is measured in campaign time whatever the game speed.
            double now = CampaignTime.Now.ToHours;
            // Example: with the last broadcast at hour 30, hour 35 gives 5, which is below 6, so
            // it skips. Hour 36 gives 6, so it broadcasts and the mark moves to 36.
            if (now - _lastPeriodicBroadcastHours < PeriodicIntervalHours) return;
            _lastPeriodicBroadcastHours = now;
            BroadcastKingdomState();
        }

        // ── Client-side tick ─────────────────────────────────────────────────

        private void OnClientTick(float dt)
        {
            // Called every client tick. The flush returns at once when nothing is pending.
            TryFlushPendingFullSync("client-tick");
        }

        /// <summary>
        /// Applies the deferred snapshot when allowed; the source label is used only in the log. A
        /// pending packet that is no longer newer than the last applied one is dropped. If the map
        /// or clan mode still blocks it, it stays pending for a later call. The slot is cleared
        /// before applying, and also when applying throws, so a failing snapshot is not retried.
        /// </summary>
        internal void TryFlushPendingFullSync(string source)
        {
            if (!(CoopSession.IsClient && _pendingFullSync.HasValue)) return;

            var pkt = _pendingFullSync.Value;
            if (pkt.SequenceNumber <= _lastAppliedSequence)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Drop deferred full sync stale: seq={pkt.SequenceNumber} appliedSeq={_lastAppliedSequence}");
                ClearPendingFullSync();
                return;
            }

            // A blocked flush returns quietly and the reason strings go unused, so nothing is
            // logged on every tick.
            if (!CanApplyClientFullSyncNow(out string mapReason))
            {
                return;
            }
            if (ShouldDeferClientFullSyncForClanMode(pkt, out string clanModeReason))
            {
                return;
            }

            try
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Flush deferred full sync: seq={pkt.SequenceNumber} " +
                          $"reason={_pendingFullSyncReason} source={source}");
                ClearPendingFullSync();
                ApplyReceivedKingdomFullSync(pkt);
            }
            catch (Exception ex)
            {
                ClearPendingFullSync();
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Deferred full sync apply error: {ex.Message}");
            }
        }

        // ── Host-side tick ───────────────────────────────────────────────────

        private void OnHostTick(float dt)
        {
            // Registered only on the host, and the role is checked again here.
            if (!CoopSession.IsHost)
                return;

            // Outside the repair modes, the timer and the known keys are cleared. When the mode
            // returns to a repair mode, every current war counts as new and is projected on the
            // next tick.
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? global::Authority.ScopeKind.Value0;
            if (!IsPlayerWarProjectionRepairMode(mode))
            {
                _playerWarProjectionRepairElapsedSeconds = 0f;
                _knownPlayerWarProjectionKeys.Clear();
                return;
            }

            // Negative dt counts as zero. At 60 ticks per second dt is about 0.0167, so the forced
            // pass runs roughly every 1800 ticks; the other ticks send only wars with new keys.
            _playerWarProjectionRepairElapsedSeconds += Math.Max(0f, dt);
            bool periodic = _playerWarProjectionRepairElapsedSeconds >= PlayerWarProjectionPeriodicRepairSeconds;
            if (periodic)
                _playerWarProjectionRepairElapsedSeconds = 0f;

            RepairPlayerWarProjectionDrift(mode, forceRefresh: periodic,
                reason: periodic ? "periodic" : "new-war");
        }

        // ── Host broadcast ───────────────────────────────────────────────────

        private void BroadcastKingdomState()
        {
            // Builds one snapshot, broadcasts it to all clients, and logs the counts and the
            // player clan's entry. Exceptions are logged and swallowed, so the caller continues.
            // If the broadcast itself throws, the sequence number has already been used up.
            if (!CoopSession.IsHost) return;
            try
            {
                var packet = BuildSnapshot();
                CoopSession.Server?.BroadcastKingdomFullSync(packet);
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Broadcast: {packet.Kingdoms?.Length ?? 0} kingdoms, " +
                          $"{packet.Stances?.Length ?? 0} war/tribute stances, " +
                          $"{packet.ClanMemberships?.Length ?? 0} clans, " +
                          $"{packet.Alliances?.Length ?? 0} alliances, " +
                          $"{packet.CallToWarAgreements?.Length ?? 0} call-to-war");
                var playerClanEntry = TryGetPlayerClanEntry(packet);
                if (playerClanEntry.HasValue)
                {
                    var playerEntry = playerClanEntry.Value;
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] Broadcast " +
                              $"seq={packet.SequenceNumber} clan={playerEntry.ClanStringId} " +
                              $"renown={playerEntry.Renown:F3} tier={playerEntry.Tier} " +
                              $"strength={playerEntry.CurrentTotalStrength:F1} influence={playerEntry.Influence:F1} " +
                              $"kingdom={(string.IsNullOrEmpty(playerEntry.KingdomStringId) ? "none" : playerEntry.KingdomStringId)} " +
                              $"merc={(playerEntry.IsUnderMercenaryService ? 1 : 0)}");
                }
            }
            catch (Exception ex) { global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] BroadcastKingdomState error: {ex.Message}"); }
        }

        /// <summary>
        /// Builds the host snapshot from every kingdom, the war and tribute stances, every
        /// non-remote clan and the alliance behavior's private lists, then stamps a new sequence
        /// number. It also changes state: it may give a leaderless kingdom a replacement ruling
        /// clan, and it refreshes each clan's strength before reading it.
        /// </summary>
        private KingdomFullSyncPacket BuildSnapshot()
        {
            // Copied once, so the entry loop and the pair loop below see the same kingdoms in the
            // same order.
            var kingdoms = Kingdom.All.ToArray();

            // Kingdom entries
            var kEntries = new KingdomEntry[kingdoms.Length];
            for (int i = 0; i < kingdoms.Length; i++)
            {
                var k = kingdoms[i];
                // Repairing before reading means the snapshot's ruling clan already reflects the
                // host's repair.
                TryRepairMissingRulingClan(k, "host-snapshot");
                kEntries[i] = new KingdomEntry
                {
                    StringId = k.StringId,
                    IsEliminated = k.IsEliminated,
                    RulingClanStringId = k.RulingClan?.StringId ?? "",
                    PolicyStringIds = k.ActivePolicies
                        .Select(p => p.StringId)
                        .ToArray(),
                    TributeWallet = k.TributeWallet,
                    KingdomBudgetWallet = k.KingdomBudgetWallet,
                    CallToWarWallet = k.CallToWarWallet
                };
            }

            // War / tribute stances between kingdoms, then any other existing
            // FactionManager stance links.
            var stanceList = new List<StanceEntry>();
            // Removes duplicate unordered pairs across both loops. A kingdom pair added first is
            // skipped when the same link appears again among the FactionManager stances, in either
            // order.
            var stanceKeys = new HashSet<string>(StringComparer.Ordinal);
            // j starts at i + 1, so each unordered kingdom pair is visited once; 4 kingdoms give 6
            // pairs.
            for (int i = 0; i < kingdoms.Length; i++)
            {
                for (int j = i + 1; j < kingdoms.Length; j++)
                {
                    AddStanceSnapshotEntry(kingdoms[i], kingdoms[j], stanceList, stanceKeys);
                }
            }

            // Adds links that involve non-kingdom factions such as clans. Pairs already taken by
            // the kingdom loop are skipped through the key set.
            foreach (var stance in GetExistingFactionManagerStances())
            {
                AddStanceSnapshotEntry(stance.Faction1, stance.Faction2, stanceList, stanceKeys);
            }

            // Clan memberships
            var clanList = new List<ClanKingdomEntry>();
            foreach (var clan in Clan.All)
            {
                // Clans whose ids are remote keys are left out of the snapshot;
                // AddStanceSnapshotEntry applies the same rule to stances.
                if (Marriage.RemoteClanSync.IsRemoteKey(clan.StringId))
                    continue;
                // Refreshed just before reading, so the entry carries a current strength. Clients
                // write that value directly rather than recomputing it.
                clan.UpdateCurrentStrength();
                clanList.Add(new ClanKingdomEntry
                {
                    ClanStringId = clan.StringId,
                    KingdomStringId = clan.Kingdom?.StringId ?? "",
                    Renown = clan.Renown,
                    Tier = clan.Tier,
                    CurrentTotalStrength = clan.CurrentTotalStrength,
                    Influence = clan.Influence,
                    IsUnderMercenaryService = clan.IsUnderMercenaryService,
                    MercenaryAwardMultiplier = clan.MercenaryAwardMultiplier
                });
            }

            // Alliances and call-to-war agreements live in a private behavior
            // collection; snapshot them so the client can replay them.
            var alliances = AllianceReplay.CollectAlliances();
            // Both collectors return empty arrays when the alliance behavior cannot be read, so
            // the packet always has both arrays.
            var callToWar = AllianceReplay.CollectCallToWarAgreements();
            // The ++ runs before the value is stored, so sequence numbers start at 1 and every
            // call uses a new one.
            return new KingdomFullSyncPacket
            {
                SequenceNumber = ++_sequenceNumber,
                Kingdoms = kEntries,
                Stances = stanceList.ToArray(),
                ClanMemberships = clanList.ToArray(),
                Alliances = alliances,
                CallToWarAgreements = callToWar
            };
        }

        /// <summary>
        /// Adds one entry for an unordered pair that is at war or still has tribute installments.
        /// Self pairs, null or empty ids and remote keys are rejected. The tribute figure is
        /// GetDailyTributeToPay(f1). On the client, a negative figure makes f2 the payer of its
        /// absolute value.
        /// </summary>
        private static void AddStanceSnapshotEntry(
            IFaction f1,
            IFaction f2,
            List<StanceEntry> stanceList,
            HashSet<string> stanceKeys)
        {
            if (f1 == null || f2 == null || f1 == f2)
                return;
            if (string.IsNullOrEmpty(f1.StringId) || string.IsNullOrEmpty(f2.StringId))
                return;
            if (Marriage.RemoteClanSync.IsRemoteKey(f1.StringId) || Marriage.RemoteClanSync.IsRemoteKey(f2.StringId))
                return;

            bool atWar = FactionManager.IsAtWarAgainstFaction(f1, f2);
            var stanceLink = f1.GetStanceWith(f2);
            int activeInstallments = stanceLink?.DailyTributeInstallments ?? 0;
            // Queried only while installments remain, so a pair with none always sends 0.
            int remainingTributePerDayFrom1To2 = activeInstallments > 0 && stanceLink != null
                ? stanceLink.GetDailyTributeToPay(f1)
                : 0;

            // Only war or active tribute stances are sent.
            if (!atWar && activeInstallments == 0)
                return;

            // The key does not depend on argument order: (k_b, k_a) and (k_a, k_b) both give
            // "k_a|k_b". The first entry added keeps its own Faction1/Faction2 order and tribute
            // direction.
            string pairKey = BuildNormalizedStancePairKey(f1.StringId, f2.StringId);
            if (!stanceKeys.Add(pairKey))
                return;

            stanceList.Add(new StanceEntry
            {
                Faction1StringId = f1.StringId,
                Faction2StringId = f2.StringId,
                IsAtWar = atWar,
                DailyTributeFrom1To2 = remainingTributePerDayFrom1To2,
                DailyTributeInstallments = activeInstallments
            });
        }

        /// <summary>
        /// Reads every stance link from the FactionManager's private container through the cached
        /// reflection handles. It returns an empty list when the campaign, field, method or result
        /// is missing, or when reflection throws. Items that are not StanceLink are skipped.
        /// </summary>
        private static List<StanceLink> GetExistingFactionManagerStances()
        {
            var result = new List<StanceLink>();
            try
            {
                EnsureReflectionCache();
                var factionManager = Campaign.Current?.FactionManager;
                var stances = factionManager == null ? null : _factionManagerStancesField?.GetValue(factionManager);
                if (stances == null) return result;

                if (!(_factionManagerGetStanceLinksMethod?.Invoke(stances, null) is IEnumerable enumerable))
                    return result;

                foreach (var item in enumerable)
                {
                    if (item is StanceLink stance) result.Add(stance);
                }
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Existing stance reflection skipped: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Joins the ordered pair with "|". For example, ("k_b", "k_a") becomes "k_a|k_b".
        /// </summary>
        private static string BuildNormalizedStancePairKey(string faction1Id, string faction2Id)
        {
            var normalized = NormalizeStancePair(faction1Id, faction2Id);
            return normalized.Item1 + "|" + normalized.Item2;
        }

        /// <summary>
        /// Orders two ids by ordinal comparison so a pair's identity does not depend on argument
        /// order; equal ids come back as given. It serves as a tuple key in ApplyStanceEntries and,
        /// once joined, as a string key.
        /// </summary>
        private static (string, string) NormalizeStancePair(string faction1Id, string faction2Id)
        {
            return string.CompareOrdinal(faction1Id, faction2Id) < 0
                ? (faction1Id, faction2Id)
                : (faction2Id, faction1Id);
        }

        /// <summary>
        /// Value1 and Value2 are the modes in which player wars are projected and repaired. Any
        /// other value, including the Value0 fallback, turns both off.
        /// </summary>
        private static bool IsPlayerWarProjectionRepairMode(global::Authority.ScopeKind mode)
        {
            return mode == global::Authority.ScopeKind.Value2 || mode == global::Authority.ScopeKind.Value1;
        }

        /// <summary>
        /// Host pass that keeps clients' projected player wars in step with the host. For each
        /// current war of the local player clan whose key is new, or for all of them when
        /// forceRefresh is set, it sends one full snapshot per pass and then a war projection, and
        /// remembers the key. Afterwards, keys of wars that ended are dropped, so a war that
        /// resumes counts as new again.
        /// </summary>
        private void RepairPlayerWarProjectionDrift(global::Authority.ScopeKind mode, bool forceRefresh, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (!IsPlayerWarProjectionRepairMode(mode)) return;

            var wars = GetCurrentLocalPlayerWars();
            var currentKeys = new HashSet<string>(StringComparer.Ordinal);
            bool broadcastedKingdomState = false;
            int projected = 0;

            foreach (var war in wars)
            {
                string key = BuildNormalizedStancePairKey(war.Faction1.StringId, war.Faction2.StringId);
                currentKeys.Add(key);

                if (!_knownPlayerWarProjectionKeys.Contains(key) || forceRefresh)
                {
                    // Sending the snapshot before the first projection means clients already hold
                    // the host's stance set when the war packet arrives. Later wars in the same
                    // pass share that single snapshot.
                    if (!broadcastedKingdomState)
                    {
                        BroadcastKingdomState();
                        broadcastedKingdomState = true;
                    }

                    BroadcastLocalPlayerWarProjectionIfNeeded(war.Faction1, war.Faction2, DeclareWarAction.DeclareWarDetail.Default);
                    _knownPlayerWarProjectionKeys.Add(key);
                    projected++;
                }
            }

            // Pruning after the loop keeps only keys of wars that still exist, so the set does not
            // grow with past wars.
            _knownPlayerWarProjectionKeys.RemoveWhere(key => !currentKeys.Contains(key));
            if (projected > 0)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][DRIFT] PlayerWarProjectionRepair reason={reason} " +
                          $"mode={mode} force={(forceRefresh ? 1 : 0)} projected={projected} totalWars={wars.Count}");
            }
        }

        /// <summary>
        /// Lists the local player clan's current wars as (player clan, target) pairs from two
        /// sources: stance links where one side is the local player, and every kingdom. Results are
        /// keyed by target StringId, so a target found in both sources appears once. They are
        /// sorted by target id ordinally, so repeated passes project in a stable order.
        /// </summary>
        private static List<PlayerWarPair> GetCurrentLocalPlayerWars()
        {
            var playerClan = Clan.PlayerClan;
            var result = new Dictionary<string, PlayerWarPair>(StringComparer.Ordinal);
            if (playerClan == null) return new List<PlayerWarPair>();

            foreach (var stance in GetExistingFactionManagerStances())
            {
                var faction1 = stance.Faction1;
                var faction2 = stance.Faction2;
                if (faction1 == null || faction2 == null || faction1 == faction2) continue;
                if (string.IsNullOrWhiteSpace(faction1.StringId) || string.IsNullOrWhiteSpace(faction2.StringId)) continue;
                // A link qualifies if either its own flag or FactionManager reports war.
                // AddLocalPlayerWarIfValid then checks for war between the player clan itself and
                // the target.
                if (!stance.IsAtWar && !FactionManager.IsAtWarAgainstFaction(faction1, faction2)) continue;

                IFaction target = null;
                if (IsLocalPlayerFaction(faction1))
                    target = faction2;
                else if (IsLocalPlayerFaction(faction2))
                    target = faction1;

                AddLocalPlayerWarIfValid(playerClan, target, result);
            }

            // Catches kingdoms at war with the player clan even when the stance-link list came
            // back empty.
            foreach (var kingdom in Kingdom.All)
                AddLocalPlayerWarIfValid(playerClan, kingdom, result);

            return result.Values.OrderBy(war => war.Faction2.StringId, StringComparer.Ordinal).ToList();
        }

        private static void AddLocalPlayerWarIfValid(
            IFaction playerFaction,
            IFaction target,
            Dictionary<string, PlayerWarPair> result)
        {
            // Rejects a missing target, the player clan itself, blank ids and remote keys, then
            // requires an actual war with the player clan. A later valid call for the same target
            // id overwrites the earlier pair.
            if (target == null || playerFaction == target) return;
            if (string.IsNullOrWhiteSpace(target.StringId)) return;
            if (Marriage.RemoteClanSync.IsRemoteKey(target.StringId)) return;
            if (!FactionManager.IsAtWarAgainstFaction(playerFaction, target)) return;

            result[target.StringId] = new PlayerWarPair(playerFaction, target);
        }

        /// <summary>
        /// Marks a war as already projected, so the next host tick does not send it again. It does
        /// nothing outside the repair modes, or when neither faction is the local player. The key
        /// uses the player clan id, matching the keys built from GetCurrentLocalPlayerWars.
        /// </summary>
        private void RememberPlayerWarProjection(IFaction faction1, IFaction faction2)
        {
            var playerClan = Clan.PlayerClan;
            if (playerClan == null) return;
            if (!IsPlayerWarProjectionRepairMode(ClanModeSyncBehavior.Instance?.CurrentMode ?? global::Authority.ScopeKind.Value0)) return;
            if (!TryResolveLocalPlayerWarTarget(faction1, faction2, out var target)) return;

            if (target == null || string.IsNullOrWhiteSpace(playerClan.StringId) || string.IsNullOrWhiteSpace(target.StringId))
                return;

            _knownPlayerWarProjectionKeys.Add(BuildNormalizedStancePairKey(playerClan.StringId, target.StringId));
        }

        /// <summary>
        /// Removes the war's key after a peace projection, so if the war returns it is projected
        /// again on the next tick. Unlike the remember path, it does not check the clan mode.
        /// </summary>
        private void ForgetPlayerWarProjection(IFaction faction1, IFaction faction2)
        {
            var playerClan = Clan.PlayerClan;
            if (playerClan == null) return;
            if (!TryResolveLocalPlayerWarTarget(faction1, faction2, out var target)) return;

            if (target == null || string.IsNullOrWhiteSpace(playerClan.StringId) || string.IsNullOrWhiteSpace(target.StringId))
                return;

            _knownPlayerWarProjectionKeys.Remove(BuildNormalizedStancePairKey(playerClan.StringId, target.StringId));
        }

        /// <summary>
        /// Returns the non-player side when one side is the local player, by reference or by the
        /// "player_faction" id; faction1 is tested first. Returns false if neither side is local,
        /// or if the other side is the player clan, has a blank id or is a remote key.
        /// </summary>
        private static bool TryResolveLocalPlayerWarTarget(IFaction faction1, IFaction faction2, out IFaction target)
        {
            target = null;
            if (Clan.PlayerClan == null) return false;

            if (IsLocalPlayerFaction(faction1))
                target = faction2;
            else if (IsLocalPlayerFaction(faction2))
                target = faction1;

            return target != null
                && Clan.PlayerClan != target
                && !string.IsNullOrWhiteSpace(target.StringId)
                && !Marriage.RemoteClanSync.IsRemoteKey(target.StringId);
        }

        // ── Client receive ───────────────────────────────────────────────────

        public void HandleKingdomFullSync(byte[] data)
        {
            // Client receive path for full snapshots. Example: applied 4 and pending 6. Packet 5
            // is dropped. Packet 7 arriving on the map clears 6 and is applied. Packet 7 arriving
            // during a battle replaces 6 in the pending slot.
            if (!CoopSession.IsClient) return;
            try
            {
                var pkt = PacketSerializer.DeserializeKingdomFullSync(data);

                // Drop stale or duplicate syncs. Each host sync supersedes all earlier
                // ones in the same session, so out-of-order delivery must not be allowed
                // to revert state.
                if (pkt.SequenceNumber <= _lastAppliedSequence)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Drop full sync stale: " +
                              $"seq={pkt.SequenceNumber} appliedSeq={_lastAppliedSequence}");
                    return;
                }

                // Without this check, an older packet could replace a newer one waiting in the
                // slot.
                if (_pendingFullSync.HasValue)
                {
                    uint pendingSequence = _pendingFullSync.Value.SequenceNumber;
                    if (pkt.SequenceNumber <= pendingSequence)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Drop full sync stale: " +
                                  $"seq={pkt.SequenceNumber} pendingSeq={pendingSequence}");
                        return;
                    }
                }

                var playerEntry = TryGetPlayerClanEntry(pkt);
                if (playerEntry.HasValue)
                {
                    var entry = playerEntry.Value;
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] RecvFullSync " +
                              $"seq={pkt.SequenceNumber} clan={entry.ClanStringId} " +
                              $"renown={entry.Renown:F3} tier={entry.Tier} " +
                              $"strength={entry.CurrentTotalStrength:F1} influence={entry.Influence:F1} " +
                              $"kingdom={(string.IsNullOrEmpty(entry.KingdomStringId) ? "none" : entry.KingdomStringId)} " +
                              $"merc={(entry.IsUnderMercenaryService ? 1 : 0)}");
                }

                // Deferral happens before the slot is cleared, so the new packet simply replaces
                // whatever was waiting.
                if (!CanApplyClientFullSyncNow(out string mapReason))
                {
                    QueuePendingFullSync(pkt, mapReason);
                    return;
                }
                if (ShouldDeferClientFullSyncForClanMode(pkt, out string clanModeReason))
                {
                    QueuePendingFullSync(pkt, clanModeReason);
                    return;
                }

                if (_pendingFullSync.HasValue)
                {
                    uint pendingSequence = _pendingFullSync.Value.SequenceNumber;
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Drop deferred full sync stale: " +
                              $"seq={pendingSequence} supersededBy={pkt.SequenceNumber}");
                    ClearPendingFullSync();
                }
                ApplyReceivedKingdomFullSync(pkt);
            }
            catch (Exception ex) { global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] HandleKingdomFullSync error: {ex.Message}"); }
        }

        /// <summary>
        /// Used by the event listeners: host only, and skipped while any
        /// RunWithHostEventBroadcastSuppressed scope is active. A caller making several changes can
        /// then broadcast once at the end.
        /// </summary>
        private void QueueOrBroadcastKingdomState()
        {
            if (!CoopSession.IsHost) return;
            if (_hostEventBroadcastSuppressionDepth > 0) return;
            BroadcastKingdomState();
        }

        /// <summary>
        /// Last gate before writing. It rechecks staleness, because a pending packet may have been
        /// overtaken. The sequence is recorded only after ApplyKingdomFullSync returns, so a throw
        /// leaves it unchanged.
        /// </summary>
        private void ApplyReceivedKingdomFullSync(KingdomFullSyncPacket pkt)
        {
            if (pkt.SequenceNumber <= _lastAppliedSequence)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Skip apply stale full sync: " +
                          $"seq={pkt.SequenceNumber} appliedSeq={_lastAppliedSequence}");
                return;
            }

            ApplyKingdomFullSync(pkt);
            _lastAppliedSequence = pkt.SequenceNumber;
        }

        /// <summary>
        /// Stores the packet and reason in the single pending slot and logs whether an older packet
        /// was replaced. Callers have already checked that the new packet is newer.
        /// </summary>
        private void QueuePendingFullSync(KingdomFullSyncPacket pkt, string reason)
        {
            uint previousSeq = _pendingFullSync?.SequenceNumber ?? 0;
            bool replaced = _pendingFullSync.HasValue;
            _pendingFullSync = pkt;
            _pendingFullSyncReason = reason;
            if (replaced)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Deferred full sync replaced: " +
                          $"oldSeq={previousSeq} newSeq={pkt.SequenceNumber} reason={reason}");
            }
            else
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Deferred full sync: seq={pkt.SequenceNumber} reason={reason}");
            }
        }

        private void ClearPendingFullSync()
        {
            _pendingFullSync = null;
            _pendingFullSyncReason = "";
        }

        /// <summary>
        /// Defers when Marriage.MarriageRuleChecks.IsLevelPending says so, given the current mode
        /// (Value0 if unknown) and whether the packet has an entry for the local player clan.
        /// </summary>
        private static bool ShouldDeferClientFullSyncForClanMode(
            KingdomFullSyncPacket pkt,
            out string reason)
        {
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? global::Authority.ScopeKind.Value0;
            bool hasPlayerClanEntry = TryGetPlayerClanEntry(pkt).HasValue;
            if (Marriage.MarriageRuleChecks.IsLevelPending(mode, hasPlayerClanEntry))
            {
                reason = "clan-mode-unknown-player-clan";
                return true;
            }

            reason = "";
            return false;
        }

        /// <summary>
        /// Decides whether a snapshot may be written now. Checks run in order, each with its own
        /// reason: campaign present, map scene present, active state present, not loading, is a
        /// MapState, no mission, no player map event, no player encounter. Only when all pass is
        /// the reason "map-safe".
        /// </summary>
        private static bool CanApplyClientFullSyncNow(out string reason)
        {
            var campaign = Campaign.Current;
            if (campaign == null)
            {
                reason = "campaign-null";
                return false;
            }

            if (campaign.MapSceneWrapper == null)
            {
                reason = "map-scene-null";
                return false;
            }

            var state = GameStateManager.Current?.ActiveState;
            if (state == null)
            {
                reason = "active-state-null";
                return false;
            }

            // Tested before the MapState check, so loading screens report a "loading:" reason
            // rather than the generic "state:" one.
            if (IsLoadingState(state))
            {
                reason = "loading:" + state.GetType().Name;
                return false;
            }

            if (!(state is MapState))
            {
                reason = "state:" + state.GetType().Name;
                return false;
            }

            if (Mission.Current != null)
            {
                reason = "mission-current";
                return false;
            }

            if (MapEvent.PlayerMapEvent != null)
            {
                reason = "player-map-event";
                return false;
            }

            if (PlayerEncounter.Current != null)
            {
                reason = "player-encounter";
                return false;
            }

            reason = "map-safe";
            return true;
        }

        /// <summary>
        /// GameLoadingState is matched by type. PreloadState is matched by its simple type name, so
        /// any state class with that name counts as loading.
        /// </summary>
        private static bool IsLoadingState(GameState state)
        {
            if (state is GameLoadingState) return true;

            // PreloadState also counts as loading.
            return state.GetType().Name == "PreloadState";
        }

        // ── Apply ────────────────────────────────────────────────────────────

        private static void ApplyKingdomFullSync(KingdomFullSyncPacket pkt)
        {
            // Writes a snapshot in a fixed order: kingdom entries, stances, clan memberships,
            // ruling-clan repair, then alliances. A null section is skipped. Memberships come
            // before the repair, so the repair sees the host's clan-to-kingdom assignment. The map
            // refresh and the settlement-owner replay run only if no step threw.
            IsApplyingSync = true;
            int calls = 0;
            int stanceChanges = 0;
            int clanChanges = 0;
            int alliancesApplied = 0;
            int callToWarApplied = 0;
            int rulingClanRepairs = 0;

            try
            {
                // 1) Kingdom entries
                if (pkt.Kingdoms != null)
                    calls += ApplyKingdomEntries(pkt.Kingdoms);

                // 2) Stances
                if (pkt.Stances != null)
                    stanceChanges = ApplyStanceEntries(pkt.Stances);

                // 3) Clan memberships
                if (pkt.ClanMemberships != null)
                    clanChanges = ApplyClanMemberships(pkt.ClanMemberships);

                // Gives any kingdom whose ruling clan is missing or leaderless a replacement from
                // its now-current member clans.
                rulingClanRepairs = RepairMissingRulingClans("client-full-sync");

                // Alliances/CallToWar can reference kingdoms in the same packet.
                alliancesApplied = AllianceReplay.ReplayAgreements(
                    pkt.Alliances,
                    pkt.CallToWarAgreements,
                    out callToWarApplied);

            }
            finally
            {
                // Always reset to false, whatever it was before this method started.
                IsApplyingSync = false;
            }

            // Runs after the guard is released and only when every apply step finished.
            RefreshMapVisuals();
            // Lets TownSyncBehavior replay settlement owner changes it held back, now that
            // kingdoms and clans match the host.
            TownSyncBehavior.Instance?.ReplayPendingSettlementOwnerChanges("kingdom-full-sync");
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] Applied: {calls} kingdoms changed, " +
                      $"{stanceChanges} stances changed, {clanChanges} clan memberships changed, " +
                      $"{rulingClanRepairs} ruling-clan repairs, " +
                      $"{alliancesApplied} alliances applied, {callToWarApplied} call-to-war applied");
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] FullSyncSummary kingdoms={pkt.Kingdoms?.Length ?? 0} " +
                      $"stances={pkt.Stances?.Length ?? 0} clans={pkt.ClanMemberships?.Length ?? 0} " +
                      $"alliances={pkt.Alliances?.Length ?? 0} callToWar={pkt.CallToWarAgreements?.Length ?? 0}");
        }

        /// <summary>
        /// Marks every settlement party and mobile party visual as dirty so they are redrawn. It
        /// then asks the nameplate bridge patch to refresh live nameplates, and logs the count it
        /// returns only when that count is positive.
        /// </summary>
        private static void RefreshMapVisuals()
        {
            foreach (var settlement in Settlement.All)
            {
                settlement.Party?.SetVisualAsDirty();
            }

            if (Campaign.Current != null)
            {
                foreach (var mobileParty in Campaign.Current.MobileParties)
                {
                    mobileParty.Party?.SetVisualAsDirty();
                }
            }

            int refreshed = BannerlordTogether.Patches.SettlementNameplateRefreshBridgePatch.RefreshLiveInstances();
            if (refreshed > 0)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] DirectSettlementNameplateRefresh instances={refreshed}");
            }
        }

        /// <summary>
        /// Writes kingdom-level fields from the snapshot and returns how many individual field
        /// writes it made. Unknown kingdoms and unknown ruling clans are counted and sampled, up to
        /// five each, into one summary line instead of failing the packet.
        /// </summary>
        private static int ApplyKingdomEntries(KingdomEntry[] entries)
        {
            int changes = 0;
            int missingKingdomRefs = 0;
            int missingRulingClanRefs = 0;
            var missingKingdomSamples = new List<string>();
            var missingRulingClanSamples = new List<string>();
            EnsureReflectionCache();

            foreach (var entry in entries)
            {
                var kingdom = Kingdom.All.FirstOrDefault(k => k.StringId == entry.StringId);
                if (kingdom == null)
                {
                    missingKingdomRefs++;
                    AddCappedSample(missingKingdomSamples, entry.StringId);
                    continue;
                }

                if (entry.IsEliminated && !kingdom.IsEliminated)
                {
                    // Elimination is written to the private _isEliminated field, while the
                    // opposite direction uses the public ReactivateKingdom call.
                    _isEliminatedField?.SetValue(kingdom, true);
                    changes++;
                }
                else if (!entry.IsEliminated && kingdom.IsEliminated)
                {
                    kingdom.ReactivateKingdom();
                    changes++;
                }

                // An empty ruling clan id leaves the local ruling clan untouched.
                if (!string.IsNullOrEmpty(entry.RulingClanStringId))
                {
                    var rulingClan = Clan.All.FirstOrDefault(c =>
                        c.StringId == entry.RulingClanStringId);
                    if (rulingClan != null && kingdom.RulingClan != rulingClan)
                    {
                        kingdom.RulingClan = rulingClan;
                        changes++;
                    }
                    else if (rulingClan == null)
                    {
                        missingRulingClanRefs++;
                        AddCappedSample(missingRulingClanSamples,
                            kingdom.StringId + "->" + entry.RulingClanStringId);
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] MissingRulingClanReference " +
                                  $"kingdom={kingdom.StringId} rulingClan={entry.RulingClanStringId}");
                    }
                }

                // A null list leaves policies alone, while an empty list removes every active
                // policy. Example: wanted {p1, p3} with active {p1, p2} removes p2 and adds p3,
                // for 2 changes.
                if (entry.PolicyStringIds != null)
                {
                    var wantedPolicies = new HashSet<string>(entry.PolicyStringIds);
                    // ToArray snapshots the policy collection before the loop adds or removes
                    // policies.
                    foreach (var policy in PolicyObject.All.ToArray())
                    {
                        bool shouldBeActive = wantedPolicies.Contains(policy.StringId);
                        bool isActive = kingdom.ActivePolicies.Contains(policy);
                        if (shouldBeActive && !isActive)
                        {
                            kingdom.AddPolicy(policy);
                            changes++;
                        }
                        else if (!shouldBeActive && isActive)
                        {
                            kingdom.RemovePolicy(policy);
                            changes++;
                        }
                    }
                }

                // The three wallets are compared for exact equality, and each mismatch counts as
                // one change.
                if (kingdom.TributeWallet != entry.TributeWallet)
                {
                    kingdom.TributeWallet = entry.TributeWallet;
                    changes++;
                }
                if (kingdom.KingdomBudgetWallet != entry.KingdomBudgetWallet)
                {
                    kingdom.KingdomBudgetWallet = entry.KingdomBudgetWallet;
                    changes++;
                }
                if (kingdom.CallToWarWallet != entry.CallToWarWallet)
                {
                    kingdom.CallToWarWallet = entry.CallToWarWallet;
                    changes++;
                }
            }

            if (missingKingdomRefs > 0 || missingRulingClanRefs > 0)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] MissingKingdomEntryReferences " +
                          $"missingKingdoms={missingKingdomRefs} missingKingdomSamples={string.Join(",", missingKingdomSamples)} " +
                          $"missingRulingClans={missingRulingClanRefs} missingRulingClanSamples={string.Join(",", missingRulingClanSamples)}");
            }

            return changes;
        }

        /// <summary>
        /// Applies the host's stances and returns the number of stance and tribute changes. Entries
        /// are applied one by one. Then any kingdom pair at war locally but not applied from the
        /// packet is set neutral. So is any other at-war link with a non-kingdom side, unless it
        /// involves the player faction or a remote key in Value1, or the siege behavior keeps it.
        /// </summary>
        private static int ApplyStanceEntries(StanceEntry[] entries)
        {
            int changes = 0;
            // Keys come from NormalizeStancePair, so a packet entry (a, b) also covers a local
            // link stored as (b, a).
            var appliedPairs = new HashSet<(string, string)>();
            // In Separate mode, stances involving the player faction or remote
            // clans are left as they are locally.
            bool suppressPlayerFaction = ClanModeSyncBehavior.Instance?.CurrentMode == global::Authority.ScopeKind.Value1;

            foreach (var entry in entries)
            {
                // In Value1, these entries are skipped entirely and are not added to appliedPairs.
                if (suppressPlayerFaction
                    && (entry.Faction1StringId == "player_faction"
                        || entry.Faction2StringId == "player_faction"
                        || Marriage.RemoteClanSync.IsRemoteKey(entry.Faction1StringId)
                        || Marriage.RemoteClanSync.IsRemoteKey(entry.Faction2StringId)))
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] SkipPlayerFaction mode=Separate " +
                              $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} atWar={entry.IsAtWar}");
                    continue;
                }

                var f1 = FindFactionById(entry.Faction1StringId);
                var f2 = FindFactionById(entry.Faction2StringId);

                if (f1 != null && f2 != null && f1 != f2)
                {
                    // When SiegeSyncBehavior asks to keep the client's current stance for this
                    // pair, neither war nor tribute is written, and the pair is not marked as
                    // applied.
                    if (SiegeSyncBehavior.Instance?.ShouldPreserveClientMergedAttackerSiegeStance(
                            f1, f2, out string preserveReason) == true)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] PreserveMergedSiegeStance reason={preserveReason} " +
                                  $"f1={f1.StringId} f2={f2.StringId} atWar={entry.IsAtWar}");
                    }
                    else
                    {
                        bool vanillaWar = FactionManager.IsAtWarAgainstFaction(f1, f2);
                        if (entry.IsAtWar && !vanillaWar)
                        {
                            FactionManager.DeclareWar(f1, f2);
                            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] DeclareWar applied: {f1.StringId} vs {f2.StringId}");
                            changes++;
                        }
                        else if (!entry.IsAtWar && vanillaWar)
                        {
                            FactionManager.SetNeutral(f1, f2);
                            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] SetNeutral applied: {f1.StringId} vs {f2.StringId}");
                            changes++;
                        }

                        // Tribute is rewritten only when the installments or the per-day figure
                        // differ from the local link. Direction: a DailyTributeFrom1To2 of 40
                        // makes f1 pay 40, and -40 makes f2 pay 40 per day.
                        if (entry.DailyTributeInstallments > 0)
                        {
                            var stanceLink = f1.GetStanceWith(f2);
                            if (stanceLink != null)
                            {
                                int vanillaInstallments = stanceLink.DailyTributeInstallments;
                                int vanillaTributePerDayFrom1To2 = vanillaInstallments > 0
                                    ? stanceLink.GetDailyTributeToPay(f1)
                                    : 0;

                                if (vanillaInstallments != entry.DailyTributeInstallments
                                    || vanillaTributePerDayFrom1To2 != entry.DailyTributeFrom1To2)
                                {
                                    var tributeFaction = entry.DailyTributeFrom1To2 >= 0 ? f1 : f2;
                                    stanceLink.SetDailyTributePaid(
                                        tributeFaction,
                                        Math.Abs(entry.DailyTributeFrom1To2),
                                        entry.DailyTributeInstallments);
                                    changes++;
                                }
                            }
                        }
                        else
                        {
                            // An entry without installments clears local tribute by setting 0 paid
                            // over 0 installments, with f1 as payer.
                            var stanceLink = f1.GetStanceWith(f2);
                            if (stanceLink != null && stanceLink.DailyTributeInstallments > 0)
                            {
                                stanceLink.SetDailyTributePaid(f1, 0, 0);
                                changes++;
                            }
                        }

                        // Only pairs actually processed are recorded, and these are exempt from
                        // the peace enforcement below.
                        appliedPairs.Add(NormalizeStancePair(entry.Faction1StringId, entry.Faction2StringId));
                    }
                }
            }

            // Enforce explicit peace for any known kingdom pair missing from the
            // host's authoritative stance set.
            var peaceCandidateKingdoms = Kingdom.All.ToList();
            // Uses the same i<j scheme as the host snapshot, which includes every non-remote
            // kingdom pair at war. A local kingdom war with no applied entry is treated as stale,
            // which can also undo a client war preview the host did not confirm.
            for (int i = 0; i < peaceCandidateKingdoms.Count; i++)
            {
                for (int j = i + 1; j < peaceCandidateKingdoms.Count; j++)
                {
                    if (!FactionManager.IsAtWarAgainstFaction(peaceCandidateKingdoms[i], peaceCandidateKingdoms[j]))
                        continue;

                    var key = NormalizeStancePair(
                        peaceCandidateKingdoms[i].StringId,
                        peaceCandidateKingdoms[j].StringId);
                    if (appliedPairs.Contains(key))
                        continue;

                    FactionManager.SetNeutral(peaceCandidateKingdoms[i], peaceCandidateKingdoms[j]);
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] SetNeutral (stale war cleared): " +
                              $"{peaceCandidateKingdoms[i].StringId} vs {peaceCandidateKingdoms[j].StringId}");
                    changes++;
                }
            }

            // Enforce explicit peace for other existing stance links (those with at
            // least one non-kingdom faction) that the host did not mention.
            foreach (var stanceLink in GetExistingFactionManagerStances().ToList())
            {
                // Kingdom-to-kingdom links were handled by the loop above, so this pass covers
                // only pairs with at least one non-kingdom side.
                var faction1 = stanceLink.Faction1;
                var faction2 = stanceLink.Faction2;
                if (faction1 == null || faction2 == null || faction1 == faction2)
                    continue;
                if (string.IsNullOrEmpty(faction1.StringId) || string.IsNullOrEmpty(faction2.StringId))
                    continue;
                if (faction1.IsKingdomFaction && faction2.IsKingdomFaction)
                    continue;
                if (!FactionManager.IsAtWarAgainstFaction(faction1, faction2))
                    continue;
                if (suppressPlayerFaction
                    && (faction1.StringId == "player_faction"
                        || faction2.StringId == "player_faction"
                        || Marriage.RemoteClanSync.IsRemoteKey(faction1.StringId)
                        || Marriage.RemoteClanSync.IsRemoteKey(faction2.StringId)))
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] PreservePlayerFactionWar mode=Separate " +
                              $"f1={faction1.StringId} f2={faction2.StringId}");
                    continue;
                }
                if (SiegeSyncBehavior.Instance?.ShouldPreserveClientMergedAttackerSiegeStance(
                        faction1, faction2, out string preserveReason) == true)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] PreserveMergedSiegeStance reason={preserveReason} " +
                              $"f1={faction1.StringId} f2={faction2.StringId}");
                    continue;
                }

                var normalized = NormalizeStancePair(faction1.StringId, faction2.StringId);
                if (appliedPairs.Contains(normalized))
                    continue;

                FactionManager.SetNeutral(faction1, faction2);
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][STANCE] SetNeutral (stale faction war cleared): " +
                          $"{faction1.StringId} vs {faction2.StringId}");
                changes++;
            }

            return changes;
        }
        
        /// <summary>
        /// Writes each clan's kingdom, renown, tier, strength, influence, mercenary award and
        /// mercenary flag, and returns the change count. Remote-key clans are skipped. Unknown clan
        /// ids are counted and sampled, with rebel-named ones tallied separately. For the local
        /// player clan, every field is skipped when Marriage.MarriageRuleChecks.IsUnset is true for
        /// the current mode.
        /// </summary>
        private static int ApplyClanMemberships(ClanKingdomEntry[] entries)
        {
            int changes = 0;
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? global::Authority.ScopeKind.Value0;
            bool suppressPlayerClan = Marriage.MarriageRuleChecks.IsUnset(mode);
            int missingClanRefs = 0;
            int missingRebelClanRefs = 0;
            var missingClanSamples = new List<string>();
            var missingRebelClanSamples = new List<string>();
            foreach (var entry in entries)
            {
                if (Marriage.RemoteClanSync.IsRemoteKey(entry.ClanStringId))
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] SkipSyntheticRemoteClan " +
                              $"clan={entry.ClanStringId}");
                    continue;
                }
                var clan = Clan.All.FirstOrDefault(c =>
                    c.StringId == entry.ClanStringId);
                if (clan == null)
                {
                    missingClanRefs++;
                    AddCappedSample(missingClanSamples, entry.ClanStringId);
                    if (global::Authority.SettlementOwnershipRules.IsRebelClanName(entry.ClanStringId))
                    {
                        missingRebelClanRefs++;
                        AddCappedSample(missingRebelClanSamples, entry.ClanStringId);
                    }
                    continue;
                }

                bool isPlayerClan = clan == Clan.PlayerClan;
                bool skipPlayerClanFields = isPlayerClan && suppressPlayerClan;
                float beforeRenown = clan.Renown;
                int beforeTier = clan.Tier;
                float beforeStrength = clan.CurrentTotalStrength;
                float beforeInfluence = clan.Influence;
                string beforeKingdom = clan.Kingdom?.StringId ?? "";
                bool beforeMercenary = clan.IsUnderMercenaryService;
                int beforeMercenaryAward = clan.MercenaryAwardMultiplier;

                var kingdom = string.IsNullOrEmpty(entry.KingdomStringId) ? null
                    : Kingdom.All.FirstOrDefault(k => k.StringId == entry.KingdomStringId);

                // Assigned through the Kingdom setter rather than a ChangeKingdomAction. A clan
                // whose target kingdom id is unknown here ends with no kingdom.
                if (clan.Kingdom != kingdom && !skipPlayerClanFields)
                {
                    // Direct assignment, without the vanilla kingdom-change side effects.
                    clan.Kingdom = kingdom;
                    changes++;
                }

                // Tolerances avoid churn from float noise. Renown 100.004 against 100.0 is left
                // alone because the gap is below 0.01. Strength 250.3 against 250.0 is left alone
                // because it is below 0.5. Influence 13.0 against 12.0 is overwritten.
                if (Math.Abs(clan.Renown - entry.Renown) > 0.01f && !skipPlayerClanFields)
                {
                    clan.Renown = entry.Renown;
                    changes++;
                }

                if (clan.Tier != entry.Tier && !skipPlayerClanFields)
                {
                    // Tier is written to the private _tier field directly, not derived from the
                    // new renown.
                    _clanTierField?.SetValue(clan, entry.Tier);
                    changes++;
                }

                if (Math.Abs(clan.CurrentTotalStrength - entry.CurrentTotalStrength) > 0.5f
                    && !skipPlayerClanFields)
                {
                    _clanCurrentStrengthField?.SetValue(clan, entry.CurrentTotalStrength);
                    changes++;
                }

                if (Math.Abs(clan.Influence - entry.Influence) > 0.5f && !skipPlayerClanFields)
                {
                    clan.Influence = entry.Influence;
                    changes++;
                }

                if (clan.MercenaryAwardMultiplier != entry.MercenaryAwardMultiplier && !skipPlayerClanFields)
                {
                    clan.MercenaryAwardMultiplier = entry.MercenaryAwardMultiplier;
                    changes++;
                }

                // The player clan goes through StartMercenaryService and EndMercenaryService.
                // Other clans have the backing field written directly, handled in the branch
                // below.
                if (isPlayerClan && !skipPlayerClanFields && clan.IsUnderMercenaryService != entry.IsUnderMercenaryService)
                {
                    if (entry.IsUnderMercenaryService)
                        clan.StartMercenaryService();
                    else
                        clan.EndMercenaryService(false);
                    changes++;
                }
                else if (!isPlayerClan && clan.IsUnderMercenaryService != entry.IsUnderMercenaryService)
                {
                    // Non-player clans: write the mercenary flag directly.
                    _clanIsUnderMercenaryServiceField?.SetValue(clan, entry.IsUnderMercenaryService);
                    // Reads the flag back after the write; the change is counted and logged only
                    // if the value now matches the entry.
                    if (clan.IsUnderMercenaryService == entry.IsUnderMercenaryService)
                    {
                        changes++;
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM] ApplyAiMercenaryState clan={clan.StringId} kingdom={clan.Kingdom?.StringId ?? "none"} " +
                                  $"before={(beforeMercenary ? 1 : 0)} after={(clan.IsUnderMercenaryService ? 1 : 0)} " +
                                  $"minor={(clan.IsMinorFaction ? 1 : 0)} award={clan.MercenaryAwardMultiplier}");
                    }
                }

                // Minor factions get an extra log line when their kingdom, mercenary flag or award
                // changed, compared with the values captured before the writes.
                if (!isPlayerClan && clan.IsMinorFaction)
                {
                    bool membershipChanged = beforeKingdom != (clan.Kingdom?.StringId ?? "");
                    bool mercenaryChanged = beforeMercenary != clan.IsUnderMercenaryService
                        || beforeMercenaryAward != clan.MercenaryAwardMultiplier;
                    if (membershipChanged || mercenaryChanged)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] ApplyMinorMercenaryFullSync clan={clan.StringId} " +
                                  $"kingdom={(string.IsNullOrEmpty(beforeKingdom) ? "none" : beforeKingdom)}->{clan.Kingdom?.StringId ?? "none"} " +
                                  $"merc={(beforeMercenary ? 1 : 0)}->{(clan.IsUnderMercenaryService ? 1 : 0)} " +
                                  $"award={beforeMercenaryAward}->{clan.MercenaryAwardMultiplier}");
                    }
                }

                // For the player clan, a skip is always logged with local and remote values. The
                // before/after line appears only when some field moved by more than the tolerances
                // used above.
                if (isPlayerClan)
                {
                    if (skipPlayerClanFields)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] SkipPlayerClan mode={mode} " +
                                  $"localRenown={clan.Renown:F3} remoteRenown={entry.Renown:F3} " +
                                  $"localTier={clan.Tier} remoteTier={entry.Tier} " +
                                  $"localInfluence={clan.Influence:F1} remoteInfluence={entry.Influence:F1}");
                    }

                    if (beforeKingdom != (clan.Kingdom?.StringId ?? "") ||
                        Math.Abs(beforeRenown - clan.Renown) > 0.01f ||
                        beforeTier != clan.Tier ||
                        Math.Abs(beforeStrength - clan.CurrentTotalStrength) > 0.5f ||
                        Math.Abs(beforeInfluence - clan.Influence) > 0.5f ||
                        beforeMercenary != clan.IsUnderMercenaryService)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] ApplyFullSync " +
                                  $"beforeRenown={beforeRenown:F3} afterRenown={clan.Renown:F3} " +
                                  $"beforeTier={beforeTier} afterTier={clan.Tier} " +
                                  $"beforeStrength={beforeStrength:F1} afterStrength={clan.CurrentTotalStrength:F1} " +
                                  $"beforeInfluence={beforeInfluence:F1} afterInfluence={clan.Influence:F1} " +
                                  $"beforeKingdom={(string.IsNullOrEmpty(beforeKingdom) ? "none" : beforeKingdom)} " +
                                  $"afterKingdom={clan.Kingdom?.StringId ?? "none"} " +
                                  $"beforeMerc={(beforeMercenary ? 1 : 0)} afterMerc={(clan.IsUnderMercenaryService ? 1 : 0)}");
                    }
                }
            }

            if (missingClanRefs > 0)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] MissingClanMembershipReferences " +
                          $"missingClans={missingClanRefs} missingClanSamples={string.Join(",", missingClanSamples)} " +
                          $"missingRebelClans={missingRebelClanRefs} missingRebelClanSamples={string.Join(",", missingRebelClanSamples)}");
            }
            return changes;
        }

        /// <summary>
        /// Keeps up to five distinct samples; an empty value becomes "none" and repeats are
        /// ignored. For example, adding a, b, a, c gives [a, b, c].
        /// </summary>
        private static void AddCappedSample(List<string> samples, string value)
        {
            if (samples.Count >= 5) return;
            if (string.IsNullOrEmpty(value)) value = "none";
            if (!samples.Contains(value)) samples.Add(value);
        }

        /// <summary>
        /// Runs TryRepairMissingRulingClan over a copy of Kingdom.All and returns how many kingdoms
        /// received a new ruling clan.
        /// </summary>
        private static int RepairMissingRulingClans(string source)
        {
            int repaired = 0;
            foreach (var kingdom in Kingdom.All.ToArray())
            {
                if (TryRepairMissingRulingClan(kingdom, source))
                    repaired++;
            }
            return repaired;
        }

        /// <summary>
        /// Acts only on live kingdoms whose ruling clan is null or has no leader, and only if a
        /// candidate with a leader exists. Otherwise nothing changes and it returns false.
        /// </summary>
        private static bool TryRepairMissingRulingClan(Kingdom kingdom, string source)
        {
            if (kingdom == null || kingdom.IsEliminated)
                return false;
            if (kingdom.RulingClan?.Leader != null)
                return false;

            Clan replacement = FindRulingClanRepairCandidate(kingdom);
            if (replacement?.Leader == null)
                return false;

            var before = kingdom.RulingClan?.StringId ?? "";
            kingdom.RulingClan = replacement;
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][CLANSTATE] RepairedMissingRulingClan source={source} " +
                      $"kingdom={kingdom.StringId} before={(string.IsNullOrEmpty(before) ? "none" : before)} " +
                      $"after={replacement.StringId} leader={replacement.Leader.StringId}");
            return true;
        }

        /// <summary>
        /// Prefers the local player clan when it belongs to the kingdom and has a leader. Otherwise
        /// it picks the highest-tier member clan that has a leader, is not eliminated and has no
        /// remote key, breaking ties by ordinal StringId. Example: tier 4 "c2", tier 4 "c1" and
        /// tier 3 "c0" pick "c1".
        /// </summary>
        private static Clan FindRulingClanRepairCandidate(Kingdom kingdom)
        {
            var player = Clan.PlayerClan;
            if (player?.Kingdom == kingdom && player.Leader != null)
                return player;

            return Clan.All
                .Where(c => c != null
                         && c.Kingdom == kingdom
                         && c.Leader != null
                         && !c.IsEliminated
                         && !Marriage.RemoteClanSync.IsRemoteKey(c.StringId))
                .OrderByDescending(c => c.Tier)
                .ThenBy(c => c.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        // ── Shared helpers ───────────────────────────────────────────────────

        private static void EnsureReflectionCache()
        {
            // Each member is looked up only while its cache entry is null. A failed lookup stays
            // null and is tried again on the next call.
            if (_isEliminatedField == null)
                _isEliminatedField = typeof(Kingdom).GetField("_isEliminated",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            if (_clanTierField == null)
                _clanTierField = typeof(Clan).GetField("_tier",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            if (_clanCurrentStrengthField == null)
                _clanCurrentStrengthField = typeof(Clan).GetField("<CurrentTotalStrength>k__BackingField",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            if (_clanIsUnderMercenaryServiceField == null)
                _clanIsUnderMercenaryServiceField = typeof(Clan).GetField("<IsUnderMercenaryService>k__BackingField",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            if (_factionManagerStancesField == null)
                _factionManagerStancesField = typeof(FactionManager).GetField("_stances",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            // Depends on the stances field: if that field was not found, this handle stays null as
            // well.
            if (_factionManagerGetStanceLinksMethod == null)
                _factionManagerGetStanceLinksMethod = _factionManagerStancesField?.FieldType.GetMethod(
                    "GetStanceLinks",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (_declareWarApplyInternalMethod == null)
                _declareWarApplyInternalMethod = AccessTools.Method(typeof(DeclareWarAction), "ApplyInternal",
                    new Type[] { typeof(IFaction), typeof(IFaction), typeof(DeclareWarAction.DeclareWarDetail) });
            if (_makePeaceApplyInternalMethod == null)
                _makePeaceApplyInternalMethod = AccessTools.Method(typeof(MakePeaceAction), "ApplyInternal",
                    new Type[] { typeof(IFaction), typeof(IFaction), typeof(int), typeof(int), typeof(MakePeaceAction.MakePeaceDetail) });
        }

        /// <summary>
        /// Raises the renown depth around the action. The decrement is guarded by &gt; 0, so a
        /// ResetRuntimeState that zeroed the counter mid-action cannot drive it negative.
        /// </summary>
        internal static void RunWithPlayerClanRenownSyncGuard(Action action)
        {
            _playerClanRenownSyncDepth++;
            try { action(); }
            finally { if (_playerClanRenownSyncDepth > 0) _playerClanRenownSyncDepth--; }
        }

        /// <summary>
        /// Same pattern as the renown guard, for the influence depth.
        /// </summary>
        internal static void RunWithPlayerClanInfluenceSyncGuard(Action action)
        {
            _playerClanInfluenceSyncDepth++;
            try { action(); }
            finally { if (_playerClanInfluenceSyncDepth > 0) _playerClanInfluenceSyncDepth--; }
        }

        /// <summary>
        /// Same depth pattern for the suppression read by QueueOrBroadcastKingdomState. Nested
        /// scopes keep suppression on until the outermost one ends.
        /// </summary>
        internal static void RunWithHostEventBroadcastSuppressed(Action action)
        {
            _hostEventBroadcastSuppressionDepth++;
            try { action(); }
            finally { if (_hostEventBroadcastSuppressionDepth > 0) _hostEventBroadcastSuppressionDepth--; }
        }

        /// <summary>
        /// "player_faction" maps to the local player clan when there is one; otherwise it falls
        /// through to the searches. Kingdoms are searched before clans, so an id shared by both
        /// resolves to the kingdom. Unknown ids return null.
        /// </summary>
        internal static IFaction FindFactionById(string stringId)
        {
            if (string.Equals(stringId, "player_faction", StringComparison.Ordinal)
                && Clan.PlayerClan != null)
                return Clan.PlayerClan;

            return (IFaction)Kingdom.All.FirstOrDefault(k => k.StringId == stringId)
                ?? (IFaction)Clan.All.FirstOrDefault(c => c.StringId == stringId);
        }

        /// <summary>
        /// Host-only equivalent of DeclareWarAction.Apply / ApplyInternal.
        /// Goes through ApplyInternal directly (reflection).
        /// </summary>
        internal static bool TryApplyForwardedWarAction(
            IFaction faction1,
            IFaction faction2,
            DeclareWarAction.DeclareWarDetail detail,
            string source)
        {
            // Refuses when the pair is already at war, returning false so the caller skips its
            // broadcast. On success it refreshes map visuals and leaves broadcasting to the
            // caller. Invocation errors are unwrapped with GetBaseException for the log.
            if (FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] Already at war — dropping source={source} " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail}");
                return false;
            }

            EnsureReflectionCache();
            if (_declareWarApplyInternalMethod == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] ApplyInternal reflection missing — dropping");
                return false;
            }

            try
            {
                _declareWarApplyInternalMethod.Invoke(null, new object[] { faction1, faction2, detail });
                RefreshMapVisuals();
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] ApplyInternal applied source={source} " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail}");
                return true;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] ApplyInternal failed source={source} " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Host-only equivalent of MakePeaceAction.ApplyInternal for forwarded peace proposals.
        /// </summary>
        internal static bool TryApplyForwardedPeaceAction(
            IFaction faction1,
            IFaction faction2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail,
            string source)
        {
            // Mirror of the war path: it refuses when the pair is not at war. The tribute amount
            // and duration go to ApplyInternal unchanged.
            if (!FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] Not at war — dropping source={source} " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration}");
                return false;
            }

            EnsureReflectionCache();
            if (_makePeaceApplyInternalMethod == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] ApplyInternal reflection missing — dropping");
                return false;
            }

            try
            {
                _makePeaceApplyInternalMethod.Invoke(null, new object[]
                {
                    faction1, faction2, dailyTributeFrom1To2, dailyTributeDuration, detail
                });
                RefreshMapVisuals();
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] ApplyInternal applied source={source} " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration}");
                return true;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] ApplyInternal failed source={source} " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration} " +
                          $"ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Same Value1/Value2 set as IsPlayerWarProjectionRepairMode, but a missing
        /// ClanModeSyncBehavior yields null here, which matches neither mode.
        /// </summary>
        private static bool IsRemotePlayerStanceProjectionMode()
        {
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
            return mode == global::Authority.ScopeKind.Value1 || mode == global::Authority.ScopeKind.Value2;
        }

        /// <summary>
        /// "Local player" means the player clan object itself, or any faction whose id is
        /// "player_faction".
        /// </summary>
        private static bool IsLocalPlayerFaction(IFaction faction)
        {
            if (faction == null) return false;
            return faction == Clan.PlayerClan
                || string.Equals(faction.StringId, "player_faction", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the ids a projection packet carries. It requires a projection mode, no remote key
        /// on either side, and one side being the local player. Each id is mapped through
        /// ResolveSharedFactionKey, and the result must be two non-blank, different ids; otherwise
        /// no packet is sent.
        /// </summary>
        private static bool TryBuildLocalPlayerProjectionIds(
            IFaction faction1,
            IFaction faction2,
            out string faction1Id,
            out string faction2Id)
        {
            faction1Id = "";
            faction2Id = "";
            if (!IsRemotePlayerStanceProjectionMode()) return false;
            if (Marriage.RemoteClanSync.IsRemoteKey(faction1.StringId) || Marriage.RemoteClanSync.IsRemoteKey(faction2.StringId)) return false;
            if (!IsLocalPlayerFaction(faction1) && !IsLocalPlayerFaction(faction2)) return false;

            faction1Id = Marriage.RemoteClanSync.ResolveSharedFactionKey(faction1.StringId);
            faction2Id = Marriage.RemoteClanSync.ResolveSharedFactionKey(faction2.StringId);
            return !string.IsNullOrWhiteSpace(faction1Id)
                && !string.IsNullOrWhiteSpace(faction2Id)
                && !string.Equals(faction1Id, faction2Id, StringComparison.Ordinal);
        }

        /// <summary>
        /// Host-only player-versus-player projection. Faction1 is the key GetFactionKey returns for
        /// LayerKind.Value1, and Faction2 is literally "player_faction"; clients recognize exactly
        /// this shape in TryMapPlayerToPlayerProjectionIds. Nothing is sent without a server or
        /// when the key is blank.
        /// </summary>
        internal void BroadcastPlayerToPlayerWarProjection(DeclareWarAction.DeclareWarDetail detail, string source)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;

            string aiPlayerClanId = Marriage.RemoteClanSync.GetFactionKey(global::Authority.LayerKind.Value1);
            if (string.IsNullOrWhiteSpace(aiPlayerClanId)) return;

            var pkt = new WarDeclarationPacket
            {
                Faction1StringId = aiPlayerClanId,
                Faction2StringId = "player_faction",
                DeclareWarDetail = (int)detail
            };
            CoopSession.Server.BroadcastWarDeclaration(pkt);
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] BroadcastPlayerWarProjection source={source} " +
                      $"remote={pkt.Faction1StringId} vs {pkt.Faction2StringId} detail={detail}");
        }

        /// <summary>
        /// Broadcasts a war projection when a host war involves the local player in a projection
        /// mode. It then remembers the key, so the tick-based repair sends it again only on a
        /// forced pass.
        /// </summary>
        private void BroadcastLocalPlayerWarProjectionIfNeeded(
            IFaction faction1,
            IFaction faction2,
            DeclareWarAction.DeclareWarDetail detail)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (!TryBuildLocalPlayerProjectionIds(faction1, faction2, out var remoteFaction1Id, out var remoteFaction2Id))
                return;

            var pkt = new WarDeclarationPacket
            {
                Faction1StringId = remoteFaction1Id,
                Faction2StringId = remoteFaction2Id,
                DeclareWarDetail = (int)detail
            };
            CoopSession.Server.BroadcastWarDeclaration(pkt);
            RememberPlayerWarProjection(faction1, faction2);

            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] BroadcastWarProjection local={faction1.StringId} vs {faction2.StringId} " +
                      $"remote={remoteFaction1Id} vs {remoteFaction2Id} detail={detail}");
        }

        /// <summary>
        /// Peace counterpart: broadcasts the mapped pair with the given tribute and detail, then
        /// forgets the war's key.
        /// </summary>
        private void BroadcastLocalPlayerPeaceProjectionIfNeeded(
            IFaction faction1,
            IFaction faction2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (!TryBuildLocalPlayerProjectionIds(faction1, faction2, out var remoteFaction1Id, out var remoteFaction2Id))
                return;

            var pkt = new PeaceDeclarationPacket
            {
                Faction1StringId = remoteFaction1Id,
                Faction2StringId = remoteFaction2Id,
                DailyTributeFrom1To2 = dailyTributeFrom1To2,
                DailyTributeDuration = dailyTributeDuration,
                MakePeaceDetail = (int)detail
            };
            CoopSession.Server.BroadcastPeaceDeclaration(pkt);
            ForgetPlayerWarProjection(faction1, faction2);

            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] BroadcastPeaceProjection local={faction1.StringId} vs {faction2.StringId} " +
                      $"remote={remoteFaction1Id} vs {remoteFaction2Id} detail={detail} " +
                      $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration}");
        }

        /// <summary>
        /// Client-side forwarder for any war declaration involving a client faction.
        /// Local faction ids are translated to host ids before crossing the wire;
        /// other ids pass through.
        /// </summary>
        public void ForwardWarDeclarationToHost(
            IFaction f1,
            IFaction f2,
            DeclareWarAction.DeclareWarDetail detail,
            bool applyLocalPreview = true)
        {
            // Does nothing without a client connection. Ids pass through ResolveLocalFactionKey
            // before sending. The optional preview declares the war locally at once, and a later
            // host snapshot can set the pair neutral again if the host's stance set lacks it.
            if (f1 == null || f2 == null || CoopSession.Client == null) return;

            string forwardedF1 = Marriage.RemoteClanSync.ResolveLocalFactionKey(f1.StringId);
            string forwardedF2 = Marriage.RemoteClanSync.ResolveLocalFactionKey(f2.StringId);
            global::Diagnostics.DiagnosticLog2.WriteLine($"[CLIENT WAR] Forwarding war declaration to host: " +
                      $"{f1.StringId} vs {f2.StringId} forwarded={forwardedF1} vs {forwardedF2} " +
                      $"detail={detail} source=client-forward");
            CoopSession.Client.SendWarDeclaration(forwardedF1, forwardedF2, (int)detail);

            if (applyLocalPreview)
                TryApplyClientForwardedWarPreview(f1, f2, detail);
        }

        /// <summary>
        /// Client-only optimistic war. It skips pairs already at war and calls
        /// FactionManager.DeclareWar directly, with IsApplyingSync saved, set and restored around
        /// the call. Failures are only logged.
        /// </summary>
        private static void TryApplyClientForwardedWarPreview(
            IFaction faction1,
            IFaction faction2,
            DeclareWarAction.DeclareWarDetail detail)
        {
            if (!CoopSession.IsClient) return;
            if (FactionManager.IsAtWarAgainstFaction(faction1, faction2)) return;

            bool oldApplyingSync = IsApplyingSync;
            try
            {
                IsApplyingSync = true;
                FactionManager.DeclareWar(faction1, faction2);
                RefreshMapVisuals();
                global::Diagnostics.DiagnosticLog2.WriteLine($"[CLIENT WAR] Optimistic local war applied: " +
                          $"{faction1.StringId} vs {faction2.StringId} detail={detail} source=client-forward-preview");
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[CLIENT WAR] Optimistic local war failed: " +
                          $"{faction1.StringId} vs {faction2.StringId} detail={detail} ex={ex.GetBaseException().Message}");
            }
            finally
            {
                IsApplyingSync = oldApplyingSync;
            }
        }

        public void ForwardPeaceDeclarationToHost(
            IFaction f1,
            IFaction f2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail)
        {
            // Peace has no local preview: the local stance stays at war until a host snapshot or
            // projection changes it.
            if (f1 == null || f2 == null || CoopSession.Client == null) return;

            string forwardedF1 = Marriage.RemoteClanSync.ResolveLocalFactionKey(f1.StringId);
            string forwardedF2 = Marriage.RemoteClanSync.ResolveLocalFactionKey(f2.StringId);
            global::Diagnostics.DiagnosticLog2.WriteLine($"[CLIENT PEACE] Forwarding peace declaration to host: " +
                      $"{f1.StringId} vs {f2.StringId} forwarded={forwardedF1} vs {forwardedF2} detail={detail} " +
                      $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration} " +
                      $"source=client-forward");
            CoopSession.Client.SendPeaceDeclaration(
                forwardedF1, forwardedF2,
                dailyTributeFrom1To2, dailyTributeDuration,
                (int)detail);
        }

        // ── Receive handlers ─────────────────────────────────────────────────

        public void HandleWarDeclaration(byte[] data)
        {
            // One packet type with two meanings. On the host it is a client's forwarded request;
            // on a client it is the host's projection. Any other role ignores it.
            var pkt = PacketSerializer.DeserializeWarDeclaration(data);
            if (CoopSession.IsHost)
                HandleForwardedWarDeclaration(pkt);
            else if (CoopSession.IsClient)
                HandleRemotePlayerWarProjection(pkt);
        }

        /// <summary>
        /// Host side of a forwarded war; ids go through ResolveRemoteFactionKey first. The order
        /// is: the Value1 guard for an unresolved "player_faction", unknown factions dropped, an
        /// existing war answered with a full broadcast, then the deferral helper, and finally
        /// ApplyInternal under suppression followed by one broadcast.
        /// </summary>
        private void HandleForwardedWarDeclaration(WarDeclarationPacket pkt)
        {
            string mappedFaction1Id = Marriage.RemoteClanSync.ResolveRemoteFactionKey(pkt.Faction1StringId);
            string mappedFaction2Id = Marriage.RemoteClanSync.ResolveRemoteFactionKey(pkt.Faction2StringId);
            var f1 = FindFactionById(mappedFaction1Id);
            var f2 = FindFactionById(mappedFaction2Id);
            var detail = (DeclareWarAction.DeclareWarDetail)pkt.DeclareWarDetail;

            global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] WarDeclaration received: " +
                      $"{pkt.Faction1StringId} vs {pkt.Faction2StringId} " +
                      $"mapped={mappedFaction1Id} vs {mappedFaction2Id} detail={detail} source=client-forward");

            var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
            // If mapping still leaves "player_faction" while in Value1, the request is dropped
            // before the looked-up factions are used.
            if (mode == global::Authority.ScopeKind.Value1
                && (mappedFaction1Id == "player_faction" || mappedFaction2Id == "player_faction"))
            {
                // In Separate mode a player_faction id still unresolved after mapping
                // is not applied on the host.
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] SuppressedRecv mode=Separate " +
                          $"f1={pkt.Faction1StringId} f2={pkt.Faction2StringId} detail={detail} " +
                          $"reason=remote-clan-unresolved");
                return;
            }

            if (f1 == null || f2 == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] Unknown faction — dropping");
                return;
            }

            if (FactionManager.IsAtWarAgainstFaction(f1, f2))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] Already at war — broadcasting kingdom state repair " +
                          $"f1={f1.StringId} f2={f2.StringId} detail={detail}");
                // The sender may already have previewed this war locally; re-sending the state
                // gives it the host's stance set.
                BroadcastKingdomState();
                return;
            }

            // When the helper returns true it has taken the request, and this method stops without
            // broadcasting.
            if (BannerlordTogether.Patches.DeferredBattleSensitiveKingdomChangeHelper
                    .TryDeferForwardedWar(f1, f2, detail))
                return;

            bool applied = false;
            // Suppression stops QueueOrBroadcastKingdomState from broadcasting while ApplyInternal
            // runs, so only the explicit broadcast below goes out.
            RunWithHostEventBroadcastSuppressed(() =>
                applied = TryApplyForwardedWarAction(f1, f2, detail, "client-forward"));

            if (!applied) return;

            global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST WAR] Broadcasting kingdom state after client-forward war");
            BroadcastKingdomState();
        }

        public void HandlePeaceDeclaration(byte[] data)
        {
            var pkt = PacketSerializer.DeserializePeaceDeclaration(data);
            if (CoopSession.IsHost)
                HandleForwardedPeaceDeclaration(pkt);
            else if (CoopSession.IsClient)
                HandleRemotePlayerPeaceProjection(pkt);
        }

        /// <summary>
        /// Peace counterpart of HandleForwardedWarDeclaration. Here a pair already at peace is
        /// answered with a full broadcast, and the deferral helper receives the tribute figures.
        /// </summary>
        private void HandleForwardedPeaceDeclaration(PeaceDeclarationPacket pkt)
        {
            string mappedFaction1Id = Marriage.RemoteClanSync.ResolveRemoteFactionKey(pkt.Faction1StringId);
            string mappedFaction2Id = Marriage.RemoteClanSync.ResolveRemoteFactionKey(pkt.Faction2StringId);
            var f1 = FindFactionById(mappedFaction1Id);
            var f2 = FindFactionById(mappedFaction2Id);
            var detail = (MakePeaceAction.MakePeaceDetail)pkt.MakePeaceDetail;

            global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] PeaceDeclaration received: " +
                      $"{pkt.Faction1StringId} vs {pkt.Faction2StringId} " +
                      $"mapped={mappedFaction1Id} vs {mappedFaction2Id} detail={detail} " +
                      $"dailyTributeFrom1To2={pkt.DailyTributeFrom1To2} dailyTributeDuration={pkt.DailyTributeDuration}");

            var mode = ClanModeSyncBehavior.Instance?.CurrentMode;
            if (mode == global::Authority.ScopeKind.Value1
                && (mappedFaction1Id == "player_faction" || mappedFaction2Id == "player_faction"))
            {
                // See HandleForwardedWarDeclaration.
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] SuppressedRecv mode=Separate " +
                          $"f1={pkt.Faction1StringId} f2={pkt.Faction2StringId} detail={detail} " +
                          $"reason=remote-clan-unresolved");
                return;
            }

            if (f1 == null || f2 == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] Unknown faction — dropping");
                return;
            }

            if (!FactionManager.IsAtWarAgainstFaction(f1, f2))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] Not at war — broadcasting kingdom state repair " +
                          $"f1={f1.StringId} f2={f2.StringId} detail={detail}");
                BroadcastKingdomState();
                return;
            }

            if (BannerlordTogether.Patches.DeferredBattleSensitiveKingdomChangeHelper
                    .TryDeferForwardedPeace(
                        f1,
                        f2,
                        pkt.DailyTributeFrom1To2,
                        pkt.DailyTributeDuration,
                        detail))
                return;

            bool applied = false;
            RunWithHostEventBroadcastSuppressed(() =>
                applied = TryApplyForwardedPeaceAction(
                    f1, f2,
                    pkt.DailyTributeFrom1To2,
                    pkt.DailyTributeDuration,
                    detail, "client-forward"));

            if (!applied) return;

            global::Diagnostics.DiagnosticLog2.WriteLine($"[HOST PEACE] Broadcasting kingdom state after client-forward peace " +
                      $"detail={detail} dailyTributeFrom1To2={pkt.DailyTributeFrom1To2} " +
                      $"dailyTributeDuration={pkt.DailyTributeDuration}");
            BroadcastKingdomState();
        }

        /// <summary>
        /// Client side of a war projection. A player-versus-player packet is mapped by
        /// TryMapPlayerToPlayerProjectionIds and shows an on-screen message when applied. Other
        /// packets go through ResolveSnapshotFactionKey. The packet is dropped outside the
        /// projection modes or for unknown factions.
        /// </summary>
        private void HandleRemotePlayerWarProjection(WarDeclarationPacket pkt)
        {
            bool hadPlayerFactionProjection = TryMapPlayerToPlayerProjectionIds(
                pkt.Faction1StringId, pkt.Faction2StringId,
                out var faction1Id, out var faction2Id);
            if (!hadPlayerFactionProjection)
            {
                faction1Id = Marriage.RemoteClanSync.ResolveSnapshotFactionKey(pkt.Faction1StringId);
                faction2Id = Marriage.RemoteClanSync.ResolveSnapshotFactionKey(pkt.Faction2StringId);
            }

            var f1 = FindFactionById(faction1Id);
            var f2 = FindFactionById(faction2Id);
            var detail = (DeclareWarAction.DeclareWarDetail)pkt.DeclareWarDetail;
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection received: " +
                      $"{pkt.Faction1StringId} vs {pkt.Faction2StringId} mapped={faction1Id} vs {faction2Id} detail={detail}");

            if (!IsRemotePlayerStanceProjectionMode())
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection dropped mode=" +
                          $"{ClanModeSyncBehavior.Instance?.CurrentMode.ToString() ?? "unknown"}");
                return;
            }
            if (f1 == null || f2 == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection unknown faction — dropping");
                return;
            }

            // Saved and restored rather than cleared, so a projection arriving while another
            // guarded write is running leaves that flag as it was.
            bool oldApplyingSync = IsApplyingSync;
            try
            {
                IsApplyingSync = true;
                bool applied = TryApplyRemotePlayerWarProjection(f1, f2, detail);
                if (applied && hadPlayerFactionProjection)
                {
                    TaleWorlds.Library.InformationManager.DisplayMessage(
                        new TaleWorlds.Library.InformationMessage(
                            "[BT] Player clans are now at war.",
                            TaleWorlds.Library.Colors.Red));
                }
            }
            finally
            {
                IsApplyingSync = oldApplyingSync;
            }
        }

        /// <summary>
        /// Accepts only packets with exactly one remote key and exactly one "player_faction", where
        /// the remote key equals the id from TryGetRemoteClanId. Order is kept, so ("R",
        /// "player_faction") stays in that order. Two remote keys, or a remote key with a kingdom
        /// id, return false.
        /// </summary>
        private static bool TryMapPlayerToPlayerProjectionIds(
            string packetFaction1Id,
            string packetFaction2Id,
            out string faction1Id,
            out string faction2Id)
        {
            faction1Id = "";
            faction2Id = "";

            bool f1IsAi = Marriage.RemoteClanSync.IsRemoteKey(packetFaction1Id);
            bool f2IsAi = Marriage.RemoteClanSync.IsRemoteKey(packetFaction2Id);
            bool f1IsPlayer = string.Equals(packetFaction1Id, "player_faction", StringComparison.Ordinal);
            bool f2IsPlayer = string.Equals(packetFaction2Id, "player_faction", StringComparison.Ordinal);

            // f1IsAi == f2IsAi rejects both-remote and neither-remote packets; the player test
            // rejects two "player_faction" ids or none.
            if (f1IsAi == f2IsAi || f1IsPlayer == f2IsPlayer) return false;

            string aiPacketId = f1IsAi ? packetFaction1Id : packetFaction2Id;
            if (!Marriage.RemoteClanSync.TryGetRemoteClanId(out string aiPlayerClanId)
                || !string.Equals(aiPacketId, aiPlayerClanId, StringComparison.Ordinal))
                return false;

            faction1Id = f1IsAi ? packetFaction1Id : "player_faction";
            faction2Id = f2IsAi ? packetFaction2Id : "player_faction";
            return true;
        }

        /// <summary>
        /// Peace projections always map ids through ResolveSnapshotFactionKey, with no
        /// player-to-player case and no on-screen message.
        /// </summary>
        private void HandleRemotePlayerPeaceProjection(PeaceDeclarationPacket pkt)
        {
            string faction1Id = Marriage.RemoteClanSync.ResolveSnapshotFactionKey(pkt.Faction1StringId);
            string faction2Id = Marriage.RemoteClanSync.ResolveSnapshotFactionKey(pkt.Faction2StringId);
            var f1 = FindFactionById(faction1Id);
            var f2 = FindFactionById(faction2Id);
            var detail = (MakePeaceAction.MakePeaceDetail)pkt.MakePeaceDetail;
            global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection received: " +
                      $"{pkt.Faction1StringId} vs {pkt.Faction2StringId} mapped={faction1Id} vs {faction2Id} detail={detail} " +
                      $"dailyTributeFrom1To2={pkt.DailyTributeFrom1To2} dailyTributeDuration={pkt.DailyTributeDuration}");

            if (!IsRemotePlayerStanceProjectionMode())
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection dropped mode=" +
                          $"{ClanModeSyncBehavior.Instance?.CurrentMode.ToString() ?? "unknown"}");
                return;
            }
            if (f1 == null || f2 == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection unknown faction — dropping");
                return;
            }

            bool oldApplyingSync = IsApplyingSync;
            try
            {
                IsApplyingSync = true;
                TryApplyRemotePlayerPeaceProjection(
                    f1, f2,
                    pkt.DailyTributeFrom1To2,
                    pkt.DailyTributeDuration,
                    detail);
            }
            finally
            {
                IsApplyingSync = oldApplyingSync;
            }
        }

        /// <summary>
        /// Client-side mirror of DeclareWarAction.ApplyInternal for the
        /// remote-player war projection.
        /// </summary>
        private static bool TryApplyRemotePlayerWarProjection(
            IFaction faction1,
            IFaction faction2,
            DeclareWarAction.DeclareWarDetail detail)
        {
            // Returning false for an existing war means the caller shows the player-war message
            // only when the war is actually applied.
            if (FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection already at war — dropping " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail}");
                return false;
            }

            EnsureReflectionCache();
            if (_declareWarApplyInternalMethod == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection ApplyInternal reflection missing — dropping");
                return false;
            }

            try
            {
                _declareWarApplyInternalMethod.Invoke(null, new object[] { faction1, faction2, detail });
                RefreshMapVisuals();
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection applied " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail}");
                return true;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] WarProjection failed " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Client-side mirror of MakePeaceAction.ApplyInternal for the
        /// remote-player peace projection.
        /// </summary>
        private static bool TryApplyRemotePlayerPeaceProjection(
            IFaction faction1,
            IFaction faction2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail)
        {
            // Requires an existing war; otherwise nothing is invoked and it returns false.
            if (!FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection not at war — dropping " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration}");
                return false;
            }

            EnsureReflectionCache();
            if (_makePeaceApplyInternalMethod == null)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection ApplyInternal reflection missing — dropping");
                return false;
            }

            try
            {
                _makePeaceApplyInternalMethod.Invoke(null, new object[]
                {
                    faction1, faction2, dailyTributeFrom1To2, dailyTributeDuration, detail
                });
                RefreshMapVisuals();
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection applied " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration}");
                return true;
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][REMOTE STANCE] PeaceProjection failed " +
                          $"f1={faction1.StringId} f2={faction2.StringId} detail={detail} " +
                          $"dailyTributeFrom1To2={dailyTributeFrom1To2} dailyTributeDuration={dailyTributeDuration} " +
                          $"ex={ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// One-line clan summary for logs; it returns "clan=null" for a null clan.
        /// </summary>
        private static string DescribeClanState(Clan clan)
        {
            if (clan == null) return "clan=null";
            return $"clan={clan.StringId} renown={clan.Renown:F3} tier={clan.Tier} " +
                   $"strength={clan.CurrentTotalStrength:F1} influence={clan.Influence:F1} " +
                   $"kingdom={clan.Kingdom?.StringId ?? "none"} merc={(clan.IsUnderMercenaryService ? 1 : 0)}";
        }

        /// <summary>
        /// Linear scan for the local player clan's entry; the first match wins. Returns null when
        /// there is no player clan id, no membership array or no match.
        /// </summary>
        private static ClanKingdomEntry? TryGetPlayerClanEntry(KingdomFullSyncPacket pkt)
        {
            string playerClanId = Clan.PlayerClan?.StringId;
            if (string.IsNullOrEmpty(playerClanId) || pkt.ClanMemberships == null)
                return null;

            foreach (var entry in pkt.ClanMemberships)
            {
                if (entry.ClanStringId == playerClanId)
                    return entry;
            }

            return null;
        }

        // ── Sync data ────────────────────────────────────────────────────────

        public override void SyncData(IDataStore dataStore) { }

        /// <summary>Runtime-only coop reset. Clears sequence/dedup/apply-guard state; no save traffic.</summary>
        internal static void ResetRuntimeState()
        {
            // The static flags and the renown and influence depths are cleared first, even with no
            // instance. The sequence counters and the pending slot belong to the instance and are
            // cleared only when one exists.
            IsApplyingSync = false;
            IsApplyingPlayerClanSync = false;
            _playerClanRenownSyncDepth = 0;
            _playerClanInfluenceSyncDepth = 0;

            if (Instance == null) return;
            Instance._sequenceNumber = 0;
            Instance._lastPeriodicBroadcastHours = 0;
            // Zeroing the applied sequence lets the next session be accepted, since its host
            // numbering starts again at 1.
            Instance._lastAppliedSequence = 0;
            Instance.ClearPendingFullSync();
        }

        /// <summary>
        /// Pair type used by GetCurrentLocalPlayerWars, where Faction1 is always the player clan
        /// and Faction2 the target.
        /// </summary>
        private readonly struct PlayerWarPair
        {
            public PlayerWarPair(IFaction faction1, IFaction faction2)
            {
                Faction1 = faction1;
                Faction2 = faction2;
            }

            public IFaction Faction1 { get; }

            public IFaction Faction2 { get; }
        }

        // ── Vanilla alliance / call-to-war reflection ────────────────────────
        // AllianceCampaignBehavior keeps alliances and call-to-war agreements in
        // private instance lists. These helpers snapshot the host's lists and
        // replay them on the client, then refresh each kingdom's allied kingdoms.
        private static class AllianceReplay
        {
            /// <summary>
            /// Every handle below is resolved once, when AllianceReplay is first used. Any handle
            /// that is not found stays null, and the methods check for that before use.
            /// </summary>
            private static readonly Type BehaviorType = typeof(AllianceCampaignBehavior);

            private static readonly FieldInfo AlliancesField =
                BehaviorType.GetField("_alliances", BindingFlags.Instance | BindingFlags.NonPublic);
            private static readonly FieldInfo CallToWarField =
                BehaviorType.GetField("_callToWarAgreements", BindingFlags.Instance | BindingFlags.NonPublic);

            private static readonly Type AllianceType = BehaviorType.GetNestedType("Alliance", BindingFlags.NonPublic);
            private static readonly Type CallToWarType = BehaviorType.GetNestedType("CallToWarAgreement", BindingFlags.NonPublic);

            private static readonly FieldInfo AllianceKingdom1Field =
                AllianceType?.GetField("Kingdom1", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly FieldInfo AllianceKingdom2Field =
                AllianceType?.GetField("Kingdom2", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly FieldInfo AllianceEndTimeField =
                AllianceType?.GetField("EndTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            /// <summary>
            /// The (Kingdom, Kingdom, CampaignTime) constructor lets the client build its own
            /// entries from ids and an end time.
            /// </summary>
            private static readonly ConstructorInfo AllianceConstructor = AllianceType?.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(Kingdom), typeof(Kingdom), typeof(CampaignTime) },
                null);

            private static readonly FieldInfo CallingKingdomField =
                CallToWarType?.GetField("CallingKingdom", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly FieldInfo CalledKingdomField =
                CallToWarType?.GetField("CalledKingdom", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly FieldInfo TargetKingdomField =
                CallToWarType?.GetField("KingdomToCallToWarAgainst", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly FieldInfo CallToWarEndTimeField =
                CallToWarType?.GetField("EndTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly ConstructorInfo CallToWarConstructor = CallToWarType?.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(Kingdom), typeof(Kingdom), typeof(Kingdom), typeof(CampaignTime) },
                null);

            // Host snapshot. Returns empty when the behavior or its lists cannot be
            // read so callers can still ship a valid packet.
            internal static AllianceEntry[] CollectAlliances()
            {
                // Skips null items and items whose two kingdoms cannot be read. An end time that
                // cannot be read becomes CampaignTime.Zero and is sent as its hour value.
                if (!TryGetAllianceLists(out var alliances, out _))
                    return Array.Empty<AllianceEntry>();

                var entries = new List<AllianceEntry>();
                foreach (var item in alliances)
                {
                    if (item == null) continue;
                    var kingdom1 = AllianceKingdom1Field?.GetValue(item) as Kingdom;
                    var kingdom2 = AllianceKingdom2Field?.GetValue(item) as Kingdom;
                    if (kingdom1 == null || kingdom2 == null) continue;
                    var endTime = AllianceEndTimeField?.GetValue(item) is CampaignTime t ? t : CampaignTime.Zero;
                    entries.Add(new AllianceEntry
                    {
                        Kingdom1StringId = kingdom1.StringId,
                        Kingdom2StringId = kingdom2.StringId,
                        EndTimeHours = endTime.ToHours
                    });
                }
                return entries.ToArray();
            }

            /// <summary>
            /// Same rules as CollectAlliances, for agreements with calling, called and target
            /// kingdoms.
            /// </summary>
            internal static CallToWarAgreementEntry[] CollectCallToWarAgreements()
            {
                if (!TryGetAllianceLists(out _, out var callToWarAgreements))
                    return Array.Empty<CallToWarAgreementEntry>();

                var entries = new List<CallToWarAgreementEntry>();
                foreach (var item in callToWarAgreements)
                {
                    if (item == null) continue;
                    var calling = CallingKingdomField?.GetValue(item) as Kingdom;
                    var called = CalledKingdomField?.GetValue(item) as Kingdom;
                    var target = TargetKingdomField?.GetValue(item) as Kingdom;
                    if (calling == null || called == null || target == null) continue;
                    var endTime = CallToWarEndTimeField?.GetValue(item) is CampaignTime t ? t : CampaignTime.Zero;
                    entries.Add(new CallToWarAgreementEntry
                    {
                        CallingKingdomStringId = calling.StringId,
                        CalledKingdomStringId = called.StringId,
                        KingdomToCallToWarAgainstStringId = target.StringId,
                        EndTimeHours = endTime.ToHours
                    });
                }
                return entries.ToArray();
            }

            // Replays host-authoritative alliance + call-to-war lists on the client:
            // builds fresh replacement lists through the private constructors,
            // assigns them, then refreshes AlliedKingdoms on every kingdom.
            internal static int ReplayAgreements(AllianceEntry[] alliances, CallToWarAgreementEntry[] callToWarAgreements, out int callToWarApplied)
            {
                // Rebuilds both private lists from the packet. Each new list has its field's
                // declared type and replaces the old one, so local agreements the host did not
                // send disappear. Entries with unresolved kingdoms are skipped. A missing
                // constructor stops that loop, but the lists built so far are still assigned.
                // Returns the alliance count; the call-to-war count comes back through the out
                // parameter.
                callToWarApplied = 0;
                var behavior = Campaign.Current?.GetCampaignBehavior<IAllianceCampaignBehavior>()
                               as AllianceCampaignBehavior;
                if (behavior == null || AlliancesField == null || CallToWarField == null)
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][ALLIANCE] Alliance behavior reflection unavailable — skipping replay");
                    return 0;
                }

                if (!(Activator.CreateInstance(AlliancesField.FieldType) is IList replayedAlliances)
                    || !(Activator.CreateInstance(CallToWarField.FieldType) is IList replayedCallToWar))
                {
                    global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][ALLIANCE] Failed to create replay lists — skipping replay");
                    return 0;
                }

                int allianceApplied = 0;
                foreach (var entry in alliances ?? Array.Empty<AllianceEntry>())
                {
                    var kingdom1 = FindKingdomById(entry.Kingdom1StringId, "alliance");
                    var kingdom2 = FindKingdomById(entry.Kingdom2StringId, "alliance");
                    if (kingdom1 == null || kingdom2 == null) continue;

                    if (AllianceConstructor == null)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][ALLIANCE] Alliance constructor reflection unavailable — skipping replay");
                        break;
                    }

                    // The end time is rebuilt from hours, with the double narrowed to float for
                    // CampaignTime.Hours.
                    replayedAlliances.Add(AllianceConstructor.Invoke(new object[]
                    {
                        kingdom1,
                        kingdom2,
                        CampaignTime.Hours((float)entry.EndTimeHours)
                    }));
                    allianceApplied++;
                }

                foreach (var entry in callToWarAgreements ?? Array.Empty<CallToWarAgreementEntry>())
                {
                    var calling = FindKingdomById(entry.CallingKingdomStringId, "call-to-war");
                    var called = FindKingdomById(entry.CalledKingdomStringId, "call-to-war");
                    var target = FindKingdomById(entry.KingdomToCallToWarAgainstStringId, "call-to-war");
                    if (calling == null || called == null || target == null) continue;

                    if (CallToWarConstructor == null)
                    {
                        global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][ALLIANCE] Call-to-war constructor reflection unavailable — skipping replay");
                        break;
                    }

                    replayedCallToWar.Add(CallToWarConstructor.Invoke(new object[]
                    {
                        calling,
                        called,
                        target,
                        CampaignTime.Hours((float)entry.EndTimeHours)
                    }));
                    callToWarApplied++;
                }

                AlliancesField.SetValue(behavior, replayedAlliances);
                CallToWarField.SetValue(behavior, replayedCallToWar);

                // Runs after both lists are replaced, so each kingdom's allied set is rebuilt from
                // the new alliances.
                foreach (var kingdom in Kingdom.All)
                    kingdom.UpdateAlliedKingdoms();

                return allianceApplied;
            }

            /// <summary>
            /// Returns false only when the behavior or either field is missing. A field whose value
            /// is not enumerable reads as empty.
            /// </summary>
            private static bool TryGetAllianceLists(out IEnumerable alliances, out IEnumerable callToWarAgreements)
            {
                alliances = Array.Empty<object>();
                callToWarAgreements = Array.Empty<object>();

                var behavior = Campaign.Current
                    ?.GetCampaignBehavior<IAllianceCampaignBehavior>() as AllianceCampaignBehavior;
                if (behavior == null || AlliancesField == null || CallToWarField == null)
                    return false;

                alliances = AlliancesField.GetValue(behavior) as IEnumerable ?? Array.Empty<object>();
                callToWarAgreements = CallToWarField.GetValue(behavior) as IEnumerable ?? Array.Empty<object>();
                return true;
            }

            /// <summary>
            /// Empty ids and unknown ids both return null and are logged under the collection name.
            /// </summary>
            private static Kingdom FindKingdomById(string stringId, string collection)
            {
                if (string.IsNullOrEmpty(stringId))
                {
                    LogUnresolvedKingdom(collection, "empty");
                    return null;
                }

                var kingdom = Kingdom.All.FirstOrDefault(k => k.StringId == stringId);
                if (kingdom == null)
                    LogUnresolvedKingdom(collection, stringId);
                return kingdom;
            }

            private static void LogUnresolvedKingdom(string collection, string stringId)
            {
                // Example key: "kingdom-alliance-missing|alliance|k_x". The collection is part of
                // the key, so one missing kingdom is throttled separately for alliances and for
                // call-to-war.
                string key = "kingdom-alliance-missing|" + collection + "|" + stringId;
                if (!KingdomSyncBehavior.AllianceSyncWarningThrottle.TryAcquire(
                        key,
                        DateTime.UtcNow,
                        KingdomSyncBehavior.AllianceSyncWarningInterval))
                    return;

                global::Diagnostics.DiagnosticLog2.WriteLine($"[KINGDOM][ALLIANCE] Skip unresolved {collection} reference kingdom={stringId}");
            }
        }

        /// <summary>
        /// Shorthand with the same value as CoopSession.IsHost.
        /// </summary>
        internal static bool IsHost => CoopSession.IsHost;
    }
}
