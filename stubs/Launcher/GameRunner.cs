// The stand-in launcher: starts the game a module asked for through MBGameManager.StartNewGame (a new
// sandbox campaign from the launcher's campaign.xml, or a loaded save's campaign), lets the modules add
// their behaviors (after the game's own: those that hold menus and the others the modules look up), raises
// the campaign's start events, opens character creation for a new game, shows the map, and ticks the
// campaign and the player's encounter while the map is the active state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using SandBox;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.Tableaus;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem.Load;
using TaleWorlds.ScreenSystem;

namespace Launcher
{
    internal sealed class GameRunner
    {
        private readonly List<MBSubModuleBase> _modules;
        private readonly string _newGameFile;
        private MBGameManager _started;

        public GameRunner(List<MBSubModuleBase> modules, string newGameFile)
        {
            _modules = modules;
            _newGameFile = newGameFile;
        }

        public bool IsOnMap => Campaign.Current != null && GameStateManager.Current?.ActiveState is MapState;

        public void Tick(float dt)
        {
            if (MBGameManager.Current is SandBoxGameManager manager && manager != _started)
            {
                _started = manager;
                Start(manager);
            }

            if (GameStateManager.Current?.ActiveState is MissionState mission) mission.Tick(dt);
            if (!IsOnMap) return;
            Campaign.Current.FrameTick(dt);
            PlayerEncounter.Update();
        }

        private void Start(SandBoxGameManager manager)
        {
            if (Game.Current != null) End();
            LoadResult load = manager.LoadedGameResult;
            Console.WriteLine(load != null ? "[launcher] Loading saved game " + load.SaveName + "..." : "[launcher] Starting a new sandbox campaign...");
            XDocument data = load != null ? XDocument.Load(new MemoryStream(load.Data)) : XDocument.Load(_newGameFile);

            MBObjectManager.Instance = new MBObjectManager();
            var states = new GameStateManager();
            GameStateManager.Current = states;
            Game.Current = new Game { GameStateManager = states, ObjectManager = MBObjectManager.Instance };
            Campaign.Current = new Campaign();
            CampaignData.Build(data);
            CampaignMission.MissionManager = new SandBoxMissionManager(_modules);

            var starter = new CampaignGameStarter(Campaign.Current);
            // The game's own behaviors with menus come first: their menus exist when the modules add options.
            starter.AddBehavior(new EncounterGameMenuBehavior());
            starter.AddBehavior(new PlayerTownVisitCampaignBehavior());
            starter.AddBehavior(new HideoutCampaignBehavior());
            starter.AddBehavior(new SiegeEventCampaignBehavior());
            // Then the others of the game's sandbox that the modules look up.
            starter.AddBehavior(new CraftingCampaignBehavior());
            starter.AddBehavior(new TaleWorlds.CampaignSystem.Settlements.Workshops.WorkshopsCampaignBehavior());
            starter.AddBehavior(new PrisonerReleaseCampaignBehavior());
            starter.AddBehavior(new AllianceCampaignBehavior());
            starter.AddBehavior(new PartyDiplomaticHandlerCampaignBehavior());
            foreach (MBSubModuleBase module in _modules) module.OnGameStart(Game.Current, starter);
            if (load != null)
            {
                CampaignData.LoadBehaviorData(data);
                CampaignEventDispatcher.Instance.OnGameLoaded(starter);
            }
            else
            {
                manager.OnNewGameCreated?.Invoke();
                CampaignEventDispatcher.Instance.OnNewGameCreated(starter);
            }
            CampaignEventDispatcher.Instance.OnSessionLaunched(starter);

            states.PushState(states.CreateState<MapState>());
            MapScreen.Instance = new MapScreen { IsReady = true };
            ScreenManager.PushScreen(MapScreen.Instance);
            Console.WriteLine("[launcher] Campaign started: " + Hero.MainHero?.Name + " of " + Clan.PlayerClan?.Name
                + ", " + Campaign.Current.Settlements.Count + " settlements, " + Campaign.Current.MobileParties.Count + " parties.");
            if (load == null) states.PushState(states.CreateState<CharacterCreationState>());
        }

        /// <summary>Ends the running game before another starts: the modules are told, the old behaviors stop listening.</summary>
        private void End()
        {
            foreach (MBSubModuleBase module in _modules) module.OnGameEnd(Game.Current);
            foreach (PropertyInfo property in typeof(CampaignEvents).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                object campaignEvent = property.GetValue(null);
                MethodInfo clear = campaignEvent?.GetType().GetMethod("ClearListeners");
                foreach (CampaignBehaviorBase behavior in Campaign.Current.CampaignBehaviors) clear?.Invoke(campaignEvent, new object[] { behavior });
            }
            if (ScreenManager.TopScreen == MapScreen.Instance) ScreenManager.PopScreen();
            MapScreen.Instance = null;
            Hero.MainHero = null;
            Clan.PlayerClan = null;
            MobileParty.MainParty = null;
            Campaign.Current = null;
            Game.Current = null;
            GameStateManager.Current = TaleWorlds.MountAndBlade.Module.CurrentModule.GlobalGameStateManager;
        }
    }
}
