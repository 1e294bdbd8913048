/*
 * Keeps village raids and forced supply or volunteer actions in step between the host and a client
 * of a network session. Each tick, OnTick works out from the local main party which village it is
 * raiding or defending. When that changes, it sends start and end packets, and while a raid lasts
 * it sends periodic snapshots, which the other side applies to its own village. On the host, a
 * client's raid is mirrored by a raid map event built around the ghost party, using a borrowed
 * hostile party as raider when the client defends; it is retried each tick until it can be made,
 * and finished through reflection when the client ends. On the client, a host raid end arms a
 * cleanup that runs on a later tick once no mission, simulation or conversation is active, and the
 * public Should* queries let other systems skip village sync, menu refreshes and map-event updates
 * that would conflict with this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Network;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    /// <summary>
    /// A campaign behavior with no saved data: all its fields describe the current network session
    /// and are rebuilt from ticks and packets. Host-side and client-side fields sit side by side,
    /// and entry points such as the packet handlers check CoopSession.IsHost or IsClient before
    /// touching their side.
    /// </summary>
    public class RaidSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Last constructed instance; the constructor overwrites it each time one is created.
        /// </summary>
        public static RaidSyncBehavior Instance { get; private set; }

        /// <summary>
        /// Village the local main party is currently raiding or defending, as found by
        /// TryGetCurrentLocalRaidActivity; empty when none. A non-empty value makes this side the
        /// authority for that village, so incoming raid snapshots for it are ignored and the client
        /// raid-end cleanup skips it.
        /// </summary>
        private string _localAuthoritativeRaidSettlementId = "";
        /// <summary>
        /// Host only: the village a client reported raiding, set by its start packet or inferred
        /// from a BeingRaided snapshot, and cleared by its end packet for the same id.
        /// </summary>
        private string _remoteClientRaidSettlementId = "";
        /// <summary>
        /// Client only: the village the host is raiding, set from a start packet or inferred from a
        /// BeingRaided snapshot, and cleared by the matching end packet.
        /// </summary>
        private string _remoteHostRaidSettlementId = "";
        /// <summary>
        /// Role that goes with _localAuthoritativeRaidSettlementId; only meaningful while that id
        /// is non-empty, and a change in the role alone is enough to resend end and start.
        /// </summary>
        private RaidParticipantRole _localRaidParticipantRole = RaidParticipantRole.Attacker;
        private RaidParticipantRole _remoteClientRaidParticipantRole = RaidParticipantRole.Attacker;
        private RaidParticipantRole _remoteHostRaidParticipantRole = RaidParticipantRole.Attacker;
        /// <summary>
        /// Host only: a client raid whose mirror shell still has to be made. OnTick retries
        /// TryCreateHostMirroredClientRaidShell each tick while this is non-empty; a successful
        /// creation or a client end packet empties it.
        /// </summary>
        private string _pendingHostMirroredClientRaidSettlementId = "";
        private RaidParticipantRole _pendingHostMirroredClientRaidParticipantRole = RaidParticipantRole.Attacker;
        /// <summary>
        /// Host only: village and map event of the raid shell built on the host to show a client's
        /// raid. If the event becomes finalized or null from outside while the id is still set,
        /// OnTick resets both and rebuilds the shell.
        /// </summary>
        private string _hostMirroredClientRaidSettlementId = "";
        private MapEvent _hostMirroredClientRaidMapEvent = null;
        /// <summary>
        /// Raised only while ClearHostMirroredClientRaidShell runs FinishBattle, so that
        /// ShouldSuppressMirroredHostRaidMapEvent lets that one finishing call through instead of
        /// blocking it.
        /// </summary>
        private bool _isClearingHostMirroredClientRaidShell = false;
        /// <summary>
        /// Host only: the hostile party borrowed as raider for a defense shell, together with the
        /// position it had before being moved to the village gate.
        /// RestoreHostMirroredDefenseRaiderPosition puts it back and forgets it.
        /// </summary>
        private MobileParty _hostMirroredDefenseRaiderParty = null;
        private CampaignVec2 _hostMirroredDefenseRaiderOriginalPosition;
        /// <summary>
        /// Village snapshots held back while this side holds hostile-action authority over that
        /// village, keyed by settlement id with ordinal comparison. A later snapshot for the same
        /// village replaces the earlier one, and the entry is removed when the local raid or force
        /// action there ends.
        /// </summary>
        private readonly Dictionary<string, VillageSnapshot> _deferredVillageSnapshots = new Dictionary<string, VillageSnapshot>(StringComparer.Ordinal);
        /// <summary>
        /// Village where the main party is forcing supplies or volunteers, with its type kept in
        /// _localVillageForceActionType; empty and None when there is none.
        /// </summary>
        private string _localVillageForceActionSettlementId = "";
        /// <summary>
        /// Client only: a single slot naming the village whose raid-end cleanup waits to run.
        /// Arming a new cleanup replaces it, and a new start packet for the same village disarms
        /// it.
        /// </summary>
        private string _pendingRemoteHostRaidEndCleanupSettlementId = "";
        /// <summary>
        /// Key of the last cleanup log line, used to write each blocked or no-op message once until
        /// the village, status or menu changes.
        /// </summary>
        private string _lastRemoteHostRaidEndCleanupLogKey = "";
        /// <summary>
        /// Client only: the last host raid seen from any packet, kept after the raid ends together
        /// with its UTC time, so TryGetRecentRemoteHostRaidContext can report a recently ended raid
        /// and its age.
        /// </summary>
        private string _lastRemoteHostRaidSettlementId = "";
        private RaidParticipantRole _lastRemoteHostRaidParticipantRole = RaidParticipantRole.Attacker;
        private DateTime _lastRemoteHostRaidObservedUtc = DateTime.MinValue;

        /// <summary>
        /// Seconds between periodic raid snapshots sent for the local raid.
        /// </summary>
        private const float RaidSnapshotIntervalSeconds = 1.0f;
        /// <summary>
        /// Seconds between visual refreshes of a mirrored raid, used by both the host ghost refresh
        /// and the client presentation fallback.
        /// </summary>
        private const float HostMirroredRaidVisualRefreshIntervalSeconds = 0.5f;
        /// <summary>
        /// Distance from the gate within which the ghost counts as already placed. It is compared
        /// squared, so 0.25 becomes 0.0625.
        /// </summary>
        private const float HostMirroredRaidVisualReapplyDistanceThreshold = 0.25f;

        /// <summary>
        /// Per-tick accumulators for the three periodic jobs. Each is set back to zero when it
        /// fires, so the part of dt beyond the interval is dropped.
        /// </summary>
        private float _raidSnapshotTimer = 0f;
        private float _hostMirroredRaidVisualRefreshTimer = 0f;
        private float _clientRemoteHostRaidVisualRefreshTimer = 0f;
        private MapEvent.BattleTypes _localVillageForceActionType = MapEvent.BattleTypes.None;

        /// <summary>
        /// Members reached through reflection. A lookup that finds nothing leaves the field null,
        /// and each use goes through ?., so that step then does nothing.
        /// </summary>
        private static readonly MethodInfo FinishBattleMethod = AccessTools.Method(typeof(MapEvent), "FinishBattle");
        private static readonly MethodInfo SettlementHitPointsSetter = AccessTools.PropertySetter(typeof(Settlement), "SettlementHitPoints");
        private static readonly FieldInfo DefaultBehaviorField = AccessTools.Field(typeof(MobileParty), "_defaultBehavior");
        private static readonly FieldInfo TargetSettlementField = AccessTools.Field(typeof(MobileParty), "_targetSettlement");

        public RaidSyncBehavior()
        {
            Instance = this;
        }

        /// <summary>
        /// OnTick runs on every campaign tick. The listener is non-serialized, in line with
        /// SyncData saving nothing.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
            // No native save state. This behavior is session/network authority only.
        }

        /// <summary>
        /// Village id fed into the outgoing world snapshot; empty when the main party is in no
        /// village raid.
        /// </summary>
        public string GetLocalRaidSettlementIdForWorldSnapshot()
        {
            return _localAuthoritativeRaidSettlementId;
        }

        public string GetRemoteClientRaidSettlementIdForDebug()
        {
            return _remoteClientRaidSettlementId;
        }

        /// <summary>
        /// Empty while no client raid is known, otherwise the role's enum name.
        /// </summary>
        public string GetRemoteClientRaidParticipantRoleForDebug()
        {
            return string.IsNullOrEmpty(_remoteClientRaidSettlementId)
                ? ""
                : _remoteClientRaidParticipantRole.ToString();
        }

        /// <summary>
        /// Client only: reports the host raid that is active now (active true, age 0) or, failing
        /// that, the last one observed with its age in seconds. It returns false on a host, when
        /// nothing was seen, when the age exceeds maxAge, or when the id no longer names a village.
        /// The out values are filled before these checks, so a false result can still carry a stale
        /// id. Example: with maxAge 5 s, a raid last seen 3.2 s ago gives age 3.2, active false and
        /// a true result; one seen 7 s ago gives false.
        /// </summary>
        public bool TryGetRecentRemoteHostRaidContext(TimeSpan maxAge, out string settlementId, out RaidParticipantRole participantRole, out double ageSeconds, out bool active)
        {
            settlementId = "";
            participantRole = RaidParticipantRole.Attacker;
            ageSeconds = double.MaxValue;
            active = false;

            if (!CoopSession.IsClient)
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            // An active raid wins over the remembered one and is treated as age zero.
            if (!string.IsNullOrEmpty(_remoteHostRaidSettlementId))
            {
                settlementId = _remoteHostRaidSettlementId;
                participantRole = _remoteHostRaidParticipantRole;
                active = true;
                ageSeconds = 0.0;
            }
            else if (!string.IsNullOrEmpty(_lastRemoteHostRaidSettlementId))
            {
                // With no active raid, the remembered one is used, aged from its last observation.
                settlementId = _lastRemoteHostRaidSettlementId;
                participantRole = _lastRemoteHostRaidParticipantRole;
                ageSeconds = (now - _lastRemoteHostRaidObservedUtc).TotalSeconds;
            }

            // An empty id means neither source is set; in that case age also stays at
            // double.MaxValue.
            if (string.IsNullOrEmpty(settlementId) || ageSeconds > maxAge.TotalSeconds)
            {
                return false;
            }

            // The id must still resolve to a village in the current campaign.
            Settlement settlement = Settlement.Find(settlementId);
            return settlement != null && settlement.IsVillage;
        }

        /// <summary>
        /// Client only: when the world snapshot has no active raid, no local raid exists and the
        /// host is known to be raiding, puts the host's village into the snapshot and logs it. If
        /// any of those conditions fails, the snapshot is left untouched. The ref parameter lets
        /// the caller's value be changed in place.
        /// </summary>
        public void ApplyRemoteHostRaidWorldSnapshotFallback(ref WorldSnapshot snapshot)
        {
            if (!CoopSession.IsClient ||
                string.IsNullOrEmpty(_remoteHostRaidSettlementId) ||
                !string.IsNullOrEmpty(_localAuthoritativeRaidSettlementId) ||
                !string.IsNullOrEmpty(snapshot.ActiveRaidSettlementId))
            {
                return;
            }

            // Only the raid field is filled in; the rest of the snapshot is left as built.
            snapshot.ActiveRaidSettlementId = _remoteHostRaidSettlementId;
            DiagnosticLog2.Log(
                "[RAID] Client: applied remote host raid world-snapshot fallback " +
                $"settlement={_remoteHostRaidSettlementId} role={_remoteHostRaidParticipantRole} " +
                $"sequence={snapshot.SequenceNumber} " +
                $"currentSettlement={(string.IsNullOrEmpty(snapshot.CurrentSettlementId) ? "<none>" : snapshot.CurrentSettlementId)}"
            );
        }

        /// <summary>
        /// True when this side is the hostile-action authority for the village, or, on the host,
        /// when the village matches the client's reported raid, its mirror shell or a pending
        /// shell. An empty id always gives false.
        /// </summary>
        public bool ShouldSuppressGenericVillageSync(string settlementId)
        {
            return IsLocalVillageHostileActionAuthority(settlementId) ||
                   (CoopSession.IsHost &&
                    !string.IsNullOrEmpty(settlementId) &&
                    (string.Equals(_remoteClientRaidSettlementId, settlementId, StringComparison.Ordinal) ||
                     string.Equals(_hostMirroredClientRaidSettlementId, settlementId, StringComparison.Ordinal) ||
                     string.Equals(_pendingHostMirroredClientRaidSettlementId, settlementId, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Decides whether a refresh of the plain village menu should be skipped; any other menu
        /// name gives false. The refresh is kept when there is neither local authority nor a
        /// hostile menu for this village, and also when a local attacker raid or local force action
        /// is active but the current menu is not a hostile one. Otherwise it is suppressed and the
        /// reason is logged, with force action taking precedence over raid, then menu, in the log
        /// text.
        /// </summary>
        public bool ShouldSuppressVillageMenuRefresh(string settlementId, string menuName)
        {
            if (!string.Equals(menuName, "village", StringComparison.Ordinal))
            {
                return false;
            }

            // A hostile menu showing for this village; this alone, without authority, still leads
            // to suppression.
            bool localHostile = IsActiveLocalVillageHostileMenu(settlementId);
            if (!IsLocalVillageHostileActionAuthority(settlementId) && !localHostile)
            {
                return false;
            }

            // A defending local raid does not take this early exit, so it falls through to
            // suppression even off the hostile menus.
            bool localRaid = IsLocalRaidAuthority(settlementId);
            if (localRaid &&
                _localRaidParticipantRole == RaidParticipantRole.Attacker &&
                !IsActiveHostileVillageMenu())
            {
                return false;
            }

            bool localForceAction = IsLocalVillageForceActionAuthority(settlementId);
            if (localForceAction && !IsActiveHostileVillageMenu())
            {
                return false;
            }

            DiagnosticLog2.Log(
                $"[VILLAGE HOSTILE] Suppress village menu refresh settlement={settlementId} menu={menuName} " +
                $"reason={(localForceAction ? "local-force-action-authority" : localRaid ? "local-raid-authority" : "local-hostile-menu")} " +
                $"role={_localRaidParticipantRole} forceType={DescribeForceActionType(_localVillageForceActionType)}"
            );
            return true;
        }

        /// <summary>
        /// When this side holds raid or force-action authority over the village, keeps the snapshot
        /// in _deferredVillageSnapshots and returns true to signal deferral. Otherwise it returns
        /// false and keeps nothing.
        /// </summary>
        public bool ShouldDeferVillageSnapshot(VillageSnapshot snapshot)
        {
            if (!IsLocalVillageHostileActionAuthority(snapshot.SettlementStringId))
            {
                return false;
            }

            // Indexer assignment overwrites any snapshot already held for this village.
            _deferredVillageSnapshots[snapshot.SettlementStringId] = snapshot;
            DiagnosticLog2.Log(
                $"[VILLAGE HOSTILE] Deferred VillageSnapshot settlement={snapshot.SettlementStringId} " +
                $"reason={(IsLocalVillageForceActionAuthority(snapshot.SettlementStringId) ? "local-force-action-authority" : "local-raid-authority")} " +
                $"role={_localRaidParticipantRole} forceType={DescribeForceActionType(_localVillageForceActionType)} " +
                $"state={(Village.VillageStates)snapshot.VillageState} hearth={snapshot.Hearth:F2}"
            );
            return true;
        }

        /// <summary>
        /// Host only: true for the mirror shell's map event itself, compared by reference, except
        /// while ClearHostMirroredClientRaidShell is finishing it.
        /// </summary>
        public bool ShouldSuppressMirroredHostRaidMapEvent(MapEvent mapEvent)
        {
            return CoopSession.IsHost &&
                   mapEvent != null &&
                   !_isClearingHostMirroredClientRaidShell &&
                   ReferenceEquals(mapEvent, _hostMirroredClientRaidMapEvent);
        }

        /// <summary>
        /// Same test as ShouldSuppressMirroredHostRaidMapEvent, offered under a second name.
        /// </summary>
        public bool ShouldSuppressMirroredHostRaidConsequences(MapEvent mapEvent)
        {
            return ShouldSuppressMirroredHostRaidMapEvent(mapEvent);
        }

        /// <summary>
        /// Host only, and only during an SP-native battle with a live mission: true when the
        /// unfinished map event is one of the local player's own, as tested by
        /// IsHostActiveSpNativeMapEvent. Any other event, or any of those conditions missing, gives
        /// false.
        /// </summary>
        public bool ShouldSuppressActiveHostSpNativeMapEventUpdate(MapEvent mapEvent)
        {
            if (!CoopSession.IsActive ||
                !CoopSession.IsHost ||
                !CoopSession.InSpNativeBattle ||
                Mission.Current == null ||
                mapEvent == null ||
                mapEvent.IsFinalized)
            {
                return false;
            }

            return IsHostActiveSpNativeMapEvent(mapEvent);
        }

        /// <summary>
        /// Same as the general check, narrowed to raid events; a null event gives false.
        /// </summary>
        public bool ShouldSuppressActiveHostSpNativeRaidUpdate(MapEvent mapEvent)
        {
            return mapEvent?.IsRaid == true &&
                   ShouldSuppressActiveHostSpNativeMapEventUpdate(mapEvent);
        }

        /// <summary>
        /// True for every raid map event, whatever the side or session role.
        /// </summary>
        public bool ShouldSuppressRaidBattleSync(MapEvent mapEvent)
        {
            return mapEvent?.IsRaid == true;
        }

        /// <summary>
        /// Host only: true while the local player sits waiting on a raid decision menu for an
        /// unfinished village raid that the main party takes part in, outside any mission or
        /// SP-native battle. The host's mirror shell is excluded, so it is never held as the
        /// player's raid.
        /// </summary>
        public bool ShouldHoldLocalPlayerRaidMapEvent(MapEvent mapEvent, string source)
        {
            if (!CoopSession.IsActive ||
                !CoopSession.IsHost ||
                mapEvent == null ||
                mapEvent.IsFinalized)
            {
                return false;
            }

            if (!mapEvent.IsRaid || mapEvent.MapEventSettlement?.IsVillage != true)
            {
                return false;
            }

            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                return false;
            }

            if (ShouldSuppressMirroredHostRaidMapEvent(mapEvent))
            {
                return false;
            }

            if (PlayerEncounter.Current?.IsPlayerWaiting != true || !IsActiveLocalRaidDecisionMenu())
            {
                return false;
            }

            return IsLocalMainPartyInRaidMapEvent(mapEvent);
        }

        /// <summary>
        /// Host only: true for a party whose id is in GhostPartyIds while a client raid is known.
        /// With no client raid, or for any party not in that set, it gives false.
        /// </summary>
        public bool ShouldPreventGhostRemoveParty(MobileParty party)
        {
            return CoopSession.IsHost &&
                   party != null &&
                   !string.IsNullOrEmpty(_remoteClientRaidSettlementId) &&
                   !string.IsNullOrEmpty(party.StringId) &&
                   CoopSession.GhostPartyIds.Contains(party.StringId);
        }

        /// <summary>
        /// Same test as ShouldPreventGhostRemoveParty, under the destroy name.
        /// </summary>
        public bool ShouldPreventGhostDestroyDuringMirroredRaid(MobileParty party)
        {
            return ShouldPreventGhostRemoveParty(party);
        }

        /// <summary>
        /// Compares by reference against four places the engine exposes the player's battle: the
        /// encounter battle, the player map event, the main party's map event, and the event of the
        /// main party's side. Any match is enough.
        /// </summary>
        private static bool IsHostActiveSpNativeMapEvent(MapEvent mapEvent)
        {
            if (ReferenceEquals(mapEvent, PlayerEncounter.Battle))
            {
                return true;
            }

            if (ReferenceEquals(mapEvent, MapEvent.PlayerMapEvent))
            {
                return true;
            }

            if (ReferenceEquals(mapEvent, MobileParty.MainParty?.MapEvent))
            {
                return true;
            }

            if (ReferenceEquals(mapEvent, PartyBase.MainParty?.MapEventSide?.MapEvent))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Per-tick driver, which does nothing while the session is inactive. Local authority is
        /// processed first on both host and client. The client then runs its pending cleanup and
        /// host-visual refresh. The host retries any pending shell, rebuilds a shell that was
        /// finished from outside, and refreshes the ghost's raid visual every half second.
        /// </summary>
        private void OnTick(float dt)
        {
            if (!CoopSession.IsActive)
            {
                return;
            }

            ProcessLocalRaidAuthority(dt);

            // The client returns here; everything below is host-only.
            if (CoopSession.IsClient)
            {
                ProcessPendingRemoteHostRaidEndCleanup();
                ProcessClientRemoteHostRaidVisual(dt);
                return;
            }

            if (!CoopSession.IsHost)
            {
                return;
            }

            // Retried every tick until creation succeeds, which empties the pending id.
            if (!string.IsNullOrEmpty(_pendingHostMirroredClientRaidSettlementId))
            {
                TryCreateHostMirroredClientRaidShell(
                    _pendingHostMirroredClientRaidSettlementId,
                    _pendingHostMirroredClientRaidParticipantRole,
                    "pending-start"
                );
            }

            // The shell id is still set but its map event is gone or finalized, so something else
            // ended it. The fields are cleared and any borrowed raider is put back before deciding
            // whether to rebuild.
            if (!string.IsNullOrEmpty(_hostMirroredClientRaidSettlementId) &&
                (_hostMirroredClientRaidMapEvent == null || _hostMirroredClientRaidMapEvent.IsFinalized))
            {
                DiagnosticLog2.LogHostility(
                    $"[RAID] Host mirrored client raid shell cleared externally settlement={_hostMirroredClientRaidSettlementId}"
                );
                _hostMirroredClientRaidSettlementId = "";
                _hostMirroredClientRaidMapEvent = null;
                RestoreHostMirroredDefenseRaiderPosition();

                // If the client is still raiding, the shell is queued again and an immediate
                // rebuild is tried; a failed attempt keeps it pending for later ticks.
                if (!string.IsNullOrEmpty(_remoteClientRaidSettlementId))
                {
                    _pendingHostMirroredClientRaidSettlementId = _remoteClientRaidSettlementId;
                    _pendingHostMirroredClientRaidParticipantRole = _remoteClientRaidParticipantRole;
                    TryCreateHostMirroredClientRaidShell(
                        _remoteClientRaidSettlementId,
                        _remoteClientRaidParticipantRole,
                        "external-clear"
                    );
                }
            }

            // With no client raid, the timer is held at zero, so the first refresh after a new
            // raid waits a full interval.
            if (string.IsNullOrEmpty(_remoteClientRaidSettlementId))
            {
                _hostMirroredRaidVisualRefreshTimer = 0f;
                return;
            }

            // With dt 0.016 s the refresh fires on the 32nd tick, at 0.512 s, and the extra 0.012
            // s is discarded by the reset.
            _hostMirroredRaidVisualRefreshTimer += dt;
            if (_hostMirroredRaidVisualRefreshTimer < HostMirroredRaidVisualRefreshIntervalSeconds)
            {
                return;
            }

            _hostMirroredRaidVisualRefreshTimer = 0f;
            RefreshHostMirroredClientRaidVisual();
        }

        /// <summary>
        /// Client counterpart of the host refresh: while a host raid is known, it re-runs the
        /// presentation fallback every half second without logging; with none, it keeps its timer
        /// at zero.
        /// </summary>
        private void ProcessClientRemoteHostRaidVisual(float dt)
        {
            if (string.IsNullOrEmpty(_remoteHostRaidSettlementId))
            {
                _clientRemoteHostRaidVisualRefreshTimer = 0f;
                return;
            }

            _clientRemoteHostRaidVisualRefreshTimer += dt;
            if (_clientRemoteHostRaidVisualRefreshTimer < HostMirroredRaidVisualRefreshIntervalSeconds)
            {
                return;
            }

            _clientRemoteHostRaidVisualRefreshTimer = 0f;
            RefreshClientRemoteHostRaidVisual(log: false);
        }

        /// <summary>
        /// Runs force-action tracking first, then re-derives the local raid from the game state. A
        /// change of village, or of role while raiding, sends an end for the old raid with its old
        /// role, then a start for the new one, and restarts the snapshot timer. While a raid is
        /// held, a snapshot goes out every second. Example: moving from raiding A to raiding B in
        /// one tick sends end A then start B, while leaving A with no new raid sends only end A.
        /// </summary>
        private void ProcessLocalRaidAuthority(float dt)
        {
            ProcessLocalVillageForceActionAuthority();

            string currentRaidSettlementId = "";
            RaidParticipantRole participantRole = RaidParticipantRole.Attacker;
            if (TryGetCurrentLocalRaidActivity(
                    out string activeRaidSettlementId,
                    out RaidParticipantRole activeParticipantRole))
            {
                currentRaidSettlementId = activeRaidSettlementId;
                participantRole = activeParticipantRole;
            }

            // A role change at the same village counts too, giving end then start for that same
            // village.
            if (!string.Equals(_localAuthoritativeRaidSettlementId, currentRaidSettlementId, StringComparison.Ordinal) ||
                (!string.IsNullOrEmpty(currentRaidSettlementId) && _localRaidParticipantRole != participantRole))
            {
                string oldSettlementId = _localAuthoritativeRaidSettlementId;
                RaidParticipantRole oldParticipantRole = _localRaidParticipantRole;
                _localAuthoritativeRaidSettlementId = currentRaidSettlementId;
                _localRaidParticipantRole = participantRole;
                // Restarting the timer keeps the next periodic snapshot a full second after the
                // start snapshot.
                _raidSnapshotTimer = 0f;

                // An empty old id means nothing was running, so no end goes out.
                if (!string.IsNullOrEmpty(oldSettlementId))
                {
                    SendLocalRaidEnd(oldSettlementId, oldParticipantRole, "authority-transition");
                }

                if (!string.IsNullOrEmpty(currentRaidSettlementId))
                {
                    SendLocalRaidStart(currentRaidSettlementId, participantRole, "authority-transition");
                }
            }

            if (string.IsNullOrEmpty(_localAuthoritativeRaidSettlementId))
            {
                return;
            }

            _raidSnapshotTimer += dt;
            if (_raidSnapshotTimer < RaidSnapshotIntervalSeconds)
            {
                return;
            }

            _raidSnapshotTimer = 0f;
            SendCurrentRaidSnapshot(_localAuthoritativeRaidSettlementId, _localRaidParticipantRole, "periodic");
        }

        /// <summary>
        /// Tracks forced supplies or volunteers the same way as raids. A change of village or type
        /// ends the old action, which sends a village snapshot; a new action is only logged and
        /// sends no packet of its own.
        /// </summary>
        private void ProcessLocalVillageForceActionAuthority()
        {
            string forceActionSettlementId = "";
            MapEvent.BattleTypes forceActionType = MapEvent.BattleTypes.None;
            if (TryGetCurrentLocalVillageForceAction(
                    out string currentForceActionSettlementId,
                    out MapEvent.BattleTypes currentForceActionType))
            {
                forceActionSettlementId = currentForceActionSettlementId;
                forceActionType = currentForceActionType;
            }

            if (string.Equals(_localVillageForceActionSettlementId, forceActionSettlementId, StringComparison.Ordinal) &&
                _localVillageForceActionType == forceActionType)
            {
                return;
            }

            string oldSettlementId = _localVillageForceActionSettlementId;
            MapEvent.BattleTypes oldType = _localVillageForceActionType;
            _localVillageForceActionSettlementId = forceActionSettlementId;
            _localVillageForceActionType = forceActionType;

            if (!string.IsNullOrEmpty(oldSettlementId))
            {
                SendLocalVillageForceActionEnd(oldSettlementId, oldType, "authority-transition");
            }

            if (!string.IsNullOrEmpty(forceActionSettlementId))
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE HOSTILE] {(CoopSession.IsHost ? "Host" : "Client")}: local force action started settlement={forceActionSettlementId} " +
                    $"type={DescribeForceActionType(forceActionType)} reason=authority-transition"
                );
            }
        }

        /// <summary>
        /// Village id of the current local raid, or empty.
        /// </summary>
        private static string GetCurrentLocalRaidSettlementId()
        {
            return TryGetCurrentLocalRaidActivity(out string settlementId, out _)
                ? settlementId
                : "";
        }

        /// <summary>
        /// Looks for a village raid that the main party is in. It checks the main party's map
        /// event, then its side's map event, then the encounter battle, and takes the first that
        /// also yields a role. An encounter flagged ForceRaid at a village counts as an attacker
        /// raid even without a map event. It returns false with an empty id when the main party is
        /// missing or nothing matches.
        /// </summary>
        private static bool TryGetCurrentLocalRaidActivity(out string settlementId, out RaidParticipantRole participantRole)
        {
            settlementId = "";
            participantRole = RaidParticipantRole.Attacker;

            MobileParty main = MobileParty.MainParty;
            if (main == null)
            {
                return false;
            }

            // First source checked: the main party's own map event.
            MapEvent mainMapEvent = main.MapEvent;
            if (mainMapEvent?.IsRaid == true &&
                mainMapEvent.MapEventSettlement?.IsVillage == true &&
                TryGetPartyRaidParticipantRole(mainMapEvent, main, out participantRole))
            {
                settlementId = mainMapEvent.MapEventSettlement.StringId;
                return true;
            }

            MapEvent partySideMapEvent = main.Party?.MapEventSide?.MapEvent;
            if (partySideMapEvent?.IsRaid == true &&
                partySideMapEvent.MapEventSettlement?.IsVillage == true &&
                TryGetPartyRaidParticipantRole(partySideMapEvent, main, out participantRole))
            {
                settlementId = partySideMapEvent.MapEventSettlement.StringId;
                return true;
            }

            MapEvent battleEvent = PlayerEncounter.Battle;
            if (battleEvent?.IsRaid == true &&
                battleEvent.MapEventSettlement?.IsVillage == true &&
                TryGetPartyRaidParticipantRole(battleEvent, main, out participantRole))
            {
                settlementId = battleEvent.MapEventSettlement.StringId;
                return true;
            }

            // Reached only when no raid map event resolved, so a raid event found above always
            // takes precedence over this flag.
            if (PlayerEncounter.Current?.ForceRaid == true &&
                PlayerEncounter.EncounterSettlement?.IsVillage == true)
            {
                settlementId = PlayerEncounter.EncounterSettlement.StringId;
                participantRole = RaidParticipantRole.Attacker;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the same three map-event sources as the raid lookup, then the encounter's
        /// ForceSupplies and ForceVolunteers flags. Supplies is checked before volunteers, so an
        /// encounter with both is reported as supplies.
        /// </summary>
        private static bool TryGetCurrentLocalVillageForceAction(out string settlementId, out MapEvent.BattleTypes forceActionType)
        {
            settlementId = "";
            forceActionType = MapEvent.BattleTypes.None;

            MobileParty main = MobileParty.MainParty;
            if (main == null)
            {
                return false;
            }

            // The first source that reports a forced action wins.
            if (TryGetForceActionMapEvent(main.MapEvent, out settlementId, out forceActionType))
            {
                return true;
            }

            if (TryGetForceActionMapEvent(main.Party?.MapEventSide?.MapEvent, out settlementId, out forceActionType))
            {
                return true;
            }

            if (TryGetForceActionMapEvent(PlayerEncounter.Battle, out settlementId, out forceActionType))
            {
                return true;
            }

            PlayerEncounter encounter = PlayerEncounter.Current;
            if (encounter == null || PlayerEncounter.EncounterSettlement?.IsVillage != true)
            {
                return false;
            }

            if (encounter.ForceSupplies)
            {
                settlementId = PlayerEncounter.EncounterSettlement.StringId;
                forceActionType = MapEvent.BattleTypes.IsForcingSupplies;
                return true;
            }

            if (encounter.ForceVolunteers)
            {
                settlementId = PlayerEncounter.EncounterSettlement.StringId;
                forceActionType = MapEvent.BattleTypes.IsForcingVolunteers;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only village map events that are forcing supplies or volunteers; a raid or plain
        /// battle gives false with None.
        /// </summary>
        private static bool TryGetForceActionMapEvent(MapEvent mapEvent, out string settlementId, out MapEvent.BattleTypes forceActionType)
        {
            settlementId = "";
            forceActionType = MapEvent.BattleTypes.None;
            if (mapEvent == null || mapEvent.MapEventSettlement?.IsVillage != true)
            {
                return false;
            }

            // Supplies wins if an event reports both.
            if (mapEvent.IsForcingSupplies)
            {
                forceActionType = MapEvent.BattleTypes.IsForcingSupplies;
            }
            else if (mapEvent.IsForcingVolunteers)
            {
                forceActionType = MapEvent.BattleTypes.IsForcingVolunteers;
            }
            else
            {
                return false;
            }

            settlementId = mapEvent.MapEventSettlement.StringId;
            return true;
        }

        /// <summary>
        /// Finds which side of the map event the party is on. The defender side is tested first, by
        /// side reference or by membership, then the attacker side, then the party side's own
        /// MissionSide when that side belongs to this event. A party on neither side gives false
        /// with Attacker. mapEvent must not be null.
        /// </summary>
        private static bool TryGetPartyRaidParticipantRole(MapEvent mapEvent, MobileParty party, out RaidParticipantRole participantRole)
        {
            participantRole = RaidParticipantRole.Attacker;

            MapEventSide side = party.Party?.MapEventSide;
            if (ReferenceEquals(side, mapEvent.DefenderSide) ||
                mapEvent.DefenderSide?.Parties.Any(p => p.Party?.MobileParty == party) == true)
            {
                participantRole = RaidParticipantRole.Defender;
                return true;
            }

            if (ReferenceEquals(side, mapEvent.AttackerSide) ||
                mapEvent.AttackerSide?.Parties.Any(p => p.Party?.MobileParty == party) == true)
            {
                participantRole = RaidParticipantRole.Attacker;
                return true;
            }

            // Fallback for when the side objects differ but the party's side still belongs to this
            // event.
            if (ReferenceEquals(side?.MapEvent, mapEvent))
            {
                participantRole = side.MissionSide == BattleSideEnum.Defender
                    ? RaidParticipantRole.Defender
                    : RaidParticipantRole.Attacker;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Announces a new local raid: the host broadcasts to clients and a client sends to the
        /// host, with the owner role taken from this side. Ids that do not resolve to a village
        /// send nothing. A snapshot tagged start follows the packet at once.
        /// </summary>
        private void SendLocalRaidStart(string settlementId, RaidParticipantRole participantRole, string reason)
        {
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement == null || !settlement.IsVillage)
            {
                return;
            }

            // Owner role records which side raids; participant role records whether it attacks or
            // defends.
            RaidEventChangedPacket packet = new RaidEventChangedPacket
            {
                SettlementStringId = settlementId,
                IsRaidStarted = true,
                OwnerRole = CoopSession.IsHost ? RaidOwnerRole.Host : RaidOwnerRole.Client,
                ParticipantRole = participantRole
            };

            if (CoopSession.IsHost)
            {
                CoopSession.Server?.BroadcastRaidEventChanged(packet);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendClientRaidEventChanged(packet);
            }

            DiagnosticLog2.LogHostility(
                $"[RAID] {(CoopSession.IsHost ? "Host" : "Client")}: local raid started " +
                $"settlement={settlementId} role={participantRole} reason={reason}"
            );

            SendCurrentRaidSnapshot(settlementId, participantRole, "start");
        }

        /// <summary>
        /// Announces the end of a local raid. When the village still exists, a final raid snapshot
        /// and a full village snapshot are sent ahead of the end packet. The end packet is sent
        /// even if the village cannot be found. Any deferred village snapshot for it is then
        /// dropped.
        /// </summary>
        private void SendLocalRaidEnd(string settlementId, RaidParticipantRole participantRole, string reason)
        {
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement != null && settlement.IsVillage)
            {
                SendCurrentRaidSnapshot(settlementId, participantRole, "final");
                VillageSnapshot villageSnapshot = TownSyncBehavior.BuildVillageSnapshot(settlement);
                if (CoopSession.IsHost)
                {
                    CoopSession.Server?.BroadcastVillageSnapshot(villageSnapshot);
                }
                else if (CoopSession.IsClient)
                {
                    CoopSession.Client?.SendVillageSnapshot(villageSnapshot);
                }
            }

            RaidEventChangedPacket packet = new RaidEventChangedPacket
            {
                SettlementStringId = settlementId,
                IsRaidStarted = false,
                OwnerRole = CoopSession.IsHost ? RaidOwnerRole.Host : RaidOwnerRole.Client,
                ParticipantRole = participantRole
            };

            if (CoopSession.IsHost)
            {
                CoopSession.Server?.BroadcastRaidEventChanged(packet);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendClientRaidEventChanged(packet);
            }

            // Deferred snapshots are dropped here, not applied, when authority ends.
            _deferredVillageSnapshots.Remove(settlementId);
            DiagnosticLog2.LogHostility(
                $"[RAID] {(CoopSession.IsHost ? "Host" : "Client")}: local raid ended " +
                $"settlement={settlementId} role={participantRole} reason={reason}"
            );
        }

        /// <summary>
        /// Ends a local forced action by sending the village's current snapshot, then drops any
        /// deferred snapshot for it; no end packet is sent here.
        /// </summary>
        private void SendLocalVillageForceActionEnd(string settlementId, MapEvent.BattleTypes forceActionType, string reason)
        {
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement != null && settlement.IsVillage)
            {
                VillageSnapshot villageSnapshot = TownSyncBehavior.BuildVillageSnapshot(settlement);
                if (CoopSession.IsHost)
                {
                    CoopSession.Server?.BroadcastVillageSnapshot(villageSnapshot);
                }
                else if (CoopSession.IsClient)
                {
                    CoopSession.Client?.SendVillageSnapshot(villageSnapshot);
                }
            }

            _deferredVillageSnapshots.Remove(settlementId);

            DiagnosticLog2.LogHostility(
                $"[VILLAGE HOSTILE] {(CoopSession.IsHost ? "Host" : "Client")}: local force action ended " +
                $"settlement={settlementId} type={DescribeForceActionType(forceActionType)} reason={reason}"
            );
        }

        /// <summary>
        /// Builds and sends one raid snapshot for a village, broadcasting from the host or sending
        /// from the client, and logs its values. Non-village ids do nothing.
        /// </summary>
        private void SendCurrentRaidSnapshot(string settlementId, RaidParticipantRole participantRole, string reason)
        {
            Settlement settlement = Settlement.Find(settlementId);
            if (settlement == null || !settlement.IsVillage)
            {
                return;
            }

            RaidSnapshot snapshot = BuildRaidSnapshot(settlement, participantRole);

            if (CoopSession.IsHost)
            {
                CoopSession.Server?.BroadcastRaidSnapshot(snapshot);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendClientRaidSnapshot(snapshot);
            }

            DiagnosticLog2.Log(
                $"[RAID] {(CoopSession.IsHost ? "Host" : "Client")}: sent raid snapshot " +
                $"settlement={settlementId} role={participantRole} reason={reason} " +
                $"state={(Village.VillageStates)snapshot.VillageState} " +
                $"hp={snapshot.SettlementHitPoints:F3} hearth={snapshot.Hearth:F2} progress={snapshot.RaidProgress:F3}"
            );
        }

        /// <summary>
        /// Reads the live village values. Raid progress is derived as 1 minus hit points, clamped
        /// to 0..1: hit points of 0.35 give 0.65, of 1.2 give 0, and of -0.1 give 1.
        /// </summary>
        private static RaidSnapshot BuildRaidSnapshot(Settlement settlement, RaidParticipantRole participantRole)
        {
            float hp = settlement.SettlementHitPoints;
            float progress = Math.Max(0f, Math.Min(1f, 1f - hp));

            return new RaidSnapshot
            {
                SettlementStringId = settlement.StringId,
                VillageState = (byte)settlement.Village.VillageState,
                SettlementHitPoints = hp,
                Hearth = settlement.Village.Hearth,
                RaidProgress = progress,
                ParticipantRole = participantRole
            };
        }

        /// <summary>
        /// Client only: handles the host's raid start or end. A start records the host raid,
        /// cancels a pending cleanup for that village, and refreshes the visual with logging. An
        /// end always stamps the observation time and arms the raid-end cleanup, but it clears the
        /// tracked host raid and its visual only when the ids match.
        /// </summary>
        public void HandleRaidEventChanged(byte[] data)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            RaidEventChangedPacket packet = PacketSerializer.DeserializeRaidEventChanged(data);
            DiagnosticLog2.LogHostility(
                $"[RAID] Client: recv host raid event settlement={packet.SettlementStringId} " +
                $"started={packet.IsRaidStarted} owner={packet.OwnerRole} role={packet.ParticipantRole}"
            );

            if (packet.IsRaidStarted)
            {
                // A raid starting again at a village awaiting cleanup cancels that cleanup, so it
                // cannot run against the new raid.
                if (string.Equals(_pendingRemoteHostRaidEndCleanupSettlementId, packet.SettlementStringId, StringComparison.Ordinal))
                {
                    _pendingRemoteHostRaidEndCleanupSettlementId = "";
                    _lastRemoteHostRaidEndCleanupLogKey = "";
                }

                _remoteHostRaidSettlementId = packet.SettlementStringId;
                _remoteHostRaidParticipantRole = packet.ParticipantRole;
                NoteRemoteHostRaidObserved(packet.SettlementStringId, packet.ParticipantRole);
                _clientRemoteHostRaidVisualRefreshTimer = 0f;
                RefreshClientRemoteHostRaidVisual(log: true);
            }
            else
            {
                NoteRemoteHostRaidObserved(packet.SettlementStringId, packet.ParticipantRole);
                ArmRemoteHostRaidEndCleanup(packet.SettlementStringId, "host-end-packet");
                // An end for another village leaves the current host raid in place.
                if (string.Equals(_remoteHostRaidSettlementId, packet.SettlementStringId, StringComparison.Ordinal))
                {
                    ClearClientRemoteHostRaidVisual(packet.SettlementStringId, "host-end");
                    _remoteHostRaidSettlementId = "";
                    _remoteHostRaidParticipantRole = RaidParticipantRole.Attacker;
                    _clientRemoteHostRaidVisualRefreshTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Host only: handles a client's raid start or end. A start records the client raid, queues
        /// the mirror shell and tries to build it now. An end clears the recorded client raid only
        /// if the id matches, always empties the pending shell, and clears the shell only when it
        /// belongs to that village.
        /// </summary>
        public void HandleClientRaidEventChanged(byte[] data)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            RaidEventChangedPacket packet = PacketSerializer.DeserializeClientRaidEventChanged(data);
            DiagnosticLog2.LogHostility(
                $"[RAID] Host: recv client raid event settlement={packet.SettlementStringId} " +
                $"started={packet.IsRaidStarted} owner={packet.OwnerRole} role={packet.ParticipantRole}"
            );

            if (packet.IsRaidStarted)
            {
                // Remote and pending ids are set together; the pending id is the one OnTick
                // retries.
                _remoteClientRaidSettlementId = packet.SettlementStringId;
                _remoteClientRaidParticipantRole = packet.ParticipantRole;
                _pendingHostMirroredClientRaidSettlementId = packet.SettlementStringId;
                _pendingHostMirroredClientRaidParticipantRole = packet.ParticipantRole;
                TryCreateHostMirroredClientRaidShell(packet.SettlementStringId, packet.ParticipantRole, "client-start");
            }
            else
            {
                if (string.Equals(_remoteClientRaidSettlementId, packet.SettlementStringId, StringComparison.Ordinal))
                {
                    _remoteClientRaidSettlementId = "";
                    _remoteClientRaidParticipantRole = RaidParticipantRole.Attacker;
                }

                // Cleared unconditionally, so no shell is built after the client has ended.
                _pendingHostMirroredClientRaidSettlementId = "";
                _pendingHostMirroredClientRaidParticipantRole = RaidParticipantRole.Attacker;
                ClearHostMirroredClientRaidShell(packet.SettlementStringId, "client-end");
            }
        }

        /// <summary>
        /// Client only: applies a host raid snapshot. A BeingRaided snapshot with no host raid
        /// known is taken as a missed start and adopted as the active host raid, while a snapshot
        /// for the known raid updates its role and time. Snapshots in other states do not end the
        /// host raid. Every snapshot is then applied unless this side is the authority for that
        /// village.
        /// </summary>
        public void HandleRaidSnapshot(byte[] data)
        {
            if (!CoopSession.IsClient)
            {
                return;
            }

            RaidSnapshot snapshot = PacketSerializer.DeserializeRaidSnapshot(data);
            // Inference happens only when no host raid is tracked, so an active one is never
            // replaced by a snapshot.
            if (!string.IsNullOrEmpty(snapshot.SettlementStringId) &&
                snapshot.VillageState == (byte)Village.VillageStates.BeingRaided &&
                string.IsNullOrEmpty(_remoteHostRaidSettlementId))
            {
                _remoteHostRaidSettlementId = snapshot.SettlementStringId;
                _remoteHostRaidParticipantRole = snapshot.ParticipantRole;
                NoteRemoteHostRaidObserved(snapshot.SettlementStringId, snapshot.ParticipantRole);
                _clientRemoteHostRaidVisualRefreshTimer = 0f;
                DiagnosticLog2.Log(
                    $"[RAID] Client: inferred active host raid settlement={snapshot.SettlementStringId} " +
                    $"role={snapshot.ParticipantRole} from snapshot"
                );
                RefreshClientRemoteHostRaidVisual(log: true);
            }
            else if (!string.IsNullOrEmpty(snapshot.SettlementStringId) &&
                     string.Equals(_remoteHostRaidSettlementId, snapshot.SettlementStringId, StringComparison.Ordinal))
            {
                _remoteHostRaidParticipantRole = snapshot.ParticipantRole;
                NoteRemoteHostRaidObserved(snapshot.SettlementStringId, snapshot.ParticipantRole);
            }

            // Applied after tracking is updated, whether or not this snapshot changed the
            // tracking.
            ApplyIncomingRaidSnapshot(snapshot, "host");
        }

        /// <summary>
        /// Remembers the latest host raid and when it was seen. Empty ids are ignored, so the last
        /// good value survives.
        /// </summary>
        private void NoteRemoteHostRaidObserved(string settlementId, RaidParticipantRole participantRole)
        {
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            _lastRemoteHostRaidSettlementId = settlementId;
            _lastRemoteHostRaidParticipantRole = participantRole;
            _lastRemoteHostRaidObservedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Host only: applies a client raid snapshot. It updates the role of the known client raid,
        /// or, when none is known and the village is BeingRaided, adopts it as the client raid and
        /// queues a mirror shell. It then applies the values as coming from the client.
        /// </summary>
        public void HandleClientRaidSnapshot(byte[] data)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            RaidSnapshot snapshot = PacketSerializer.DeserializeClientRaidSnapshot(data);
            // The role follows the client's snapshots while the ids match.
            if (!string.IsNullOrEmpty(snapshot.SettlementStringId) &&
                string.Equals(_remoteClientRaidSettlementId, snapshot.SettlementStringId, StringComparison.Ordinal))
            {
                _remoteClientRaidParticipantRole = snapshot.ParticipantRole;
            }

            // This cannot overlap the role update above, which needs a known client raid.
            if (!string.IsNullOrEmpty(snapshot.SettlementStringId) &&
                snapshot.VillageState == (byte)Village.VillageStates.BeingRaided &&
                string.IsNullOrEmpty(_remoteClientRaidSettlementId))
            {
                _remoteClientRaidSettlementId = snapshot.SettlementStringId;
                _remoteClientRaidParticipantRole = snapshot.ParticipantRole;
                _pendingHostMirroredClientRaidSettlementId = snapshot.SettlementStringId;
                _pendingHostMirroredClientRaidParticipantRole = snapshot.ParticipantRole;
                DiagnosticLog2.Log(
                    $"[RAID] Host: inferred active client raid settlement={snapshot.SettlementStringId} " +
                    $"role={snapshot.ParticipantRole} from snapshot"
                );
                TryCreateHostMirroredClientRaidShell(
                    snapshot.SettlementStringId,
                    snapshot.ParticipantRole,
                    "snapshot-inferred"
                );
            }

            ApplyIncomingRaidSnapshot(snapshot, "client");
        }

        /// <summary>
        /// Writes a received snapshot into the local village: hit points through the reflected
        /// setter, then hearth and state, then a redraw of the settlement. It is skipped when this
        /// side is the authority for that village, so the local game's own values win. A failing
        /// hit-point write is logged and the rest is still applied.
        /// </summary>
        private void ApplyIncomingRaidSnapshot(RaidSnapshot snapshot, string source)
        {
            if (IsLocalRaidAuthority(snapshot.SettlementStringId))
            {
                DiagnosticLog2.Log(
                    $"[RAID] {(CoopSession.IsHost ? "Host" : "Client")}: ignored raid snapshot " +
                    $"settlement={snapshot.SettlementStringId} source={source} role={snapshot.ParticipantRole} " +
                    "reason=local-raid-authority"
                );
                return;
            }

            Settlement settlement = Settlement.Find(snapshot.SettlementStringId);
            if (settlement == null || !settlement.IsVillage)
            {
                return;
            }

            // The setter may be absent or may throw; both cases leave hit points unchanged.
            try
            {
                SettlementHitPointsSetter?.Invoke(settlement, new object[] { snapshot.SettlementHitPoints });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[RAID] {(CoopSession.IsHost ? "Host" : "Client")}: settlement hp apply failed " +
                    $"settlement={snapshot.SettlementStringId} source={source} hp={snapshot.SettlementHitPoints:F3} ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            // Hearth and state are applied even if the hit-point write failed.
            settlement.Village.Hearth = snapshot.Hearth;
            settlement.Village.VillageState = (Village.VillageStates)snapshot.VillageState;
            settlement.Party.SetVisualAsDirty();

            DiagnosticLog2.Log(
                $"[RAID] {(CoopSession.IsHost ? "Host" : "Client")}: applied raid snapshot " +
                $"settlement={snapshot.SettlementStringId} source={source} role={snapshot.ParticipantRole} " +
                $"state={(Village.VillageStates)snapshot.VillageState} " +
                $"hp={snapshot.SettlementHitPoints:F3} hearth={snapshot.Hearth:F2} progress={snapshot.RaidProgress:F3}"
            );
        }

        /// <summary>
        /// An empty id never matches, even when no local raid is held and the field is empty too.
        /// </summary>
        private bool IsLocalRaidAuthority(string settlementId)
        {
            return !string.IsNullOrEmpty(settlementId) &&
                   string.Equals(_localAuthoritativeRaidSettlementId, settlementId, StringComparison.Ordinal);
        }

        private bool IsLocalVillageForceActionAuthority(string settlementId)
        {
            return !string.IsNullOrEmpty(settlementId) &&
                   string.Equals(_localVillageForceActionSettlementId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Authority comes from either a local raid or a local forced action at that village.
        /// </summary>
        private bool IsLocalVillageHostileActionAuthority(string settlementId)
        {
            return IsLocalRaidAuthority(settlementId) ||
                   IsLocalVillageForceActionAuthority(settlementId);
        }

        /// <summary>
        /// Host only: builds the raid map event that shows a client's raid. Calling again for a
        /// village whose shell is live just clears the pending id, so the per-tick retry stops.
        /// Defender roles go to the defense shell. If the village or an active ghost is missing, or
        /// the ghost is already in a map event, it logs and returns with the pending id kept, so
        /// OnTick tries again. Any previous shell is cleared first; an error thrown during creation
        /// is logged and leaves the pending id for another try.
        /// </summary>
        private void TryCreateHostMirroredClientRaidShell(
            string settlementId,
            RaidParticipantRole participantRole,
            string reason)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            if (string.Equals(_hostMirroredClientRaidSettlementId, settlementId, StringComparison.Ordinal) &&
                _hostMirroredClientRaidMapEvent != null &&
                !_hostMirroredClientRaidMapEvent.IsFinalized)
            {
                _pendingHostMirroredClientRaidSettlementId = "";
                return;
            }

            // Defender roles take the separate path that borrows a hostile raider.
            if (participantRole == RaidParticipantRole.Defender)
            {
                TryCreateHostMirroredClientRaidDefenseShell(settlementId, reason);
                return;
            }

            Settlement settlement = Settlement.Find(settlementId);
            MobileParty ghostParty = FindGhostParty();
            if (settlement == null || !settlement.IsVillage || ghostParty == null || !ghostParty.IsActive)
            {
                DiagnosticLog2.Log(
                    $"[RAID] Host: delayed mirrored client raid shell settlement={settlementId} " +
                    $"reason={reason} settlementFound={settlement != null} ghostFound={ghostParty != null}"
                );
                return;
            }

            // The pending id is kept, so this message repeats each tick until the ghost is free.
            if (ghostParty.MapEvent != null)
            {
                DiagnosticLog2.Log(
                    $"[RAID] Host: cannot create mirrored client raid shell settlement={settlementId} " +
                    $"reason={reason} ghostMapEvent={ghostParty.MapEvent.StringId}"
                );
                return;
            }

            // Clears whatever shell exists, for any village, before building the new one; an empty
            // current id makes this a no-op.
            ClearHostMirroredClientRaidShell(_hostMirroredClientRaidSettlementId, "replace");

            try
            {
                // The ghost party becomes the raider of the village, so the engine's own raid
                // event carries the client's raid on the host.
                RaidEventComponent raidEvent = RaidEventComponent.CreateRaidEvent(
                    ghostParty.Party,
                    settlement.Party
                );

                // Recording the map event lets ShouldSuppressMirroredHostRaidMapEvent recognise it
                // by reference.
                _hostMirroredClientRaidSettlementId = settlementId;
                _hostMirroredClientRaidMapEvent = raidEvent.MapEvent;
                _pendingHostMirroredClientRaidSettlementId = "";
                _pendingHostMirroredClientRaidParticipantRole = RaidParticipantRole.Attacker;

                // The ghost is given the attacker visual: raid behavior, the village as target,
                // and a spot at the gate.
                ApplyRaidVisual(
                    ghostParty,
                    settlement,
                    RaidParticipantRole.Attacker,
                    "Host: applied mirrored client raid visual",
                    log: true
                );

                DiagnosticLog2.LogHostility(
                    $"[RAID] Host: created mirrored client raid shell settlement={settlementId} reason={reason} " +
                    $"role={participantRole} ghost={ghostParty.StringId} mapEvent={raidEvent.MapEvent.StringId}"
                );
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogHostility(
                    $"[RAID] Host: failed to create mirrored client raid shell settlement={settlementId} ex={ex}"
                );
            }
        }

        /// <summary>
        /// Builds a shell in which the ghost defends: a hostile party found by
        /// FindHostMirroredRaidDefenseRaider raids the village and the ghost is put on the defender
        /// side. A missing village, ghost or raider, or no war between raider and village, delays
        /// it with the pending id kept. The previous shell is cleared as soon as a raider is found,
        /// before the war check.
        /// </summary>
        private void TryCreateHostMirroredClientRaidDefenseShell(string settlementId, string reason)
        {
            Settlement settlement = Settlement.Find(settlementId);
            MobileParty ghostParty = FindGhostParty();

            if (settlement == null || !settlement.IsVillage || ghostParty == null || !ghostParty.IsActive)
            {
                DiagnosticLog2.Log(
                    $"[RAID] Host: delayed mirrored client raid defense shell settlement={settlementId} " +
                    $"reason={reason} settlementFound={settlement != null} ghostFound={ghostParty != null}"
                );
                return;
            }

            if (ghostParty.MapEvent != null)
            {
                DiagnosticLog2.Log(
                    $"[RAID] Host: cannot create mirrored client raid defense shell settlement={settlementId} " +
                    $"reason={reason} ghostMapEvent={ghostParty.MapEvent.StringId}"
                );
                return;
            }

            MobileParty raiderParty = FindHostMirroredRaidDefenseRaider(settlement, ghostParty);
            if (raiderParty?.Party == null)
            {
                DiagnosticLog2.Log(
                    $"[RAID] Host: delayed mirrored client raid defense shell settlement={settlementId} " +
                    $"reason={reason} raiderFound=False"
                );
                return;
            }

            ClearHostMirroredClientRaidShell(_hostMirroredClientRaidSettlementId, "replace");

            try
            {
                // A raid event needs the raider and the village to be hostile. If their factions
                // are not at war, the shell is delayed and retried on a later tick.
                if (raiderParty.MapFaction == null ||
                    settlement.MapFaction == null ||
                    !FactionManager.IsAtWarAgainstFaction(raiderParty.MapFaction, settlement.MapFaction))
                {
                    DiagnosticLog2.Log(
                        $"[RAID] Host: delayed mirrored client raid defense shell settlement={settlementId} " +
                        $"reason={reason} raiderAtWar=False"
                    );
                    return;
                }

                // The raider is placed at the village gate and held there, so the raid it is
                // pulled into is drawn at the village and not wherever the party happened to be.
                // Its original position is put back, and its AI asked to rethink, when the shell
                // is cleared.
                _hostMirroredDefenseRaiderParty = raiderParty;
                _hostMirroredDefenseRaiderOriginalPosition = raiderParty.Position;
                raiderParty.Position = settlement.GatePosition;
                raiderParty.SetMoveModeHold();

                RaidEventComponent raidEvent = RaidEventComponent.CreateRaidEvent(
                    raiderParty.Party,
                    settlement.Party
                );
                // Assigning the defender side places the ghost in the event as a defender.
                ghostParty.Party.MapEventSide = raidEvent.MapEvent.DefenderSide;

                _hostMirroredClientRaidSettlementId = settlementId;
                _hostMirroredClientRaidMapEvent = raidEvent.MapEvent;
                _pendingHostMirroredClientRaidSettlementId = "";
                _pendingHostMirroredClientRaidParticipantRole = RaidParticipantRole.Attacker;

                ApplyRaidVisual(
                    ghostParty,
                    settlement,
                    RaidParticipantRole.Defender,
                    "Host: applied mirrored client raid visual",
                    log: true
                );

                DiagnosticLog2.LogHostility(
                    $"[RAID] Host: created mirrored client raid defense shell settlement={settlementId} reason={reason} " +
                    $"ghost={ghostParty.StringId} raider={raiderParty.StringId} mapEvent={raidEvent.MapEvent.StringId}"
                );
            }
            catch (Exception ex)
            {
                // On failure, the raider goes back to where it was and its AI is asked to rethink.
                RestoreHostMirroredDefenseRaiderPosition();
                DiagnosticLog2.LogHostility(
                    $"[RAID] Host: failed to create mirrored client raid defense shell settlement={settlementId} ex={ex}"
                );
            }
        }

        /// <summary>
        /// Host only: ends the mirror shell. An empty settlementId clears whatever shell exists; a
        /// non-empty one that names another village leaves it alone. The map event is marked
        /// diplomatically finished and finished through the reflected FinishBattle with the
        /// clearing flag raised. Even if finishing threw, the fields are emptied, the raider
        /// restored, and the ghost's raid visual and village residue cleared.
        /// </summary>
        private void ClearHostMirroredClientRaidShell(string settlementId, string reason)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            if (string.IsNullOrEmpty(_hostMirroredClientRaidSettlementId))
            {
                return;
            }

            if (!string.IsNullOrEmpty(settlementId) &&
                !string.Equals(_hostMirroredClientRaidSettlementId, settlementId, StringComparison.Ordinal))
            {
                return;
            }

            MapEvent mapEvent = _hostMirroredClientRaidMapEvent;
            string clearedSettlementId = _hostMirroredClientRaidSettlementId;
            MobileParty ghostParty = FindGhostParty();
            if (mapEvent != null)
            {
                try
                {
                    // The inner finally lowers the flag even when FinishBattle throws; the outer
                    // catch then only logs.
                    _isClearingHostMirroredClientRaidShell = true;
                    try
                    {
                        mapEvent.DiplomaticallyFinished = true;
                        FinishBattleMethod?.Invoke(mapEvent, Array.Empty<object>());
                    }
                    finally
                    {
                        _isClearingHostMirroredClientRaidShell = false;
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.LogHostility(
                        $"[RAID] Host: failed to clear mirrored client raid shell settlement={clearedSettlementId} ex={ex}"
                    );
                }
            }

            // Fields are emptied even when finishing failed, so the next client start builds a new
            // shell.
            _hostMirroredClientRaidSettlementId = "";
            _hostMirroredClientRaidMapEvent = null;
            RestoreHostMirroredDefenseRaiderPosition();
            if (ghostParty != null)
            {
                ClearRaidVisual(ghostParty, "Host: cleared mirrored client raid visual");
                ClearGhostVillageRaidResidue(ghostParty, clearedSettlementId, reason);
            }
            DiagnosticLog2.LogHostility(
                $"[RAID] Host: cleared mirrored client raid shell settlement={clearedSettlementId} reason={reason}"
            );
        }

        /// <summary>
        /// Puts a borrowed raider back where it was and asks its AI to think again. The field is
        /// emptied first, so a second call does nothing. A raider that is gone, or is now in a map
        /// event of its own, is left where it is.
        /// </summary>
        private void RestoreHostMirroredDefenseRaiderPosition()
        {
            MobileParty raider = _hostMirroredDefenseRaiderParty;
            _hostMirroredDefenseRaiderParty = null;
            if (raider != null && raider.IsActive && raider.MapEvent == null)
            {
                raider.Position = _hostMirroredDefenseRaiderOriginalPosition;
                raider.Party?.SetVisualAsDirty();
                BattleSyncBehavior.RequestReleasedPartyAiRethink(raider, "raid-defense-shell-clear");
            }
        }

        /// <summary>
        /// Client only: arms the one-slot raid-end cleanup for a village, replacing any earlier
        /// one, unless this side is raiding that village itself.
        /// </summary>
        private void ArmRemoteHostRaidEndCleanup(string settlementId, string reason)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            if (IsLocalRaidAuthority(settlementId))
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Client raid-end cleanup skipped settlement={settlementId} reason=local-raid-authority source={reason}"
                );
                return;
            }

            _pendingRemoteHostRaidEndCleanupSettlementId = settlementId;
            _lastRemoteHostRaidEndCleanupLogKey = "";
            DiagnosticLog2.LogHostility(
                $"[VILLAGE CLEANUP] Client raid-end cleanup armed settlement={settlementId} source={reason}"
            );
        }

        /// <summary>
        /// Client only: runs the armed raid-end cleanup once the game allows it. The job is dropped
        /// when the village is gone or is now a local raid, and waits, logging once, while a
        /// battle, mission, simulation or conversation is active. It is dropped as a no-op when the
        /// main party has no residue at that village. Otherwise the cleanup closes stale settlement
        /// state, clears a matching player encounter and the main party's village state, logs
        /// before and after, and empties the slot.
        /// </summary>
        private void ProcessPendingRemoteHostRaidEndCleanup()
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(_pendingRemoteHostRaidEndCleanupSettlementId))
            {
                return;
            }

            string settlementId = _pendingRemoteHostRaidEndCleanupSettlementId;
            Settlement settlement = Settlement.Find(settlementId);
            // A village that no longer resolves cannot be cleaned, so the job is dropped rather
            // than retried.
            if (settlement == null || !settlement.IsVillage)
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Client raid-end cleanup dropped settlement={settlementId} reason=missing-village"
                );
                _pendingRemoteHostRaidEndCleanupSettlementId = "";
                _lastRemoteHostRaidEndCleanupLogKey = "";
                return;
            }

            // The client may have started raiding the same village since the job was armed; its
            // local raid then owns that state.
            if (IsLocalRaidAuthority(settlementId))
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Client raid-end cleanup dropped settlement={settlementId} reason=local-raid-authority"
                );
                _pendingRemoteHostRaidEndCleanupSettlementId = "";
                _lastRemoteHostRaidEndCleanupLogKey = "";
                return;
            }

            // A non-empty reason keeps the job armed for the next tick.
            string unsafeReason = GetRemoteHostRaidEndCleanupUnsafeReason();
            if (!string.IsNullOrEmpty(unsafeReason))
            {
                LogRemoteHostRaidEndCleanupOnce(settlementId, $"blocked:{unsafeReason}");
                return;
            }

            MobileParty mainParty = MobileParty.MainParty;
            // Nothing ties the local state to the village, so there is nothing to undo.
            if (!HasVillageRaidResidue(settlementId, mainParty, out string residue))
            {
                LogRemoteHostRaidEndCleanupOnce(settlementId, "no-op:no-matching-residue");
                _pendingRemoteHostRaidEndCleanupSettlementId = "";
                _lastRemoteHostRaidEndCleanupLogKey = "";
                return;
            }

            DiagnosticLog2.LogHostility(
                $"[VILLAGE CLEANUP] Client raid-end cleanup start settlement={settlementId} residue={residue} " +
                $"menu={ValueOrNone(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "")}"
            );

            // Order here: the general stale-settlement close first, then the encounter, then the
            // main party's own side, settlement and menu.
            StaleSettlementCloser.CloseStaleSettlementState("[VILLAGE CLEANUP] Client raid-end");
            ClearMatchingPlayerEncounter(settlementId, "client-raid-end");
            ClearMatchingMainPartyVillageState(settlementId, mainParty, "client-raid-end");

            DiagnosticLog2.LogHostility(
                $"[VILLAGE CLEANUP] Client raid-end cleanup done settlement={settlementId} " +
                $"menu={ValueOrNone(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "")} " +
                $"encounter={(PlayerEncounter.Current != null ? 1 : 0)} " +
                $"battle={PlayerEncounter.Battle?.StringId ?? "none"} " +
                $"mainMapEvent={mainParty?.MapEvent?.StringId ?? "none"} " +
                $"mapEventSide={(mainParty?.Party?.MapEventSide != null ? 1 : 0)} " +
                $"currentSettlement={mainParty?.CurrentSettlement?.StringId ?? "none"}"
            );

            _pendingRemoteHostRaidEndCleanupSettlementId = "";
            _lastRemoteHostRaidEndCleanupLogKey = "";
        }

        /// <summary>
        /// Returns the first blocking condition found, checked in this order, or an empty string
        /// when none apply.
        /// </summary>
        private static string GetRemoteHostRaidEndCleanupUnsafeReason()
        {
            if (CoopSession.InSpNativeBattle)
            {
                return "spnative-active";
            }

            if (Mission.Current != null)
            {
                return "mission-active";
            }

            if (PlayerEncounter.CurrentBattleSimulation != null)
            {
                return "battle-simulation-active";
            }

            Campaign campaign = Campaign.Current;
            if (campaign?.ConversationManager?.IsConversationInProgress == true)
            {
                return "conversation-active";
            }

            if (campaign?.ConversationManager?.IsConversationFlowActive == true)
            {
                return "conversation-flow-active";
            }

            return "";
        }

        /// <summary>
        /// Logs a cleanup status only when the village, status or current menu differs from the
        /// last one logged. Example: a cleanup blocked by a mission logs once rather than every
        /// tick, and logs again only if the menu changes.
        /// </summary>
        private void LogRemoteHostRaidEndCleanupOnce(string settlementId, string reason)
        {
            string logKey = $"{settlementId}|{reason}|{Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId}";
            if (string.Equals(_lastRemoteHostRaidEndCleanupLogKey, logKey, StringComparison.Ordinal))
            {
                return;
            }

            _lastRemoteHostRaidEndCleanupLogKey = logKey;
            DiagnosticLog2.LogHostility(
                $"[VILLAGE CLEANUP] Client raid-end cleanup {reason} settlement={settlementId} " +
                $"menu={ValueOrNone(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "")} " +
                $"encounter={(PlayerEncounter.Current != null ? 1 : 0)} " +
                $"battle={PlayerEncounter.Battle?.StringId ?? "none"} " +
                $"currentSettlement={MobileParty.MainParty?.CurrentSettlement?.StringId ?? "none"}"
            );
        }

        /// <summary>
        /// Lists every tie the local state still has to the village, joined by commas (for example
        /// main-current-settlement,settlement-current), and returns whether any were found.
        /// </summary>
        private static bool HasVillageRaidResidue(string settlementId, MobileParty mainParty, out string residue)
        {
            var parts = new List<string>();

            if (string.Equals(mainParty?.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal))
            {
                parts.Add("main-current-settlement");
            }

            if (IsVillageMapEvent(mainParty?.MapEvent, settlementId))
            {
                parts.Add("main-map-event");
            }

            if (IsVillageMapEvent(mainParty?.Party?.MapEventSide?.MapEvent, settlementId))
            {
                parts.Add("main-map-event-side");
            }

            if (IsVillageMapEvent(PlayerEncounter.Battle, settlementId))
            {
                parts.Add("player-encounter-battle");
            }

            if (string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal))
            {
                parts.Add("player-encounter-settlement");
            }

            if (string.Equals(Settlement.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal))
            {
                parts.Add("settlement-current");
            }

            // A village menu only counts alongside some other tie, so being on a village menu by
            // itself is not residue.
            if (IsVillageMenu(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "") && parts.Count > 0)
            {
                parts.Add("village-menu");
            }

            residue = string.Join(",", parts);
            return parts.Count > 0;
        }

        private static bool IsVillageMapEvent(MapEvent mapEvent, string settlementId)
        {
            return mapEvent != null &&
                   mapEvent.MapEventSettlement?.IsVillage == true &&
                   string.Equals(mapEvent.MapEventSettlement.StringId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Village menus are the plain village menu, the raiding menu, and any id starting with
        /// village_. menuId must not be null; callers pass an empty string instead.
        /// </summary>
        private static bool IsVillageMenu(string menuId)
        {
            return string.Equals(menuId, "village", StringComparison.Ordinal) ||
                   string.Equals(menuId, "raiding_village", StringComparison.Ordinal) ||
                   string.Equals(menuId, "village_hostile_action", StringComparison.Ordinal) ||
                   menuId.StartsWith("village_", StringComparison.Ordinal);
        }

        private static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>
        /// When the encounter's settlement or battle is at this village, sets Campaign's
        /// PlayerEncounter and non-public LocationEncounter properties to null by reflection. A
        /// property that is not found is skipped; an exception is logged.
        /// </summary>
        private static void ClearMatchingPlayerEncounter(string settlementId, string reason)
        {
            bool matchesEncounter =
                string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                IsVillageMapEvent(PlayerEncounter.Battle, settlementId);
            if (!matchesEncounter)
            {
                return;
            }

            try
            {
                Type campaignType = typeof(Campaign);
                // The default lookup finds only public properties; LocationEncounter is searched
                // among the non-public instance ones.
                campaignType.GetProperty("PlayerEncounter")?.SetValue(Campaign.Current, null);
                campaignType.GetProperty("LocationEncounter", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(Campaign.Current, null);
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Cleared PlayerEncounter settlement={settlementId} reason={reason}"
                );
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Clear PlayerEncounter failed settlement={settlementId} reason={reason} " +
                    $"ex={ex.GetType().Name}:{ex.Message}"
                );
            }
        }

        /// <summary>
        /// Detaches the main party from this village in four steps, each in its own try block so
        /// one failing does not stop the rest. It drops the party's side if that side's event is at
        /// this village, leaves the village if the party is inside, exits a village menu if the map
        /// is showing one, and holds and redraws the party.
        /// </summary>
        private static void ClearMatchingMainPartyVillageState(string settlementId, MobileParty mainParty, string reason)
        {
            if (mainParty == null)
            {
                return;
            }

            try
            {
                if (IsVillageMapEvent(mainParty.Party?.MapEventSide?.MapEvent, settlementId))
                {
                    mainParty.Party.MapEventSide = null;
                    DiagnosticLog2.LogHostility(
                        $"[VILLAGE CLEANUP] Cleared MainParty MapEventSide settlement={settlementId} reason={reason}"
                    );
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Clear MainParty MapEventSide failed settlement={settlementId} reason={reason} " +
                    $"ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            try
            {
                if (string.Equals(mainParty.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal))
                {
                    LeaveSettlementAction.ApplyForParty(mainParty);
                    // If the leave action left the party still inside, the current settlement is
                    // cleared directly.
                    if (string.Equals(mainParty.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal))
                    {
                        mainParty.CurrentSettlement = null;
                    }
                    DiagnosticLog2.LogHostility(
                        $"[VILLAGE CLEANUP] Left village settlement={settlementId} reason={reason} " +
                        $"after={mainParty.CurrentSettlement?.StringId ?? "none"}"
                    );
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Leave village failed settlement={settlementId} reason={reason} " +
                    $"ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            try
            {
                // Menu mode is left only when the active game state is the map and it is showing a
                // village menu.
                MapState mapState = Game.Current?.GameStateManager?.ActiveState as MapState;
                if (mapState != null && mapState.AtMenu &&
                    IsVillageMenu(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? ""))
                {
                    mapState.ExitMenuMode();
                    DiagnosticLog2.LogHostility(
                        $"[VILLAGE CLEANUP] ExitMenuMode settlement={settlementId} reason={reason}"
                    );
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] ExitMenuMode failed settlement={settlementId} reason={reason} " +
                    $"ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            try
            {
                mainParty.SetMoveModeHold();
                mainParty.Party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[VILLAGE CLEANUP] MainParty visual refresh failed settlement={settlementId} reason={reason} " +
                    $"ex={ex.GetType().Name}:{ex.Message}"
                );
            }
        }

        /// <summary>
        /// Host-side counterpart for the ghost: drops its side if the event is at this village,
        /// takes it out of the village, holds it and redraws it. It does nothing for an empty id,
        /// and any failure is logged.
        /// </summary>
        private static void ClearGhostVillageRaidResidue(MobileParty ghostParty, string settlementId, string reason)
        {
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            try
            {
                // Only a side whose event is at this village is dropped; a side in another event
                // stays.
                if (IsVillageMapEvent(ghostParty.Party?.MapEventSide?.MapEvent, settlementId))
                {
                    ghostParty.Party.MapEventSide = null;
                }

                if (string.Equals(ghostParty.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal))
                {
                    LeaveSettlementAction.ApplyForParty(ghostParty);
                    if (string.Equals(ghostParty.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal))
                    {
                        ghostParty.CurrentSettlement = null;
                    }
                }

                ghostParty.SetMoveModeHold();
                ghostParty.Party?.SetVisualAsDirty();
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Host cleared mirrored raid ghost residue settlement={settlementId} " +
                    $"reason={reason} ghost={ghostParty.StringId} currentSettlement={ghostParty.CurrentSettlement?.StringId ?? "none"} " +
                    $"mapEventSide={(ghostParty.Party?.MapEventSide != null ? 1 : 0)}"
                );
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogHostility(
                    $"[VILLAGE CLEANUP] Host ghost residue cleanup failed settlement={settlementId} reason={reason} " +
                    $"ghost={ghostParty.StringId} ex={ex.GetType().Name}:{ex.Message}"
                );
            }
        }

        private static MobileParty FindHostMirroredRaidDefenseRaider(Settlement settlement, MobileParty ghostParty)
        {
            Campaign campaign = Campaign.Current;
            if (campaign == null)
            {
                return null;
            }

            // Picks a free, idle, led party with healthy troops from a faction at war with the
            // village's to act as raider. Parties already in a map event, settlement, siege camp,
            // army or attachment are excluded, as are the ghost and the main party. Ordering by
            // StringId makes the choice deterministic for the same world state. Returns null when
            // nothing qualifies, and the caller then retries on a later tick.
            return campaign.MobileParties
                .Where(party =>
                    !ReferenceEquals(party, ghostParty) &&
                    !ReferenceEquals(party, MobileParty.MainParty) &&
                    party.IsActive &&
                    party.Party != null &&
                    party.Party.MapEventSide == null &&
                    party.MapEvent == null &&
                    party.CurrentSettlement == null &&
                    party.BesiegerCamp == null &&
                    party.AttachedTo == null &&
                    party.Army == null &&
                    party.LeaderHero != null &&
                    party.MemberRoster.TotalHealthyCount > 0 &&
                    party.MapFaction != null &&
                    settlement.MapFaction != null &&
                    FactionManager.IsAtWarAgainstFaction(party.MapFaction, settlement.MapFaction))
                .OrderBy(party => party.StringId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Menus that count as a hostile village action in progress, including the generic
        /// encounter menu and the forced supply and troop menus.
        /// </summary>
        private static bool IsActiveHostileVillageMenu()
        {
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            return string.Equals(menuId, "raiding_village", StringComparison.Ordinal) ||
                   string.Equals(menuId, "village_hostile_action", StringComparison.Ordinal) ||
                   string.Equals(menuId, "encounter", StringComparison.Ordinal) ||
                   string.Equals(menuId, "force_supplies_village_resist_warn_player", StringComparison.Ordinal) ||
                   string.Equals(menuId, "force_troops_village_resist_warn_player", StringComparison.Ordinal) ||
                   string.Equals(menuId, "force_supplies_village", StringComparison.Ordinal) ||
                   string.Equals(menuId, "force_volunteers_village", StringComparison.Ordinal);
        }

        /// <summary>
        /// Menus on which a local raid decision is pending; ShouldHoldLocalPlayerRaidMapEvent
        /// requires one of these.
        /// </summary>
        private static bool IsActiveLocalRaidDecisionMenu()
        {
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            return string.Equals(menuId, "village_hostile_action", StringComparison.Ordinal) ||
                   string.Equals(menuId, "raid_village_no_resist_warn_player", StringComparison.Ordinal) ||
                   string.Equals(menuId, "raid_village_resisted", StringComparison.Ordinal) ||
                   string.Equals(menuId, "encounter", StringComparison.Ordinal);
        }

        /// <summary>
        /// A hostile menu is showing and it concerns this village. The encounter menu, accepted by
        /// IsActiveHostileVillageMenu, is rejected here, and the village must be the current
        /// settlement, the encounter settlement or the main party's settlement.
        /// </summary>
        private static bool IsActiveLocalVillageHostileMenu(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId) || !IsActiveHostileVillageMenu())
            {
                return false;
            }

            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            if (string.Equals(menuId, "encounter", StringComparison.Ordinal))
            {
                return false;
            }

            return string.Equals(Settlement.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                   string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                   string.Equals(MobileParty.MainParty?.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the main party is linked to this raid directly or appears among its involved
        /// parties, and a side can be found for it.
        /// </summary>
        private static bool IsLocalMainPartyInRaidMapEvent(MapEvent mapEvent)
        {
            MobileParty main = MobileParty.MainParty;
            if (main == null)
            {
                return false;
            }

            if (ReferenceEquals(main.MapEvent, mapEvent) ||
                ReferenceEquals(main.Party?.MapEventSide?.MapEvent, mapEvent) ||
                ReferenceEquals(PlayerEncounter.Battle, mapEvent))
            {
                return TryGetPartyRaidParticipantRole(mapEvent, main, out _);
            }

            // A scan over all involved parties, reached only when none of the direct references
            // match.
            foreach (PartyBase party in mapEvent.InvolvedParties)
            {
                MobileParty mobileParty = party?.MobileParty;
                if (ReferenceEquals(mobileParty, main) || mobileParty?.IsMainParty == true)
                {
                    return TryGetPartyRaidParticipantRole(mapEvent, main, out _);
                }
            }

            return false;
        }

        private static string DescribeForceActionType(MapEvent.BattleTypes forceActionType)
        {
            if (forceActionType == MapEvent.BattleTypes.IsForcingSupplies)
            {
                return "supplies";
            }

            if (forceActionType == MapEvent.BattleTypes.IsForcingVolunteers)
            {
                return "volunteers";
            }

            return "none";
        }

        /// <summary>
        /// Ghost party lookup: the cached remote ghost first, then the first party whose id is in
        /// GhostPartyIds, then the first whose id starts with bt_ghost_. It returns null when
        /// nothing matches or no campaign is loaded.
        /// </summary>
        private static MobileParty FindGhostParty()
        {
            // The type pattern also rejects a null cache.
            if (CoopCampaignBehavior.Instance?.RemoteGhostParty is MobileParty cached)
            {
                return cached;
            }

            MBReadOnlyList<MobileParty> mobileParties = Campaign.Current?.MobileParties;
            if (mobileParties == null)
            {
                return null;
            }

            return mobileParties.FirstOrDefault(party =>
                !string.IsNullOrEmpty(party.StringId) && CoopSession.GhostPartyIds.Contains(party.StringId)) ??
                mobileParties.FirstOrDefault(party =>
                    !string.IsNullOrEmpty(party.StringId) && party.StringId.StartsWith("bt_ghost_", StringComparison.Ordinal));
        }

        /// <summary>
        /// Host only: every half second, re-places the ghost as raider or defender for the client's
        /// raid unless it already looks placed. The shell's village is preferred over the
        /// client-reported one, and the role always comes from the client's reports.
        /// </summary>
        private void RefreshHostMirroredClientRaidVisual()
        {
            string settlementId = !string.IsNullOrEmpty(_hostMirroredClientRaidSettlementId)
                ? _hostMirroredClientRaidSettlementId
                : _remoteClientRaidSettlementId;
            if (string.IsNullOrEmpty(settlementId))
            {
                return;
            }

            Settlement settlement = Settlement.Find(settlementId);
            MobileParty ghostParty = FindGhostParty();
            if (settlement == null || !settlement.IsVillage || ghostParty == null || !ghostParty.IsActive)
            {
                return;
            }

            // Reapplying only when out of place avoids snapping the ghost at every interval.
            if (IsHostMirroredClientRaidVisualApplied(ghostParty, settlement, _remoteClientRaidParticipantRole))
            {
                return;
            }

            ApplyRaidVisual(
                ghostParty,
                settlement,
                _remoteClientRaidParticipantRole,
                "Host: applied mirrored client raid visual",
                log: false
            );
        }

        /// <summary>
        /// Client only: asks CoopCampaignBehavior to show the host's raid, tagged raid-packet when
        /// logging and raid-refresh otherwise. When it reports that nothing was applied, the
        /// logging form notes the deferral.
        /// </summary>
        private void RefreshClientRemoteHostRaidVisual(bool log = false)
        {
            if (string.IsNullOrEmpty(_remoteHostRaidSettlementId))
            {
                return;
            }

            bool applied = CoopCampaignBehavior.Instance?.ApplyRemoteRaidPresentationFallback(
                _remoteHostRaidSettlementId,
                _remoteHostRaidParticipantRole,
                log ? "raid-packet" : "raid-refresh") == true;
            if (log && !applied)
            {
                DiagnosticLog2.Log(
                    $"[RAID] Client: remote host raid visual fallback deferred settlement={_remoteHostRaidSettlementId} " +
                    $"role={_remoteHostRaidParticipantRole}"
                );
            }
        }

        /// <summary>
        /// Removes the client-side presentation of the host's raid, tagging the reason and village.
        /// </summary>
        private void ClearClientRemoteHostRaidVisual(string settlementId, string reason)
        {
            CoopCampaignBehavior.Instance?.ClearRemoteRaidPresentationFallback(
                $"host-raid:{reason}:settlement={settlementId}");
        }

        /// <summary>
        /// Checks whether the ghost already shows the raid. An attacker needs raid behavior aimed
        /// at this village; a defender needs no behavior. The ghost must then be within 0.25 of the
        /// gate, or of the settlement's map position when the gate is invalid. Example: 0.2 away
        /// gives 0.04, which is at most 0.0625, so it counts as placed; 0.3 away gives 0.09, so it
        /// does not. With no valid position the check passes.
        /// </summary>
        private static bool IsHostMirroredClientRaidVisualApplied(
            MobileParty ghostParty,
            Settlement settlement,
            RaidParticipantRole participantRole)
        {
            // Reflection reads that fail, or a missing field, leave these null, which fails the
            // behavior check for either role and forces a reapply.
            Settlement targetSettlement = null;
            AiBehavior? defaultBehavior = null;
            try
            {
                targetSettlement = TargetSettlementField?.GetValue(ghostParty) as Settlement;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[RAID] VisualAppliedProbe target read failed ghost={ghostParty.StringId} " +
                    $"settlement={settlement.StringId} role={participantRole} ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            try
            {
                object behaviorValue = DefaultBehaviorField?.GetValue(ghostParty);
                if (behaviorValue is AiBehavior aiBehavior)
                {
                    defaultBehavior = aiBehavior;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[RAID] VisualAppliedProbe behavior read failed ghost={ghostParty.StringId} " +
                    $"settlement={settlement.StringId} role={participantRole} ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            // Attackers are checked on behavior and then target; defenders on behavior only.
            if (participantRole == RaidParticipantRole.Attacker && defaultBehavior != AiBehavior.RaidSettlement)
            {
                return false;
            }

            if (participantRole == RaidParticipantRole.Defender &&
                defaultBehavior != AiBehavior.None)
            {
                return false;
            }

            if (participantRole == RaidParticipantRole.Attacker &&
                !string.Equals(targetSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
            {
                return false;
            }

            // Same position rule as ApplyRaidVisual, so the check matches where that method puts
            // the ghost.
            CampaignVec2 targetPosition = settlement.GatePosition;
            if (!targetPosition.IsValid())
            {
                targetPosition = new CampaignVec2(settlement.GetPosition2D, true);
            }

            if (!targetPosition.IsValid())
            {
                return true;
            }

            var delta = ghostParty.Position.ToVec2() - targetPosition.ToVec2();
            return delta.LengthSquared <= HostMirroredRaidVisualReapplyDistanceThreshold *
                HostMirroredRaidVisualReapplyDistanceThreshold;
        }

        /// <summary>
        /// Places the ghost as raider or defender of the village: an attacker gets raid behavior
        /// with the village as target, a defender no behavior and no target. Either way it is moved
        /// onto the gate, or onto the settlement's map position if the gate is invalid, held there,
        /// and both ghost and village are redrawn. The field writes and the move are in separate
        /// try blocks, so one failing does not stop the other.
        /// </summary>
        private static void ApplyRaidVisual(
            MobileParty ghostParty,
            Settlement settlement,
            RaidParticipantRole participantRole,
            string logPrefix,
            bool log = true)
        {
            try
            {
                DefaultBehaviorField?.SetValue(
                    ghostParty,
                    participantRole == RaidParticipantRole.Defender
                        ? AiBehavior.None
                        : AiBehavior.RaidSettlement
                );
                TargetSettlementField?.SetValue(
                    ghostParty,
                    participantRole == RaidParticipantRole.Defender ? null : settlement
                );
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[RAID] {logPrefix} reflection failed ghost={ghostParty.StringId} " +
                    $"settlement={settlement.StringId} role={participantRole} ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            try
            {
                // Gate position first, falling back to the settlement's 2D position when the gate
                // is invalid.
                CampaignVec2 targetPosition = settlement.GatePosition;
                if (!targetPosition.IsValid())
                {
                    targetPosition = new CampaignVec2(settlement.GetPosition2D, true);
                }

                if (targetPosition.IsValid())
                {
                    ghostParty.Position = targetPosition;
                    ghostParty.MoveTargetPoint = targetPosition;
                }

                // Hold is set even when no valid position was found.
                ghostParty.SetMoveModeHold();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[RAID] {logPrefix} position failed ghost={ghostParty.StringId} " +
                    $"settlement={settlement.StringId} role={participantRole} ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            // Both parties are redrawn so the ghost and the village show the new state.
            MarkVisualDirty(ghostParty.Party, $"{logPrefix} ghost={ghostParty.StringId}");
            MarkVisualDirty(settlement.Party, $"{logPrefix} settlement={settlement.StringId}");

            if (log)
            {
                DiagnosticLog2.LogHostility(
                    $"[RAID] {logPrefix} ghost={ghostParty.StringId} settlement={settlement.StringId} " +
                    $"role={participantRole} troops={ghostParty.MemberRoster.TotalManCount} wounded={ghostParty.MemberRoster.TotalWounded}"
                );
            }
        }

        /// <summary>
        /// Resets the ghost's behavior and target and redraws it; its position is left as it is.
        /// </summary>
        private static void ClearRaidVisual(MobileParty ghostParty, string logPrefix)
        {
            try
            {
                DefaultBehaviorField?.SetValue(ghostParty, AiBehavior.None);
                TargetSettlementField?.SetValue(ghostParty, null);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log(
                    $"[RAID] {logPrefix} reflection failed ghost={ghostParty.StringId} ex={ex.GetType().Name}:{ex.Message}"
                );
            }

            MarkVisualDirty(ghostParty.Party, $"{logPrefix} ghost={ghostParty.StringId}");
            DiagnosticLog2.LogHostility($"[RAID] {logPrefix} ghost={ghostParty.StringId}");
        }

        /// <summary>
        /// Redraw request that accepts a null party and logs instead of throwing.
        /// </summary>
        private static void MarkVisualDirty(PartyBase party, string context)
        {
            try
            {
                party?.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[RAID] VisualDirty failed context={context} ex={ex.GetType().Name}:{ex.Message}");
            }
        }
    }
}
