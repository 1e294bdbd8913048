using System;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncTownWalkaroundTests
    {
        private readonly TownWalkaroundSyncBehavior _local = new TownWalkaroundSyncBehavior();

        private void PartnerIsIn(string scene, uint seq) =>
            _local.HandleTownWalkaroundPresence(PacketSerializer.DeserializeTownWalkaroundPresence(PacketSerializer.SerializeTownWalkaroundPresence(
                new TownWalkaroundPresencePacket { SettlementId = "town_1", LocationId = "center", SceneName = scene, IsActive = true, SequenceNumber = seq })));

        private void PartnerStandsAt(string scene, float x, uint seq) =>
            _local.HandleTownWalkaroundPose(PacketSerializer.DeserializeTownWalkaroundPose(PacketSerializer.SerializeTownWalkaroundPose(
                new TownWalkaroundPosePacket { SettlementId = "town_1", LocationId = "center", SceneName = scene, PositionX = x, PositionY = 2f, PositionZ = 3f, SequenceNumber = seq })));

        [Fact]
        public void PartnersPoseInTheSameTownSceneIsAvailableToShowHim()
        {
            PartnerIsIn("town_scene_a", 1);
            PartnerStandsAt("town_scene_a", 12f, 1);

            Assert.True(_local.TryGetLatestRemotePose("town_1", "center", "town_scene_a", out var pose));
            Assert.Equal(12f, pose.PositionX);
        }

        [Fact]
        public void PoseFromAnEarlierVisitToTheSceneIsNotShownAgain()
        {
            PartnerIsIn("town_scene_a", 1);
            PartnerStandsAt("town_scene_a", 12f, 1);

            PartnerIsIn("town_scene_b", 2);
            PartnerIsIn("town_scene_a", 3);

            Assert.True(_local.IsRemoteWalkaroundActiveFor("town_1", "center", "town_scene_a"));
            Assert.False(_local.TryGetLatestRemotePose("town_1", "center", "town_scene_a", out _));
        }
    }
}
