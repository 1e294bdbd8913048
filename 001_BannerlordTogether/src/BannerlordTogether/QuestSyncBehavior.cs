/*
 * Keeps quest availability consistent between the co-op host and client. The host broadcasts the
 * notables whose issues are still offered: on a 10-campaign-hour timer, on issue events and on
 * settlement entry. The client reports the notables whose issues it holds as ongoing quests. Each
 * side rebuilds _suppressedNotableIds from the other side's reports. The host fills it with
 * client-active ids; the client fills it with ids the host stopped advertising, tracked through
 * _hostConsumedIds and _lastHostSnapshot. The host also records the client's giver ids with issue
 * type names in saved data, which TryRestoreClientQuests parses on a client to restart matching
 * quests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether
{
    public class QuestSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Assigned in the constructor, so the static SuppressedNotableIds can reach this instance
        /// as soon as it is built.
        /// </summary>
        public static QuestSyncBehavior Instance { get; private set; }

        /// <summary>
        /// Measured in campaign hours, not real time.
        /// </summary>
        private const double BroadcastIntervalHours = 10.0;
        /// <summary>
        /// Starting at double.MinValue makes the first ready tick's difference far above 10, so the
        /// first tick always broadcasts.
        /// </summary>
        private double _lastBroadcastHours = double.MinValue;
        private double _lastClientBroadcastHours = double.MinValue;

        /// <summary>
        /// On the host this holds the notables whose quests the client has active; on the client it
        /// holds the notables the host has consumed. Either way, those ids are left out of or
        /// hidden from the offer.
        /// </summary>
        private readonly HashSet<string> _suppressedNotableIds = new HashSet<string>();

        /// <summary>
        /// When no instance exists, callers get a shared empty set instead of null.
        /// </summary>
        internal static HashSet<string> SuppressedNotableIds => Instance?._suppressedNotableIds ?? _emptyFallback;

        /// <summary>
        /// Client side: notables whose issues the host no longer offers. This set outlives
        /// individual snapshots.
        /// </summary>
        private readonly HashSet<string> _hostConsumedIds = new HashSet<string>();
        /// <summary>
        /// Client side: the host's previous advertised set, kept so consecutive snapshots can be
        /// diffed.
        /// </summary>
        private readonly HashSet<string> _lastHostSnapshot = new HashSet<string>();
        /// <summary>
        /// Holds comma-separated "heroId:IssueTypeName" entries and is saved under the
        /// bt_client_quest_giver_data key.
        /// </summary>
        private string _clientQuestGiverData = "";
        private bool _hasReceivedFirstSnapshot;

        public QuestSyncBehavior()
        {
            Instance = this;
        }

        /// <summary>
        /// The role is read once here, so the host gets the new-issue and issue-update listeners
        /// and the client gets only its own issue-update listener.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
            CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered);

            if (CoopSession.IsHost)
            {
                CampaignEvents.OnNewIssueCreatedEvent.AddNonSerializedListener(this, OnNewIssueCreated);
                CampaignEvents.OnIssueUpdatedEvent.AddNonSerializedListener(this, OnIssueUpdated);
            }

            if (CoopSession.IsClient)
            {
                CampaignEvents.OnIssueUpdatedEvent.AddNonSerializedListener(this, OnIssueUpdatedClient);
            }
        }

        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("bt_client_quest_giver_data", ref _clientQuestGiverData);
        }

        /// <summary>
        /// The host and client keep separate timers. For example, a broadcast at hour 100 means
        /// nothing is sent at 109.9 and the next one goes out at 110.
        /// </summary>
        private void OnTick(float dt)
        {
            if (!CoopSession.IsSessionReady) return;

            var currentHours = CampaignTime.Now.ToHours;

            if (CoopSession.IsHost && CoopSession.Server != null)
            {
                if (currentHours - _lastBroadcastHours >= BroadcastIntervalHours)
                {
                    _lastBroadcastHours = currentHours;
                    BroadcastFullSnapshot();
                }
            }

            if (CoopSession.IsClient && CoopSession.Client != null)
            {
                if (currentHours - _lastClientBroadcastHours >= BroadcastIntervalHours)
                {
                    _lastClientBroadcastHours = currentHours;
                    SendClientQuestSnapshot();
                }
            }
        }

        private void OnNewIssueCreated(IssueBase issue)
        {
            if (!CoopSession.IsHost) return;
            BroadcastFullSnapshot();
        }

        /// <summary>
        /// When the host's own hero solves an issue, the owner's id goes out as a conflict before
        /// the refreshed snapshot, so the client suppresses it immediately.
        /// </summary>
        private void OnIssueUpdated(IssueBase issue, IssueBase.IssueUpdateDetails details, Hero solver)
        {
            if (!CoopSession.IsHost) return;

            if (solver != null && solver == Hero.MainHero && issue.IssueOwner != null)
            {
                var conflict = new QuestConflictPacket { NotableHeroId = issue.IssueOwner.StringId };
                CoopSession.Server?.BroadcastRawReliable(PacketSerializer.SerializeQuestConflict(conflict));
            }

            BroadcastFullSnapshot();
        }

        private void OnIssueUpdatedClient(IssueBase issue, IssueBase.IssueUpdateDetails details, Hero solver)
        {
            if (!CoopSession.IsClient || CoopSession.Client == null) return;
            if (solver == null || solver != Hero.MainHero) return;
            SendClientQuestSnapshot();
        }

        /// <summary>
        /// Only the local main party triggers this. A client asks the host for availability, and
        /// HandleQuestRequest answers with a full broadcast; the client also reports its own active
        /// quests.
        /// </summary>
        private void OnSettlementEntered(MobileParty party, Settlement settlement, Hero hero)
        {
            if (party != MobileParty.MainParty) return;
            if (CoopSession.IsHost)
            {
                BroadcastFullSnapshot();
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(PacketSerializer.SerializeQuestAvailabilityRequest(settlement.StringId));
                SendClientQuestSnapshot();
            }
        }

        /// <summary>
        /// Advertises the issue owners whose issue is not a caravan issue, is offered but not yet
        /// taken as a quest, still passes its stay-alive conditions, and is not suppressed by the
        /// client's active quests.
        /// </summary>
        private void BroadcastFullSnapshot()
        {
            if (Campaign.Current?.IssueManager == null || CoopSession.Server == null) return;

            var ids = new List<string>();
            foreach (var kvp in Campaign.Current.IssueManager.Issues)
            {
                if (kvp.Value == null) continue;
                if (CaravanIssueMatcher.IsCaravanIssue(kvp.Value)) continue;
                if (kvp.Value.IsOngoingWithoutQuest && kvp.Value.IssueStayAliveConditions() && !_suppressedNotableIds.Contains(kvp.Key.StringId))
                    ids.Add(kvp.Key.StringId);
            }

            var packet = new QuestAvailabilitySnapshot { AvailableNotableIds = ids.ToArray() };
            CoopSession.Server.BroadcastRawReliable(PacketSerializer.SerializeQuestAvailabilitySnapshot(packet));
        }

        /// <summary>
        /// Reports every issue owner whose quest is ongoing. It reuses the snapshot packet type
        /// with a separate serializer, so the host reads it as client-active ids.
        /// </summary>
        private void SendClientQuestSnapshot()
        {
            if (Campaign.Current?.IssueManager == null || CoopSession.Client == null)
                return;

            var ids = new List<string>();
            foreach (var kvp in Campaign.Current.IssueManager.Issues)
            {
                if (kvp.Value?.IssueQuest == null) continue;
                if (kvp.Value.IssueQuest.IsOngoing)
                    ids.Add(kvp.Key.StringId);
            }

            var packet = new QuestAvailabilitySnapshot { AvailableNotableIds = ids.ToArray() };
            CoopSession.Client.SendRaw(PacketSerializer.SerializeClientActiveQuestSnapshot(packet));
        }

        // ── PUBLIC API ──

        public void SendFullSync()
        {
            if (CoopSession.IsHost)
            {
                BroadcastFullSnapshot();
            }
        }

        /// <summary>
        /// Applies the same filter as BroadcastFullSnapshot but sends to a single peer through the
        /// battle-gate bypass, and logs whether the send succeeded.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            if (!CoopSession.IsHost ||
                Campaign.Current?.IssueManager == null ||
                CoopSession.Server == null)
            {
                return;
            }

            var ids = new List<string>();
            foreach (var kvp in Campaign.Current.IssueManager.Issues)
            {
                if (kvp.Value == null)
                    continue;
                if (CaravanIssueMatcher.IsCaravanIssue(kvp.Value))
                    continue;
                if (kvp.Value.IsOngoingWithoutQuest &&
                    kvp.Value.IssueStayAliveConditions() &&
                    !_suppressedNotableIds.Contains(kvp.Key.StringId))
                {
                    ids.Add(kvp.Key.StringId);
                }
            }

            var packet = new QuestAvailabilitySnapshot { AvailableNotableIds = ids.ToArray() };
            var sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                peerId,
                PacketSerializer.SerializeQuestAvailabilitySnapshot(packet));

            DiagnosticLog2.Debug(
                $"[BT SPECTATOR SYNC] Quest full sync targetPeer={peerId} sent={sent} " +
                $"available={ids.Count} reason={reason}");
        }

        /// <summary>
        /// The suppressed set is replaced rather than merged, so a quest the client no longer
        /// reports stops being withheld on the next broadcast.
        /// </summary>
        public void HandleClientQuestSnapshot(byte[] data)
        {
            if (!CoopSession.IsHost) return;

            var snap = PacketSerializer.DeserializeClientActiveQuestSnapshot(data);

            _suppressedNotableIds.Clear();
            foreach (var id in snap.AvailableNotableIds)
                _suppressedNotableIds.Add(id);

            if (Campaign.Current?.IssueManager != null)
            {
                // Each id is resolved by a linear search over the issue owners. An unmatched id is
                // recorded with an empty type, for example "id:" instead of "id:TypeName". Without
                // an issue manager the previous data is kept.
                var giverData = new List<string>();
                foreach (var id in snap.AvailableNotableIds)
                {
                    var hero = Campaign.Current.IssueManager.Issues.Keys.FirstOrDefault(h => h.StringId == id);
                    var issueTypeName = hero != null && Campaign.Current.IssueManager.Issues.TryGetValue(hero, out var issue)
                        ? issue.GetType().Name : "";
                    giverData.Add($"{id}:{issueTypeName}");
                }
                _clientQuestGiverData = string.Join(",", giverData);
            }

            // Rebroadcasting right away shows the client the availability adjusted for its own
            // quests.
            BroadcastFullSnapshot();
        }

        public void HandleQuestSnapshot(byte[] data)
        {
            if (!CoopSession.IsClient) return;
            var snap = PacketSerializer.DeserializeQuestAvailabilitySnapshot(data);
            ApplyQuestSnapshot(snap);
        }

        public void HandleQuestRequest(byte[] data)
        {
            if (!CoopSession.IsHost) return;
            BroadcastFullSnapshot();
        }

        /// <summary>
        /// The id goes into both sets so that the next ApplyQuestSnapshot rebuild keeps it
        /// suppressed. A message appears only if the player is talking to that notable at that
        /// moment.
        /// </summary>
        public void HandleQuestConflict(byte[] data)
        {
            if (!CoopSession.IsClient) return;

            var conflict = PacketSerializer.DeserializeQuestConflict(data);
            if (string.IsNullOrEmpty(conflict.NotableHeroId)) return;

            _hostConsumedIds.Add(conflict.NotableHeroId);
            _suppressedNotableIds.Add(conflict.NotableHeroId);

            var currentNpc = Hero.OneToOneConversationHero;
            if (currentNpc != null && currentNpc.StringId == conflict.NotableHeroId)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Co-op] Your partner already accepted this quest. It is no longer available.",
                    Colors.Yellow));
            }
        }

        /// <summary>
        /// Each entry must resolve to an existing issue that is offered without a quest and is not
        /// a caravan issue. When a type name was saved, the live issue's type must match it; an
        /// empty type accepts any issue.
        /// </summary>
        public void TryRestoreClientQuests()
        {
            if (!CoopSession.IsClient) return;
            if (string.IsNullOrWhiteSpace(_clientQuestGiverData)) return;
            if (Campaign.Current?.IssueManager == null) return;

            var restored = 0;
            var entries = _clientQuestGiverData.Split(',');
            foreach (var entry in entries)
            {
                var parts = entry.Split(':');
                if (parts.Length < 1 || string.IsNullOrWhiteSpace(parts[0])) continue;

                var giverId = parts[0];
                var expectedType = parts.Length > 1 ? parts[1] : "";
                // Caravan entries are skipped by their saved name before any lookup, and again
                // below by the live issue.
                if (CaravanIssueMatcher.IsCaravanIssueName(expectedType)) continue;

                var hero = Campaign.Current.IssueManager.Issues.Keys.FirstOrDefault(h => h.StringId == giverId);
                if (hero == null) continue;
                if (!Campaign.Current.IssueManager.Issues.TryGetValue(hero, out var issue)) continue;
                if (issue == null || !issue.IsOngoingWithoutQuest) continue;
                if (CaravanIssueMatcher.IsCaravanIssue(issue)) continue;
                if (!string.IsNullOrWhiteSpace(expectedType) && issue.GetType().Name != expectedType) continue;

                // A failure is logged per entry, so one bad quest does not stop the rest from
                // being restored.
                try
                {
                    issue.StartIssueWithQuest();
                    restored++;
                    DiagnosticLog2.Info($"[CLIENT QUEST] Restored quest from {giverId} ({issue.GetType().Name})");
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Info($"[CLIENT QUEST] Failed to restore quest from {giverId}: {ex.Message}");
                }
            }

            if (restored > 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Restored {restored} quest(s) from previous session.",
                    Colors.Green));
            }
        }

        /// <summary>
        /// This shared empty set backs SuppressedNotableIds when there is no instance.
        /// </summary>
        private static readonly HashSet<string> _emptyFallback = new HashSet<string>();

        /// <summary>
        /// Apply the host's reported issue set: any known issue that the
        /// host no longer advertises is treated as consumed by the host.
        /// _hostConsumedIds persists across snapshots.
        /// </summary>
        private void ApplyQuestSnapshot(QuestAvailabilitySnapshot snap)
        {
            // Without an issue manager the snapshot is discarded without updating
            // _lastHostSnapshot.
            if (Campaign.Current?.IssueManager == null) return;

            var advertisedSet = new HashSet<string>(snap.AvailableNotableIds);

            // The first snapshot sets the baseline: every known issue the host does not advertise
            // is marked consumed, unless the client has the quest ongoing itself.
            if (!_hasReceivedFirstSnapshot)
            {
                _hasReceivedFirstSnapshot = true;
                foreach (var kvp in Campaign.Current.IssueManager.Issues)
                {
                    if (kvp.Value == null) continue;
                    if (kvp.Value.IssueQuest != null && kvp.Value.IssueQuest.IsOngoing) continue;
                    if (!advertisedSet.Contains(kvp.Key.StringId))
                        _hostConsumedIds.Add(kvp.Key.StringId);
                }
            }
            else
            {
                // Later snapshots add only the ids that dropped out since the previous one and
                // clear any id advertised again. For example, last {a,b} and now {b,c} marks a
                // consumed and clears b and c.
                foreach (var id in _lastHostSnapshot)
                {
                    if (!advertisedSet.Contains(id))
                        _hostConsumedIds.Add(id);
                }

                foreach (var id in advertisedSet)
                    _hostConsumedIds.Remove(id);
            }

            _lastHostSnapshot.Clear();
            foreach (var id in advertisedSet)
                _lastHostSnapshot.Add(id);

            // The suppressed set is rebuilt from the consumed ids, which also drops conflict ids
            // that the host has advertised again. Issues the client has an ongoing quest for are
            // never suppressed.
            _suppressedNotableIds.Clear();
            foreach (var kvp in Campaign.Current.IssueManager.Issues)
            {
                if (kvp.Value == null) continue;
                if (kvp.Value.IssueQuest != null && kvp.Value.IssueQuest.IsOngoing) continue;
                if (_hostConsumedIds.Contains(kvp.Key.StringId))
                    _suppressedNotableIds.Add(kvp.Key.StringId);
            }
        }
    }
}
