/*
 * Keeps two coop players' town walk-around state in step by sending local presence, pose and
 * time-of-day packets over the coop session and caching the latest remote ones. The campaign tick
 * only publishes an inactive presence, and only when its signature changes. While a walk-around
 * mission runs, callers drive ReportActiveMissionPresence every frame, which also resends
 * unchanged presence as a half-second heartbeat. Incoming packets pass a per-stream sequence
 * check. A new remote context, an inactive presence, a disconnect or 1.5 seconds of silence clears
 * the cached remote pose and time of day. Readers must pass the context they are in and only get
 * data that matches it.
 */
using System;
using Authority;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace BannerlordTogether
{
    /// <summary>
    /// The constructor stores itself in Instance, so the most recently constructed behaviour is the
    /// one that static callers reach.
    /// </summary>
    public class TownWalkaroundSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// When heartbeats are allowed, an unchanged active presence is resent once the accumulated
        /// dt reaches this value; at 60 frames per second that is about every 30 frames.
        /// </summary>
        private const float PresenceHeartbeatSeconds = 0.5f;
        /// <summary>
        /// Three heartbeat intervals: an active remote presence with no accepted presence packet
        /// for this long is treated as gone by ExpireRemotePresenceIfStale.
        /// </summary>
        private static readonly TimeSpan RemotePresenceTimeout = TimeSpan.FromSeconds(1.5);
        public static TownWalkaroundSyncBehavior Instance { get; private set; }
        private float _presenceHeartbeatTimer;
        /// <summary>
        /// Local counters are pre-incremented before use, so the first value sent on each stream is
        /// 1 and the receiver can keep 0 to mean "nothing received".
        /// </summary>
        private uint _localPresenceSequence;
        private uint _localPoseSequence;
        private uint _localTimeOfDaySequence;
        /// <summary>
        /// Remote counters hold the highest accepted sequence per stream; anything equal or lower
        /// is dropped. Resetting one to 0 lets the next packet with any sequence from 1 up be
        /// accepted.
        /// </summary>
        private uint _remotePresenceSequence;
        private uint _remotePoseSequence;
        private uint _remoteTimeOfDaySequence;
        /// <summary>
        /// Bumped only when the content signature of incoming hero data changes, so callers can
        /// compare it with a stored copy to detect new appearance or equipment.
        /// </summary>
        private int _remoteHeroDataVersion;
        /// <summary>
        /// Last logged sequence per stream, used to throttle the diagnostic log to the first three
        /// packets and then one every 60 (pose) or 10 (time of day).
        /// </summary>
        private uint _lastLoggedLocalPoseSequence;
        private uint _lastLoggedRemotePoseSequence;
        private uint _lastLoggedLocalTimeOfDaySequence;
        private uint _lastLoggedRemoteTimeOfDaySequence;
        /// <summary>
        /// Signature of the last local presence actually sent. A built signature always contains
        /// '|', so the first publish never matches the initial value and is always sent.
        /// </summary>
        private string _lastPresenceSignature = "";
        /// <summary>
        /// Context ("settlement|location|scene") of the last local time-of-day packet. Clearing it
        /// makes the next eligible call send again.
        /// </summary>
        private string _lastTimeOfDaySignature = "";
        private string _remoteHeroDataSignature = "";
        private string _lastLocalPresenceDiagnostic = "";
        private string _lastRemotePresenceDiagnostic = "";
        private TownWalkaroundPresencePacket _remotePresence;
        private TownWalkaroundPosePacket _remotePose;
        private TownWalkaroundTimeOfDayPacket _remoteTimeOfDay;
        /// <summary>
        /// Null until the first hero data packet arrives. Remote disconnect does not clear it.
        /// </summary>
        private PlayerHeroDataPacket? _remoteHeroData;
        /// <summary>
        /// MinValue means "no timestamp", which ExpireRemotePresenceIfStale treats as nothing to
        /// expire.
        /// </summary>
        private DateTime _lastRemotePresenceUtc = DateTime.MinValue;

        public TownWalkaroundSyncBehavior()
        {
            Instance = this;
        }

        public int RemoteHeroDataVersion
        {
            get { return _remoteHeroDataVersion; }
        }

        /// <summary>
        /// Non-serialized listener: the subscription is not part of the save, which fits the
        /// runtime-only state below.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
            // Runtime-only behavior; no save-state sync needed.
        }

        private void OnTick(float dt)
        {
            // Only run presence publication when a coop session is open; otherwise timer fields go stale.
            // Do NOT clear the heartbeat while a mission is active — ReportActiveMissionPresence owns it.
            if (!CoopSession.IsSessionReady)
            {
                // Resetting here means a new session starts with a full heartbeat interval and
                // re-sends time of day once a remote is found again.
                _presenceHeartbeatTimer = 0f;
                _lastTimeOfDaySignature = "";
                return;
            }

            string diagnostic;
            // An active result means a walk-around mission is running, and
            // ReportActiveMissionPresence publishes it instead.
            TownWalkaroundPresencePacket presence = BuildLocalPresencePacket(out diagnostic);
            if (presence.IsActive)
            {
                // Heartbeat is driven from ReportActiveMissionPresence while the mission is active.
                return;
            }

            // Outside a mission the time-of-day guard is cleared, so entering the next scene sends
            // the local time of day again.
            _lastTimeOfDaySignature = "";
            // With heartbeats off, the inactive presence is sent only when it differs from the
            // last one sent, typically once per mission exit.
            PublishLocalPresence(presence, diagnostic, allowHeartbeat: false);
        }

        /// <summary>
        /// Publishes (or refreshes) local town presence while the settlement walk-around
        /// mission runs.
        /// </summary>
        public void ReportActiveMissionPresence(string settlementId, string locationId, string sceneName, float dt)
        {
            if (!CoopSession.IsSessionReady)
            {
                return;
            }

            // dt accumulates across calls and is reset to 0 only when a packet is actually sent,
            // so an unchanged presence goes out roughly every 0.5 seconds.
            _presenceHeartbeatTimer += dt;
            TownWalkaroundPresencePacket presence = new TownWalkaroundPresencePacket
            {
                SettlementId = settlementId,
                LocationId = locationId,
                SceneName = sceneName,
                IsActive = true
            };
            // This text stays the same for a given context, so PublishLocalPresence logs it only
            // when the context changes, not every frame.
            string diagnostic = "Local presence active settlement=" + settlementId + " location=" + locationId + " scene=" + sceneName;

            PublishLocalPresence(presence, diagnostic, allowHeartbeat: true);
        }

        /// <summary>
        /// Sends the local time of day at most once per context, and only while the caller says the
        /// remote player is in this same context. Returns true only when a packet was sent.
        /// Example: the remote enters scene "s" → one packet, signature stored; later calls with
        /// the same context return false; the remote leaves → guard cleared; it returns → sent
        /// again.
        /// </summary>
        public bool ReportActiveMissionTimeOfDay(string settlementId, string locationId, string sceneName, bool remoteAlreadyActiveForContext)
        {
            if (!CoopSession.IsSessionReady)
            {
                return false;
            }

            // Reset the signature guard whenever the remote presence is not active for this
            // context so the next time it becomes active the time of day is sent again.
            if (!remoteAlreadyActiveForContext)
            {
                _lastTimeOfDaySignature = "";
                return false;
            }

            float timeOfDayHours;
            bool withStorm;
            // If the time cannot be read, the signature is left unchanged, so the next call tries
            // again.
            if (!TryGetCurrentWalkaroundTimeOfDay(out timeOfDayHours, out withStorm))
            {
                return false;
            }

            string signature = settlementId + "|" + locationId + "|" + sceneName;
            if (string.Equals(signature, _lastTimeOfDaySignature, StringComparison.Ordinal))
            {
                return false;
            }

            _lastTimeOfDaySignature = signature;
            TownWalkaroundTimeOfDayPacket packet = new TownWalkaroundTimeOfDayPacket
            {
                SettlementId = settlementId,
                LocationId = locationId,
                SceneName = sceneName,
                TimeOfDayHours = timeOfDayHours,
                WithStorm = withStorm,
                SequenceNumber = ++_localTimeOfDaySequence
            };
            // The sequence number is assigned inside the initializer only after all guards passed,
            // so skipped calls do not consume sequence numbers.
            SendLocalTimeOfDay(packet);
            return true;
        }

        /// <summary>
        /// The caller must stamp pose.SequenceNumber, normally from NextLocalPoseSequence, because
        /// the receiver drops any pose whose sequence is not above the last accepted one.
        /// </summary>
        public void SendLocalPose(TownWalkaroundPosePacket pose)
        {
            if (!CoopSession.IsSessionReady)
            {
                return;
            }

            var bytes = PacketSerializer.SerializeTownWalkaroundPose(pose);
            // A host broadcasts and a client sends to the host; whichever side is null is skipped.
            // The client path is unordered, so ordering is left to the receiver's sequence check.
            CoopSession.Server?.BroadcastRawReliable(bytes);
            CoopSession.Client?.SendRawReliableUnordered(bytes);
            // Log throttle: sequences 1 to 3 are always logged, then each one at least 60 above
            // the last logged. For example, after logging 3, the next log happens at 63, then 123.
            if (pose.SequenceNumber <= 3u || pose.SequenceNumber >= _lastLoggedLocalPoseSequence + 60u)
            {
                _lastLoggedLocalPoseSequence = pose.SequenceNumber;
                DiagnosticLog2.Log(
                    string.Format(
                        "[TOWN-WALK] Sent local pose seq={0} scene={1} pos=({2:0.0},{3:0.0},{4:0.0}) moving={5} jumping={6} mounted={7} main={8} off={9} jump={10} mount={11}",
                        pose.SequenceNumber,
                        pose.SceneName,
                        pose.PositionX,
                        pose.PositionY,
                        pose.PositionZ,
                        pose.IsMoving,
                        pose.IsJumping,
                        pose.IsMounted,
                        pose.PrimaryWieldedSlot,
                        pose.OffhandWieldedSlot,
                        pose.JumpSequence,
                        pose.MountTransitionSequence));
            }
        }

        public void HandleTownWalkaroundPresence(TownWalkaroundPresencePacket packet)
        {
            // Duplicates and late, reordered packets are dropped here. This counter is reset only
            // on disconnect, so it survives inactive and timed-out presence.
            if (packet.SequenceNumber <= _remotePresenceSequence)
            {
                return;
            }

            // Taken before overwriting _remotePresence, so the new context can be compared with
            // the old one.
            string previousSignature = BuildPresenceSignature(_remotePresence);
            _remotePresenceSequence = packet.SequenceNumber;
            _remotePresence = packet;
            // Timestamp used by ExpireRemotePresenceIfStale. Every accepted packet, heartbeats
            // included, pushes the timeout back.
            _lastRemotePresenceUtc = DateTime.UtcNow;

            if (!packet.IsActive)
            {
                // Pose and time-of-day sequences go back to 0 so the peer's next packets are
                // accepted whatever numbers they carry.
                _remotePose = default(TownWalkaroundPosePacket);
                _remoteTimeOfDay = default(TownWalkaroundTimeOfDayPacket);
                _remotePoseSequence = 0;
                _remoteTimeOfDaySequence = 0;
                _lastLoggedRemotePoseSequence = 0;
                _lastLoggedRemoteTimeOfDaySequence = 0;
                DiagnosticLog2.Log("[TOWN-WALK] Remote presence inactive; cleared remote pose state");
            }
            else
            {
                string currentSignature = BuildPresenceSignature(packet);
                // A different settlement, location or scene invalidates the cached pose and time
                // of day, which belong to the old context. An identical heartbeat leaves them
                // alone.
                if (!string.Equals(previousSignature, currentSignature, StringComparison.Ordinal))
                {
                    _remotePose = default(TownWalkaroundPosePacket);
                    _remoteTimeOfDay = default(TownWalkaroundTimeOfDayPacket);
                    _remotePoseSequence = 0;
                    _remoteTimeOfDaySequence = 0;
                    _lastLoggedRemotePoseSequence = 0;
                    _lastLoggedRemoteTimeOfDaySequence = 0;
                    DiagnosticLog2.Log("[TOWN-WALK] Remote presence context changed; reset remote pose state");
                }
            }

            string message = packet.IsActive
                ? string.Format("Remote presence active settlement={0} location={1} scene={2} seq={3}",
                    packet.SettlementId,
                    packet.LocationId,
                    packet.SceneName,
                    packet.SequenceNumber)
                : string.Format("Remote presence inactive seq={0}", packet.SequenceNumber);
            // Suppresses repeated identical log lines. The sequence number is part of the message,
            // so each accepted packet yields a distinct text.
            if (!string.Equals(message, _lastRemotePresenceDiagnostic, StringComparison.Ordinal))
            {
                _lastRemotePresenceDiagnostic = message;
                DiagnosticLog2.Log("[TOWN-WALK] " + message);
            }
        }

        public void HandleTownWalkaroundPose(TownWalkaroundPosePacket packet)
        {
            if (packet.SequenceNumber <= _remotePoseSequence)
            {
                return;
            }

            _remotePoseSequence = packet.SequenceNumber;
            // Stored without checking its context; TryGetLatestRemotePose filters by settlement,
            // location and scene when reading.
            _remotePose = packet;
            if (packet.SequenceNumber <= 3u || packet.SequenceNumber >= _lastLoggedRemotePoseSequence + 60u)
            {
                _lastLoggedRemotePoseSequence = packet.SequenceNumber;
                DiagnosticLog2.Log(
                    string.Format(
                        "[TOWN-WALK] Recv remote pose seq={0} scene={1} pos=({2:0.0},{3:0.0},{4:0.0}) moving={5} jumping={6} mounted={7} main={8} off={9} jump={10} mount={11}",
                        packet.SequenceNumber,
                        packet.SceneName,
                        packet.PositionX,
                        packet.PositionY,
                        packet.PositionZ,
                        packet.IsMoving,
                        packet.IsJumping,
                        packet.IsMounted,
                        packet.PrimaryWieldedSlot,
                        packet.OffhandWieldedSlot,
                        packet.JumpSequence,
                        packet.MountTransitionSequence));
            }
        }

        public void HandleTownWalkaroundTimeOfDay(TownWalkaroundTimeOfDayPacket packet)
        {
            if (packet.SequenceNumber <= _remoteTimeOfDaySequence)
            {
                return;
            }

            _remoteTimeOfDaySequence = packet.SequenceNumber;
            _remoteTimeOfDay = packet;
            // Same throttle as for poses, but with a step of 10: sequences 1 to 3, then at least
            // 10 above the last logged one.
            if (packet.SequenceNumber <= 3u || packet.SequenceNumber >= _lastLoggedRemoteTimeOfDaySequence + 10u)
            {
                _lastLoggedRemoteTimeOfDaySequence = packet.SequenceNumber;
                DiagnosticLog2.Log(
                    string.Format(
                        "[TOWN-WALK] Recv remote time-of-day seq={0} scene={1} tod={2:0.00} storm={3}",
                        packet.SequenceNumber,
                        packet.SceneName,
                        packet.TimeOfDayHours,
                        packet.WithStorm));
            }
        }

        public void HandleRemoteHeroData(PlayerHeroDataPacket packet)
        {
            // Concatenated signature over every field that distinguishes one hero appearance from
            // another. It always contains '|', so the first packet always bumps the version from 0
            // to 1.
            string sig = packet.PartyId + "|" + packet.BodyPropertiesXml + "|" + packet.CultureId + "|" + packet.IsFemale + "|" + packet.BannerCode + "|" + packet.BattleEquipmentCode + "|" + packet.CivilianEquipmentCode;
            // The latest packet is always stored, even when nothing changed; only the version bump
            // depends on the signature.
            _remoteHeroData = packet;
            if (sig == _remoteHeroDataSignature)
            {
                return;
            }

            _remoteHeroDataSignature = sig;
            _remoteHeroDataVersion++;
        }

        /// <summary>
        /// Resets every remote stream, including the presence sequence, so a peer that reconnects
        /// with counters starting at 1 is accepted. The cached hero data and its version are kept.
        /// </summary>
        public void HandleRemoteDisconnected()
        {
            _remotePresence = default(TownWalkaroundPresencePacket);
            _remotePose = default(TownWalkaroundPosePacket);
            _remoteTimeOfDay = default(TownWalkaroundTimeOfDayPacket);
            _remotePresenceSequence = 0;
            _remotePoseSequence = 0;
            _remoteTimeOfDaySequence = 0;
            _lastRemotePresenceDiagnostic = "";
            _lastLoggedRemotePoseSequence = 0;
            _lastLoggedRemoteTimeOfDaySequence = 0;
            _lastRemotePresenceUtc = DateTime.MinValue;
            DiagnosticLog2.Log("[TOWN-WALK] Remote disconnected; cleared walkaround state");
        }

        /// <summary>
        /// Also resets the sequence to 0, so the next remote time-of-day packet is accepted
        /// whatever its number.
        /// </summary>
        public void ClearRemoteTimeOfDayCache()
        {
            _remoteTimeOfDay = default(TownWalkaroundTimeOfDayPacket);
            _remoteTimeOfDaySequence = 0;
            _lastLoggedRemoteTimeOfDaySequence = 0;
        }

        public uint NextLocalPoseSequence()
        {
            return ++_localPoseSequence;
        }

        /// <summary>
        /// Expires stale presence first, so a peer that went silent more than 1.5 seconds ago
        /// reports false. All three identifiers must match exactly (ordinal).
        /// </summary>
        public bool IsRemoteWalkaroundActiveFor(string settlementId, string locationId, string sceneName)
        {
            ExpireRemotePresenceIfStale();
            if (!_remotePresence.IsActive)
            {
                return false;
            }

            return string.Equals(_remotePresence.SettlementId, settlementId, StringComparison.Ordinal)
                   && string.Equals(_remotePresence.LocationId, locationId, StringComparison.Ordinal)
                   && string.Equals(_remotePresence.SceneName, sceneName, StringComparison.Ordinal);
        }

        public bool IsAnyRemoteWalkaroundActive()
        {
            ExpireRemotePresenceIfStale();
            return _remotePresence.IsActive;
        }

        /// <summary>
        /// Returns a pose only when three things hold: the remote is active in this exact context,
        /// at least one pose was accepted since the last reset, and that pose was tagged with the
        /// same context.
        /// </summary>
        public bool TryGetLatestRemotePose(
            string settlementId,
            string locationId,
            string sceneName,
            out TownWalkaroundPosePacket pose)
        {
            pose = default(TownWalkaroundPosePacket);
            if (!IsRemoteWalkaroundActiveFor(settlementId, locationId, sceneName))
            {
                return false;
            }

            if (_remotePoseSequence == 0)
            {
                return false;
            }

            // Needed because poses are cached without a context check, so a pose from an earlier
            // scene could otherwise be returned.
            if (!string.Equals(_remotePose.SettlementId, settlementId, StringComparison.Ordinal)
                || !string.Equals(_remotePose.LocationId, locationId, StringComparison.Ordinal)
                || !string.Equals(_remotePose.SceneName, sceneName, StringComparison.Ordinal))
            {
                return false;
            }

            pose = _remotePose;
            return true;
        }

        /// <summary>
        /// Same three gates as TryGetLatestRemotePose, applied to the cached time-of-day packet.
        /// </summary>
        public bool TryGetLatestRemoteTimeOfDay(
            string settlementId,
            string locationId,
            string sceneName,
            out TownWalkaroundTimeOfDayPacket packet)
        {
            packet = default(TownWalkaroundTimeOfDayPacket);
            if (!IsRemoteWalkaroundActiveFor(settlementId, locationId, sceneName))
            {
                return false;
            }

            if (_remoteTimeOfDaySequence == 0)
            {
                return false;
            }

            if (!string.Equals(_remoteTimeOfDay.SettlementId, settlementId, StringComparison.Ordinal)
                || !string.Equals(_remoteTimeOfDay.LocationId, locationId, StringComparison.Ordinal)
                || !string.Equals(_remoteTimeOfDay.SceneName, sceneName, StringComparison.Ordinal))
            {
                return false;
            }

            packet = _remoteTimeOfDay;
            return true;
        }

        public bool TryGetRemoteHeroData(out PlayerHeroDataPacket packet)
        {
            if (_remoteHeroData.HasValue)
            {
                packet = _remoteHeroData.Value;
                return true;
            }
            packet = default(PlayerHeroDataPacket);
            return false;
        }

        /// <summary>
        /// Example: an active presence in "t1" / "center" / "s" gives "1|t1|center|s". A default
        /// packet gives "0|||", because concatenating a null string adds nothing.
        /// </summary>
        private static string BuildPresenceSignature(TownWalkaroundPresencePacket packet)
        {
            return (packet.IsActive ? "1" : "0") + "|" +
                   packet.SettlementId + "|" +
                   packet.LocationId + "|" +
                   packet.SceneName;
        }

        private void ExpireRemotePresenceIfStale()
        {
            // Nothing to expire when the presence is already inactive or no timestamp is set.
            if (!_remotePresence.IsActive || _lastRemotePresenceUtc == DateTime.MinValue)
            {
                return;
            }

            // Example: last packet at t; a check at t+1.4 s keeps the presence, a check at t+1.5 s
            // clears it.
            if ((DateTime.UtcNow - _lastRemotePresenceUtc) < RemotePresenceTimeout)
            {
                return;
            }

            // Clears the same remote state as an inactive packet. _remotePresenceSequence is left
            // unchanged, so later presence packets must still carry higher numbers.
            _remotePresence = default(TownWalkaroundPresencePacket);
            _remotePose = default(TownWalkaroundPosePacket);
            _remoteTimeOfDay = default(TownWalkaroundTimeOfDayPacket);
            _remotePoseSequence = 0;
            _remoteTimeOfDaySequence = 0;
            _lastLoggedRemotePoseSequence = 0;
            _lastLoggedRemoteTimeOfDaySequence = 0;
            _lastRemotePresenceDiagnostic = "";
            _lastRemotePresenceUtc = DateTime.MinValue;
            DiagnosticLog2.Log("[TOWN-WALK] Remote presence timed out; cleared remote pose state");
        }

        /// <summary>
        /// Logs the diagnostic only when it changes. A packet goes out when the presence signature
        /// changed or, if heartbeats are allowed, when the timer reached 0.5 seconds.
        /// </summary>
        private void PublishLocalPresence(TownWalkaroundPresencePacket presence, string diagnostic, bool allowHeartbeat)
        {
            string signature = BuildPresenceSignature(presence);
            if (!string.Equals(diagnostic, _lastLocalPresenceDiagnostic, StringComparison.Ordinal))
            {
                _lastLocalPresenceDiagnostic = diagnostic;
                DiagnosticLog2.Log("[TOWN-WALK] " + diagnostic);
            }

            bool changed = !string.Equals(signature, _lastPresenceSignature, StringComparison.Ordinal);
            bool heartbeatDue = allowHeartbeat && _presenceHeartbeatTimer >= PresenceHeartbeatSeconds;
            if (!changed && !heartbeatDue)
            {
                return;
            }

            // Updated only on an actual send, together with the timer reset and the new sequence
            // number, so those three stay consistent.
            _lastPresenceSignature = signature;
            _presenceHeartbeatTimer = 0f;
            // presence is a struct copy, so stamping the sequence here does not touch the caller's
            // value.
            presence.SequenceNumber = ++_localPresenceSequence;
            SendLocalPresence(presence);
        }

        private void SendLocalPresence(TownWalkaroundPresencePacket presence)
        {
            var bytes = PacketSerializer.SerializeTownWalkaroundPresence(presence);
            CoopSession.Server?.BroadcastRawReliable(bytes);
            CoopSession.Client?.SendRawReliableUnordered(bytes);
            // Unlike poses, every presence send is logged; the change/heartbeat gating already
            // limits how often this runs.
            DiagnosticLog2.Log(
                string.Format(
                    "[TOWN-WALK] Sent local presence active={0} seq={1} settlement={2} location={3} scene={4}",
                    presence.IsActive,
                    presence.SequenceNumber,
                    presence.SettlementId,
                    presence.LocationId,
                    presence.SceneName));
        }

        private void SendLocalTimeOfDay(TownWalkaroundTimeOfDayPacket packet)
        {
            var bytes = PacketSerializer.SerializeTownWalkaroundTimeOfDay(packet);
            CoopSession.Server?.BroadcastRawReliable(bytes);
            CoopSession.Client?.SendRawReliableUnordered(bytes);
            // Same throttle as received time of day: sequences 1 to 3, then every 10 or more.
            if (packet.SequenceNumber <= 3u || packet.SequenceNumber >= _lastLoggedLocalTimeOfDaySequence + 10u)
            {
                _lastLoggedLocalTimeOfDaySequence = packet.SequenceNumber;
                DiagnosticLog2.Log(
                    string.Format(
                        "[TOWN-WALK] Sent local time-of-day seq={0} scene={1} tod={2:0.00} storm={3}",
                        packet.SequenceNumber,
                        packet.SceneName,
                        packet.TimeOfDayHours,
                        packet.WithStorm));
            }
        }

        /// <summary>
        /// Builds the presence the campaign tick compares. The inactive form always uses empty
        /// strings, so repeated inactive states produce the same "0|||" signature and are sent only
        /// once.
        /// </summary>
        private static TownWalkaroundPresencePacket BuildLocalPresencePacket(out string diagnostic)
        {
            SettlementContext context;
            string failureReason;
            if (!TryGetActiveMissionContext(out context, out failureReason))
            {
                diagnostic = "Local presence inactive reason=" + failureReason;
                return new TownWalkaroundPresencePacket
                {
                    SettlementId = "",
                    LocationId = "",
                    SceneName = "",
                    IsActive = false
                };
            }

            // The diagnostic includes mission name and kind, which are not in the packet, so a
            // change in either alone is logged but not sent.
            diagnostic = string.Format("Local presence active settlement={0} location={1} scene={2} mission={3} kind={4}",
                context.SettlementId(),
                context.LocationId(),
                context.SceneName(),
                context.MissionName(),
                context.Kind());
            return new TownWalkaroundPresencePacket
            {
                SettlementId = context.SettlementId(),
                LocationId = context.LocationId(),
                SceneName = context.SceneName(),
                IsActive = true
            };
        }

        /// <summary>
        /// Convenience overloads: these two drop the failure reason and expand the resolved context
        /// into separate values. All of them end in the single resolver call.
        /// </summary>
        internal static bool TryGetActiveMissionContext(out SettlementContext context)
        {
            string failureReason;
            return TryGetActiveMissionContext(out context, out failureReason);
        }

        internal static bool TryGetActiveMissionContext(out SettlementContext context, out string failureReason)
        {
            // Every overload ends in this one resolver call, so any change to how the active
            // context is found applies to all of them.
            return MissionContextResolver.TryResolveActiveContext(true, out context, out failureReason);
        }

        internal static bool TryGetActiveMissionContext(
            out Settlement settlement,
            out string locationId,
            out string sceneName)
        {
            string failureReason;
            return TryGetActiveMissionContext(out settlement, out locationId, out sceneName, out failureReason);
        }

        internal static bool TryGetActiveMissionContext(
            out Settlement settlement,
            out string locationId,
            out string sceneName,
            out string failureReason)
        {
            // Outputs are set before resolving, so callers get null and empty strings on failure.
            settlement = null;
            locationId = "";
            sceneName = "";

            SettlementContext context;
            if (!TryGetActiveMissionContext(out context, out failureReason))
            {
                return false;
            }

            settlement = context.Settlement();
            locationId = context.LocationId();
            sceneName = context.SceneName();
            return true;
        }

        /// <summary>
        /// Hours come from the campaign clock. The weather check runs only when a weather model and
        /// main party exist; otherwise the storm flag stays false and the call still returns true.
        /// </summary>
        internal static bool TryGetCurrentWalkaroundTimeOfDay(out float timeOfDayHours, out bool withStorm)
        {
            timeOfDayHours = 0f;
            withStorm = false;

            try
            {
                timeOfDayHours = CampaignTime.Now.CurrentHourInDay;
                if (Campaign.Current?.Models?.MapWeatherModel != null && MobileParty.MainParty != null)
                {
                    AtmosphereInfo atmosphereInfo = Campaign.Current.Models.MapWeatherModel.GetAtmosphereModel(MobileParty.MainParty.Position);
                    // The interpolated atmosphere name is preferred, with a fall back to the plain
                    // name and then to empty, so IndexOf never runs on null.
                    string atmosphereName = atmosphereInfo.InterpolatedAtmosphereName ?? atmosphereInfo.AtmosphereName ?? "";
                    // Storm when rain density is above 0.05 or the name contains "storm" in any
                    // case. For example, density 0.1 gives true, and density 0 with a name holding
                    // "Storm" also gives true.
                    withStorm = atmosphereInfo.RainInfo.Density > 0.05f ||
                                atmosphereName.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
