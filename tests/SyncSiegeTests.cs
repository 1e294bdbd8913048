using System;
using System.Collections.Generic;
using BannerlordTogether.Network;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncSiegeTests : IDisposable
    {
        public void Dispose() => SyncWorld.Reset();

        [Fact]
        public void SiegeTheHostsLordLaysIsLaidOnTheClientByTheSameParty()
        {
            var host = new SyncWorld();
            var client = new SyncWorld();
            foreach (SyncWorld world in new[] { host, client })
            {
                world.Enter();
                Kingdom empire = world.Kingdom("empire", world.Clan("clan_a", "lord_a"));
                Kingdom vlandia = world.Kingdom("vlandia", world.Clan("clan_b", "lord_b"));
                FactionManager.DeclareWar(empire, vlandia);
                world.Town("town_1", Clan.FindFirst(c => c.StringId == "clan_b"));
                world.LordParty(Hero.Find("lord_a"), 10f, 10f);
            }
            host.Enter();
            Settlement town = Settlement.Find("town_1");
            var siege = Campaign.Current.SiegeEventManager.StartSiegeEvent(town, Hero.Find("lord_a").PartyBelongedTo);
            var packet = (SiegeEventChangedPacket)SyncWorld.Call(typeof(SiegeSyncBehavior), "BuildSiegeEventChanged", town, siege, true);

            client.Enter();
            CoopSession.IsClient = true;
            new SiegeSyncBehavior().HandleSiegeEventChanged(PacketSerializer.SerializeSiegeEventChanged(packet));

            town = Settlement.Find("town_1");
            Assert.True(town.IsUnderSiege);
            Assert.Same(town.SiegeEvent, Hero.Find("lord_a").PartyBelongedTo.BesiegerCamp?.SiegeEvent);
        }

        private static readonly List<SiegeEventChangedPacket> HostBroadcasts = new List<SiegeEventChangedPacket>();
        private static void RecordBroadcast(SiegeEventChangedPacket pkt) => HostBroadcasts.Add(pkt);

        [Fact]
        public void SiegeEndHeldWhileTheTownIsFrozenStillReachesClientsAfterASpectatorJoins()
        {
            var harmony = new Harmony("tests.siege.peer-full-sync");
            harmony.Patch(AccessTools.Method(typeof(CoopServer), nameof(CoopServer.BroadcastSiegeEventChanged)),
                prefix: new HarmonyMethod(typeof(SyncSiegeTests), nameof(RecordBroadcast)));
            try
            {
                var host = new SyncWorld();
                MobileParty main = host.MainParty(10f, 10f);
                Kingdom vlandia = host.Kingdom("vlandia", host.Clan("clan_b", "lord_b"));
                FactionManager.DeclareWar(Clan.PlayerClan, vlandia);
                Settlement town = host.Town("town_1", Clan.FindFirst(c => c.StringId == "clan_b"));
                CoopSession.IsHost = true;
                CoopSession.Server = new CoopServer();
                var siegeSync = new SiegeSyncBehavior();
                var siege = Campaign.Current.SiegeEventManager.StartSiegeEvent(town, main);
                SyncWorld.Call(siegeSync, "HostPollSieges");

                siegeSync.FreezeHostSettlementSync("town_1", "test");
                siege.FinalizeSiegeEvent();
                SyncWorld.Call(siegeSync, "HostPollSieges");
                siegeSync.SendFullSyncToPeerBypassBattleGate(2, "spectator-join");
                siegeSync.UnfreezeHostSettlementSync("town_1", "test");
                HostBroadcasts.Clear();
                SyncWorld.Call(siegeSync, "HostPollSieges");

                Assert.Contains(HostBroadcasts, p => p.SettlementStringId == "town_1" && !p.IsSiegeStarted);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }
}
