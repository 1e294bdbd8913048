/*
 * Keeps per-battle state for a co-op battle takeover and passes most takeover actions on to a
 * BattleSyncBehavior. Collections keyed by battle id hold pending join requests, join surface
 * timestamps, commit times, a partial-battle set and the last join probe record. On the client, a
 * request is added first; the host's join ack is then matched against it, a rejection drops the
 * request and discards the adoption, and an acceptance continues in the behavior with the stored
 * sides. On the host, a client abort releases the takeover freeze. The constructor publishes
 * itself as the static Instance, which the static probe lookup reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;

namespace Diagnostics
{
    internal sealed class BattleTakeoverManager
    {
        /// <summary>
        /// Receives every forwarded call; it is set once in the constructor and never replaced.
        /// </summary>
        private readonly BannerlordTogether.BattleSyncBehavior behavior;
        /// <summary>
        /// Overwritten by each constructed manager, so the most recent one is the one
        /// TryGetJoinProbeResult reads; it stays null until a manager exists.
        /// </summary>
        internal static BattleTakeoverManager Instance { get; private set; }
        /// <summary>
        /// Holds at most one request per battle id; adding again for the same id replaces the
        /// earlier request.
        /// </summary>
        private readonly Dictionary<uint, PendingJoinRequest> pendingRequests = new Dictionary<uint, PendingJoinRequest>();
        private readonly Dictionary<uint, DateTime> surfaceTimestamps = new Dictionary<uint, DateTime>();
        /// <summary>
        /// Maps each committed battle to the UTC time of its latest MarkCommitted call.
        /// </summary>
        private readonly Dictionary<uint, DateTime> committedBattles = new Dictionary<uint, DateTime>();
        private readonly HashSet<uint> partialBattles = new HashSet<uint>();
        /// <summary>
        /// Keeps only the latest probe per battle; RecordProbe overwrites it, and none of the clear
        /// methods in this class remove entries.
        /// </summary>
        private readonly Dictionary<uint, JoinProbeRecord> probeRecords = new Dictionary<uint, JoinProbeRecord>();

        internal BattleTakeoverManager(BannerlordTogether.BattleSyncBehavior battleSync)
        {
            behavior = battleSync;
            Instance = this;
        }

        internal bool TryInitiateFromManifest(MobileParty party)
        {
            return behavior.TryInitiateClientBattleTakeoverFromRemoteManifest(party);
        }

        internal bool InitiateClientTakeover(uint battleId, MobileParty party)
        {
            return behavior.InitiateClientBattleTakeover(battleId, party);
        }

        internal void HandleClientBattleJoin(BannerlordTogether.ClientBattleJoinPacket packet)
        {
            behavior.OnClientBattleJoin(packet);
        }

        /// <summary>Client: host accepted or rejected join; continue local joinBattle or abort.</summary>
        internal void HandleClientBattleJoinAck(BannerlordTogether.ClientBattleJoinAckPacket packet)
        {
            // Only a client acts on an ack; on a host or in solo play it is dropped without
            // logging.
            if (!BannerlordTogether.CoopSession.IsClient)
            {
                return;
            }

            DiagnosticLog2.WriteLine($"[CLIENT TAKEOVER] OnClientBattleJoinAck battleId={packet.BattleId} " +
                                $"accepted={packet.Accepted} reason={packet.Reason ?? ""} " +
                                $"attackers={packet.AttackerParties?.Length ?? 0} defenders={packet.DefenderParties?.Length ?? 0}");

            // The two stored request sides come back here as surfaceId and joinSource and are
            // handed on unchanged. An ack with no matching request is logged and ignored, for
            // example a second rejection after the first one already removed the request.
            if (!TryGetPendingRequest(packet.BattleId, out var surfaceId, out var joinSource))
            {
                DiagnosticLog2.WriteLine($"[CLIENT TAKEOVER] Join ack ignored battleId={packet.BattleId} reason=no-pending-request");
                return;
            }

            if (!packet.Accepted)
            {
                // The request is removed before the adoption is discarded. Surface, committed and
                // partial state for the battle are left as they are.
                RemovePendingRequest(packet.BattleId);
                behavior.DiscardClientBattleAdoption(packet.BattleId);
                DiagnosticLog2.WriteLine($"[CLIENT TAKEOVER] Join rejected battleId={packet.BattleId} reason={packet.Reason ?? ""}");
                return;
            }

            // On acceptance the request stays pending here, and the behavior method carries on
            // with the join.
            behavior.ContinueAcceptedClientBattleJoinAck(packet, surfaceId, joinSource);
        }

        /// <summary>Host: client saw join ack but local join failed — release freeze.</summary>
        internal void HandleClientBattleJoinAbort(BannerlordTogether.ClientBattleJoinAbortPacket packet)
        {
            // Only the host releases the freeze; a client receiving this packet returns at once.
            if (!BannerlordTogether.CoopSession.IsHost)
            {
                return;
            }

            DiagnosticLog2.WriteLine($"[HOST TAKEOVER] OnClientBattleJoinAbort battleId={packet.BattleId} " +
                                $"reason={packet.Reason}");
            // The reason is prefixed, so a packet reason of "timeout" is passed on as
            // "abort:timeout".
            behavior.ReleaseHostClientTakeoverFreeze(packet.BattleId, "abort:" + packet.Reason, false);
        }

        internal void SendClientBattleJoinAck(BannerlordTogether.ClientBattleJoinAckPacket packet)
        {
            DiagnosticLog2.WriteLine($"[HOST TAKEOVER] SendClientBattleJoinAck battleId={packet.BattleId} " +
                                $"accepted={packet.Accepted} reason={packet.Reason ?? ""} " +
                                $"attackers={packet.AttackerParties?.Length ?? 0} defenders={packet.DefenderParties?.Length ?? 0}");
            // The packet is serialized and handed to SendRaw, which chooses the server or client
            // transport based on the current session role.
            SendRaw(BannerlordTogether.Network.PacketSerializer.SerializeClientBattleJoinAck(packet));
        }

        internal void TryPromoteJoinSurface(string source)
        {
            behavior.TryPromoteClientTakeoverJoinSurfaceForLocalOutcome(source);
        }

        internal void TryAbortJoinSurfaceOnEncounterFinish(string beforeMenu, MapEvent mapEvent, MobileParty party)
        {
            behavior.TryAbortClientTakeoverJoinSurfaceOnEncounterFinish(beforeMenu, mapEvent, party);
        }

        internal void TryCompleteCommittedTakeover(MapEvent mapEvent, string source)
        {
            behavior.TryCompleteCommittedClientTakeoverAfterResultCommit(mapEvent, source);
        }

        internal bool TrySendCommittedPartialResult(MapEvent mapEvent, string source)
        {
            return behavior.TrySendCommittedClientTakeoverPartialResult(mapEvent, source);
        }

        internal bool TrySendCommittedPartialResultOnLeaveBattle(MapEvent mapEvent, string source)
        {
            return behavior.TrySendCommittedClientTakeoverPartialResultOnLeaveBattle(mapEvent, source);
        }

        internal bool IsPending(uint battleId)
        {
            // Same check as ContainsPendingRequest, exposed under a second name.
            return ContainsPendingRequest(battleId);
        }

        internal bool ContainsPendingRequest(uint battleId)
        {
            return pendingRequests.ContainsKey(battleId);
        }

        /// <summary>
        /// Null sides are stored as empty strings, so TryGetPendingRequest never returns null for
        /// them. The request time is recorded but nothing in this class reads it.
        /// </summary>
        internal void AddPendingRequest(uint battleId, string sideOne, string sideTwo)
        {
            var request = new PendingJoinRequest();
            request.SetBattleId(battleId);
            request.SetRequestSideOne(sideOne ?? string.Empty);
            request.SetRequestSideTwo(sideTwo ?? string.Empty);
            request.SetRequestedAtUtc(DateTime.UtcNow);
            pendingRequests[battleId] = request;
        }

        /// <summary>
        /// On a miss both outputs are set to empty strings rather than null.
        /// </summary>
        internal bool TryGetPendingRequest(uint battleId, out string sideOne, out string sideTwo)
        {
            if (pendingRequests.TryGetValue(battleId, out var request))
            {
                sideOne = request.GetRequestSideOne();
                sideTwo = request.GetRequestSideTwo();
                return true;
            }
            sideOne = string.Empty;
            sideTwo = string.Empty;
            return false;
        }

        internal void RemovePendingRequest(uint battleId)
        {
            pendingRequests.Remove(battleId);
        }

        internal void ClearPendingRequests()
        {
            pendingRequests.Clear();
        }

        /// <summary>
        /// Empties the pending, surface, committed and partial collections; probe records are kept.
        /// </summary>
        internal void ClearAll()
        {
            pendingRequests.Clear();
            surfaceTimestamps.Clear();
            committedBattles.Clear();
            partialBattles.Clear();
        }

        /// <summary>
        /// Id 0 is ignored. Marking again refreshes the time instead of adding a second entry.
        /// </summary>
        internal void MarkSurfaceTimestamp(uint battleId)
        {
            if (battleId == 0U)
            {
                return;
            }

            surfaceTimestamps[battleId] = DateTime.UtcNow;
        }

        internal bool TryGetSurfaceTimestamp(uint battleId, out DateTime timestamp)
        {
            return surfaceTimestamps.TryGetValue(battleId, out timestamp);
        }

        internal bool HasSurfaceTimestamp(uint battleId)
        {
            return surfaceTimestamps.ContainsKey(battleId);
        }

        /// <summary>
        /// True as long as any battle still has a surface timestamp.
        /// </summary>
        internal bool HasAnySurface()
        {
            return surfaceTimestamps.Count != 0;
        }

        internal void RemoveSurfaceTimestamp(uint battleId)
        {
            surfaceTimestamps.Remove(battleId);
        }

        internal string GetSurfaceBattleIds()
        {
            // Ids are sorted in ascending order and joined with commas, so keys 7 and 3 give
            // "3,7", and an empty map gives an empty string.
            return string.Join(",", surfaceTimestamps.Keys.OrderBy(c => c));
        }

        internal string DescribeState(uint battleId)
        {
            // For id 0, all four flags read 0 without any lookups.
            if (battleId == 0U)
            {
                return "pending=0 surface=0 committed=0 partial=0";
            }

            // Each flag is 1 or 0. For a battle that is both pending and committed, the result is
            // "pending=1 surface=0 committed=1 partial=0".
            return $"pending={(ContainsPendingRequest(battleId) ? 1 : 0)} " +
                   $"surface={(HasSurfaceTimestamp(battleId) ? 1 : 0)} " +
                   $"committed={(IsCommitted(battleId) ? 1 : 0)} " +
                   $"partial={(IsPartial(battleId) ? 1 : 0)}";
        }

        internal void MarkCommitted(uint battleId)
        {
            if (battleId == 0U)
            {
                return;
            }

            // Id 0 is skipped above. Marking again moves the stored commit time forward to now.
            committedBattles[battleId] = DateTime.UtcNow;
        }

        internal bool IsCommitted(uint battleId)
        {
            return committedBattles.ContainsKey(battleId);
        }

        internal bool TryGetCommitTime(uint battleId, out DateTime committedAtUtc)
        {
            return committedBattles.TryGetValue(battleId, out committedAtUtc);
        }

        /// <summary>The local takeover holds from the armed join surface until it is committed.</summary>
        internal bool IsLocalTakeoverFrozen(uint battleId)
        {
            // The battle counts as frozen while either the surface mark or the commit mark is
            // present, so clearing only one of them leaves it frozen.
            return HasSurfaceTimestamp(battleId) || IsCommitted(battleId);
        }

        internal bool IsJoinSurfaceLaunchPending(uint battleId)
        {
            // Reports the same surface mark that IsLocalTakeoverFrozen checks, without the commit
            // mark.
            return HasSurfaceTimestamp(battleId);
        }

        internal bool IsLocalBattleJoinInProgress(uint battleId)
        {
            // Reads the same pending-request table as IsPending and ContainsPendingRequest.
            return ContainsPendingRequest(battleId);
        }

        internal void RemoveCommitted(uint battleId)
        {
            committedBattles.Remove(battleId);
        }

        internal bool IsPartial(uint battleId)
        {
            return partialBattles.Contains(battleId);
        }

        internal void MarkPartial(uint battleId)
        {
            if (battleId == 0U)
            {
                return;
            }

            // The set makes repeated marks for the same id no-ops.
            partialBattles.Add(battleId);
        }

        internal void RemovePartial(uint battleId)
        {
            partialBattles.Remove(battleId);
        }

        internal void ClearBattleState(uint battleId)
        {
            // Leaves the pending request in place; ClearBattle also removes that request.
            RemoveSurfaceTimestamp(battleId);
            RemoveCommitted(battleId);
            RemovePartial(battleId);
        }

        /// <summary>Clears the pending request as well as the surface, committed and partial state.</summary>
        internal void ClearBattle(uint battleId)
        {
            RemovePendingRequest(battleId);
            ClearBattleState(battleId);
        }

        internal void RecordProbe(uint battleId, bool frozenEventFound, int detachedCount, int outcomesApplied, int skippedCount, int trackedCount, bool takeoverActive, bool frozenStill)
        {
            if (battleId == 0U)
            {
                return;
            }

            // Stores a fresh record stamped with the current UTC time, replacing any earlier probe
            // for this battle.
            probeRecords[battleId] = new JoinProbeRecord
            {
                UtcStamp = DateTime.UtcNow,
                FrozenEventFound = frozenEventFound,
                DetachedCount = detachedCount,
                OutcomesApplied = outcomesApplied,
                SkippedCount = skippedCount,
                TrackedCount = trackedCount,
                TakeoverActive = takeoverActive,
                FrozenStill = frozenStill
            };
        }

        internal void ArmJoinSurfaceOwnership(uint battleId, string source)
        {
            if (battleId == 0U)
            {
                return;
            }

            // The surface is stamped before logging. The log label checks host first, then client,
            // and falls back to SOLO when neither applies.
            MarkSurfaceTimestamp(battleId);
            var side = BannerlordTogether.CoopSession.IsHost ? "HOST" : (BannerlordTogether.CoopSession.IsClient ? "CLIENT" : "SOLO");
            
            DiagnosticLog2.WriteLine($"[{side} TAKEOVER] " +
                                $"Join surface ownership armed " +
                                $"battleId={battleId} source={source}");
        }

        internal static bool TryGetJoinProbeSideSnapshot(uint battleId, out string[] attackers, out string[] defenders, out string attackerLeader, out string defenderLeader, out int count)
        {
            // Static pass-through; it needs no Instance and reads the snapshot straight from
            // BattleSyncBehavior.
            return BannerlordTogether.BattleSyncBehavior.TryGetBattleJoinProbeSideSnapshot(battleId, out attackers, out defenders, out attackerLeader, out defenderLeader, out count);
        }

        internal static bool TryGetJoinProbeResult(uint battleId, out bool applied, out string details)
        {
            // The defaults are returned whenever the lookup stops early, so a missing Instance and
            // id 0 both produce applied=false with details "instance=missing".
            applied = false;
            details = "instance=missing";
            if (Instance == null || battleId == 0U)
            {
                return false;
            }

            if (Instance.probeRecords.TryGetValue(battleId, out var record))
            {
                // Applied requires at least one applied outcome, nothing still tracked, no active
                // takeover and no remaining freeze. For example, outcomesApplied=3 and tracked=0
                // with both flags false gives true, while the same values with tracked=1 give
                // false.
                applied = record.OutcomesApplied > 0 && record.TrackedCount == 0 && !record.TakeoverActive && !record.FrozenStill;
                // Semicolon-separated key=value pairs, with booleans written as 1 or 0 and the
                // time in round-trip "o" format.
                details = $"applied={(applied ? 1 : 0)};" +
                     $"utc={record.UtcStamp:o};" +
                     $"frozenEventFound={(record.FrozenEventFound ? 1 : 0)};" +
                     $"detached={record.DetachedCount};" +
                     $"outcomesApplied={record.OutcomesApplied};" +
                     $"skipped={record.SkippedCount};" +
                     $"tracked={record.TrackedCount};" +
                     $"takeoverActive={(record.TakeoverActive ? 1 : 0)};" +
                     $"frozenStill={(record.FrozenStill ? 1 : 0)}";
                return true;
            }

            // When no probe has been recorded for the battle, the result comes from the behavior's
            // fallback builder instead.
            return BannerlordTogether.BattleSyncBehavior.TryBuildClientTakeoverResultProbeFallback(battleId, out applied, out details);
        }

        private static void SendRaw(byte[] data)
        {
            // The host broadcasts reliably and in order, and a client sends to its server. With no
            // session role, or a null transport, the data is not sent.
            if (BannerlordTogether.CoopSession.IsHost)
            {
                BannerlordTogether.CoopSession.Server?.BroadcastRawReliableOrdered(data);
            }
            else if (BannerlordTogether.CoopSession.IsClient)
            {
                BannerlordTogether.CoopSession.Client?.SendRaw(data);
            }
        }

        /// <summary>
        /// Snapshot of one outgoing join request: the battle id, two side strings defaulting to
        /// empty, and the UTC time it was created.
        /// </summary>
        private sealed class PendingJoinRequest
        {
            private uint battleId;
            private string requestSideOne = string.Empty;
            private string requestSideTwo = string.Empty;
            private DateTime requestedAtUtc;

            public uint GetBattleId()
            {
                return battleId;
            }

            public void SetBattleId(uint value)
            {
                battleId = value;
            }

            public string GetRequestSideOne()
            {
                return requestSideOne;
            }

            public void SetRequestSideOne(string value)
            {
                requestSideOne = value;
            }

            public string GetRequestSideTwo()
            {
                return requestSideTwo;
            }

            public void SetRequestSideTwo(string value)
            {
                requestSideTwo = value;
            }

            public DateTime GetRequestedAtUtc()
            {
                return requestedAtUtc;
            }

            public void SetRequestedAtUtc(DateTime value)
            {
                requestedAtUtc = value;
            }
        }

        /// <summary>
        /// Counts and flags captured by RecordProbe for one battle, which TryGetJoinProbeResult
        /// turns into the applied verdict and the details string.
        /// </summary>
        private sealed class JoinProbeRecord
        {
            public DateTime UtcStamp;

            public bool FrozenEventFound;

            public int DetachedCount;

            public int OutcomesApplied;

            public int SkippedCount;

            public int TrackedCount;

            public bool TakeoverActive;

            public bool FrozenStill;
        }
    }
}
