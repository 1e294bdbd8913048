using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BannerlordTogether.BattleLink;
using BannerlordTogether.Network;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// A campaign on the stand-in for one test: the host's party against an enemy lord, with the
    /// guest's ghost party on the host's side, the BattleLink behaviors launched and the module's
    /// folder in a temp directory. Dispose puts every static back.
    /// </summary>
    internal sealed class BattleLinkCampaign : IDisposable
    {
        private readonly string _basePath = BasePath.Name;
        private readonly MBObjectManager _objects = MBObjectManager.Instance;
        private readonly CampaignGameStarter _starter;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "bt-battlelink-" + Guid.NewGuid().ToString("N"));
        public readonly BattleLinkBehavior Behavior = new BattleLinkBehavior();
        public readonly BattleLinkResultApplier Applier = new BattleLinkResultApplier();
        public readonly CharacterObject Infantry;
        public readonly CharacterObject Archer;
        public readonly CharacterObject Looter;
        public readonly MobileParty Host;
        public readonly MobileParty Ghost;
        public readonly MobileParty Enemy;

        public BattleLinkCampaign(bool enabled = true)
        {
            MBObjectManager.Instance = new MBObjectManager();
            Campaign.Current = new Campaign();
            BasePath.Name = Root;
            Directory.CreateDirectory(BattleLinkBehavior.PendingFolder);
            Directory.CreateDirectory(BattleLinkBehavior.FinishedFolder);
            File.WriteAllText(Path.Combine(BattleLinkBehavior.BattleFolder, "BattleLinkConfig.json"),
                "{\"BattleLinkEnabled\": " + (enabled ? "true" : "false") + ", \"ServerPort\": 7777}");

            Infantry = CharacterObject.CreateFrom("bt_infantry");
            Archer = CharacterObject.CreateFrom("bt_archer");
            Looter = CharacterObject.CreateFrom("bt_looter");
            Host = LordParty("host_party", "host_lord", (Infantry, 10));
            Ghost = LordParty("ghost_party", "guest_lord", (Archer, 6));
            Enemy = LordParty("enemy_party", "enemy_lord", (Looter, 20));
            Hero.MainHero = Host.LeaderHero;
            MobileParty.MainParty = Host;
            CoopSession.GhostPartyIds.Add(Ghost.StringId);

            _starter = new CampaignGameStarter();
            _starter.AddGameMenu("encounter", "", null);
            Campaign.Current.AddCampaignBehavior(Behavior);
            Campaign.Current.AddCampaignBehavior(Applier);
            CampaignEventDispatcher.Instance.OnSessionLaunched(_starter);
        }

        private static MobileParty LordParty(string partyId, string heroId, params (CharacterObject Troop, int Count)[] troops)
        {
            Hero lord = Hero.CreateHero(heroId);
            lord.Name = new TextObject(heroId);
            MobileParty party = LordPartyComponent.CreateLordParty(partyId, lord, CampaignVec2.Zero, 0f, null, lord);
            party.StringId = partyId;
            foreach (var (troop, count) in troops)
                party.MemberRoster.AddToCounts(troop, count);
            return party;
        }

        /// <summary>The host attacks the enemy, the ghost joins the host's side, the encounter binds to the battle.</summary>
        public MapEvent StartBattle()
        {
            MapEvent battle = FieldBattleEventComponent.CreateFieldBattleEvent(Host.Party, Enemy.Party).MapEvent;
            Ghost.Party.MapEventSide = battle.AttackerSide;
            PlayerEncounter.Start();
            PlayerEncounter.Init();
            return battle;
        }

        public GameMenuOptionRunner Option(string optionId) => new GameMenuOptionRunner(optionId);

        public int Xp(MobileParty party, CharacterObject troop) =>
            party.MemberRoster.GetElementXp(party.MemberRoster.FindIndexOfTroop(troop));

        public void WriteResult(BattleLinkResult result) =>
            WriteRaw(result.BattleId, writer => new XmlSerializer(typeof(BattleLinkResult)).Serialize(writer, result));

        public void WriteRaw(string battleId, Action<StreamWriter> write)
        {
            using var writer = new StreamWriter(Path.Combine(BattleLinkBehavior.FinishedFolder, "BL_" + battleId + "_Result.xml"));
            write(writer);
        }

        public void Dispose()
        {
            foreach (var listeners in new object[] { Behavior, Applier })
                CampaignEvents.OnSessionLaunchedEvent.ClearListeners(listeners);
            CoopSession.Reset(false);
            BattleLinkConfig.Load(null);
            Campaign.Current = null;
            Hero.MainHero = null;
            MobileParty.MainParty = null;
            MBObjectManager.Instance = _objects;
            BasePath.Name = _basePath;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    internal sealed class GameMenuOptionRunner
    {
        private readonly TaleWorlds.CampaignSystem.GameMenus.GameMenuOption _option;

        public GameMenuOptionRunner(string optionId)
        {
            _option = Campaign.Current.GameMenuManager.GetGameMenu("encounter").MenuOptions.Single(o => o.IdString == optionId);
        }

        public void Click() => _option.RunConsequence(Campaign.Current.CurrentMenuContext);
    }

    [Collection("Static state")]
    public class BattleLinkTests
    {
        [Fact]
        public void HostExportsTheBattleToAFileTheServerReadsBack()
        {
            using var campaign = new BattleLinkCampaign();
            // A troop no object manager knows can't be built by the server: it stays out.
            campaign.Enemy.MemberRoster.AddToCounts(new CharacterObject("bt_unregistered"), 3);
            // 500 + 400 in one party: the 800 cap is per party.
            campaign.Enemy.MemberRoster.AddToCounts(CharacterObject.CreateFrom("bt_recruit"), 500);
            campaign.Enemy.MemberRoster.AddToCounts(CharacterObject.CreateFrom("bt_veteran"), 400);
            MapEvent battle = campaign.StartBattle();

            campaign.Option("battlelink_attack").Click();

            string file = Directory.GetFiles(BattleLinkBehavior.PendingFolder, "BL_*_Export.xml").Single();
            BattleLinkExport export;
            using (var reader = File.OpenRead(file))
                export = (BattleLinkExport)new XmlSerializer(typeof(BattleLinkExport)).Deserialize(reader);

            Assert.Equal(CoopSession.BattleLinkBattleId, export.BattleId);
            Assert.True(CoopSession.BattleLinkPending);
            Assert.True(battle.IsWaiting);
            Assert.True(export.HostIsAttacker);
            Assert.Equal("host_party", export.Attacker.LeadPartyId);

            PartyExport host = export.Attacker.Parties.Single(p => p.PartyId == "host_party");
            PartyExport ghost = export.Attacker.Parties.Single(p => p.PartyId == "ghost_party");
            Assert.True(host.IsPlayerParty && !host.IsGhostParty);
            Assert.True(ghost.IsGhostParty && !ghost.IsPlayerParty);
            Assert.Equal(10, host.Troops.Single(t => t.TroopId == "bt_infantry").Count);
            Assert.True(host.Troops.Single(t => t.TroopId == "host_lord").IsHero);

            PartyExport enemy = export.Defender.Parties.Single();
            Assert.Equal(new[] { "enemy_lord:1", "bt_looter:20", "bt_recruit:500", "bt_veteran:279" },
                enemy.Troops.Select(t => t.TroopId + ":" + t.Count));

            Assert.Equal(new[] { "Host:host_lord:host_party", "Guest:guest_lord:ghost_party" },
                export.RuntimeCharacters.Select(c => c.SlotId + ":" + c.HeroId + ":" + c.PartyId));
            Assert.Equal(export.RuntimeCharacters.Select(c => c.RuntimeId), export.HumanSlots.Select(s => s.RuntimeCharacterId));
        }

        [Fact]
        public void FinishedResultIsAppliedToTheBattleWhenThePendingBattleTicks()
        {
            using var campaign = new BattleLinkCampaign();
            MapEvent battle = campaign.StartBattle();
            CoopSession.IsHost = true;
            CoopSession.BattleLinkPending = true;
            CoopSession.BattleLinkBattleId = "b1";
            campaign.WriteResult(new BattleLinkResult
            {
                BattleId = "b1",
                Winner = "Attacker",
                HostIsAttacker = true,
                XpPerSurvivor = 10,
                PartyResults =
                {
                    new PartyResultExport
                    {
                        PartyId = "host_party",
                        Killed = { new CasualtyRecord { TroopId = "bt_infantry", Count = 3 } },
                        Wounded = { new CasualtyRecord { TroopId = "bt_infantry", Count = 2 } },
                    },
                    new PartyResultExport
                    {
                        PartyId = "enemy_party",
                        // More reported than the party fields: the rest is dropped.
                        Killed = { new CasualtyRecord { TroopId = "bt_looter", Count = 25 } },
                        CapturedHeroIds = { "enemy_lord" },
                        CaptorPartyId = "host_party",
                    },
                },
            });

            campaign.Behavior.TickBattleLinkPending(3f);
            File.Delete(Path.Combine(Path.GetTempPath(), "BattleLinkMPHost", "BattleLinkEnterIdle_b1.txt"));

            Assert.False(CoopSession.BattleLinkPending);
            Assert.Null(CoopSession.BattleLinkBattleId);
            Assert.Equal(BattleSideEnum.Attacker, battle.WinningSide);
            Assert.Equal(PlayerEncounterState.LootParty, PlayerEncounter.Current.EncounterState);

            Assert.Equal(7, campaign.Host.MemberRoster.GetTroopCount(campaign.Infantry));
            Assert.Equal(2, campaign.Host.MemberRoster.GetTroopRoster().Single(e => e.Character == campaign.Infantry).WoundedNumber);
            Assert.Equal(0, campaign.Enemy.MemberRoster.GetTroopCount(campaign.Looter));
            Assert.True(Hero.Find("enemy_lord").IsPrisoner);

            // XP goes to the 7 survivors of the host's side (and the 6 of the ghost's), none to the enemy.
            Assert.Equal(70, campaign.Xp(campaign.Host, campaign.Infantry));
            Assert.Equal(60, campaign.Xp(campaign.Ghost, campaign.Archer));
        }

        [Fact]
        public void ClientAppliesTheHostsResultToItsOwnPartyWhenItHasNoBattle()
        {
            using var campaign = new BattleLinkCampaign();
            // The client's main party is its ghost on the host.
            MobileParty.MainParty = campaign.Ghost;
            Hero.MainHero = campaign.Ghost.LeaderHero;
            // Host and guest lead clans at peace; the guest's is at war with the enemy's.
            campaign.Host.LeaderHero.Clan = Clan.CreateClan("host_clan");
            Hero.MainHero.Clan = Clan.CreateClan("guest_clan");
            campaign.Enemy.LeaderHero.Clan = Clan.CreateClan("enemy_clan");
            FactionManager.DeclareWar(Hero.MainHero.Clan, campaign.Enemy.LeaderHero.Clan);
            var result = new BattleLinkResult
            {
                BattleId = "b2",
                Winner = "Defender",
                HostIsAttacker = true,
                XpPerSurvivor = 5,
                PartyResults =
                {
                    // As the battle server lists them: the attackers (host, ghost), then the defenders.
                    new PartyResultExport { PartyId = "host_party" },
                    new PartyResultExport
                    {
                        PartyId = "ghost_party",
                        Killed = { new CasualtyRecord { TroopId = "bt_archer", Count = 2 } },
                        Wounded = { new CasualtyRecord { TroopId = "bt_archer", Count = 9 } },
                        HeroHpPercent = 0.5f,
                    },
                    new PartyResultExport { PartyId = "enemy_party" },
                },
            };
            var xml = new StringWriter();
            new XmlSerializer(typeof(BattleLinkResult)).Serialize(xml, result);

            campaign.Applier.HandleBattleLinkResult(new BattleLinkResultPacket
            {
                BattleId = "b2",
                ResultXml = xml.ToString(),
                GhostPartyId = "ghost_party",
            });

            var archers = campaign.Ghost.MemberRoster.GetTroopRoster().Single(e => e.Character == campaign.Archer);
            Assert.Equal(4, archers.Number);
            Assert.Equal(4, archers.WoundedNumber);
            Assert.Equal(20, campaign.Xp(campaign.Ghost, campaign.Archer));
            // The host's side lost: the client's hero is taken by the party at war with it, not the host's.
            Hero guest = Hero.Find("guest_lord");
            Assert.True(guest.IsPrisoner);
            Assert.Equal(campaign.Enemy.Party, guest.PartyBelongedToAsPrisoner);
            Assert.Equal(50, guest.HitPoints);
        }

        [Fact]
        public void CorruptResultFileLeavesTheBattleUntouched()
        {
            using var campaign = new BattleLinkCampaign();
            MapEvent battle = campaign.StartBattle();
            CoopSession.BattleLinkPending = true;
            CoopSession.BattleLinkBattleId = "b3";
            campaign.WriteRaw("b3", writer => writer.Write("<BattleLinkResult><Winner>Attacker"));
            string shown = null;
            Action<InformationMessage> listener = m => shown = m.Information;
            InformationManager.MessageDisplayed += listener;
            try
            {
                campaign.Applier.Apply(BattleLinkBehavior.FinishedFolder, "b3");
            }
            finally
            {
                InformationManager.MessageDisplayed -= listener;
            }

            Assert.StartsWith("[BattleLink] Failed to apply result", shown);
            Assert.True(CoopSession.BattleLinkPending);
            Assert.False(battle.HasWinner);
            Assert.Equal(10, campaign.Host.MemberRoster.GetTroopCount(campaign.Infantry));
        }
    }
}
