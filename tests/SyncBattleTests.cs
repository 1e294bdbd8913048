using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncBattleTests : IDisposable
    {
        public void Dispose() => SyncWorld.Reset();

        [Fact]
        public void OutcomeOfAHostAiBattleIsAppliedOnTheClient()
        {
            var host = new SyncWorld();
            var client = new SyncWorld();
            foreach (SyncWorld world in new[] { host, client })
            {
                world.Enter();
                world.Clan("clan_a", "lord_a");
                world.LordParty(Hero.Find("lord_a"), 10f, 10f).MemberRoster.AddToCounts(SyncWorld.Troop("recruit"), 20);
                Settlement hideout = world.Hideout("hideout_1", "looters");
                Clan looters = Clan.FindFirst(c => c.StringId == "looters");
                BanditPartyComponent.CreateBanditParty("looters_1", looters, hideout.Hideout, false, looters.DefaultPartyTemplate, new CampaignVec2(new Vec2(11f, 10f), true));
            }
            host.Enter();
            BattlePartyRef lord = BattleSyncBehavior.BuildPartyRef(Hero.Find("lord_a").PartyBelongedTo);
            BattlePartyRef bandits = BattleSyncBehavior.BuildPartyRef(MobileParty.All.Single(p => p.StringId == "looters_1"));

            client.Enter();
            CoopSession.IsClient = true;
            var battle = new BattleSyncBehavior();
            battle.ApplyBattleStart(new BattleStartPacket { BattleId = 7, IsHostAuthority = true, AttackerParties = new[] { lord }, DefenderParties = new[] { bandits } });
            battle.ApplyBattleEnd(new BattleEndPacket { BattleId = 7 });
            battle.ApplyBattleResult(new BattleResultPacket
            {
                BattleId = 7,
                Parties = new[]
                {
                    new BattlePartyOutcome { Party = lord, TroopTypeIds = new[] { "lord_a", "recruit" }, TroopCounts = new[] { 1, 16 }, TroopWounded = new[] { 0, 3 } },
                    new BattlePartyOutcome { Party = bandits, IsDestroyed = true },
                },
            });

            var roster = Hero.Find("lord_a").PartyBelongedTo.MemberRoster;
            Assert.Equal(16, roster.GetTroopCount(SyncWorld.Troop("recruit")));
            Assert.DoesNotContain(MobileParty.All, p => p.StringId == "looters_1" && p.IsActive);
        }

        [Fact]
        public void PartyChasingTheGhostDecidesAgainAfterTheClientsRemoteBattle()
        {
            var host = new SyncWorld();
            CoopSession.IsHost = true;
            MobileParty ghost = host.LordParty(host.Clan("ghost_clan", "ghost_hero").Leader, 10f, 10f);
            CoopSession.GhostPartyIds.Add(ghost.StringId);
            MobileParty enemy = host.LordParty(host.Clan("clan_b", "lord_b").Leader, 10.5f, 10f);
            MobileParty chaser = host.LordParty(host.Clan("clan_a", "lord_a").Leader, 11f, 10f);
            chaser.SetMoveEngageParty(ghost, MobileParty.NavigationType.Default);

            var battle = new BattleSyncBehavior();
            battle.ApplyBattleStart(new BattleStartPacket
            {
                BattleId = 9,
                AttackerParties = new[] { BattleSyncBehavior.BuildPartyRef(ghost) },
                DefenderParties = new[] { BattleSyncBehavior.BuildPartyRef(enemy) },
            });
            Assert.True(chaser.Ai.DoNotMakeNewDecisions);
            battle.ApplyBattleEnd(new BattleEndPacket { BattleId = 9 });
            battle.ApplyBattleResult(new BattleResultPacket { BattleId = 9, Parties = Array.Empty<BattlePartyOutcome>() });

            Assert.False(chaser.Ai.DoNotMakeNewDecisions);
        }

        [Fact]
        public void HideoutAmbushIsNotStartedOnAnOpenEncounterWithAParty()
        {
            var host = new SyncWorld();
            MobileParty main = host.MainParty(10f, 10f);
            Settlement hideout = host.Hideout("hideout_1", "looters");
            hideout.Hideout.SetNextPossibleAttackTime(CampaignTime.HoursFromNow(-1f));
            Clan looters = Clan.FindFirst(c => c.StringId == "looters");
            BanditPartyComponent.CreateBanditParty("looters_1", looters, hideout.Hideout, false, looters.DefaultPartyTemplate, new CampaignVec2(new Vec2(30f, 30f), true)).CurrentSettlement = hideout;
            MobileParty lord = host.LordParty(host.Clan("clan_a", "lord_a").Leader, 10.5f, 10f);
            CoopSession.IsHost = true;
            PlayerEncounter.Start();
            PlayerEncounter.Current.SetupFields(main.Party, lord.Party);

            Assert.False(new BattleSyncBehavior().StartCoopHideoutBattle("hideout_1", true, out _));
            Assert.Null(main.MapEvent);
        }
    }
}
