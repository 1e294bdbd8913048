using System;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Issues;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncQuestTests : IDisposable
    {
        private readonly QuestSyncBehavior _client;

        public SyncQuestTests()
        {
            new SyncWorld();
            foreach (string id in new[] { "notable_1", "notable_2", "notable_3" })
                Campaign.Current.IssueManager.AddIssue(new IssueBase(Hero.CreateHero(id)));
            CoopSession.IsClient = true;
            _client = SyncWorld.AsInstance(new QuestSyncBehavior());
        }

        public void Dispose() => SyncWorld.Reset();

        /// <summary>The host advertises the notables whose issue is still open there.</summary>
        private void HostAdvertises(params string[] notableIds) =>
            _client.HandleQuestSnapshot(PacketSerializer.SerializeQuestAvailabilitySnapshot(
                new QuestAvailabilitySnapshot { AvailableNotableIds = notableIds }));

        [Fact]
        public void QuestTheHostTookIsNoLongerOfferedOnTheClientUntilTheHostOffersItAgain()
        {
            HostAdvertises("notable_1", "notable_3");
            Assert.Equal(new[] { "notable_2" }, QuestSyncBehavior.SuppressedNotableIds);

            HostAdvertises("notable_1", "notable_2", "notable_3");
            Assert.Empty(QuestSyncBehavior.SuppressedNotableIds);
        }

        /// <summary>Once the client takes a quest the host stops offering it (the client told it so);
        /// that must not block the client's own quest.</summary>
        [Fact]
        public void QuestTheClientIsRunningItselfIsNeverBlocked()
        {
            HostAdvertises("notable_1", "notable_2", "notable_3");
            Hero.Find("notable_2").Issue.StartIssueWithQuest();

            HostAdvertises("notable_1", "notable_3");

            Assert.Empty(QuestSyncBehavior.SuppressedNotableIds);
        }
    }
}
