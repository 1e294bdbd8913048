using System.Collections.Generic;
using System.Threading.Tasks;
using BannerlordTogether.SpNativeBattle;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class BattleRuleTests
    {
        private static BattleAgentSpawnPacket Spawn(string battleId, ushort index, byte owner, byte controller, string characterId, string heroId = null) =>
            new BattleAgentSpawnPacket
            {
                BattleId = battleId,
                AgentIndex = index,
                OwnerPlayerId = owner,
                ControllingPlayerId = controller,
                CharacterStringId = characterId,
                HeroStringId = heroId,
            };

        [Fact]
        public void SpawnLedgerCountsEachAgentOnceByOwnerAndCatchesPlayerControlledNeutrals()
        {
            try
            {
                AgentSpawnBinder.ClearEntitySnapshotsForNewBattle("b1");
                AgentSpawnBinder.Record(Spawn("b1", 1, 0, 0, "host_lord", "host_lord"));
                AgentSpawnBinder.Record(Spawn("b1", 2, 0, 255, "recruit"));
                AgentSpawnBinder.Record(Spawn("b1", 2, 0, 255, "recruit"));   // the same agent sent again
                AgentSpawnBinder.Record(Spawn("b1", 3, 1, 1, "guest_lord", "guest_lord"));
                AgentSpawnBinder.Record(Spawn("b1", 4, 1, 255, "archer"));
                AgentSpawnBinder.Record(Spawn("b1", 5, 1, 255, "archer"));
                AgentSpawnBinder.Record(Spawn("b1", 6, 255, 255, "looter"));

                // Each owner's agents, heroes among them, and its heroes.
                Assert.True(AgentSpawnBinder.MatchesExpected(2, 3, 1, 1, out string detail), detail);
                Assert.False(AgentSpawnBinder.HasInvalidComposition(out _));

                // A player's hero spawned from nobody's party makes the composition invalid.
                AgentSpawnBinder.Record(Spawn("b1", 7, 255, 1, "guest_lord", "guest_lord"));
                Assert.True(AgentSpawnBinder.HasInvalidComposition(out string failure));
                Assert.Equal("guest_lord:1", failure);

                // The first spawn of another battle starts a fresh ledger.
                AgentSpawnBinder.Record(Spawn("b2", 1, 0, 0, "host_lord", "host_lord"));
                Assert.True(AgentSpawnBinder.MatchesExpected(1, 0, 1, 0, out detail), detail);
                Assert.False(AgentSpawnBinder.HasInvalidComposition(out _));
            }
            finally
            {
                AgentSpawnBinder.ClearEntitySnapshotsForNewBattle("");
            }
        }

        [Fact]
        public void FallbackSpawnsAreCountedByWhoControlsOrOwnsTheAgent()
        {
            try
            {
                AgentSpawnBinder.ClearEntitySnapshotsForNewBattle("b1");
                var agent = new Agent();
                AgentSpawnBinder.RegisterFallbackSpawn(Spawn("b1", 1, 1, 1, "guest_lord"), agent);
                AgentSpawnBinder.RegisterFallbackSpawn(Spawn("b1", 2, 1, 255, "archer"), agent);
                AgentSpawnBinder.RegisterFallbackSpawn(Spawn("b1", 3, 0, 255, "recruit"), agent);
                AgentSpawnBinder.RegisterFallbackSpawn(Spawn("b1", 4, 255, 255, "looter"), agent);
                AgentSpawnBinder.RegisterFallbackSpawn(Spawn("b1", 5, 1, 1, "guest_lord"), null);

                Assert.Equal(1, AgentSpawnBinder.GetClientMainFallbackCount());
                Assert.Equal(1, AgentSpawnBinder.GetClientFallbackCount());
                Assert.Equal(2, AgentSpawnBinder.GetHostFallbackCount());
            }
            finally
            {
                AgentSpawnBinder.ClearEntitySnapshotsForNewBattle("");
            }
        }

        private static BattleSiegeObjectStatePacket Gate(string battleId, ushort sequence, CastleGate.GateState state) =>
            new BattleSiegeObjectStatePacket
            {
                BattleId = battleId,
                SceneName = "siege_scene",
                SequenceNumber = sequence,
                MissionObjectId = 42,
                ObjectKind = 2,
                State = (int)state,
            };

        [Fact]
        public async Task ClientAppliesSiegeGateStateInSequenceOrderPerObject()
        {
            var mission = new Mission { SceneName = "siege_scene" };
            var sync = new SpNativeSiegeObjectSyncBehavior();
            try
            {
                Mission.Current = mission;
                CoopSession.IsClient = true;
                CoopSession.InSpNativeBattle = true;
                CoopSession.SpNativeBattleId = "siege_1";
                mission.AddMissionBehavior(new MissionSiegeEnginesLogic(new List<MissionSiegeWeapon>(), new List<MissionSiegeWeapon>()));

                // Sent before the client's behavior exists, and before the scene has its gate: kept for later.
                SpNativeSiegeObjectSyncBehavior.HandlePacket(Gate("siege_1", 65535, CastleGate.GateState.Open));
                Task init = Task.Run(() => mission.AddMissionBehavior(sync));
                Assert.Same(init, await Task.WhenAny(init, Task.Delay(5000)));
                var gate = new CastleGate { Id = new MissionObjectId(42) };
                mission.AddMissionObject(gate);
                sync.OnMissionTick(0.1f);
                Assert.Equal(CastleGate.GateState.Open, gate.State);

                SpNativeSiegeObjectSyncBehavior.HandlePacket(Gate("siege_1", 65534, CastleGate.GateState.Closed));
                Assert.Equal(CastleGate.GateState.Open, gate.State);

                SpNativeSiegeObjectSyncBehavior.HandlePacket(Gate("siege_1", 1, CastleGate.GateState.Closed));
                Assert.Equal(CastleGate.GateState.Closed, gate.State);

                SpNativeSiegeObjectSyncBehavior.HandlePacket(Gate("siege_0", 2, CastleGate.GateState.Open));
                Assert.Equal(CastleGate.GateState.Closed, gate.State);
            }
            finally
            {
                mission.RemoveMissionBehavior(sync);
                Mission.Current = null;
                CoopSession.Reset(false);
            }
        }

        [Fact]
        public void SpectatorBoundHeroKeepsTheArmorAndHorseOfItsSpawnManifest()
        {
            try
            {
                new SyncWorld();
                var hero = new Agent();
                var manifest = new[]
                {
                    new BattleEquipmentSlot { SlotIndex = (byte)EquipmentIndex.Body, ItemStringId = SyncWorld.Item("mail").StringId },
                    new BattleEquipmentSlot { SlotIndex = (byte)EquipmentIndex.Horse, ItemStringId = SyncWorld.Item("mare").StringId },
                };

                SyncWorld.Call(typeof(SpNativeBattleClientMissionBehavior), "ApplyEquipmentManifest", hero, manifest);

                Assert.Equal("mail", hero.SpawnEquipment[EquipmentIndex.Body].Item?.StringId);
                Assert.Equal("mare", hero.SpawnEquipment[EquipmentIndex.Horse].Item?.StringId);
            }
            finally
            {
                SyncWorld.Reset();
            }
        }

        [Fact]
        public void ClientLeavesAFieldBattleWhoseLocalCopyCannotBeBuilt()
        {
            try
            {
                new SyncWorld().MainParty();
                CoopSession.IsClient = true;
                CoopSession.InSpNativeBattle = true;
                CoopSession.SpNativeBattleId = "field_1";

                // No empty id marks the client's own party on either side, so its copy of the battle is not built.
                TestCommands.ClientMissionOpener.OpenClientMission(new SceneIdentityPacket
                {
                    BattleId = "field_1",
                    MissionKind = (byte)SpNativeMissionKind.FieldBattle,
                    AttackerPartyStringIds = new[] { "main_hero" },
                    DefenderPartyStringIds = new[] { "looters_1" },
                });

                Assert.False(CoopSession.InSpNativeBattle);
                Assert.Null(CoopSession.SpNativeBattleId);
            }
            finally
            {
                SyncWorld.Reset();
            }
        }
    }
}
