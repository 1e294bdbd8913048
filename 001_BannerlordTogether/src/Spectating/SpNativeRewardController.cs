/*
 * Carries battle loot from the host's campaign to the client's party, and pauses the host until
 * both players finish looting. On the host, ArmHostReward, CaptureRewardSnapshot and
 * SendHostReward must run in that order. The snapshot copies the defeated parties and pulls a
 * winning ghost party out of vanilla rewards, and sending scales loot by the ghost's share of the
 * winners and broadcasts it. The client queues packets until loot screens can open, applies gold
 * and XP at once, offers troops and items through party and inventory screens with timed
 * fallbacks, then sends loot-done. The host pause ends when both sides are done, on timeout, or by
 * override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Network;
using Diagnostics;
using Helpers;
using SandBox.View.Map;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using SpNativeBattle = BannerlordTogether.SpNativeBattle;

namespace Spectating
{
    /// <summary>
    /// All state is static and shared by the host and client paths, and CoopSession.IsHost and
    /// IsClient guards decide which methods act. A process therefore holds at most one armed
    /// battle, one client loot session and one host pause at a time.
    /// </summary>
    internal static class SpNativeRewardController
    {
        /// <summary>
        /// State captured by CaptureRewardSnapshot for one map event and consumed by
        /// SendHostReward. Defeated parties are held as roster copies, so later changes to the live
        /// parties do not alter the reward.
        /// </summary>
        private sealed class BattleSnapshot
        {
            /// <summary>
            /// True when the ghost party stood on the map event's winning side at snapshot time;
            /// BuildHostRewardPacket returns an empty reward otherwise.
            /// </summary>
            public bool ghostWon;
            /// <summary>
            /// Whether RemoveGhostFromRewardDistribution cleared the ghost's MapEventSide; only the
            /// snapshot log reads it.
            /// </summary>
            public bool ghostRemovedFromVanilla;
            /// <summary>
            /// Gold, troop, XP and item counts of the ghost party, taken before the reward is
            /// built.
            /// </summary>
            public PartyRewardBaseline ghostBaseline;
            public string battleId = string.Empty;
            public string mapEventId = string.Empty;
            public string ghostPartyId = string.Empty;
            /// <summary>
            /// One entry per party on the defeated side; an empty list makes BuildHostRewardPacket
            /// yield no loot.
            /// </summary>
            public List<DefeatedPartyEntry> defeatedParties = new List<DefeatedPartyEntry>();
        }

        /// <summary>
        /// One reward being shown to the client player. It sits in s_clientSession from
        /// HandleReadyClientReward until FinishClientLootSession, and while it exists
        /// ProcessClientRewardQueue handles no other packet.
        /// </summary>
        private sealed class ClientLootSession
        {
            /// <summary>
            /// goldGain and xpTotal are only logged, since gold and XP are paid before the session
            /// is created. itemCount, memberCount and prisonerCount decide which screens
            /// TryOpenClientLootStep opens and what DirectGrantFallback adds.
            /// </summary>
            public int goldGain;
            public int itemCount;
            public int memberCount;
            public int prisonerCount;
            public int xpTotal;
            /// <summary>
            /// Head counts of the main party and of the offered rosters, taken just before the
            /// party screen opens, for ReconcilePartyLootWithClientDisposition to compare against
            /// the rosters at close. They stay null if no party screen was opened.
            /// </summary>
            public Dictionary<string, TroopHeadCount> preMemberCounts;
            public Dictionary<string, TroopHeadCount> prePrisonerCounts;
            public Dictionary<string, TroopHeadCount> chosenMemberCounts;
            public Dictionary<string, TroopHeadCount> chosenPrisonerCounts;
            /// <summary>
            /// Each screen flag is set once its screen has been opened, so a screen opens only once
            /// and DirectGrantFallback skips the rosters it covered.
            /// </summary>
            public bool partyScreenOpened;
            /// <summary>
            /// Set by the party screen's close callback; after it, an active party state no longer
            /// holds off stale recovery.
            /// </summary>
            public bool partyReconciled;
            public bool itemScreenOpened;
            /// <summary>
            /// True while the session waits to open its next screen, either because it was blocked
            /// or because a screen just closed. The watchdog acts only then, and stale recovery
            /// only when it is false.
            /// </summary>
            public bool waitingForUi;
            /// <summary>
            /// Set for rewards of the battle recorded by RecordPreMissionResult; such sessions also
            /// need a ready campaign map before any screen opens.
            /// </summary>
            public bool requiresMapReady;
            /// <summary>
            /// staleRecoveryLogged and staleRecoveryDeferred each limit their stale-recovery log
            /// line to once per session.
            /// </summary>
            public bool staleRecoveryLogged;
            public bool staleRecoveryDeferred;
            public string battleId = string.Empty;
            public ItemRoster itemRoster = new ItemRoster();
            public TroopRoster memberRoster = TroopRoster.CreateDummyTroopRoster();
            public TroopRoster prisonerRoster = TroopRoster.CreateDummyTroopRoster();
            /// <summary>
            /// Start of the current wait: creation time at first, then reset whenever a screen
            /// opens or closes. The 10 s watchdog and the 60 s stale recovery both measure from it.
            /// </summary>
            public DateTime openedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// The host's loot pause for one battle. It is released when both hostDone and clientDone
        /// are true, or force-released when TryGetLootSessionTimeoutReason reports a limit.
        /// </summary>
        private sealed class HostLootPause
        {
            public bool hostDone;
            public bool clientDone;
            public DateTime startedAt;
            /// <summary>
            /// Stays DateTime.MinValue until hostDone is set, and the missing-client-done timeout
            /// counts only from a real value.
            /// </summary>
            public DateTime hostDoneAt;
            public string battleId = string.Empty;
        }

        /// <summary>
        /// One unit of loot in the item pool. order is its insertion index, so identical copies
        /// still hash and sort differently and ties break the same way every time.
        /// </summary>
        private readonly struct ItemCandidate
        {
            public readonly string itemId;
            public readonly string modifierId;
            public readonly int order;

            public ItemCandidate(string itemId, string modifierId, int order)
            {
                this.itemId = itemId ?? string.Empty;
                this.modifierId = modifierId ?? string.Empty;
                this.order = order;
            }
        }

        /// <summary>
        /// One troop unit in a reward pool. When SelectTroopRewards picks it, isPrisoner true
        /// becomes a wounded prisoner entry and false a healthy member entry.
        /// </summary>
        private readonly struct TroopCandidate
        {
            public readonly string troopId;
            public readonly bool isPrisoner;
            public readonly int order;

            public TroopCandidate(string troopId, bool isPrisoner, int order)
            {
                this.troopId = troopId ?? string.Empty;
                this.isPrisoner = isPrisoner;
                this.order = order;
            }
        }

        /// <summary>
        /// Before-battle view of a party keyed by ordinal string ids, filled by SnapshotParty.
        /// </summary>
        private sealed class PartyRewardBaseline
        {
            public int gold;
            public Dictionary<string, TroopCount> memberCounts = new Dictionary<string, TroopCount>(StringComparer.Ordinal);
            public Dictionary<string, TroopCount> prisonerCounts = new Dictionary<string, TroopCount>(StringComparer.Ordinal);
            public Dictionary<string, int> xpByTroop = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<ItemKey, int> itemCounts = new Dictionary<ItemKey, int>();
        }

        /// <summary>
        /// Copied rosters of one defeated party. members feed prisoner rewards (wounded only),
        /// prisoners feed member rewards, died and wounded feed casualty loot rolls, and
        /// plunderedGold feeds the gold share.
        /// </summary>
        private sealed class DefeatedPartyEntry
        {
            public PartyBase party;
            public TroopRoster members;
            public TroopRoster prisoners;
            public ItemRoster items;
            public TroopRoster died;
            public TroopRoster wounded;
            public int plunderedGold;
        }

        /// <summary>
        /// healthy excludes the wounded, matching how BuildTroopCounts and BuildTroopCountMap split
        /// element.Number.
        /// </summary>
        private readonly struct TroopCount
        {
            public readonly int healthy;
            public readonly int wounded;
            public readonly bool isHero;

            public TroopCount(int healthy, int wounded, bool isHero)
            {
                this.healthy = healthy;
                this.wounded = wounded;
                this.isHero = isHero;
            }
        }

        /// <summary>
        /// Dictionary key for an item plus modifier, compared ordinally. A missing modifier is
        /// stored as the empty string, so an unmodified item always has a single key.
        /// </summary>
        private readonly struct ItemKey : IEquatable<ItemKey>
        {
            public readonly string itemId;
            public readonly string modifierId;

            public ItemKey(string itemId, string modifierId)
            {
                this.itemId = itemId ?? string.Empty;
                this.modifierId = modifierId ?? string.Empty;
            }

            public bool Equals(ItemKey other)
            {
                return string.Equals(itemId, other.itemId, StringComparison.Ordinal)
                       && string.Equals(modifierId, other.modifierId, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is ItemKey && Equals((ItemKey)obj);
            }

            /// <summary>
            /// Combines both ids with multiplier 397 inside unchecked so overflow wraps. Null
            /// fields occur only in a default ItemKey and hash as 0.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return ((itemId != null ? itemId.GetHashCode() : 0) * 397) ^
                           (modifierId != null ? modifierId.GetHashCode() : 0);
                }
            }
        }

        /// <summary>
        /// Set by ArmHostReward and cleared by SendHostReward; ShouldSendNativePvpReward only lets
        /// the map event held here through, compared by reference.
        /// </summary>
        private static MapEvent s_armedMapEvent;
        /// <summary>
        /// Holds at most one host training reward; a second QueueHostTrainingReward call replaces
        /// one not yet applied.
        /// </summary>
        private static SpNativeBattle.BattleRewardPacket? s_pendingHostTrainingReward;
        /// <summary>
        /// The client's active loot session, or null when the next queued packet may be handled.
        /// </summary>
        private static ClientLootSession s_clientSession;
        /// <summary>
        /// The host's active loot pause, or null when this class tracks none.
        /// </summary>
        private static HostLootPause s_hostSession;
        /// <summary>
        /// Consecutive readiness checks in which the map was ready for a pre-mission-result reward;
        /// IsPreMissionResultReady needs two.
        /// </summary>
        private static int s_preMissionResultMapReadyStableTicks;
        /// <summary>
        /// Battle id given to ArmHostReward; blank means no battle is armed and no snapshot is
        /// taken.
        /// </summary>
        private static string s_pendingBattleId = string.Empty;
        /// <summary>
        /// Snapshots awaiting SendHostReward, keyed by map event; SendHostReward removes an entry
        /// as soon as it reads it.
        /// </summary>
        private static readonly Dictionary<MapEvent, BattleSnapshot> s_pendingCaptures =
            new Dictionary<MapEvent, BattleSnapshot>();
        /// <summary>
        /// Client reward packets in arrival order; the head is checked for readiness and handled
        /// first.
        /// </summary>
        private static readonly Queue<SpNativeBattle.BattleRewardPacket> s_clientQueue =
            new Queue<SpNativeBattle.BattleRewardPacket>();
        /// <summary>
        /// Keys of rewards already applied: battle|mapEvent|source on the client and
        /// host|battle|mapEvent|source for host training XP. A repeat packet with the same key is
        /// dropped, and this class only ever adds entries.
        /// </summary>
        private static readonly HashSet<string> s_appliedRewards =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Battle whose result reached a terminal state before its mission ran, set by
        /// RecordPreMissionResult. Rewards for it get the extra map-ready waits.
        /// </summary>
        private static string s_preMissionResultBattleId = string.Empty;
        /// <summary>
        /// When that state was recorded; used only for the elapsed time shown in wait reasons.
        /// </summary>
        private static DateTime s_preMissionResultTerminalUtc = DateTime.MinValue;
        /// <summary>
        /// The client waits up to 10 s to open its next loot screen before granting the remaining
        /// loot directly.
        /// </summary>
        private static readonly TimeSpan ClientLootUiAdvanceTimeout = TimeSpan.FromSeconds(10d);
        /// <summary>
        /// A client session whose screen has been believed open for 60 s is treated as having lost
        /// its close callback.
        /// </summary>
        private static readonly TimeSpan ClientStaleSessionDelay = TimeSpan.FromSeconds(60d);
        /// <summary>
        /// The host force-releases the pause 90 s after its own looting ended if the client never
        /// reports done.
        /// </summary>
        private static readonly TimeSpan HostLootMissingClientDoneTimeout = TimeSpan.FromSeconds(90d);
        /// <summary>
        /// The host force-releases any pause 3 minutes after it began, whatever the flags say.
        /// </summary>
        private static readonly TimeSpan HostLootHardTimeout = TimeSpan.FromMinutes(3d);
        /// <summary>
        /// A client done that arrives up to 5 minutes after a force-release of the same battle is
        /// logged as late rather than as unknown.
        /// </summary>
        private static readonly TimeSpan ForcedLootCompletedCleanupWindow = TimeSpan.FromMinutes(5d);
        /// <summary>
        /// Battle id, time and reason of the last force-release, reset whenever
        /// NotifyHostRewardSent starts a new pause.
        /// </summary>
        private static string s_lastForcedReleaseBattleId = string.Empty;
        private static DateTime s_lastForcedReleaseUtc = DateTime.MinValue;
        private static string s_lastForcedReleaseReason = string.Empty;

        /// <summary>
        /// Marks battleId as resolved before its mission. A later reward packet with that id then
        /// waits for two consecutive map-ready checks (unless it carries no troops), and its
        /// screens open only on a ready map. Resetting the counter restarts that count.
        /// </summary>
        internal static void RecordPreMissionResult(string battleId)
        {
            s_preMissionResultBattleId = battleId ?? string.Empty;
            s_preMissionResultTerminalUtc = DateTime.UtcNow;
            s_preMissionResultMapReadyStableTicks = 0;
            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] pre-mission result terminal state recorded battleId=" + s_preMissionResultBattleId);
        }

        /// <summary>
        /// Stores the host's own training reward until ApplyHostTrainingReward runs; on a client it
        /// returns without storing.
        /// </summary>
        internal static void QueueHostTrainingReward(SpNativeBattle.BattleRewardPacket packet)
        {
            if (!CoopSession.IsHost)
                return;

            s_pendingHostTrainingReward = packet;
            // Sum treats negative XP as 0, so the logged total ignores bad entries.
            var memberXp = Sum(packet.TroopXp);
            DiagnosticLog2.WriteLine("[HOST SPNATIVE PVP-XP] queued local training reward battleId=" +
                       (packet.BattleId ?? "(none)") + " " +
                       "entries=" + (packet.TroopXp?.Length ?? 0) + " " +
                       "total=" + memberXp);
        }

        /// <summary>
        /// Applies the queued training reward to the host's main party through the same XP split
        /// the client uses, then shows the XP message.
        /// </summary>
        internal static void ApplyHostTrainingReward(string reason)
        {
            if (!CoopSession.IsHost || !s_pendingHostTrainingReward.HasValue)
                return;

            // The pending value is cleared before any check, so a packet rejected for its source
            // or for a missing main party is dropped rather than retried.
            var packet = s_pendingHostTrainingReward.Value;
            s_pendingHostTrainingReward = null;
            if (packet.Source != (byte)SpNativeBattle.BattleRewardSource.FriendlyPvpTraining)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE PVP-XP] pending training reward ignored reason=wrong-source " +
                           "source=" + (SpNativeBattle.BattleRewardSource)packet.Source + " applyReason=" + reason);
                return;
            }

            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE PVP-XP] pending training reward skipped reason=no-main-party battleId=" +
                           (packet.BattleId ?? "(none)") + " applyReason=" + reason);
                return;
            }

            // The host| prefix keeps these keys apart from client keys in the shared
            // s_appliedRewards set, so one battle, map event and source is applied once on each
            // side.
            var key = string.Format("host|{0}|{1}|{2}",
                packet.BattleId ?? string.Empty,
                packet.MapEventId ?? string.Empty,
                packet.Source);
            if (!s_appliedRewards.Add(key))
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE PVP-XP] duplicate ignored key=" + key);
                return;
            }

            var appliedXp = ApplyClientTrainingXp(mainParty, packet.TroopXp, "[HOST SPNATIVE PVP-XP]");
            NotifyTrainingXp(appliedXp);
            DiagnosticLog2.WriteLine("[HOST SPNATIVE PVP-XP] applied local training reward battleId=" +
                       (packet.BattleId ?? "(none)") + " " +
                       "xp=" + appliedXp + " reason=" + reason);
        }

        /// <summary>
        /// Records which map event and battle the next snapshot and send belong to, replacing any
        /// earlier arming. Nothing is armed during a friendly PvP duel, on a client, for a null map
        /// event or for a blank battle id.
        /// </summary>
        internal static void ArmHostReward(string battleId, MapEvent mapEvent)
        {
            if (CoopSession.InFriendlyPvpDuel)
            {
                DiagnosticLog2.WriteLine("[SPNATIVE PVP] reward build suppressed duelId=" + (CoopSession.FriendlyPvpDuelId ?? "(none)"));
                return;
            }

            if (!CoopSession.IsHost || mapEvent == null || string.IsNullOrWhiteSpace(battleId))
                return;

            s_pendingBattleId = battleId;
            s_armedMapEvent = mapEvent;
            DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] armed battleId=" + battleId +
                       " mapEvent=" + (mapEvent.StringId ?? "(none)"));
        }

        /// <summary>
        /// Needs a prior ArmHostReward for the same map event and a decided winner, and must run
        /// before SendHostReward. It finds the ghost from the first id in CoopSession.GhostPartyIds
        /// and records whether it won. A winning ghost has its MapEventSide cleared so vanilla
        /// distribution leaves it out, and every defeated party is then copied. An exception before
        /// the capture is stored leaves none, and SendHostReward then does nothing.
        /// </summary>
        internal static void CaptureRewardSnapshot(MapEvent mapEvent)
        {
            if (CoopSession.InFriendlyPvpDuel)
                return;

            if (!ShouldSendNativePvpReward(mapEvent))
                return;

            try
            {
                var capture = new BattleSnapshot
                {
                    battleId = s_pendingBattleId,
                    mapEventId = mapEvent.StringId ?? string.Empty,
                    ghostPartyId = CoopSession.GhostPartyIds.FirstOrDefault() ?? string.Empty,
                };

                // Null when the id is blank or no campaign party has it; the capture then has no
                // baseline and ghostWon stays false.
                MobileParty party = ResolveGhostParty(capture.ghostPartyId);

                if (party != null)
                {
                    capture.ghostBaseline = SnapshotParty(party);
                    capture.ghostWon = IsGhostBattleSide(mapEvent, party.Party, mapEvent.WinningSide);
                    if (capture.ghostWon)
                    {
                        // Only a winning ghost is detached; a losing ghost keeps its side for
                        // vanilla handling.
                        capture.ghostRemovedFromVanilla = RemoveGhostFromRewardDistribution(mapEvent, party.Party);
                    }
                }

                capture.defeatedParties = SnapshotDefeatedParties(mapEvent);
                s_pendingCaptures[mapEvent] = capture;
                var defeatedMembers = SumTroops(capture.defeatedParties, entry => entry.members);
                var defeatedPrisoners = SumTroops(capture.defeatedParties, entry => entry.prisoners);
                var defeatedItems = SumItems(capture.defeatedParties, entry => entry.items);
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] pre-snapshot battleId=" + capture.battleId +
                           " mapEvent=" + capture.mapEventId +
                           " ghost=" + capture.ghostPartyId + " " +
                           "ghostWinner=" + capture.ghostWon + " " +
                           "ghostRemovedFromVanillaRewards=" + capture.ghostRemovedFromVanilla + " " +
                           "defeatedParties=" + capture.defeatedParties.Count + " " +
                           "defeatedMembers=" + defeatedMembers + " defeatedPrisoners=" + defeatedPrisoners + " " +
                           "defeatedItems=" + defeatedItems);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] prefix failed: " + ex);
            }
        }

        /// <summary>
        /// Consumes the capture for this map event, builds the scaled reward, broadcasts it
        /// reliably and starts the host loot pause. The capture and the armed battle are cleared
        /// before the try block, so a failure while building or sending is logged and not retried.
        /// </summary>
        internal static void SendHostReward(MapEvent mapEvent)
        {
            if (CoopSession.InFriendlyPvpDuel)
                return;

            if (!s_pendingCaptures.TryGetValue(mapEvent, out var capture))
                return;

            s_pendingCaptures.Remove(mapEvent);
            s_pendingBattleId = string.Empty;
            s_armedMapEvent = null;

            try
            {
                var packet = BuildHostRewardPacket(mapEvent, capture);
                if (IsEmptyReward(packet))
                {
                    var defeatedMembers = SumTroops(capture.defeatedParties, entry => entry.members);
                    var defeatedPrisoners = SumTroops(capture.defeatedParties, entry => entry.prisoners);
                    var defeatedItems = SumItems(capture.defeatedParties, entry => entry.items);
                    DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] no rewards to send battleId=" + capture.battleId +
                               " mapEvent=" + capture.mapEventId + " " +
                               "snapshotEmpty=" + (capture.defeatedParties.Count == 0 ? 1 : 0) + " " +
                               "defeatedParties=" + capture.defeatedParties.Count + " " +
                               "defeatedMembers=" + defeatedMembers + " defeatedPrisoners=" + defeatedPrisoners + " " +
                               "defeatedItems=" + defeatedItems);
                    // waitForClient false marks the client done up front, so this pause ends as
                    // soon as the host leaves its own loot screens.
                    NotifyHostRewardSent(capture.battleId, false);
                    return;
                }

                var raw = PacketSerializer.SerializeSpNativeBattleReward(packet);
                // With no server object nothing is sent, but the pause below still starts and
                // waits for a client done.
                CoopSession.Server?.BroadcastRawReliable(raw);
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] sent battleId=" + packet.BattleId + " " +
                           "source=" + (SpNativeBattle.BattleRewardSource)packet.Source + " " +
                           "gold=" + packet.GoldGain + " " +
                           "items=" + (packet.Items?.Length ?? 0) + " members=" + (packet.MemberRewards?.Length ?? 0) + " " +
                           "prisoners=" + (packet.PrisonerRewards?.Length ?? 0) + " xp=" + (packet.TroopXp?.Length ?? 0) + " " +
                           "size=" + raw.Length + "B");
                NotifyHostRewardSent(packet.BattleId, true);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] postfix failed: " + ex);
            }
        }

        /// <summary>
        /// Client entry point for reward packets. It queues the packet and processes at once, so a
        /// packet that arrives while the map is ready is handled in the same call.
        /// </summary>
        internal static void EnqueueClientReward(SpNativeBattle.BattleRewardPacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            s_clientQueue.Enqueue(packet);
            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] queued battleId=" + (packet.BattleId ?? "(none)") + " " +
                       "source=" + (SpNativeBattle.BattleRewardSource)packet.Source + " " +
                       "gold=" + packet.GoldGain + " " +
                       "items=" + (packet.Items?.Length ?? 0) + " members=" + (packet.MemberRewards?.Length ?? 0) + " " +
                       "prisoners=" + (packet.PrisonerRewards?.Length ?? 0) + " xp=" + (packet.TroopXp?.Length ?? 0) + " " +
                       "pending=" + s_clientQueue.Count + " active=" + DescribeClientSession(s_clientSession) + " " +
                        BuildStateDebugSuffix());
            ProcessClientRewardQueue();
        }

        /// <summary>
        /// Drives the client side on each call. An active session is first checked for stale
        /// recovery and, if not stale, for the watchdog; only when the session is gone does the
        /// queue advance. Readiness is tested on the head packet, then packets are handled in order
        /// until one opens a loot session, so rewards without screens drain in a single call.
        /// </summary>
        internal static void ProcessClientRewardQueue()
        {
            if (s_clientSession != null)
            {
                // A recovery finishes the session, so the null check below normally falls through
                // to the queue.
                if (TryRecoverStaleClientSession(s_clientSession))
                {
                    if (s_clientSession != null)
                        return;
                }
                else
                {
                    // The watchdog may open the next screen, time out into a direct grant, or
                    // leave the session waiting.
                    TryClientLootWatchdog();
                    if (s_clientSession != null)
                        return;
                }
            }

            if (s_clientQueue.Count == 0)
                return;

            if (!CanClientOpenLootNow(s_clientQueue.Peek(), out var reason))
            {
                if (CoopSession.EnableVerboseLogging)
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] waiting reason=" + reason);
                return;
            }

            while (s_clientQueue.Count > 0)
            {
                HandleReadyClientReward(s_clientQueue.Dequeue());
                if (s_clientSession != null)
                    return;
            }
        }

        /// <summary>
        /// Host side of loot-done. Only PlayerId 1 is accepted, the value SendHostLootDone writes.
        /// A matching battle id marks the client done, and the pause is released if the host is
        /// already done.
        /// </summary>
        internal static void HandleClientLootDone(SpNativeBattle.BattleLootDonePacket packet)
        {
            if (!CoopSession.IsHost || packet.PlayerId != 1)
                return;

            if (s_hostSession == null)
            {
                // No pause exists: a done for a battle force-released within the last 5 minutes is
                // logged as late, and any other is ignored.
                if (!string.IsNullOrWhiteSpace(s_lastForcedReleaseBattleId) &&
                    string.Equals(s_lastForcedReleaseBattleId, packet.BattleId ?? string.Empty, StringComparison.Ordinal) &&
                    DateTime.UtcNow - s_lastForcedReleaseUtc <= ForcedLootCompletedCleanupWindow)
                {
                    DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] client done observed after force-release battleId=" + (packet.BattleId ?? "(none)") + " " +
                               "elapsed=" + (DateTime.UtcNow - s_lastForcedReleaseUtc).TotalSeconds.ToString("0.0") + "s " +
                               "forceReason=" + s_lastForcedReleaseReason);
                    return;
                }

                DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] client done ignored reason=no-session battleId=" + (packet.BattleId ?? "(none)"));
                return;
            }

            if (!string.Equals(s_hostSession.battleId, packet.BattleId ?? string.Empty, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] client done ignored reason=battle-mismatch packet=" + (packet.BattleId ?? "(none)") +
                           " active=" + s_hostSession.battleId);
                return;
            }

            s_hostSession.clientDone = true;
            DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] client done battleId=" + packet.BattleId);
            TryReleaseHostLootPause();
        }

        /// <summary>
        /// Advances the host pause on each call. The host counts as done the first time neither a
        /// party nor an inventory screen is active, so a host who never opened a loot screen is
        /// done on the first call. Timeouts are checked before the normal release.
        /// </summary>
        internal static void TickHostLoot()
        {
            if (!CoopSession.IsHost || s_hostSession == null)
                return;

            if (!s_hostSession.hostDone && IsSafeHostTerminalSurface())
            {
                s_hostSession.hostDone = true;
                s_hostSession.hostDoneAt = DateTime.UtcNow;
                DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] host done battleId=" + s_hostSession.battleId);
            }

            // A timeout force-releases and returns, so TryReleaseHostLootPause is not reached.
            if (TryGetLootSessionTimeoutReason(s_hostSession, out var timeoutReason))
            {
                ForceReleaseHostLootSession(timeoutReason);
                return;
            }

            TryReleaseHostLootPause();
        }

        /// <summary>
        /// Drops the tracked pause and reports whether one existed. This method does not call
        /// SetPaused. The forced-release record is not set either, so a later client done for that
        /// battle is logged as no-session.
        /// </summary>
        internal static bool OverrideHostLootPause(string initiator)
        {
            if (!CoopSession.IsHost || s_hostSession == null)
                return false;

            var session = s_hostSession;
            s_hostSession = null;
            DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] pause manually overridden battleId=" + session.battleId + " " +
                       "initiator=" + (initiator ?? "Host") + " hostDone=" + session.hostDone + " clientDone=" + session.clientDone);
            return true;
        }

        /// <summary>
        /// Snapshot gate: host only, with an armed battle id and map event, the very same map event
        /// instance, and a decided winner.
        /// </summary>
        private static bool ShouldSendNativePvpReward(MapEvent mapEvent)
        {
            if (!CoopSession.IsHost || mapEvent == null)
                return false;

            if (string.IsNullOrWhiteSpace(s_pendingBattleId) || s_armedMapEvent == null)
                return false;

            if (!ReferenceEquals(mapEvent, s_armedMapEvent))
                return false;

            return mapEvent.HasWinner;
        }

        /// <summary>
        /// Builds a PartySizeShare packet. The ghost's share is its man count over the total of all
        /// winning parties, and gold, troops and items from the defeated parties are each scaled by
        /// it. A missing ghost, a losing ghost, no defeated parties, no winning side or a zero
        /// share all return the empty packet from CreatePacket.
        /// </summary>
        private static SpNativeBattle.BattleRewardPacket BuildHostRewardPacket(MapEvent mapEvent, BattleSnapshot capture)
        {
            var packet = CreatePacket(capture, SpNativeBattle.BattleRewardSource.PartySizeShare);
            var party = ResolveGhostParty(capture.ghostPartyId);
            if (party == null || !capture.ghostWon || capture.defeatedParties.Count == 0)
                return packet;

            var winningSide = mapEvent.GetMapEventSide(mapEvent.WinningSide);
            if (winningSide?.Parties == null)
                return packet;

            // Other winners are collected without the ghost, and the ghost is appended once, so it
            // is counted exactly once whether or not it is still listed on the side after its
            // MapEventSide was cleared.
            var ghostWinnerParties = new List<PartyBase>();
            foreach (var participant in winningSide.Parties)
            {
                if (participant?.Party != null && !ReferenceEquals(participant.Party, party.Party))
                    ghostWinnerParties.Add(participant.Party);
            }
            ghostWinnerParties.Add(party.Party);

            // Example: a 40-man ghost beside one 60-man ally gives share 40 / 100 = 0.4, while a
            // ghost fighting alone gives 1.0 and takes the whole pool.
            var winnerSizeShare = CalculatePartyShare(
                ghostWinnerParties,
                party.Party,
                out var clientWinnerSize,
                out var ghostWinnerSize);
            if (winnerSizeShare <= 0f)
                return packet;

            packet.GoldGain = CalculateScaledGold(
                capture.defeatedParties,
                winnerSizeShare);
            // Wounded members of the defeated become prisoner rewards here, and the defeated's own
            // prisoners become freed member rewards below.
            packet.PrisonerRewards = BuildPrisonerRewards(
                capture.defeatedParties,
                winnerSizeShare,
                capture.battleId).ToArray();
            packet.MemberRewards = BuildMemberRewards(
                capture.defeatedParties,
                winnerSizeShare,
                capture.battleId).ToArray();
            // The ghost's leader hero drives casualty loot rolls; with no leader only inventory
            // items enter the pool.
            packet.Items = BuildItemRewardPool(
                capture.defeatedParties,
                winnerSizeShare,
                capture.battleId,
                party.LeaderHero).ToArray();
            // Troop XP is never part of a PartySizeShare packet.
            packet.TroopXp = Array.Empty<SpNativeBattle.BattleRewardXpEntry>();

            DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] party-size share battleId=" + capture.battleId + " " +
                       "clientSize=" + clientWinnerSize + " winnerSize=" + ghostWinnerSize + " " +
                       "share=" + winnerSizeShare.ToString("0.000"));
            return packet;
        }

        /// <summary>
        /// Every array starts empty rather than null, so callers and the serializer see zero-length
        /// lists when nothing is added.
        /// </summary>
        private static SpNativeBattle.BattleRewardPacket CreatePacket(BattleSnapshot capture, SpNativeBattle.BattleRewardSource source)
        {
            return new SpNativeBattle.BattleRewardPacket
            {
                BattleId = capture.battleId ?? string.Empty,
                MapEventId = capture.mapEventId ?? string.Empty,
                Source = (byte)source,
                Items = Array.Empty<SpNativeBattle.BattleRewardItemEntry>(),
                MemberRewards = Array.Empty<SpNativeBattle.BattleRewardTroopEntry>(),
                PrisonerRewards = Array.Empty<SpNativeBattle.BattleRewardTroopEntry>(),
                TroopXp = Array.Empty<SpNativeBattle.BattleRewardXpEntry>()
            };
        }

        /// <summary>
        /// True when no field carries anything; null and empty arrays count the same, and gold of 0
        /// or less counts as none.
        /// </summary>
        private static bool IsEmptyReward(SpNativeBattle.BattleRewardPacket packet)
        {
            return packet.GoldGain <= 0 &&
                   (packet.Items == null || packet.Items.Length == 0) &&
                   (packet.MemberRewards == null || packet.MemberRewards.Length == 0) &&
                   (packet.PrisonerRewards == null || packet.PrisonerRewards.Length == 0) &&
                   (packet.TroopXp == null || packet.TroopXp.Length == 0);
        }

        /// <summary>
        /// Queue gate for the head packet: it needs a campaign, no mission, no player encounter,
        /// and a main hero and party. For the pre-mission-result battle IsPreMissionResultReady
        /// must also pass, and its reason is reported instead.
        /// </summary>
        private static bool CanClientOpenLootNow(SpNativeBattle.BattleRewardPacket packet, out string reason)
        {
            if (Campaign.Current == null)
            {
                reason = "no-campaign";
                return false;
            }

            if (Mission.Current != null)
            {
                reason = "mission-active";
                return false;
            }

            if (PlayerEncounter.Current != null)
            {
                reason = "encounter-active";
                return false;
            }

            if (Hero.MainHero == null || MobileParty.MainParty == null)
            {
                reason = "missing-main-hero-or-party";
                return false;
            }

            if (IsClientTerminalRewardReady(packet) && !IsPreMissionResultReady(packet, out reason))
            {
                return false;
            }

            reason = "ready";
            return true;
        }

        /// <summary>
        /// Rewards without troops pass at once. Otherwise the map must be ready on two consecutive
        /// calls: ready, ready passes on the second call, while ready, not ready, ready starts
        /// again at one because a not-ready call resets the counter. Only RecordPreMissionResult
        /// and ClearPreMissionResultTerminalState reset it after a pass.
        /// </summary>
        private static bool IsPreMissionResultReady(SpNativeBattle.BattleRewardPacket packet, out string reason)
        {
            if (HasNoTroopRewards(packet))
            {
                reason = "ready";
                return true;
            }

            if (TryGetClientMapAvailabilityReason(out var mapReason))
            {
                s_preMissionResultMapReadyStableTicks++;
                if (s_preMissionResultMapReadyStableTicks >= 2)
                {
                    reason = "ready";
                    return true;
                }

                reason = "pre-mission-result-wait-stable-tick count=" + s_preMissionResultMapReadyStableTicks;
                return false;
            }

            s_preMissionResultMapReadyStableTicks = 0;
            var elapsed = DateTime.UtcNow - s_preMissionResultTerminalUtc;
            reason = "pre-mission-result-wait-map elapsed=" + elapsed.TotalSeconds.ToString("0.0") + "s " +
                     "mapReason=" + mapReason;
            return false;
        }

        /// <summary>
        /// Applies one dequeued packet. A repeated battle|mapEvent|source key is dropped. Gold and
        /// XP go straight to the main hero and party. Items and troops are built into rosters that
        /// open a loot session, are granted directly, or, when empty, lead straight to loot-done.
        /// </summary>
        private static void HandleReadyClientReward(SpNativeBattle.BattleRewardPacket packet)
        {
            var key = string.Format("{0}|{1}|{2}",
                packet.BattleId ?? string.Empty,
                packet.MapEventId ?? string.Empty,
                packet.Source);
            if (!s_appliedRewards.Add(key))
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] duplicate ignored key=" + key);
                return;
            }

            var mainParty = MobileParty.MainParty;
            // Not null-checked here; this relies on CanClientOpenLootNow having seen a main hero
            // and party.
            var heroGold = Hero.MainHero;

            // Applied counts leave out entries that fail to resolve, so a packet of unknown ids
            // can end without any session.
            var lootRoster = BuildLootRoster(packet.Items, out var appliedItems);
            var memberRoster = BuildTroopRoster(packet.MemberRewards, out var appliedMembers);
            var prisonerRoster = BuildTroopRoster(packet.PrisonerRewards, out var appliedPrisoners);
            var trainingPvpReward = packet.Source == (byte)SpNativeBattle.BattleRewardSource.FriendlyPvpTraining;
            var rewardLogPrefix = trainingPvpReward
                ? "[CLIENT SPNATIVE PVP-XP]"
                : "[CLIENT SPNATIVE REWARD]";
            var appliedXp = ApplyClientTrainingXp(mainParty, packet.TroopXp, rewardLogPrefix);
            // Gold is paid before any screen opens, so cancelling or timing out a loot screen
            // never takes it back.
            if (packet.GoldGain > 0)
            {
                heroGold.ChangeHeroGold(packet.GoldGain);
            }

            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] reward ready battleId=" + packet.BattleId + " " +
                       "source=" + (SpNativeBattle.BattleRewardSource)packet.Source + " " +
                       "gold=" + packet.GoldGain + " " +
                       "items=" + appliedItems + " members=" + appliedMembers + " prisoners=" + appliedPrisoners + " " +
                       "xp=" + appliedXp);

            // A training packet that also carries gold, items or troops falls through to the
            // normal loot path below.
            if (trainingPvpReward && packet.GoldGain <= 0 && appliedItems == 0 && appliedMembers == 0 && appliedPrisoners == 0)
            {
                NotifyTrainingXp(appliedXp);
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE PVP-XP] applied training reward battleId=" + packet.BattleId + " xp=" + appliedXp);
                return;
            }

            if (appliedItems > 0 || appliedMembers > 0 || appliedPrisoners > 0)
            {
                var waitForPreMissionResult = IsClientTerminalRewardReady(packet);
                var session = new ClientLootSession
                {
                    battleId = packet.BattleId ?? string.Empty,
                    goldGain = packet.GoldGain,
                    itemCount = appliedItems,
                    memberCount = appliedMembers,
                    prisonerCount = appliedPrisoners,
                    xpTotal = appliedXp,
                    itemRoster = lootRoster,
                    memberRoster = memberRoster,
                    prisonerRoster = prisonerRoster,
                    requiresMapReady = waitForPreMissionResult
                };

                // Items-only reward of the pre-mission-result battle: granted straight into the
                // party without a screen, after which the host is told and the terminal state is
                // cleared.
                if (waitForPreMissionResult && HasNoTroopRewards(packet))
                {
                    DirectGrantFallback(session, "pre-mission-result-fallback");
                    SendHostLootDone(session.battleId);
                    ClearPreMissionResultTerminalState(session.battleId);
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] pre-mission fallback reward complete battleId=" + session.battleId + " " +
                               "gold=" + session.goldGain + " items=" + session.itemCount + " members=" + session.memberCount + " " +
                               "prisoners=" + session.prisonerCount + " xp=" + session.xpTotal);
                    return;
                }

                // From here on ProcessClientRewardQueue handles no further packet until
                // FinishClientLootSession clears the session.
                s_clientSession = session;
                TryOpenClientLootStep();
                return;
            }

            // Nothing to loot, so the host is told at once and its pause can end.
            SendHostLootDone(packet.BattleId ?? string.Empty);
            ClearPreMissionResultTerminalState(packet.BattleId);
            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] applied battleId=" + packet.BattleId + " " +
                       "source=" + (SpNativeBattle.BattleRewardSource)packet.Source + " " +
                       "gold=" + packet.GoldGain + " " +
                       "items=0 members=0 prisoners=0 xp=" + appliedXp);
        }

        /// <summary>
        /// Turns wire entries into an ItemRoster. Entries with no count, a blank id or an id
        /// MBObjectManager cannot resolve are skipped and not counted, and a blank modifier id
        /// means an unmodified item. Example: entries of 3 and 2 of known items give count 5.
        /// </summary>
        private static ItemRoster BuildLootRoster(SpNativeBattle.BattleRewardItemEntry[] entries, out int count)
        {
            var roster = new ItemRoster();
            count = 0;
            if (entries == null)
                return roster;

            foreach (var entry in entries)
            {
                if (entry.Count <= 0 || string.IsNullOrWhiteSpace(entry.ItemStringId))
                    continue;

                var item = MBObjectManager.Instance.GetObject<ItemObject>(entry.ItemStringId);
                if (item == null)
                    continue;

                var modifier = string.IsNullOrWhiteSpace(entry.ItemModifierId)
                    ? null
                    : MBObjectManager.Instance.GetObject<ItemModifier>(entry.ItemModifierId);
                roster.AddToCounts(new EquipmentElement(item, modifier), entry.Count);
                count += entry.Count;
            }

            return roster;
        }

        /// <summary>
        /// Builds a roster from wire entries; each adds healthy plus wounded men with the wounded
        /// part marked. Hero characters and unknown ids are skipped. Example: healthy 2 and wounded
        /// 3 add 5 men, 3 of them wounded, and count grows by 5.
        /// </summary>
        private static TroopRoster BuildTroopRoster(SpNativeBattle.BattleRewardTroopEntry[] entries, out int count)
        {
            var roster = TroopRoster.CreateDummyTroopRoster();
            count = 0;
            if (entries == null)
                return roster;

            foreach (var entry in entries)
            {
                var total = entry.HealthyCount + entry.WoundedCount;
                if (total <= 0 || string.IsNullOrWhiteSpace(entry.TroopStringId))
                    continue;

                var troop = MBObjectManager.Instance.GetObject<CharacterObject>(entry.TroopStringId);
                if (troop == null || troop.IsHero)
                    continue;

                roster.AddToCounts(troop, total, false, entry.WoundedCount, 0, true, -1);
                count += total;
            }

            roster.RemoveZeroCounts();
            return roster;
        }

        /// <summary>
        /// Splits each entry's XP among the troop, shared party XP and the leader's skills.
        /// CanTroopGainXp caps the troop part, and the excess becomes the leader part. Shared XP
        /// from PartyTrainingModel first fills the leader part, and any rest comes off the troop
        /// part, so the three parts add up to entry.Xp. Example: 100 XP, 70 gainable, 20 shared
        /// gives troop 70, shared 20, leader 10; with 40 shared it gives troop 60, shared 40,
        /// leader 0.
        /// </summary>
        private static int ApplyClientTrainingXp(
            MobileParty mainParty,
            SpNativeBattle.BattleRewardXpEntry[] entries,
            string logPrefix = "[CLIENT SPNATIVE REWARD]")
        {
            // Without entries or a main party roster nothing is applied and the result is 0.
            if (entries == null || entries.Length == 0 || mainParty?.MemberRoster == null)
                return 0;

            var sentXp = 0;
            var sharedXp = 0;
            var leader = mainParty.Party?.LeaderHero ?? mainParty.Party?.Owner;
            // With a dead or missing leader, the leader part is not applied; troop and shared XP
            // still are.
            var grantLeaderSkillXp = leader != null && leader.IsAlive;
            foreach (var entry in entries)
            {
                if (entry.Xp <= 0 || string.IsNullOrWhiteSpace(entry.TroopStringId))
                    continue;

                if (!(MBObjectManager.Instance.GetObject<CharacterObject>(entry.TroopStringId) is CharacterObject troop) || troop.IsHero)
                    continue;

                // Troops the party does not hold are skipped and add nothing to the returned
                // total.
                var rosterIndex = mainParty.MemberRoster.FindIndexOfTroop(troop);
                if (rosterIndex < 0)
                    continue;

                int gainableXp;
                bool troopCanGainXp;
                try
                {
                    troopCanGainXp = MobilePartyHelper.CanTroopGainXp(mainParty.Party, troop, out gainableXp);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine(logPrefix + " gainable XP check failed troop=" + entry.TroopStringId + ": " + ex.Message);
                    troopCanGainXp = false;
                    gainableXp = 0;
                }

                // A troop that cannot gain XP sends its whole entry to the leader part.
                if (!troopCanGainXp)
                {
                    gainableXp = 0;
                }

                var remainingToTroopXpLimit = Math.Min(gainableXp, entry.Xp);
                var remainingForLeaderSkill = entry.Xp - remainingToTroopXpLimit;
                if (remainingToTroopXpLimit > 0)
                {
                    var leaderSkillXp = 0;
                    try
                    {
                        leaderSkillXp = Campaign.Current.Models.PartyTrainingModel
                            .GenerateSharedXp(troop, remainingToTroopXpLimit, mainParty);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.WriteLine(logPrefix + " shared XP generation failed troop=" + entry.TroopStringId + ": " + ex.Message);
                        leaderSkillXp = 0;
                    }

                    if (leaderSkillXp > 0)
                    {
                        sharedXp += leaderSkillXp;
                        var leaderXpApplied = Math.Min(leaderSkillXp, remainingForLeaderSkill);
                        remainingForLeaderSkill -= leaderXpApplied;
                        leaderSkillXp -= leaderXpApplied;
                        remainingToTroopXpLimit -= leaderSkillXp;
                    }

                    if (remainingToTroopXpLimit > 0)
                    {
                        mainParty.MemberRoster.AddXpToTroopAtIndex(rosterIndex, remainingToTroopXpLimit);
                    }
                }

                if (grantLeaderSkillXp && remainingForLeaderSkill > 0)
                {
                    try
                    {
                        SkillLevelingManager.OnBattleEnded(mainParty.Party, troop, remainingForLeaderSkill);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog2.WriteLine(logPrefix + " leader xp apply failed troop=" + entry.TroopStringId + ": " + ex.Message);
                    }
                }

                // Counts the full requested XP once the troop was found, even if part of it went
                // unapplied for a missing leader or a failed call.
                sentXp += entry.Xp;
            }

            // Shared XP is summed over all entries and added to the party in one call.
            if (sharedXp > 0)
            {
                try
                {
                    MobilePartyHelper.PartyAddSharedXp(mainParty, sharedXp);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine(logPrefix + " shared xp apply failed: " + ex.Message);
                }
            }

            return sentXp;
        }

        /// <summary>
        /// Shows a green message only for positive XP.
        /// </summary>
        private static void NotifyTrainingXp(int trainingXp)
        {
            if (trainingXp <= 0)
                return;

            InformationManager.DisplayMessage(new InformationMessage(
                "Your troops gained " + trainingXp + " XP from training.",
                new Color(0.4f, 1f, 0.4f, 1f)));
        }

        /// <summary>
        /// Negative entries count as 0 in the total.
        /// </summary>
        private static int Sum(SpNativeBattle.BattleRewardXpEntry[] entries)
        {
            var sum = 0;
            if (entries != null)
            {
                foreach (var entry in entries)
                    sum += Math.Max(0, entry.Xp);
            }
            return sum;
        }

        /// <summary>
        /// Moves the session one step: the party screen first when troops are offered, then the
        /// item screen when items are, then finishing. Each close callback sets waitingForUi and
        /// resets openedAt, so the next ProcessClientRewardQueue call reaches the watchdog, which
        /// calls back here. A blocking state only marks the session as waiting. Any exception
        /// grants what was not yet shown and finishes.
        /// </summary>
        private static void TryOpenClientLootStep()
        {
            var session = s_clientSession;
            if (session == null)
                return;

            try
            {
                if (!CanOpenLootScreensNow(session, out var reason))
                {
                    session.waitingForUi = true;
                    if (CoopSession.EnableVerboseLogging)
                    {
                        DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] waiting to open loot screen battleId=" + session.battleId +
                                   " reason=" + reason + " " +
                                   "pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
                    }
                    return;
                }

                session.waitingForUi = false;

                // Counts taken now let the close callback work out what the player moved, and they
                // include the offer rosters exactly as sent.
                if (!session.partyScreenOpened &&
                    (session.memberCount > 0 || session.prisonerCount > 0))
                {
                    session.openedAt = DateTime.UtcNow;
                    var mainParty = MobileParty.MainParty;
                    session.preMemberCounts = BuildTroopCountMap(mainParty?.MemberRoster);
                    session.prePrisonerCounts = BuildTroopCountMap(mainParty?.PrisonRoster);
                    session.chosenMemberCounts = BuildTroopCountMap(session.memberRoster);
                    session.chosenPrisonerCounts = BuildTroopCountMap(session.prisonerRoster);
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] opening party loot screen battleId=" + session.battleId + " " +
                               "members=" + session.memberCount + " prisoners=" + session.prisonerCount + " " +
                               "preMembers=" + Sum(session.preMemberCounts) + " " +
                               "prePrisoners=" + Sum(session.prePrisonerCounts) + " " +
                               "pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
                    // The limit passed is the total offered men, so the screen lets the player
                    // take all of them.
                    PartyScreenHelper.OpenScreenAsLoot(
                        session.memberRoster,
                        session.prisonerRoster,
                        new TextObject("{=BT_spnative_loot_party}Battle Captives"),
                        Math.Max(0, session.memberRoster.TotalManCount + session.prisonerRoster.TotalManCount),
                        (leftPartyBase, leftMemberRoster, leftPrisonerRoster, rightPartyBase, rightMemberRoster, rightPrisonerRoster, fromCancel) =>
                        {
                            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] party loot closed battleId=" + (s_clientSession?.battleId ?? "(none)") + " " +
                                       "fromCancel=" + fromCancel + " pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
                            // The callback reads s_clientSession rather than the captured session,
                            // so it does nothing if the session was already finished.
                            if (s_clientSession != null)
                            {
                                // Reconciliation runs before the session is marked waiting, so
                                // partyReconciled is set when the next step or stale check looks.
                                ReconcilePartyLootWithClientDisposition(
                                    s_clientSession,
                                    rightMemberRoster,
                                    rightPrisonerRoster,
                                    fromCancel);
                                s_clientSession.waitingForUi = true;
                                s_clientSession.openedAt = DateTime.UtcNow;
                            }
                        });
                    session.partyScreenOpened = true;
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] party loot screen opened battleId=" + session.battleId + " " + BuildStateDebugSuffix());
                    return;
                }

                if (!session.itemScreenOpened && session.itemCount > 0)
                {
                    session.openedAt = DateTime.UtcNow;
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] opening item loot screen battleId=" + session.battleId + " " +
                               "items=" + session.itemCount + " pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
                    InventoryScreenHelper.OpenScreenAsReceiveItems(session.itemRoster, new TextObject("{=BT_spnative_loot_items}Battle Loot"), () =>
                    {
                        DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] item loot closed battleId=" + (s_clientSession?.battleId ?? "(none)") + " " +
                                   "pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
                        if (s_clientSession != null)
                        {
                            s_clientSession.waitingForUi = true;
                            s_clientSession.openedAt = DateTime.UtcNow;
                        }
                    });
                    session.itemScreenOpened = true;
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] item loot screen opened battleId=" + session.battleId + " " + BuildStateDebugSuffix());
                }
                else
                {
                    // No screen remains, because both were opened or had nothing to show.
                    FinishClientLootSession();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] loot screen open failed " +
                           "session=" + DescribeClientSession(session) + " " + BuildStateDebugSuffix() + " ex=" + ex);
                DirectGrantFallback(session, "loot-screen-open-failed");
                FinishClientLootSession();
            }
        }

        /// <summary>
        /// Clears the session before sending loot-done so the queue can move on. The
        /// pre-mission-result state is cleared only if it belongs to this battle.
        /// </summary>
        private static void FinishClientLootSession()
        {
            var session = s_clientSession;
            if (session == null)
                return;

            s_clientSession = null;
            SendHostLootDone(session.battleId);
            ClearPreMissionResultTerminalState(session.battleId);
            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] loot complete battleId=" + session.battleId + " " +
                       "gold=" + session.goldGain + " items=" + session.itemCount + " members=" + session.memberCount + " " +
                       "prisoners=" + session.prisonerCount + " xp=" + session.xpTotal + " " +
                       "pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
        }

        /// <summary>
        /// Acts only while the session waits for its next screen. After 10 s without progress,
        /// unopened loot is granted directly; before that, each call retries opening. Example: a
        /// screen that closed at t=0 into a blocking state is retried on each call and granted at
        /// t=10 s.
        /// </summary>
        private static void TryClientLootWatchdog()
        {
            var session = s_clientSession;
            if (session == null || !session.waitingForUi)
                return;

            if (DateTime.UtcNow - session.openedAt >= ClientLootUiAdvanceTimeout)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] loot UI advance timeout battleId=" + session.battleId + " " +
                           "itemsOpened=" + session.itemScreenOpened + " partyOpened=" + session.partyScreenOpened);
                DirectGrantFallback(session, "ui-advance-timeout");
                FinishClientLootSession();
                return;
            }

            TryOpenClientLootStep();
        }

        /// <summary>
        /// Handles a screen whose close callback never came. It applies only on the client, only
        /// when the session is not waiting, and only 60 s after openedAt. An active matching party
        /// or inventory state means the player is still choosing, and a mission, encounter or
        /// unready map defers. Otherwise the rest is granted, the session finished and true
        /// returned; loot from opened screens is not granted again.
        /// </summary>
        private static bool TryRecoverStaleClientSession(ClientLootSession session)
        {
            if (!CoopSession.IsClient || session.waitingForUi)
                return false;

            var elapsed = DateTime.UtcNow - session.openedAt;
            if (elapsed < ClientStaleSessionDelay)
                return false;

            var state = GameStateManager.Current?.ActiveState;
            // A party state counts as the player's choice only until reconciliation, while an
            // inventory state holds off recovery for the rest of the session once the item screen
            // was opened.
            var waitingForPartyState = session.partyScreenOpened &&
                                       !session.partyReconciled &&
                                       state is PartyState;
            var waitingForInventoryState = session.itemScreenOpened && state is InventoryState;
            if (waitingForPartyState || waitingForInventoryState)
            {
                if (!session.staleRecoveryLogged)
                {
                    session.staleRecoveryLogged = true;
                    DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] stale recovery deferred reason=active-player-choice " +
                               "session=" + DescribeClientSession(session) + " " +
                               "elapsed=" + elapsed.TotalSeconds.ToString("0.0") + "s " +
                               "pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
                }
                return false;
            }

            if (Mission.Current != null || PlayerEncounter.Current != null)
            {
                DeferStaleClientSessionRecovery(session, "mission-or-encounter-active", elapsed);
                return false;
            }

            if (!TryGetClientMapAvailabilityReason(out var mapReason))
            {
                DeferStaleClientSessionRecovery(session, "map-not-ready " + mapReason, elapsed);
                return false;
            }

            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] stale loot session recovered " +
                       "session=" + DescribeClientSession(session) + " " +
                       "elapsed=" + elapsed.TotalSeconds.ToString("0.0") + "s " +
                       "pending=" + s_clientQueue.Count + " reason=lost-ui-callback " +
                       "openedItemsNotAutoGranted=" + session.itemScreenOpened + " " +
                       "openedPartyNotAutoGranted=" + (session.partyScreenOpened && !session.partyReconciled) + " " +
                       BuildStateDebugSuffix());
            DirectGrantFallback(session, "lost-ui-callback-recovery");
            FinishClientLootSession();
            return true;
        }

        /// <summary>
        /// Logs the first deferral only; one flag covers every reason for the same session.
        /// </summary>
        private static void DeferStaleClientSessionRecovery(ClientLootSession session, string reason, TimeSpan elapsed)
        {
            if (session.staleRecoveryDeferred)
                return;

            session.staleRecoveryDeferred = true;
            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] stale recovery deferred reason=" + reason + " " +
                       "session=" + DescribeClientSession(session) + " " +
                       "elapsed=" + elapsed.TotalSeconds.ToString("0.0") + "s " +
                       "pending=" + s_clientQueue.Count + " " + BuildStateDebugSuffix());
        }

        /// <summary>
        /// One-line summary for logs; age is clamped at 0 in case the clock moves back.
        /// </summary>
        private static string DescribeClientSession(ClientLootSession session)
        {
            if (session == null)
                return "none";

            var age = Math.Max(0d, (DateTime.UtcNow - session.openedAt).TotalSeconds);
            return "battleId=" + session.battleId + " " +
                   "age=" + age.ToString("0.0") + "s " +
                   "partyOpened=" + session.partyScreenOpened + " " +
                   "partyReconciled=" + session.partyReconciled + " " +
                   "itemOpened=" + session.itemScreenOpened + " " +
                   "waiting=" + session.waitingForUi + " " +
                   "gold=" + session.goldGain + " " +
                   "items=" + session.itemCount + " members=" + session.memberCount + " " +
                   "prisoners=" + session.prisonerCount + " xp=" + session.xpTotal;
        }

        /// <summary>
        /// Game-state summary for logs; any failure yields a marker string, so logging never throws
        /// from here.
        /// </summary>
        private static string BuildStateDebugSuffix()
        {
            try
            {
                var manager = GameStateManager.Current;
                var active = manager?.ActiveState;
                var mapScreen = MapScreen.Instance;
                return "activeState=" + (active?.GetType().Name ?? "null") + " " +
                       "activeDisabled=" + (manager?.ActiveStateDisabledByUser.ToString() ?? "null") + " " +
                       "mission=" + (Mission.Current != null) + " " +
                       "encounter=" + (PlayerEncounter.Current != null) + " " +
                       "mapReady=" + (mapScreen?.IsReady ?? false) + " " +
                       "mapConversation=" + (active is MapState ms && ms.MapConversationActive);
            }
            catch (Exception ex)
            {
                return "stateDebugFailed=" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// An open party or inventory screen, a mission or an encounter blocks the next screen.
        /// Sessions of the pre-mission-result battle also need the map checks of
        /// TryGetClientMapAvailabilityReason.
        /// </summary>
        private static bool CanOpenLootScreensNow(ClientLootSession session, out string reason)
        {
            var state = GameStateManager.Current?.ActiveState;
            if (state is PartyState)
            {
                reason = "party-state-active";
                return false;
            }

            if (state is InventoryState)
            {
                reason = "inventory-state-active";
                return false;
            }

            if (Mission.Current != null)
            {
                reason = "mission-active";
                return false;
            }

            if (PlayerEncounter.Current != null)
            {
                reason = "encounter-active";
                return false;
            }

            if (session.requiresMapReady && !TryGetClientMapAvailabilityReason(out var mapReason))
            {
                reason = "pre-mission-result-map-not-ready " + mapReason;
                return false;
            }

            reason = "ready";
            return true;
        }

        /// <summary>
        /// True on the client when the packet's battle id equals the id recorded by
        /// RecordPreMissionResult, compared ordinally; a blank recorded id never matches.
        /// </summary>
        private static bool IsClientTerminalRewardReady(SpNativeBattle.BattleRewardPacket packet)
        {
            return CoopSession.IsClient &&
                   !string.IsNullOrWhiteSpace(s_preMissionResultBattleId) &&
                   string.Equals(
                       packet.BattleId ?? string.Empty,
                       s_preMissionResultBattleId,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks only at array lengths, so an array of zero-count entries still counts as having
        /// troop rewards.
        /// </summary>
        private static bool HasNoTroopRewards(SpNativeBattle.BattleRewardPacket packet)
        {
            return (packet.MemberRewards == null || packet.MemberRewards.Length == 0) &&
                   (packet.PrisonerRewards == null || packet.PrisonerRewards.Length == 0);
        }

        /// <summary>
        /// Clears only when battleId matches the recorded one, so finishing another battle's reward
        /// leaves the pre-mission-result wait in place.
        /// </summary>
        private static void ClearPreMissionResultTerminalState(string battleId)
        {
            if (string.IsNullOrWhiteSpace(s_preMissionResultBattleId) ||
                !string.Equals(battleId ?? string.Empty, s_preMissionResultBattleId, StringComparison.Ordinal))
            {
                return;
            }

            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] pre-mission result terminal state cleared battleId=" + s_preMissionResultBattleId);
            s_preMissionResultBattleId = string.Empty;
            s_preMissionResultTerminalUtc = DateTime.MinValue;
            s_preMissionResultMapReadyStableTicks = 0;
        }

        /// <summary>
        /// Returns true only when the campaign map state is active and enabled, no map conversation
        /// runs and the map screen reports ready. Otherwise it returns false with the first failing
        /// check as the reason.
        /// </summary>
        private static bool TryGetClientMapAvailabilityReason(out string reason)
        {
            var gsm = GameStateManager.Current;
            if (gsm == null)
            {
                reason = "no-game-state-manager";
                return false;
            }

            if (!(gsm.ActiveState is MapState mapState))
            {
                reason = "active-state=" + (gsm.ActiveState?.GetType().Name ?? "null");
                return false;
            }

            if (gsm.ActiveStateDisabledByUser)
            {
                reason = "active-state-disabled";
                return false;
            }

            if (mapState.MapConversationActive)
            {
                reason = "map-conversation-active";
                return false;
            }

            if (MapScreen.Instance?.IsReady != true)
            {
                reason = "map-screen-not-ready";
                return false;
            }

            reason = "ready";
            return true;
        }

        /// <summary>
        /// Client only; PlayerId 1 is the value HandleClientLootDone requires.
        /// </summary>
        private static void SendHostLootDone(string battleId)
        {
            if (!CoopSession.IsClient || CoopSession.Client == null)
                return;

            var packet = new SpNativeBattle.BattleLootDonePacket
            {
                BattleId = battleId ?? string.Empty,
                PlayerId = 1
            };
            CoopSession.Client.SendRaw(PacketSerializer.SerializeSpNativeBattleLootDone(packet));
            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] sent loot done battleId=" + packet.BattleId);
        }

        /// <summary>
        /// Starts the host loot pause for battleId, replacing any pause still tracked.
        /// SiegeSyncBehavior can skip the pause for a pending lords hall attacker victory, and a
        /// blank id starts nothing. The forced-release record is reset, so a late done for an older
        /// battle is no longer matched.
        /// </summary>
        private static void NotifyHostRewardSent(string battleId, bool waitForClient)
        {
            if (!CoopSession.IsHost || string.IsNullOrWhiteSpace(battleId))
                return;

            if (SiegeSyncBehavior.Instance?.ShouldBypassHostSpNativeLootPauseForPendingLordsHallAttackerVictory(battleId) == true)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] pause bypassed battleId=" + battleId + " " +
                           "waitForClient=" + waitForClient + " " +
                           "reason=pending-lords-hall-terminal-capture");
                return;
            }

            s_hostSession = new HostLootPause
            {
                battleId = battleId,
                hostDone = false,
                clientDone = !waitForClient,
                startedAt = DateTime.UtcNow
            };
            s_lastForcedReleaseBattleId = string.Empty;
            s_lastForcedReleaseUtc = DateTime.MinValue;
            s_lastForcedReleaseReason = string.Empty;
            CoopSubModule.SetPaused(true, "Loot", true);
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Game paused until both players finish looting",
                Colors.Yellow));
            DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] pause started battleId=" + battleId + " waitForClient=" + waitForClient);
        }

        /// <summary>
        /// Unpauses only when both flags are set, clearing the session first.
        /// </summary>
        private static void TryReleaseHostLootPause()
        {
            var session = s_hostSession;
            if (session == null || !session.hostDone || !session.clientDone)
                return;

            s_hostSession = null;
            CoopSubModule.SetPaused(false, "Loot", true);
            DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] pause released battleId=" + session.battleId);
        }

        /// <summary>
        /// Two limits apply: 90 s after the host finished while the client has not, and 3 minutes
        /// from the start in any case. Example: pause at t=0 and host done at t=20 s with no client
        /// done releases at t=110 s, while a host who stays in a screen is released at t=180 s.
        /// </summary>
        private static bool TryGetLootSessionTimeoutReason(HostLootPause session, out string reason)
        {
            var now = DateTime.UtcNow;
            if (session.hostDone &&
                !session.clientDone &&
                session.hostDoneAt != DateTime.MinValue &&
                now - session.hostDoneAt >= HostLootMissingClientDoneTimeout)
            {
                reason = "missing-client-done hostDoneFor=" + (now - session.hostDoneAt).TotalSeconds.ToString("0.0") + "s";
                return true;
            }

            if (now - session.startedAt >= HostLootHardTimeout)
            {
                reason = "hard-timeout elapsed=" + (now - session.startedAt).TotalSeconds.ToString("0.0") + "s";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Unpauses and records battle, time and reason, so HandleClientLootDone can recognise a
        /// late done within 5 minutes.
        /// </summary>
        private static void ForceReleaseHostLootSession(string reason)
        {
            var session = s_hostSession;
            if (session == null)
                return;

            s_hostSession = null;
            s_lastForcedReleaseBattleId = session.battleId ?? string.Empty;
            s_lastForcedReleaseUtc = DateTime.UtcNow;
            s_lastForcedReleaseReason = reason ?? string.Empty;
            CoopSubModule.SetPaused(false, "Loot", true);
            DiagnosticLog2.WriteLine("[HOST SPNATIVE LOOT] pause force released battleId=" + session.battleId + " " +
                       "reason=" + reason + " hostDone=" + session.hostDone + " clientDone=" + session.clientDone);
        }

        /// <summary>
        /// True whenever the host is not in a party or inventory screen, including when there is no
        /// state manager.
        /// </summary>
        private static bool IsSafeHostTerminalSurface()
        {
            var state = GameStateManager.Current?.ActiveState;
            return !(state is InventoryState) && !(state is PartyState);
        }

        /// <summary>
        /// Adds loot straight to the main party for screens that were never opened. Gold and XP
        /// were paid earlier and are not touched here. With no main party nothing is granted.
        /// </summary>
        private static void DirectGrantFallback(ClientLootSession session, string reason)
        {
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] direct fallback skipped battleId=" + session.battleId +
                           " reason=no-main-party");
                return;
            }

            var appliedItems = 0;
            var appliedMembers = 0;
            var appliedPrisoners = 0;

            // Items are added only when the item screen was never opened; an opened screen's items
            // are left to that screen.
            if (!session.itemScreenOpened && session.itemCount > 0)
            {
                appliedItems = AddItemRoster(mainParty.ItemRoster, session.itemRoster);
            }

            // Troops follow the same rule using the party screen flag; empty rosters add nothing.
            if (!session.partyScreenOpened)
            {
                appliedMembers = AddTroopRoster(mainParty.MemberRoster, session.memberRoster);
                appliedPrisoners = AddTroopRoster(mainParty.PrisonRoster, session.prisonerRoster);
            }

            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] direct fallback applied battleId=" + session.battleId + " " +
                       "reason=" + reason + " items=" + appliedItems + " members=" + appliedMembers +
                       " prisoners=" + appliedPrisoners);
        }

        /// <summary>
        /// Copies each element with its modifier and amount, and returns the number of units added.
        /// </summary>
        private static int AddItemRoster(ItemRoster target, ItemRoster source)
        {
            if (target == null || source == null)
                return 0;

            var count = 0;
            for (int index = 0; index < source.Count; index++)
            {
                var element = source.GetElementCopyAtIndex(index);
                if (element.EquipmentElement.Item != null && element.Amount > 0)
                {
                    target.AddToCounts(element.EquipmentElement, element.Amount);
                    count += element.Amount;
                }
            }

            return count;
        }

        /// <summary>
        /// Copies each troop with its wounded count and XP, and returns the men added, wounded
        /// included.
        /// </summary>
        private static int AddTroopRoster(TroopRoster target, TroopRoster source)
        {
            if (target == null || source == null)
                return 0;

            var count = 0;
            for (int index = 0; index < source.Count; index++)
            {
                var element = source.GetElementCopyAtIndex(index);
                if (element.Character != null && element.Number > 0)
                {
                    target.AddToCounts(element.Character, element.Number, false, element.WoundedNumber, element.Xp, true, -1);
                    count += element.Number;
                }
            }

            target.RemoveZeroCounts();
            return count;
        }

        /// <summary>
        /// Runs once per session when the party loot screen closes. On confirm, TroopChoiceBuilder
        /// reports the missing troops from the pre-open counts, the right-hand rosters at close,
        /// the live rosters and the offer, and those troops are added to the main party. On cancel
        /// nothing is added. The chosen totals are computed only for the log.
        /// </summary>
        private static void ReconcilePartyLootWithClientDisposition(
            ClientLootSession session,
            TroopRoster rightMembersOnClose,
            TroopRoster rightPrisonersOnClose,
            bool fromCancel)
        {
            if (session.partyReconciled)
                return;

            // Set before any early return, so a missing main party or a cancel still ends
            // reconciliation for this session.
            session.partyReconciled = true;

            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] party loot reconcile skipped battleId=" + session.battleId +
                           " reason=no-main-party");
                return;
            }

            var liveMembersOnClose = BuildTroopCountMap(mainParty.MemberRoster);
            var livePrisonersOnClose = BuildTroopCountMap(mainParty.PrisonRoster);
            var rightMembersOnCloseMap = BuildTroopCountMap(rightMembersOnClose);
            var rightPrisonersOnCloseMap = BuildTroopCountMap(rightPrisonersOnClose);

            var chosenMembers = CountOpenerSideTotal(
                session.preMemberCounts,
                rightMembersOnCloseMap,
                session.chosenMemberCounts);
            var chosenPrisoners = CountOpenerSideTotal(
                session.prePrisonerCounts,
                rightPrisonersOnCloseMap,
                session.chosenPrisonerCounts);

            if (fromCancel)
            {
                DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] party loot reconcile skipped battleId=" + session.battleId +
                           " reason=cancel chosenMembers=" + chosenMembers +
                           " chosenPrisoners=" + chosenPrisoners +
                           " liveMembers=" + Sum(liveMembersOnClose) +
                           " livePrisoners=" + Sum(livePrisonersOnClose));
                return;
            }

            var missingMembers = TroopChoiceBuilder.BuildMissingChoices(
                session.preMemberCounts,
                rightMembersOnCloseMap,
                liveMembersOnClose,
                session.chosenMemberCounts);
            var missingPrisoners = TroopChoiceBuilder.BuildMissingChoices(
                session.prePrisonerCounts,
                rightPrisonersOnCloseMap,
                livePrisonersOnClose,
                session.chosenPrisonerCounts);

            var appliedMembers = AddTroopChoices(mainParty.MemberRoster, missingMembers);
            var appliedPrisoners = AddTroopChoices(mainParty.PrisonRoster, missingPrisoners);

            DiagnosticLog2.WriteLine("[CLIENT SPNATIVE REWARD] party loot reconciled battleId=" + session.battleId + " " +
                       "chosenMembers=" + chosenMembers + " chosenPrisoners=" + chosenPrisoners + " " +
                       "missingMembers=" + appliedMembers + " missingPrisoners=" + appliedPrisoners + " " +
                       "rightMembers=" + Sum(rightMembersOnCloseMap) + " rightPrisoners=" + Sum(rightPrisonersOnCloseMap) + " " +
                       "liveMembersBefore=" + Sum(liveMembersOnClose) + " livePrisonersBefore=" + Sum(livePrisonersOnClose) + " " +
                       "liveMembersAfter=" + (mainParty.MemberRoster?.TotalManCount ?? -1) + " " +
                       "livePrisonersAfter=" + (mainParty.PrisonRoster?.TotalManCount ?? -1));
        }

        /// <summary>
        /// Adds each choice as non-hero troops with its wounded count; unknown ids, heroes and
        /// non-positive counts are skipped.
        /// </summary>
        private static int AddTroopChoices(TroopRoster target, List<TroopChoice> choices)
        {
            if (target == null || choices == null || choices.Count == 0)
                return 0;

            var added = 0;
            foreach (var choice in choices)
            {
                if (choice.Count() <= 0 || string.IsNullOrWhiteSpace(choice.TroopId()))
                    continue;

                var troop = MBObjectManager.Instance.GetObject<CharacterObject>(choice.TroopId());
                if (troop == null || troop.IsHero)
                    continue;

                target.AddToCounts(
                    troop,
                    choice.Count(),
                    false,
                    choice.WoundedCount(),
                    0,
                    true,
                    -1);
                added += choice.Count();
            }

            target.RemoveZeroCounts();
            return added;
        }

        /// <summary>
        /// Maps string id to healthy and wounded counts for non-hero troops with men; a null roster
        /// gives an empty map. Example: 10 men with 3 wounded become 7 healthy and 3 wounded.
        /// </summary>
        private static Dictionary<string, TroopHeadCount> BuildTroopCountMap(TroopRoster roster)
        {
            var result = new Dictionary<string, TroopHeadCount>(StringComparer.Ordinal);
            if (roster == null)
                return result;

            for (int index = 0; index < roster.Count; index++)
            {
                var element = roster.GetElementCopyAtIndex(index);
                var troop = element.Character;
                if (troop != null && !troop.IsHero)
                {
                    var stringId = troop.StringId ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(stringId) && element.Number > 0)
                    {
                        result[stringId] = new TroopHeadCount(
                            Math.Max(0, element.Number - element.WoundedNumber),
                            Math.Max(0, element.WoundedNumber));
                    }
                }
            }

            return result;
        }

        private static int Sum(Dictionary<string, TroopHeadCount> counts)
        {
            if (counts == null)
                return 0;

            var sum = 0;
            foreach (var count in counts.Values)
                sum += count.Total();
            return sum;
        }

        /// <summary>
        /// Calls BuildMissingChoices with an empty live map and sums the counts it returns; the
        /// result only feeds log lines.
        /// </summary>
        private static int CountOpenerSideTotal(
            Dictionary<string, TroopHeadCount> preOpen,
            Dictionary<string, TroopHeadCount> rightOnClose,
            Dictionary<string, TroopHeadCount> offer)
        {
            var choices = TroopChoiceBuilder.BuildMissingChoices(
                preOpen,
                rightOnClose,
                new Dictionary<string, TroopHeadCount>(StringComparer.Ordinal),
                offer);
            var total = 0;
            foreach (var choice in choices)
                total += choice.Count();
            return total;
        }

        /// <summary>
        /// Clearing MapEventSide takes the party off its battle side; returns false when it had
        /// none or the setter throws.
        /// </summary>
        private static bool RemoveGhostFromRewardDistribution(MapEvent mapEvent, PartyBase party)
        {
            try
            {
                if (party.MapEventSide == null)
                    return false;

                party.MapEventSide = null;
                var partyName = party.MobileParty?.StringId ?? party.LeaderHero?.StringId ?? "(unknown)";
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] removed ghost from vanilla reward distribution party=" + partyName);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] ghost reward removal failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Heroes are included in the troop counts here; gold is the leader hero's, or 0 when there
        /// is none.
        /// </summary>
        private static PartyRewardBaseline SnapshotParty(MobileParty party)
        {
            return new PartyRewardBaseline
            {
                gold = party.LeaderHero?.Gold ?? 0,
                memberCounts = BuildTroopCounts(party.MemberRoster, true),
                prisonerCounts = BuildTroopCounts(party.PrisonRoster, true),
                xpByTroop = BuildXpMap(party.MemberRoster),
                itemCounts = BuildItemCounts(party.ItemRoster)
            };
        }

        /// <summary>
        /// Copies are taken so that SendHostReward reads the rosters as they were at snapshot time,
        /// not what later battle processing leaves. Plundered gold is estimated now from the same
        /// party state.
        /// </summary>
        private static List<DefeatedPartyEntry> SnapshotDefeatedParties(MapEvent mapEvent)
        {
            var result = new List<DefeatedPartyEntry>();
            var defeatedSide = mapEvent.GetMapEventSide(mapEvent.DefeatedSide);
            if (defeatedSide?.Parties == null)
                return result;

            foreach (var participant in defeatedSide.Parties)
            {
                if (participant == null || participant.Party == null)
                    continue;

                var party = participant.Party;
                result.Add(new DefeatedPartyEntry
                {
                    party = party,
                    members = CopyTroopRoster(party.MemberRoster),
                    prisoners = CopyTroopRoster(party.PrisonRoster),
                    items = CopyItemRoster(party.ItemRoster),
                    died = CopyTroopRoster(participant.DiedInBattle),
                    wounded = CopyTroopRoster(participant.WoundedInBattle),
                    plunderedGold = EstimatePlunderedGold(party)
                });
            }

            return result;
        }

        /// <summary>
        /// Log helper: total man count over the selected roster of each entry, skipping null
        /// rosters.
        /// </summary>
        private static int SumTroops(IEnumerable<DefeatedPartyEntry> entries, Func<DefeatedPartyEntry, TroopRoster> selector)
        {
            var sum = 0;
            if (entries == null || selector == null)
                return sum;

            foreach (var entry in entries)
            {
                var roster = selector(entry);
                if (roster != null)
                    sum += roster.TotalManCount;
            }

            return sum;
        }

        /// <summary>
        /// Log helper: total item units over the selected rosters, counting negative amounts as 0.
        /// </summary>
        private static int SumItems(IEnumerable<DefeatedPartyEntry> entries, Func<DefeatedPartyEntry, ItemRoster> selector)
        {
            var sum = 0;
            if (entries == null || selector == null)
                return sum;

            foreach (var entry in entries)
            {
                var roster = selector(entry);
                if (roster == null)
                    continue;

                for (int index = 0; index < roster.Count; index++)
                    sum += Math.Max(0, roster.GetElementCopyAtIndex(index).Amount);
            }

            return sum;
        }

        /// <summary>
        /// Keys by troop string id; blank ids are dropped and a repeated id keeps the last element.
        /// </summary>
        private static Dictionary<string, TroopCount> BuildTroopCounts(TroopRoster roster, bool includeHeroes)
        {
            var result = new Dictionary<string, TroopCount>(StringComparer.Ordinal);
            if (roster == null)
                return result;

            for (int index = 0; index < roster.Count; index++)
            {
                var element = roster.GetElementCopyAtIndex(index);
                var troop = element.Character;
                if (troop == null)
                    continue;

                if (!includeHeroes && troop.IsHero)
                    continue;

                var stringId = troop.StringId ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(stringId))
                {
                    result[stringId] = new TroopCount(
                        Math.Max(0, element.Number - element.WoundedNumber),
                        Math.Max(0, element.WoundedNumber),
                        troop.IsHero);
                }
            }

            return result;
        }

        /// <summary>
        /// XP per non-hero troop, clamped at 0.
        /// </summary>
        private static Dictionary<string, int> BuildXpMap(TroopRoster roster)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (roster == null)
                return result;

            for (int index = 0; index < roster.Count; index++)
            {
                var element = roster.GetElementCopyAtIndex(index);
                var troop = element.Character;
                if (troop != null && !troop.IsHero)
                {
                    var stringId = troop.StringId ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(stringId))
                        result[stringId] = Math.Max(0, element.Xp);
                }
            }

            return result;
        }

        /// <summary>
        /// Amount per item and modifier; a repeated key keeps the last amount rather than summing.
        /// </summary>
        private static Dictionary<ItemKey, int> BuildItemCounts(ItemRoster roster)
        {
            var result = new Dictionary<ItemKey, int>();
            if (roster == null)
                return result;

            for (int index = 0; index < roster.Count; index++)
            {
                var element = roster.GetElementCopyAtIndex(index);
                var item = element.EquipmentElement.Item;
                if (item == null || element.Amount <= 0)
                    continue;

                var key = new ItemKey(item.StringId ?? string.Empty, element.EquipmentElement.ItemModifier?.StringId ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(key.itemId))
                    result[key] = element.Amount;
            }

            return result;
        }

        /// <summary>
        /// Share of clientParty's men among the distinct non-empty parties, clamped to 0..1. It is
        /// 0 when the client party has no men or is missing from the list, and a duplicate
        /// reference counts once.
        /// </summary>
        private static float CalculatePartyShare(List<PartyBase> parties, PartyBase clientParty, out int clientSize, out int winnerSize)
        {
            clientSize = 0;
            winnerSize = 0;
            if (parties == null || clientParty == null)
                return 0f;

            var seen = new HashSet<PartyBase>();
            foreach (var party in parties)
            {
                if (party == null || !seen.Add(party))
                    continue;

                var size = Math.Max(0, party.MemberRoster?.TotalManCount ?? 0);
                if (size <= 0)
                    continue;

                winnerSize += size;
                if (ReferenceEquals(party, clientParty))
                    clientSize += size;
            }

            if (clientSize <= 0 || winnerSize <= 0)
                return 0f;

            return Math.Min(1f, Math.Max(0f, (float)clientSize / winnerSize));
        }

        /// <summary>
        /// Example: plundered estimates of 500 and 300 at share 0.4 give round(800 * 0.4) = 320;
        /// negative estimates count as 0.
        /// </summary>
        private static int CalculateScaledGold(List<DefeatedPartyEntry> defeated, float share)
        {
            return ScaleCount(defeated.Sum(entry => Math.Max(0, entry.plunderedGold)), share);
        }

        /// <summary>
        /// Each wounded non-hero member of a defeated party is one prisoner candidate; healthy
        /// members never become prisoners here.
        /// </summary>
        private static List<SpNativeBattle.BattleRewardTroopEntry> BuildPrisonerRewards(List<DefeatedPartyEntry> defeated, float share, string battleId)
        {
            var candidates = new List<TroopCandidate>();
            foreach (var entry in defeated)
            {
                for (int index = 0; index < entry.members.Count; index++)
                {
                    var element = entry.members.GetElementCopyAtIndex(index);
                    var troop = element.Character;
                    if (troop == null || troop.IsHero || element.WoundedNumber <= 0)
                        continue;

                    for (int copy = 0; copy < element.WoundedNumber; copy++)
                        candidates.Add(new TroopCandidate(troop.StringId, true, candidates.Count));
                }
            }

            return SelectTroopRewards(candidates, share, battleId, "prisoner");
        }

        /// <summary>
        /// Each non-hero prisoner held by a defeated party is one candidate for a healthy member.
        /// </summary>
        private static List<SpNativeBattle.BattleRewardTroopEntry> BuildMemberRewards(List<DefeatedPartyEntry> defeated, float share, string battleId)
        {
            var candidates = new List<TroopCandidate>();
            foreach (var entry in defeated)
            {
                for (int index = 0; index < entry.prisoners.Count; index++)
                {
                    var element = entry.prisoners.GetElementCopyAtIndex(index);
                    var troop = element.Character;
                    if (troop == null || troop.IsHero || element.Number <= 0)
                        continue;

                    for (int copy = 0; copy < element.Number; copy++)
                        candidates.Add(new TroopCandidate(troop.StringId, false, candidates.Count));
                }
            }

            return SelectTroopRewards(candidates, share, battleId, "member");
        }

        /// <summary>
        /// Pool of single units: inventory items of defeated non-settlement parties, without
        /// non-merchandise, quest or banner items, plus one loot roll per died or wounded casualty.
        /// The pool is sorted by a hash seeded with the battle id and its first share is taken, so
        /// the same battle always yields the same selection. Example: 12 candidates at share 0.4
        /// give round(4.8) = 5 units.
        /// </summary>
        private static List<SpNativeBattle.BattleRewardItemEntry> BuildItemRewardPool(
            List<DefeatedPartyEntry> defeated,
            float share,
            string battleId,
            Hero clientLeader)
        {
            var candidates = new List<ItemCandidate>();
            var inventoryCandidates = 0;
            var casualtyCandidates = 0;
            foreach (var entry in defeated)
            {
                // Settlement parties add casualty loot but not their item roster.
                if (!entry.party.IsSettlement && entry.items.Count > 0)
                {
                    for (int index = 0; index < entry.items.Count; index++)
                    {
                        var element = entry.items.GetElementCopyAtIndex(index);
                        var item = element.EquipmentElement.Item;
                        if (item == null || element.Amount <= 0 || item.NotMerchandise)
                            continue;

                        if (element.EquipmentElement.IsQuestItem || item.IsBannerItem)
                            continue;

                        for (int copy = 0; copy < element.Amount; copy++)
                        {
                            candidates.Add(new ItemCandidate(
                                item.StringId,
                                element.EquipmentElement.ItemModifier?.StringId ?? string.Empty,
                                candidates.Count));
                            inventoryCandidates++;
                        }
                    }
                }

                casualtyCandidates += AddCasualtyLootCandidates(candidates, entry.died, clientLeader);
                casualtyCandidates += AddCasualtyLootCandidates(candidates, entry.wounded, clientLeader);
            }

            var selected = ScaleCount(candidates.Count, share);
            candidates.Sort((left, right) => CompareItems(left, right, battleId));
            var result = new List<SpNativeBattle.BattleRewardItemEntry>();
            for (int index = 0; index < selected; index++)
                AddItemEntry(result, candidates[index].itemId, candidates[index].modifierId, 1);

            DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] party-size item pool battleId=" + battleId + " " +
                       "inventoryCandidates=" + inventoryCandidates + " casualtyCandidates=" + casualtyCandidates + " " +
                       "totalCandidates=" + candidates.Count + " selected=" + selected);
            return result;
        }

        /// <summary>
        /// One roll per casualty man; a roll that yields no item adds nothing, and without a leader
        /// hero no rolls are made.
        /// </summary>
        private static int AddCasualtyLootCandidates(List<ItemCandidate> candidates, TroopRoster casualties, Hero clientLeader)
        {
            if (candidates == null || casualties == null || clientLeader == null)
                return 0;

            var added = 0;
            for (int index = 0; index < casualties.Count; index++)
            {
                var element = casualties.GetElementCopyAtIndex(index);
                var troop = element.Character;
                if (troop == null || troop.IsHero || element.Number <= 0)
                    continue;

                for (int copy = 0; copy < element.Number; copy++)
                {
                    if (TryGetCasualtyLoot(clientLeader, troop, out var loot))
                    {
                        candidates.Add(new ItemCandidate(loot.Item.StringId, loot.ItemModifier?.StringId ?? string.Empty, candidates.Count));
                        added++;
                    }
                }
            }

            return added;
        }

        /// <summary>
        /// Asks BattleRewardModel for the expected loot value for this leader and troop, where a
        /// value within 1e-5 of 0 means no loot. The rolled item is rejected if it is not
        /// merchandise, is a quest item or a banner, or has a blank id. Any exception counts as no
        /// loot.
        /// </summary>
        private static bool TryGetCasualtyLoot(Hero leader, CharacterObject troop, out EquipmentElement loot)
        {
            loot = default(EquipmentElement);
            try
            {
                var expectedValue = Campaign.Current.Models.BattleRewardModel.GetExpectedLootedItemValueFromCasualty(leader, troop);
                if (MBMath.ApproximatelyEqualsTo(expectedValue, 0f, 1e-05f))
                    return false;

                loot = Campaign.Current.Models.BattleRewardModel.GetLootedItemFromTroop(troop, expectedValue);
                var item = loot.Item;
                if (item == null)
                    return false;

                return !item.NotMerchandise && !loot.IsQuestItem && !item.IsBannerItem && !string.IsNullOrWhiteSpace(item.StringId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] casualty loot candidate failed troop=" + (troop?.StringId ?? "(none)") + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the first share of candidates in hash order and merges them by troop id; prisoners
        /// become wounded counts and members healthy counts.
        /// </summary>
        private static List<SpNativeBattle.BattleRewardTroopEntry> SelectTroopRewards(
            List<TroopCandidate> candidates,
            float share,
            string battleId,
            string lootKind)
        {
            var selected = ScaleCount(candidates.Count, share);
            candidates.Sort((left, right) => CompareTroops(left, right, battleId, lootKind));
            var result = new List<SpNativeBattle.BattleRewardTroopEntry>();
            for (int index = 0; index < selected; index++)
            {
                var candidate = candidates[index];
                AddTroopEntry(result, candidate.troopId, candidate.isPrisoner ? 0 : 1, candidate.isPrisoner ? 1 : 0);
            }

            return result;
        }

        /// <summary>
        /// Rounds count * share half away from zero and keeps the result within 0..count. Examples:
        /// 7 at 0.5 gives 4, 3 at 0.1 gives 0, and any share of 1 or more returns count.
        /// </summary>
        private static int ScaleCount(int count, float share)
        {
            if (count <= 0 || share <= 0f)
                return 0;

            if (share >= 1f)
                return count;

            // count * share is computed in float before the double rounding.
            var scaled = (int)Math.Round((double)(count * share), MidpointRounding.AwayFromZero);
            return Math.Min(count, Math.Max(0, scaled));
        }

        /// <summary>
        /// Orders by the battle-seeded hash, then item id, modifier and insertion order, so the
        /// sort is total and repeatable.
        /// </summary>
        private static int CompareItems(ItemCandidate left, ItemCandidate right, string battleId)
        {
            var result = BuildSortHash(battleId, "item", left.itemId, left.modifierId, left.order)
                .CompareTo(BuildSortHash(battleId, "item", right.itemId, right.modifierId, right.order));
            if (result != 0)
                return result;

            result = string.CompareOrdinal(left.itemId, right.itemId);
            if (result != 0)
                return result;

            result = string.CompareOrdinal(left.modifierId, right.modifierId);
            if (result != 0)
                return result;

            return left.order.CompareTo(right.order);
        }

        /// <summary>
        /// Same ordering for troops; the w and h variants keep the prisoner and member hashes of
        /// one troop apart.
        /// </summary>
        private static int CompareTroops(TroopCandidate left, TroopCandidate right, string battleId, string lootKind)
        {
            var result = BuildSortHash(battleId, lootKind, left.troopId, left.isPrisoner ? "w" : "h", left.order)
                .CompareTo(BuildSortHash(battleId, lootKind, right.troopId, right.isPrisoner ? "w" : "h", right.order));
            if (result != 0)
                return result;

            result = string.CompareOrdinal(left.troopId, right.troopId);
            if (result != 0)
                return result;

            result = left.isPrisoner.CompareTo(right.isPrisoner);
            if (result != 0)
                return result;

            return left.order.CompareTo(right.order);
        }

        /// <summary>
        /// 32-bit FNV-1a over battle id, kind, id, variant and order joined by '|', so any change
        /// in battle id reshuffles the whole order.
        /// </summary>
        private static uint BuildSortHash(string battleId, string kind, string id, string variant, int order)
        {
            uint hash = 2166136261u;
            AppendHash(ref hash, battleId);
            AppendHash(ref hash, "|");
            AppendHash(ref hash, kind);
            AppendHash(ref hash, "|");
            AppendHash(ref hash, id);
            AppendHash(ref hash, "|");
            AppendHash(ref hash, variant);
            AppendHash(ref hash, "|");
            AppendHash(ref hash, order.ToString());
            return hash;
        }

        /// <summary>
        /// Hashes UTF-16 code units, not bytes, XORing each in and multiplying by the FNV prime;
        /// uint overflow wraps under the default unchecked arithmetic. A null value hashes like an
        /// empty one.
        /// </summary>
        private static void AppendHash(ref uint hash, string value)
        {
            if (value == null)
                value = string.Empty;

            for (int index = 0; index < value.Length; index++)
            {
                hash ^= value[index];
                hash *= 16777619u;
            }
        }

        /// <summary>
        /// Merges into an existing entry with the same troop id by linear scan, clamping each count
        /// to the ushort range; entries with no id or no men are ignored. Entries are structs, so
        /// the changed copy is written back into the list.
        /// </summary>
        private static void AddTroopEntry(List<SpNativeBattle.BattleRewardTroopEntry> entries, string troopId, int healthy, int wounded)
        {
            if (string.IsNullOrWhiteSpace(troopId) || (healthy <= 0 && wounded <= 0))
                return;

            for (int index = 0; index < entries.Count; index++)
            {
                if (string.Equals(entries[index].TroopStringId, troopId, StringComparison.Ordinal))
                {
                    var existing = entries[index];
                    existing.HealthyCount = ClampUShort(existing.HealthyCount + healthy);
                    existing.WoundedCount = ClampUShort(existing.WoundedCount + wounded);
                    entries[index] = existing;
                    return;
                }
            }

            entries.Add(new SpNativeBattle.BattleRewardTroopEntry
            {
                TroopStringId = troopId,
                HealthyCount = ClampUShort(healthy),
                WoundedCount = ClampUShort(wounded)
            });
        }

        /// <summary>
        /// Same merge keyed by item id and modifier id, where a null modifier matches an empty one.
        /// </summary>
        private static void AddItemEntry(List<SpNativeBattle.BattleRewardItemEntry> entries, string itemId, string modifierId, int count)
        {
            if (string.IsNullOrWhiteSpace(itemId) || count <= 0)
                return;

            for (int index = 0; index < entries.Count; index++)
            {
                if (string.Equals(entries[index].ItemStringId, itemId, StringComparison.Ordinal) &&
                    string.Equals(entries[index].ItemModifierId ?? string.Empty, modifierId ?? string.Empty, StringComparison.Ordinal))
                {
                    var existing = entries[index];
                    existing.Count = ClampUShort(existing.Count + count);
                    entries[index] = existing;
                    return;
                }
            }

            entries.Add(new SpNativeBattle.BattleRewardItemEntry
            {
                ItemStringId = itemId,
                ItemModifierId = modifierId ?? string.Empty,
                Count = ClampUShort(count)
            });
        }

        /// <summary>
        /// Example: 70000 becomes 65535 and -3 becomes 0.
        /// </summary>
        private static ushort ClampUShort(int value)
        {
            return (ushort)Math.Max(0, Math.Min(65535, value));
        }

        /// <summary>
        /// True when this very party instance is among the side's parties; BattleSideEnum.None
        /// never matches.
        /// </summary>
        private static bool IsGhostBattleSide(MapEvent mapEvent, PartyBase party, BattleSideEnum side)
        {
            if (mapEvent == null || party == null || side == BattleSideEnum.None)
                return false;

            var mapEventSide = mapEvent.GetMapEventSide(side);
            if (mapEventSide?.Parties == null)
                return false;

            foreach (var participant in mapEventSide.Parties)
            {
                if (ReferenceEquals(participant?.Party, party))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Linear search over all campaign mobile parties by exact string id.
        /// </summary>
        private static MobileParty ResolveGhostParty(string partyId)
        {
            if (string.IsNullOrWhiteSpace(partyId))
                return null;

            var campaign = Campaign.Current;
            if (campaign == null)
                return null;

            return campaign.MobileParties.FirstOrDefault(party => party.StringId == partyId);
        }

        /// <summary>
        /// Copies every character, heroes included, with count, wounded count and XP into a
        /// detached roster.
        /// </summary>
        private static TroopRoster CopyTroopRoster(TroopRoster source)
        {
            var copy = TroopRoster.CreateDummyTroopRoster();
            if (source == null)
                return copy;

            for (int index = 0; index < source.Count; index++)
            {
                var element = source.GetElementCopyAtIndex(index);
                if (element.Character != null)
                    copy.AddToCounts(element.Character, element.Number, false, element.WoundedNumber, element.Xp, true, -1);
            }

            return copy;
        }

        /// <summary>
        /// Copies positive amounts of real items into a detached roster.
        /// </summary>
        private static ItemRoster CopyItemRoster(ItemRoster source)
        {
            var copy = new ItemRoster();
            if (source == null)
                return copy;

            for (int index = 0; index < source.Count; index++)
            {
                var element = source.GetElementCopyAtIndex(index);
                if (element.EquipmentElement.Item != null && element.Amount > 0)
                    copy.AddToCounts(element.EquipmentElement, element.Amount);
            }

            return copy;
        }

        /// <summary>
        /// Returns BattleRewardModel's plundered gold for the party, or 0 if that call throws.
        /// </summary>
        private static int EstimatePlunderedGold(PartyBase party)
        {
            try
            {
                return Campaign.Current.Models.BattleRewardModel.CalculatePlunderedGoldAmountFromDefeatedParty(party);
            }
            catch (Exception ex)
            {
                var partyName = party?.MobileParty?.StringId ?? party?.Settlement?.StringId ?? "(unknown)";
                DiagnosticLog2.WriteLine("[HOST SPNATIVE REWARD] plundered gold estimate failed party=" + partyName + " ex=" + ex.Message);
                return 0;
            }
        }
    }
}
