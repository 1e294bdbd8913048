using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// A fresh stand-in campaign for one test, built with the campaign's own factories; disposing
    /// it clears the campaign singletons and the module's session and party registries.
    /// </summary>
    internal sealed class AuthorityCampaign : IDisposable
    {
        public AuthorityCampaign()
        {
            CoopSession.Reset(false);
            Campaign.Current = new Campaign();
        }

        public Hero Hero(string id, Clan clan = null, bool female = false)
        {
            Hero hero = TaleWorlds.CampaignSystem.Hero.CreateHero(id);
            hero.IsFemale = female;
            hero.Clan = clan;
            return hero;
        }

        public Clan Clan(string id, string leaderId = null)
        {
            Clan clan = TaleWorlds.CampaignSystem.Clan.CreateClan(id);
            if (leaderId != null)
            {
                clan.SetLeader(Hero(leaderId, clan));
            }
            return clan;
        }

        public MobileParty LordParty(string id, Hero leader)
        {
            MobileParty party = LordPartyComponent.CreateLordParty(id, leader, CampaignVec2.Zero, 0f, null, leader);
            party.StringId = id;
            return party;
        }

        public Settlement Settlement(string id, bool village = false)
        {
            Settlement settlement = TaleWorlds.CampaignSystem.Settlements.Settlement.CreateSettlement(id);
            settlement.SetSettlementComponent(village ? new Village() : new Town());
            return settlement;
        }

        public void Dispose()
        {
            PartyRegistry.Clear();
            CoopSession.Reset(false);
            MobileParty.MainParty = null;
            TaleWorlds.CampaignSystem.Hero.MainHero = null;
            TaleWorlds.CampaignSystem.Clan.PlayerClan = null;
            Campaign.Current = null;
        }
    }

    [Collection("Static state")]
    public sealed class AuthorityRulesTests
    {
        private static string Fixture(string key, string name)
        {
            var packet = new BannerlordTogether.Testing.TestCommandPacket { TargetKind = BannerlordTogether.Testing.TestTargetKind.Campaign, Key = key, AuxValue = name };
            TestCommands.BattleJoinStateFixture.ApplyMutation(packet, out var observed, out string error);
            return observed.ObservedValue + observed.ObservedState + error;
        }

        [Fact]
        public void HarnessCompanionFixtureReusesItsNamedCompanionAndRemovesIt()
        {
            new SyncWorld().MainParty();
            SyncWorld.Troop("looter");
            CoopSession.IsHost = true;
            try
            {
                Fixture("ensure_local_player_clan_companion_named", "Ann");
                Assert.Contains("existing:", Fixture("ensure_local_player_clan_companion_named", "Ann"));
                Assert.Single(Clan.PlayerClan.Companions, h => h.Name.ToString() == "Ann");

                Assert.Contains("dismissed=1", Fixture("remove_local_player_clan_companion_named", "Ann"));
                Assert.DoesNotContain(Clan.PlayerClan.Companions, h => h.Name.ToString() == "Ann");
            }
            finally
            {
                SyncWorld.Reset();
            }
        }

        [Fact]
        public void ClientPartyOwnershipBindsThroughTheProxyHeroAndSurvivesTheSaveMetadata()
        {
            using var world = new AuthorityCampaign();
            Hero proxy = world.Hero("bt_proxy_1");
            MobileParty party = world.LordParty("lord_party_7", proxy);
            PartyRegistry.RegisterProxy("bt_proxy_1", "client_hero|1", "host_owner", 9);

            // The pending proxy binds to the party its hero leads on the first lookup; the client
            // leader outranks the party's own leader as the owner id.
            Assert.Equal("client_hero|1", PartyIdResolver.ResolveLeaderHeroId(party));
            string saved = PartyRegistry.ExportMetadata();

            PartyRegistry.Clear();
            Assert.Equal("bt_proxy_1", PartyIdResolver.ResolveLeaderHeroId(party));

            Assert.Equal(1, PartyRegistry.RestorePersistentMetadata(saved + "\nnot-a-record", "load"));
            Assert.Equal("client_hero|1", PartyIdResolver.ResolveLeaderHeroId(party));
            CoopSession.IsHost = true;
            Assert.Equal("bt_proxy_1", PartyIdResolver.ResolveSyncId(party, "host_owner", 3, 4));
            Assert.Equal("host_owner", PartyIdResolver.ResolveSyncId(party, "host_owner", 3, 2));

            // Removing the party also drops its proxy, so the record cannot bind again.
            PartyRegistry.RemoveParty(party);
            Assert.False(PartyRegistry.IsTracked(party));
        }

        [Fact]
        public void SyncedPartyIsFoundByItsSyncIdAloneElseByItsIdLeaderOrCaravanOwner()
        {
            using var world = new AuthorityCampaign();
            MobileParty lordParty = world.LordParty("party_1", world.Hero("lord_1"));
            MobileParty caravan = CaravanPartyComponent.CreateCaravanParty(world.Hero("merchant_1"), world.Settlement("town_1"));
            TestCommands.WorldPartyRegistry.UpdateRegistration(77, WorldPartyKind.Caravan, caravan, "caravan-77");
            TestCommands.WorldPartyRegistry.PutPendingEntry(79, WorldPartyKind.Caravan, "caravan-79", "merchant_1", "disbanded");

            PartyResolver.ResolutionResult Resolve(ulong syncId, WorldPartyKind kind, string stringId, string leader = "", string owner = "") =>
                PartyResolver.ResolveDetailed(syncId, (byte)kind, stringId, leader, owner, "", "", "");

            // A sync id of a tracked kind decides alone: a string id naming another party is never used.
            Assert.Same(caravan, Resolve(77, WorldPartyKind.Caravan, "party_1").ResolvedParty);
            Assert.Equal("client-worldparty-not-created-yet", Resolve(78, WorldPartyKind.Caravan, "party_1").GetBlockReason());
            Assert.Equal("worldparty-kind-mismatch", Resolve(77, WorldPartyKind.Villager, "party_1").GetBlockReason());
            Assert.Equal("worldparty-already-removed", Resolve(79, WorldPartyKind.Caravan, "party_1").GetBlockReason());
            Assert.Null(Resolve(5, WorldPartyKind.None, "party_1").ResolvedParty);

            Assert.Same(lordParty, Resolve(0, WorldPartyKind.None, "party_1").ResolvedParty);
            Assert.Equal("resolved-by-leaderhero", Resolve(0, WorldPartyKind.None, "party_gone", "lord_1").GetResolutionKind());
            Assert.Same(caravan, Resolve(0, WorldPartyKind.None, "party_gone", "lord_gone", "merchant_1").ResolvedParty);
            Assert.Null(Resolve(0, WorldPartyKind.None, "party_gone", "lord_gone", "merchant_gone").ResolvedParty);
        }

        [Fact]
        public void SaveRosterFitsTheSaveFieldByDroppingInactiveSlotsAndReadsBack()
        {
            ClientRoster Roster(string activeHeroData, string otherHeroData)
            {
                var slots = Enumerable.Range(0, 6).Select(i => new RosterSlot { SlotId = "slot-" + i, Index = i }).ToList();
                slots[2].HeroData = activeHeroData;
                slots[2].DisplayName = "Ada | \"the bold\"";
                slots[2].Gold = 1200;
                slots[4].HeroData = otherHeroData;
                slots[4].IsRequested = true;
                return new ClientRoster(slots, "slot-2");
            }

            Assert.True(RosterSaveCodec.TryDecodeRoster(RosterSaveCodec.EncodeSaveRoster(Roster("hero-a", "hero-b")), out ClientRoster small));
            Assert.Equal("slot-2", small.ActiveSlotId);
            Assert.Equal("Ada | \"the bold\"", small.Slots[2].DisplayName);
            Assert.Equal(1200, small.Slots[2].Gold);
            Assert.Equal("hero-b", small.Slots[4].HeroData);
            Assert.True(small.Slots[4].IsRequested);

            Assert.True(RosterSaveCodec.TryDecodeRoster(RosterSaveCodec.EncodeSaveRoster(Roster("hero-a", new string('x', 40000))), out ClientRoster compact));
            Assert.Equal("slot-2", compact.ActiveSlotId);
            Assert.Equal("hero-a", compact.Slots[2].HeroData);
            Assert.Equal("", compact.Slots[4].HeroData);
            Assert.Equal(6, compact.Slots.Count);

            Assert.Equal("", RosterSaveCodec.EncodeSaveRoster(Roster(new string('x', 40000), "")));
            Assert.False(RosterSaveCodec.TryDecodeRoster("QlRDQ1I=", out ClientRoster none));
            Assert.Equal("", none.ActiveSlotId);
        }

        [Fact]
        public void SaveChunkAcksAndSendWindowFollowTheTransport()
        {
            Assert.Equal(64, CoopTransportRules.GetPeerLimit(CoopTransportKind.LiteNetLibDirect));
            Assert.Equal(2, CoopTransportRules.GetPeerLimit(CoopTransportKind.SteamRelay));

            // On the relay a chunk ACK goes out every 8 chunks and for the last one.
            Assert.Equal(new[] { 8, 16, 19 }, Enumerable.Range(0, 20).Where(n => CoopTransportRules.IsChunkSendable(CoopTransportKind.SteamRelay, n, 19)));
            Assert.False(CoopTransportRules.IsChunkSendable(CoopTransportKind.LiteNetLibDirect, 19, 19));

            // The host may run at most 31 chunks ahead of the slowest ACK.
            Assert.True(CoopTransportRules.IsWithinSyncWindow(39, 8));
            Assert.False(CoopTransportRules.IsWithinSyncWindow(40, 8));
        }

        [Theory]
        [InlineData("release", true, false)]
        [InlineData("no-target", true, false)]
        [InlineData("party-target", true, false)]
        [InlineData("no-behavior", true, false)]
        [InlineData("point", false, true)]
        [InlineData("point-inside-settlement", false, false)]
        [InlineData("point-with-settlement-target", false, false)]
        [InlineData("flee", false, true)]
        [InlineData("flee", true, false)]
        [InlineData("settlement", true, true)]
        [InlineData("settlement-without-id", true, false)]
        public void OnlyNameablePointOrSettlementMovesAreShared(string move, bool allowSettlementTarget, bool shared)
        {
            var entry = new PartyMapSyncEntry { HasMoveTarget = true, DefaultBehavior = 9, ShortTermBehavior = 0 };
            switch (move)
            {
                case "release": entry.IsReleaseEntry = true; break;
                case "no-target": entry.HasMoveTarget = false; break;
                case "party-target": entry.HasTargetParty = true; break;
                case "no-behavior": entry.DefaultBehavior = 0; break;
                case "point-inside-settlement": entry.HasCurrentSettlement = true; entry.CurrentSettlementId = "town_1"; break;
                case "point-with-settlement-target": entry.HasTargetSettlement = true; entry.TargetSettlementId = "town_1"; break;
                case "flee": entry.ShortTermBehavior = 10; break;
                case "settlement": entry.DefaultBehavior = 2; entry.HasTargetSettlement = true; entry.TargetSettlementId = "town_1"; break;
                case "settlement-without-id": entry.DefaultBehavior = 2; entry.HasTargetSettlement = true; break;
            }

            Assert.Equal(shared, PartyMoveSyncRules.ShouldSyncMoveTarget(entry, allowSettlementTarget));
        }

        [Fact]
        public void ClanIdentityCheckTellsSameFromDifferentClans()
        {
            PartyInfo Party(LayerKind side, string clanKey) =>
                new PartyInfo(side, "hero", "", clanKey, "", "", "", 1, 0f, 0f, "", "", "", "");

            Assert.Equal(ScopeKind.Value3, ValidationRules.ValidateClans(Party(LayerKind.Value1, ""), Party(LayerKind.Value2, ""), true).Status());
            Assert.Equal("local-clan-missing", ValidationRules.ValidateClans(Party(LayerKind.Value1, " "), Party(LayerKind.Value2, "clan_a"), false).Reason());
            Assert.Equal("remote-clan-missing", ValidationRules.ValidateClans(Party(LayerKind.Value1, "clan_a"), Party(LayerKind.Value2, ""), false).Reason());
            Assert.Equal(ScopeKind.Value2, ValidationRules.ValidateClans(Party(LayerKind.Value1, "clan_a "), Party(LayerKind.Value2, "clan_a"), false).Status());
            Assert.Equal(ScopeKind.Value1, ValidationRules.ValidateClans(Party(LayerKind.Value1, "clan_a"), Party(LayerKind.Value2, "Clan_a"), false).Status());
            // Each player's own "player_faction" is keyed by side, so two players never share it.
            Assert.Equal(ScopeKind.Value1, ValidationRules.ValidateClans(Party(LayerKind.Value1, "player_faction"), Party(LayerKind.Value2, "player_faction"), false).Status());
        }

        [Fact]
        public void SettlementOwnerChangesAreTakenOnlyForPlayerClansInTheDefaultScope()
        {
            var local = new SettlementOwnerChangedPacket { NewOwnerClanStringId = "player_faction", MapsToLocalPlayerClan = true };
            var remote = new SettlementOwnerChangedPacket { NewOwnerClanStringId = "bt_remote_client_player_faction" };
            var rebel = new SettlementOwnerChangedPacket { NewOwnerClanStringId = "vlandia_rebel_clan" };
            var native = new SettlementOwnerChangedPacket { NewOwnerClanStringId = "clan_empire_north_3" };

            Assert.True(SettlementOwnershipRules.IsSafeOwnerChange(local, ScopeKind.Value0));
            Assert.True(SettlementOwnershipRules.IsSafeOwnerChange(remote, ScopeKind.Value0));
            Assert.False(SettlementOwnershipRules.IsSafeOwnerChange(rebel, ScopeKind.Value0));
            Assert.False(SettlementOwnershipRules.IsSafeOwnerChange(native, ScopeKind.Value0));
            Assert.False(SettlementOwnershipRules.IsSafeOwnerChange(local, ScopeKind.Value2));

            Assert.True(SettlementOwnershipRules.IsForeignRebelTakeover(rebel));
            Assert.False(SettlementOwnershipRules.IsForeignRebelTakeover(new SettlementOwnerChangedPacket { NewOwnerClanStringId = "vlandia_rebel_clan", MapsToLocalPlayerClan = true }));
            Assert.False(SettlementOwnershipRules.IsForeignRebelTakeover(new SettlementOwnerChangedPacket { NewOwnerClanStringId = "vlandia_REBEL_CLAN" }));
        }

        [Fact]
        public void MapIsSafeOnlyInAQuietMapStateAndNamesTheFirstBlocker()
        {
            string Check(bool campaign = true, bool scene = true, string state = "MapState", bool loading = false, bool inMap = true,
                bool disabled = false, bool mission = false, bool mapEvent = false, bool encounter = false)
            {
                bool safe = MapSafetyGate.EvaluateMapSafety(campaign, scene, state, loading, inMap, disabled, mission, mapEvent, encounter, out string reason);
                Assert.Equal(reason == "map-safe", safe);
                return reason;
            }

            Assert.Equal("map-safe", Check());
            Assert.Equal("campaign-null", Check(campaign: false, scene: false));
            Assert.Equal("map-scene-null", Check(scene: false));
            Assert.Equal("active-state-null", Check(state: ""));
            Assert.Equal("loading:LoadingState", Check(state: "LoadingState", loading: true, inMap: false));
            Assert.Equal("state:MissionState", Check(state: "MissionState", inMap: false));
            Assert.Equal("map-state-disabled", Check(disabled: true, mission: true));
            Assert.Equal("mission-current", Check(mission: true, encounter: true));
            Assert.Equal("player-map-event", Check(mapEvent: true));
            Assert.Equal("player-encounter", Check(encounter: true));
        }

        [Fact]
        public void RecruitersMustBeLivingLeadersOfTheirPartyWhileTheSoftCheckLetsMissingOnesPass()
        {
            using var world = new AuthorityCampaign();
            Hero leader = world.Hero("lord_1");
            Hero other = world.Hero("lord_2");
            MobileParty party = world.LordParty("party_1", leader);

            Assert.False(RecruitmentGuard.IsInvalidRecruiter(leader, party, out string reason));
            Assert.True(RecruitmentGuard.IsInvalidRecruiter(other, party, out reason));
            Assert.Equal("party-leader-mismatch", reason);
            Assert.True(RecruitmentGuard.IsInvalidRecruiterSoft(other, party, out reason));
            Assert.True(RecruitmentGuard.IsInvalidRecruiter(null, party, out reason));
            Assert.Equal("hero-null", reason);
            Assert.False(RecruitmentGuard.IsInvalidRecruiterSoft(null, party, out _));
            Assert.True(RecruitmentGuard.IsInvalidRecruiter(leader, null, out reason));
            Assert.Equal("party-null", reason);
            Assert.False(RecruitmentGuard.IsInvalidRecruiterSoft(leader, null, out _));

            leader.ChangeState(Hero.CharacterStates.Dead);
            Assert.True(RecruitmentGuard.IsInvalidRecruiterSoft(leader, party, out reason));
            Assert.Equal("hero-dead", reason);
        }

        [Fact]
        public void ClientLeavingASettlementItLostIsReattachedToAMatchingOneOrTheEncounterIsClosed()
        {
            using var world = new AuthorityCampaign();
            CoopSession.IsClient = true;
            Hero player = world.Hero("main_hero");
            MobileParty.MainParty = world.LordParty("player_party", player);
            Settlement village = world.Settlement("village_1", village: true);
            Settlement town = world.Settlement("town_1");
            Campaign.Current.GameMenuManager.AddGameMenu(new GameMenu("town", "", null, GameMenu.MenuOverlayType.None, GameMenu.MenuFlags.None, null));
            var menu = new MenuContext();
            menu.SwitchToMenu("town");
            var args = new MenuCallbackArgs(menu, null);

            // Under the town menu only a town may be attached; a village last visited is refused.
            MobileParty.MainParty.LastVisitedSettlement = village;
            PlayerEncounter.Start();
            Assert.False(SettlementMenuGuard.OnLeaveSettlementConsequence(args));
            Assert.Null(PlayerEncounter.Current);
            Assert.Null(MobileParty.MainParty.CurrentSettlement);

            MobileParty.MainParty.LastVisitedSettlement = town;
            Assert.True(SettlementMenuGuard.OnLeaveSettlementConsequence(args));
            Assert.Same(town, MobileParty.MainParty.CurrentSettlement);
        }
    }
}
