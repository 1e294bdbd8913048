using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using BannerlordTogether.SpNativeBattle;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public sealed class SpectatingTests
    {
        [Fact]
        public void SpectatorNamesLoseQuotesAndControlCharactersAndKeepAtMost24Characters()
        {
            Assert.Equal("Bob the Bold", SpectatorNameSanitizer.SanitizeName("  'Bob' the \"Bold\"`\n"));
            Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWX", SpectatorNameSanitizer.SanitizeName("A\"BCDEFGHIJKLMNOPQRSTUVWXYZ"));
            Assert.Equal("Spectator", SpectatorNameSanitizer.SanitizeName("\t'\"`  "));
            Assert.Equal("Spectator", SpectatorNameSanitizer.SanitizeName(null));
        }

        [Fact]
        public void SpectatorAsksForTheSaveShellOnlyOnceAcceptedAndOutOfLoadingStates()
        {
            string Check(bool required = true, bool accepted = true, bool thumbnails = true, bool stateManager = true, string state = "InitialState")
            {
                bool ready = ActiveStateValidator.TryValidateReadiness(required, accepted, thumbnails, stateManager, state, out string reason);
                Assert.Equal(reason == "", ready);
                return reason;
            }

            Assert.Equal("", Check());
            Assert.Equal("", Check(required: false, accepted: false, state: "GameLoadingState"));
            Assert.Equal("role-not-accepted", Check(accepted: false, thumbnails: false));
            Assert.Equal("thumbnail-manager-not-ready", Check(thumbnails: false, stateManager: false));
            Assert.Equal("game-state-manager-null", Check(stateManager: false, state: ""));
            Assert.Equal("active-state-null", Check(state: " "));
            Assert.Equal("active-state-PreloadState", Check(state: "PreloadState"));
            Assert.Equal("active-state-GameLoadingState", Check(state: "GameLoadingState"));
        }

        [Fact]
        public void LiveBattleIsOfferedAndStartedOnlyWithSomeoneToShareItWith()
        {
            bool Offer(bool host = true, bool active = true, bool pending = false, bool inBattle = false, bool encounter = true,
                bool client = false, bool shell = false, bool readyClient = false) =>
                ClientGhostPolicy.CanShowLiveAttack(host, active, pending, inBattle, encounter, client, shell, readyClient);

            Assert.True(Offer(client: true));
            Assert.True(Offer(shell: true));
            Assert.True(Offer(readyClient: true));
            Assert.False(Offer());
            Assert.False(Offer(host: false, client: true));
            Assert.False(Offer(active: false, client: true));
            Assert.False(Offer(pending: true, client: true));
            Assert.False(Offer(inBattle: true, client: true));
            Assert.False(Offer(encounter: false, client: true));

            Assert.True(ClientGhostPolicy.AllowsLiveBattleStart(false, true));
            Assert.False(ClientGhostPolicy.AllowsLiveBattleStart(false, false));
            Assert.True(ClientGhostPolicy.IsSpectatorShellReady(false, true));
            Assert.False(ClientGhostPolicy.IsSpectatorShellReady(false, false));
            Assert.True(ClientGhostPolicy.ShouldWaitForClientReady(true, false));
            Assert.False(ClientGhostPolicy.ShouldWaitForClientReady(true, true));
            Assert.False(ClientGhostPolicy.ShouldWaitForClientReady(false, false));
        }

        [Fact]
        public void LootChoiceStillToApplyIsWhatWasTakenUpToTheOfferLessWhatAlreadyArrived()
        {
            var preOpen = new Dictionary<string, TroopHeadCount> { ["a"] = new TroopHeadCount(5, 0), ["b"] = new TroopHeadCount(0, 0) };
            var rightOnClose = new Dictionary<string, TroopHeadCount> { ["a"] = new TroopHeadCount(7, 4), ["b"] = new TroopHeadCount(2, 0), ["c"] = new TroopHeadCount(9, 0) };
            var offer = new Dictionary<string, TroopHeadCount> { ["a"] = new TroopHeadCount(3, 1), ["b"] = new TroopHeadCount(2, 0) };
            var live = new Dictionary<string, TroopHeadCount> { ["a"] = new TroopHeadCount(6, 0), ["b"] = new TroopHeadCount(2, 0) };

            // "a": 6 taken, capped at the 4 offered (1 wounded); 1 healthy already arrived.
            // "b": fully arrived. "c" was never offered.
            List<TroopChoice> missing = TroopChoiceBuilder.BuildMissingChoices(preOpen, rightOnClose, live, offer);
            TroopChoice a = Assert.Single(missing);
            Assert.Equal(("a", 3, 1), (a.TroopId(), a.Count(), a.WoundedCount()));

            List<TroopChoice> nothingArrived = TroopChoiceBuilder.BuildMissingChoices(preOpen, rightOnClose, new Dictionary<string, TroopHeadCount>(), offer);
            Assert.Equal(new[] { ("a", 4, 1), ("b", 2, 0) }, nothingArrived.Select(c => (c.TroopId(), c.Count(), c.WoundedCount())));
            Assert.Empty(TroopChoiceBuilder.BuildMissingChoices(preOpen, rightOnClose, live, null));
        }

        [Fact]
        public void ShellPartyIsBrokenWhenInactiveFactionlessOrWithoutTroopsAndLeader()
        {
            using var world = new AuthorityCampaign();
            Clan clan = world.Clan("clan_1");
            Hero leader = world.Hero("lord_1", clan);
            MobileParty party = world.LordParty("party_1", leader);

            Assert.True(ShellGuard.FindPartyProblem(null, null, out string reason));
            Assert.Equal("partybase-null", reason);
            Assert.False(ShellGuard.FindPartyProblem(party.Party, null, out reason));

            // The leader counts as a healthy member: once he is wounded and has left, nothing holds the party.
            party.MemberRoster.AddToCounts(leader.CharacterObject, 0, false, 1);
            Assert.False(ShellGuard.FindPartyProblem(party.Party, null, out _));
            leader.PartyBelongedTo = null;
            Assert.True(ShellGuard.FindPartyProblem(party.Party, null, out reason));
            Assert.Equal("no-healthy-deployables-and-broken-leader", reason);

            party.ActualClan = null;
            leader.Clan = null;
            Assert.True(ShellGuard.FindPartyProblem(party.Party, null, out reason));
            Assert.Equal("mapfaction-null", reason);
            party.IsActive = false;
            Assert.True(ShellGuard.FindPartyProblem(party.Party, null, out reason));
            Assert.Equal("inactive", reason);
        }

        [Fact]
        public void SpectatorWaitsForTheVanillaAgentOfAQueuedSpawnInsteadOfSpawningASecondOne()
        {
            var mission = new TaleWorlds.MountAndBlade.Mission();
            var spectator = new SpNativeBattleSpectatorMissionBehavior();
            try
            {
                new SyncWorld();
                CoopSession.IsClient = true;
                CoopSession.RequestedSessionRole = CoopSessionRole.Spectator;
                TaleWorlds.MountAndBlade.Mission.Current = mission;
                mission.PlayerTeam = mission.Teams.Add(BattleSideEnum.Attacker);
                TaleWorlds.MountAndBlade.Team enemies = mission.Teams.Add(BattleSideEnum.Defender);
                CharacterObject looter = SyncWorld.Troop("looter");
                mission.AddMissionBehavior(spectator);

                // The host's enemy troop is announced before the spectator's own mission has spawned it.
                spectator.HandleSpawn(new BattleAgentSpawnPacket
                {
                    BattleId = "b1", AgentIndex = 7, CharacterStringId = "looter", OwnerPlayerId = 255, ControllingPlayerId = 255,
                    CommandTeamRole = (byte)SpNativeCommandTeamRole.Enemy, TeamSide = 1,   // 1: the defenders
                });
                mission.CurrentTime = 0.1f;
                spectator.OnMissionTick(0.1f);
                TaleWorlds.MountAndBlade.Agent vanilla = mission.SpawnAgent(new TaleWorlds.MountAndBlade.AgentBuildData(looter).Team(enemies));
                mission.CurrentTime = 0.2f;
                spectator.OnMissionTick(0.1f);

                Assert.Same(vanilla, spectator.GetAgentByHostIndex(7));
                Assert.Single(mission.Agents);
            }
            finally
            {
                mission.RemoveMissionBehavior(spectator);
                TaleWorlds.MountAndBlade.Mission.Current = null;
                SyncWorld.Reset();
            }
        }
    }

    /// <summary>The spectator's packet router, fed through its client's queue.</summary>
    [Collection("Static state")]
    public sealed class SpectatingRouterTests : IDisposable
    {
        private readonly List<string> _messages = new List<string>();
        private readonly QueueClient _client = new QueueClient();

        private sealed class QueueClient : CoopClient
        {
            public void Receive(byte[] data) => EnqueueReceivedPacket(data);
        }

        public SpectatingRouterTests()
        {
            CoopSession.Reset(false);
            SpectatorPacketRouter.Reset();
            CoopSession.IsClient = true;
            CoopSession.RequestedSessionRole = CoopSessionRole.Spectator;
            CoopSession.Client = _client;
            InformationManager.MessageDisplayed += OnMessage;
        }

        public void Dispose()
        {
            InformationManager.MessageDisplayed -= OnMessage;
            SpectatorPacketRouter.Reset();
            CoopSession.Reset(false);
            Game.Current = null;
        }

        private void OnMessage(InformationMessage message) => _messages.Add(message.Information);

        private void Announce(string battleId, SpNativeMissionKind kind)
        {
            _client.Receive(PacketSerializer.SerializeSpNativeBattleSceneIdentity(new SceneIdentityPacket
            {
                BattleId = battleId,
                SceneName = "battle_terrain_a",
                MissionKind = (byte)kind,
                AttackerPartyStringIds = Array.Empty<string>(),
                DefenderPartyStringIds = Array.Empty<string>()
            }));
            SpectatorPacketRouter.ProcessIncomingPackets();
        }

        [Fact]
        public void BattleAnnouncedBeforeTheSaveShellExistsWaitsAndOpensOnceItDoes()
        {
            Announce("battle_1", SpNativeMissionKind.FieldBattle);
            Assert.False(CoopSession.InSpNativeBattle);
            Assert.Empty(_messages);

            Game.Current = new Game();
            SpectatorPacketRouter.ProcessIncomingPackets();

            Assert.Contains(_messages, m => m.Contains("Spectating (battle_1)") || m.StartsWith("[Live Battle] Failed to spectate"));
            int opened = _messages.Count;
            SpectatorPacketRouter.ProcessIncomingPackets();
            Assert.Equal(opened, _messages.Count);
        }

        [Fact]
        public void HideoutBattleIsRefusedAndDropsTheBattleWaitingForTheShell()
        {
            Announce("battle_1", SpNativeMissionKind.FieldBattle);
            Announce("battle_2", SpNativeMissionKind.Hideout);
            Assert.Equal(new[] { "[Live Battle] Hideout spectator support is not available yet." }, _messages);

            Game.Current = new Game();
            SpectatorPacketRouter.ProcessIncomingPackets();
            Assert.Single(_messages);
            Assert.False(CoopSession.InSpNativeBattle);
            Assert.Null(CoopSession.SpNativeBattleId);
        }
    }
}
