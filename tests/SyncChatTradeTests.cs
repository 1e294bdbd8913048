using System;
using System.Collections.Generic;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncChatTradeTests : IDisposable
    {
        private readonly List<string> _shown = new List<string>();

        public SyncChatTradeTests() => InformationManager.MessageDisplayed += OnShown;

        public void Dispose()
        {
            InformationManager.MessageDisplayed -= OnShown;
            SyncWorld.Reset();
        }

        private void OnShown(InformationMessage message) => _shown.Add(message.Information);

        private static PlayerChatPacket Received(string id, string text) =>
            PacketSerializer.DeserializePlayerChat(PacketSerializer.SerializePlayerChat(new PlayerChatPacket
            {
                MessageId = id,
                SenderSide = PlayerChatSenderSide.Host,
                SenderHeroName = "Derthert",
                Text = text,
            }));

        [Fact]
        public void HostChatLineIsShownOnTheClientAsOneCleanLine()
        {
            CoopSession.IsClient = true;

            new PlayerChatBehavior().HandlePlayerChat(Received("m1", "  meet\nat\tthe ford  "));

            Assert.Equal(new[] { "[BT Chat] Derthert: meetat the ford" }, _shown);
        }

        [Fact]
        public void ARelayedCopyOfAMessageAlreadySeenIsNotShownAgain()
        {
            CoopSession.IsClient = true;
            var chat = new PlayerChatBehavior();

            chat.HandlePlayerChat(Received("m1", "hello"));
            chat.HandlePlayerChat(Received("m1", "hello"));
            chat.HandlePlayerChat(Received("m2", "hello"));

            Assert.Equal(2, _shown.Count);
        }

        private static MobileParty ClientWithGoods()
        {
            var client = new SyncWorld();
            MobileParty party = client.MainParty();
            Hero.MainHero.Gold = 200;
            party.ItemRoster.AddToCounts(SyncWorld.Item("grain"), 5);
            SyncWorld.Item("sword");
            SyncWorld.Troop("recruit");
            CoopSession.IsClient = true;
            return party;
        }

        private static byte[] Result(int clientGold) =>
            PacketSerializer.SerializePlayerTradeResult(new PlayerTradeResultPacket
            {
                SessionId = "s1",
                Success = true,
                ClientOfferedGold = clientGold,
                ClientOfferedItems = new[] { new TradeItemStack { ItemId = "grain", ModifierId = "", Count = 2 } },
                HostOfferedGold = 30,
                HostOfferedItems = new[] { new TradeItemStack { ItemId = "sword", ModifierId = "", Count = 1 } },
                HostOfferedTroops = new[] { new TradeTroopStack { TroopId = "recruit", Count = 2 } },
            });

        [Fact]
        public void CommittedTradeMovesGoldItemsAndTroopsOnTheClient()
        {
            MobileParty party = ClientWithGoods();

            new PlayerTradeBehavior().HandleTradeResult(PacketSerializer.DeserializePlayerTradeResult(Result(50)));

            Assert.Equal(180, Hero.MainHero.Gold);
            Assert.Equal(3, party.ItemRoster.GetItemNumber(SyncWorld.Item("grain")));
            Assert.Equal(1, party.ItemRoster.GetItemNumber(SyncWorld.Item("sword")));
            Assert.Equal(2, party.MemberRoster.GetTroopCount(SyncWorld.Troop("recruit")));
        }

        [Fact]
        public void TradeTheClientCanNoLongerPayForChangesNothing()
        {
            MobileParty party = ClientWithGoods();

            new PlayerTradeBehavior().HandleTradeResult(PacketSerializer.DeserializePlayerTradeResult(Result(500)));

            Assert.Equal(200, Hero.MainHero.Gold);
            Assert.Equal(5, party.ItemRoster.GetItemNumber(SyncWorld.Item("grain")));
            Assert.Equal(0, party.ItemRoster.GetItemNumber(SyncWorld.Item("sword")));
        }
    }
}
