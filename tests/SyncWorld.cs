using System;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Tests
{
    /// <summary>One side's campaign (host or client) on the map: its own Campaign, object manager and
    /// state stack. <see cref="Enter"/> makes it the current one, as the launcher does on each machine.</summary>
    internal sealed class SyncWorld
    {
        private readonly Campaign _campaign = new Campaign();
        private readonly MBObjectManager _objects = new MBObjectManager();
        private readonly GameStateManager _states = new GameStateManager();
        private readonly Clan _playerClan;
        private MobileParty _mainParty;

        /// <summary>Each side has its player: clan "player_faction" led by "main_hero".</summary>
        public SyncWorld()
        {
            Enter();
            _states.PushState(new MapState());
            _playerClan = Clan("player_faction", "main_hero");
            Enter();
        }

        public SyncWorld Enter()
        {
            Campaign.Current = _campaign;
            MBObjectManager.Instance = _objects;
            GameStateManager.Current = _states;
            TaleWorlds.CampaignSystem.Clan.PlayerClan = _playerClan;
            Hero.MainHero = _playerClan?.Leader;
            MobileParty.MainParty = _mainParty;
            return this;
        }

        /// <summary>The player's own party, led by the main hero.</summary>
        public MobileParty MainParty(float x = 0f, float y = 0f)
        {
            Enter();
            _mainParty ??= LordParty(Hero.MainHero, x, y);
            MobileParty.MainParty = _mainParty;
            return _mainParty;
        }

        public static ItemObject Item(string id) =>
            MBObjectManager.Instance.GetObject<ItemObject>(id) ?? MBObjectManager.Instance.RegisterObject(new ItemObject(id));

        public Kingdom Kingdom(string id, Clan ruler)
        {
            Kingdom kingdom = TaleWorlds.CampaignSystem.Kingdom.CreateKingdom(id);
            kingdom.RulingClan = ruler;
            ruler.Kingdom = kingdom;
            return kingdom;
        }

        public Clan Clan(string id, string leaderId)
        {
            Clan clan = TaleWorlds.CampaignSystem.Clan.CreateClan(id);
            Hero leader = Hero.CreateHero(leaderId);
            leader.Clan = clan;
            clan.SetLeader(leader);
            return clan;
        }

        public Settlement Town(string id, Clan owner)
        {
            Settlement settlement = Settlement.CreateSettlement(id);
            settlement.SetSettlementComponent(new Town());
            settlement.OwnerClan = owner;
            return settlement;
        }

        public Settlement Village(string id, Settlement bound)
        {
            Settlement settlement = Settlement.CreateSettlement(id);
            settlement.SetSettlementComponent(new TaleWorlds.CampaignSystem.Settlements.Village { Bound = bound });
            return settlement;
        }

        /// <summary>A bandit clan whose parties start from a template of five "<paramref name="id"/>_bandit",
        /// and its hideout.</summary>
        public Settlement Hideout(string id, string clanId)
        {
            Clan clan = TaleWorlds.CampaignSystem.Clan.CreateClan(clanId);
            clan.IsBanditFaction = true;
            clan.DefaultPartyTemplate = new PartyTemplateObject(clanId + "_template");
            clan.DefaultPartyTemplate.Stacks.Add(new PartyTemplateStack(Troop(clanId + "_bandit"), 5, 9));
            Settlement settlement = Settlement.CreateSettlement(id);
            settlement.SetSettlementComponent(new TaleWorlds.CampaignSystem.Settlements.Hideout());
            return settlement;
        }

        public MobileParty LordParty(Hero lord, float x, float y)
        {
            return LordPartyComponent.CreateLordParty(lord.StringId, lord, new CampaignVec2(new Vec2(x, y), true), 0f, null, lord);
        }

        public static CharacterObject Troop(string id) => CharacterObject.Find(id) ?? CharacterObject.CreateFrom(id);

        /// <summary>Runs a private member of the module the way its own callers do.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                ?? throw new MissingMethodException(type.Name, name);
            return method.Invoke(target is Type ? null : target, args);
        }

        private static readonly System.Collections.Generic.List<PropertyInfo> Instances = new System.Collections.Generic.List<PropertyInfo>();

        /// <summary>Makes the behavior the one the module reaches through its static Instance, as its
        /// RegisterEvents does (without adding listeners to the static campaign events).</summary>
        public static T AsInstance<T>(T behavior)
        {
            PropertyInfo instance = typeof(T).GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            instance.SetValue(null, behavior);
            Instances.Add(instance);
            return behavior;
        }

        /// <summary>The player clan identity exchange of ClanModeSyncBehavior: the remote side builds
        /// its identity packet, the local side takes its own snapshot and receives the remote one.
        /// Returns the local side's behavior, which then knows the clan mode.</summary>
        public static ClanModeSyncBehavior ExchangeClanIdentity(SyncWorld local, bool localIsHost, SyncWorld remote)
        {
            remote.Enter();
            CoopSession.IsHost = !localIsHost;
            CoopSession.IsClient = localIsHost;
            var args = new object[] { null };
            SyncWorld.Call(typeof(ClanModeSyncBehavior), "TryBuildLocalSnapshot", args);
            var packet = (BannerlordTogether.Packets.PlayerClanIdentitySnapshotPacket)SyncWorld.Call(typeof(ClanModeSyncBehavior), "ToPacket", 1u, args[0]);
            byte[] data = BannerlordTogether.Network.PacketSerializer.SerializePlayerClanIdentitySnapshot(packet);

            local.Enter();
            CoopSession.IsHost = localIsHost;
            CoopSession.IsClient = !localIsHost;
            var behavior = AsInstance(new ClanModeSyncBehavior());
            behavior.ForceSendLocalSnapshot("test");
            behavior.HandlePlayerClanIdentity(data);
            CoopSession.IsHost = false;
            CoopSession.IsClient = false;
            return behavior;
        }

        /// <summary>Leaves the session and the campaign singletons as a fresh process has them.</summary>
        public static void Reset()
        {
            CoopSession.Reset(stopNetworking: false);
            foreach (PropertyInfo instance in Instances) instance.SetValue(null, null);
            Instances.Clear();
            BannerlordTogether.Diagnostics.PartyRegistry.Clear();
            TestCommands.WorldPartyRegistry.ClearAll();
            Campaign.Current = null;
            GameStateManager.Current = null;
            SandBox.View.Map.MapScreen.Instance = null;
            MobileParty.MainParty = null;
            Hero.MainHero = null;
            TaleWorlds.CampaignSystem.Clan.PlayerClan = null;
        }
    }
}
