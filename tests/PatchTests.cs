using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether.SpNativeBattle;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;
using Xunit;

namespace BannerlordTogether.Tests
{
    /// <summary>Harmony patches are process-wide: these tests run alone, after the parallel ones.</summary>
    [CollectionDefinition("Harmony patches", DisableParallelization = true)]
    public class HarmonyPatchesCollection : ICollectionFixture<PatchedModule> { }

    /// <summary>Runs the module's patch bootstrap once for the collection and takes every patch off after.</summary>
    public sealed class PatchedModule : IDisposable
    {
        private readonly Harmony _harmony = new Harmony("BannerlordTogether.tests");

        public PatchedModule()
        {
            MethodInfo bootstrap = typeof(CoopSubModule).GetMethod("ApplyHarmonyPatches", BindingFlags.NonPublic | BindingFlags.Static);
            Action<InformationMessage> shown = m => Messages.Add(m.Information);
            InformationManager.MessageDisplayed += shown;
            try { Summary = bootstrap.Invoke(null, new object[] { _harmony }); }
            finally { InformationManager.MessageDisplayed -= shown; }
        }

        /// <summary>What the bootstrap showed; each failed patch class or manual patch is named in one.</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>The bootstrap's HarmonyPatchSummary.</summary>
        public object Summary { get; }

        public int Count(string field) => (int)Summary.GetType().GetField(field).GetValue(Summary);

        public void Dispose() => _harmony.UnpatchAll(_harmony.Id);
    }

    [Collection("Harmony patches")]
    public class PatchTests
    {
        private readonly PatchedModule _module;

        public PatchTests(PatchedModule module) { _module = module; }

        [Fact]
        public void BootstrapAppliesEveryPatchClassAndManualPatch()
        {
            string[] failed = _module.Messages.Where(m => m.Contains("failed")).ToArray();
            Assert.True(failed.Length == 0, string.Join("\n", failed));
            Assert.True(_module.Count("FailureCount") > 0);   // classes applied
            Assert.Equal(0, _module.Count("RetryCount"));     // classes failed
            Assert.Equal(7, _module.Count("InactiveCount"));  // manual patches applied
            Assert.Equal(0, _module.Count("SendCount"));      // manual patches failed
        }

        [Fact]
        public void ClientReadyIsHeldUntilTheHostStartsDeployment()
        {
            var controller = new DeploymentMissionController();
            try
            {
                CoopSession.IsClient = true;
                CoopSession.InSpNativeBattle = true;
                CoopSession.SpNativeBattleId = "battle_9";

                controller.FinishDeployment();
                Assert.False(controller.IsDeploymentFinished);

                DeploymentGate.HandleDeploymentStart(new BattleDeploymentStartPacket { BattleId = "battle_9" });
                Assert.True(controller.IsDeploymentFinished);
            }
            finally
            {
                DeploymentGate.ClearReadyGate("test");
                CoopSession.Reset(false);
            }
        }

        /// <summary>The captivity release shield is the client's: on the host, peace frees the main hero
        /// although its captor fights the client's party.</summary>
        [Fact]
        public void HostMainHeroIsReleasedByPeaceWhileItsCaptorFightsTheClient()
        {
            try
            {
                var host = new SyncWorld();
                host.MainParty();
                MobileParty captor = host.LordParty(host.Clan("clan_captor", "lord_captor").Leader, 0f, 0f);
                MobileParty ghost = host.LordParty(host.Clan("clan_ghost", "lord_ghost").Leader, 1f, 0f);
                CoopSession.GhostPartyIds.Add(ghost.StringId);
                TakePrisonerAction.Apply(captor.Party, Hero.MainHero);
                StartBattleAction.ApplyStartBattle(captor, ghost);
                CoopSession.IsHost = true;

                EndCaptivityAction.ApplyByPeace(Hero.MainHero);

                Assert.False(Hero.MainHero.IsPrisoner);
            }
            finally
            {
                SyncWorld.Reset();
            }
        }
    }
}
