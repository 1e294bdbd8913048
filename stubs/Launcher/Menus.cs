// The stand-in launcher: the game's own screens as text: the main menu (its initial state options),
// character creation, the saved games' list, any other screen a module opens, and the campaign map with its
// game menus (GameMenuPrompt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SandBox;
using SandBox.View;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.MountAndBlade.View.Tableaus;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace Launcher
{
    internal sealed class Menus
    {
        private readonly GameRunner _game;
        private readonly Prompt _mainMenu = new MainMenuPrompt();
        private Prompt _map;
        private GameMenuPrompt _menu;
        private Campaign _mapCampaign;
        private ScreenBase _screen;
        private Prompt _screenPrompt;
        private GameState _creation;
        private Prompt _creationPrompt;
        private LayerPrompt _layers;
        private MissionPrompt _mission;

        public Menus(GameRunner game) { _game = game; }

        /// <summary>The game's own options, added before the modules load (the modules may hide them).</summary>
        public static void AddGameOptions(Action exit)
        {
            Module module = Module.CurrentModule;
            module.AddInitialStateOption(new InitialStateOption("ContinueCampaign", new TextObject("Continue Campaign"), 1,
                () => LoadSave(SaveFiles().FirstOrDefault()), () => (!SaveFiles().Any(), new TextObject("No saved game"))));
            module.AddInitialStateOption(new InitialStateOption("SandBoxNewGame", new TextObject("SandBox"), 3,
                () => MBGameManager.StartNewGame(new SandBoxGameManager()), null));
            module.AddInitialStateOption(new InitialStateOption("Exit", new TextObject("Exit"), 9999, exit, null));
        }

        /// <summary>What waits for input when no inquiry is open, with the top screen's layers over it.</summary>
        public Prompt Current() => LayerPrompt.Over(Under(), ref _layers);

        /// <summary>What waits for input when no inquiry is open.</summary>
        private Prompt Under()
        {
            ScreenBase top = ScreenManager.TopScreen;
            if (top is MissionScreen missionScreen) return _mission?.Screen == missionScreen ? _mission : _mission = new MissionPrompt(missionScreen);
            if (top != null && !(top is MapScreen))
            {
                if (top != _screen)
                {
                    _screen = top;
                    _screenPrompt = top is SaveLoadScreen ? new SaveListPrompt() : new ScreenPrompt(top);
                }
                return _screenPrompt;
            }
            GameState active = GameStateManager.Current?.ActiveState;
            if (active is CharacterCreationState)
            {
                if (active != _creation) _creationPrompt = new CharacterCreationPrompt(_creation = active);
                return _creationPrompt;
            }
            if (_game.IsOnMap)
            {
                if (Campaign.Current != _mapCampaign)
                {
                    _mapCampaign = Campaign.Current;
                    _map = new MapPrompt();
                }
                MenuContext menu = Campaign.Current.CurrentMenuContext;
                if (menu?.GameMenu == null) return _map;
                if (_menu?.Context != menu || _menu.Menu != menu.GameMenu) _menu = new GameMenuPrompt(menu);
                return _menu;
            }
            return Game.Current == null ? _mainMenu : null;
        }

        /// <summary>The save files' names, newest first.</summary>
        private static List<string> SaveFiles()
        {
            return Directory.Exists(FileDriver.SaveFolder)
                ? new DirectoryInfo(FileDriver.SaveFolder).GetFiles("*.sav").OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToList()
                : new List<string>();
        }

        private static void LoadSave(string name)
        {
            SandBoxSaveHelper.TryLoadSave(name == null ? null : MBSaveLoad.GetSaveFileWithName(name), result =>
            {
                MBSaveLoad.OnStartGame(result);
                MBGameManager.StartNewGame(new SandBoxGameManager(result));
            }, () => Console.WriteLine("[launcher] The saved game " + name + " could not be read."));
        }

        private sealed class MainMenuPrompt : Prompt
        {
            private List<InitialStateOption> _options = new List<InitialStateOption>();

            public override void Print()
            {
                _options = Module.CurrentModule.GetInitialStateOptions().Where(o => !o.IsHidden()).ToList();
                Console.WriteLine("== Main menu ==");
                for (int i = 0; i < _options.Count; i++)
                {
                    (bool disabled, TextObject reason) = _options[i].IsDisabledAndReason();
                    Console.WriteLine("  " + (i + 1) + ") " + _options[i].Name + (disabled ? " (disabled: " + reason + ")" : ""));
                }
            }

            public override bool Answer(string line)
            {
                int chosen = Choose(line, _options.Select(o => o.Name.ToString()).ToList());
                if (chosen < 0 || _options[chosen].IsDisabledAndReason().Item1) return false;
                _options[chosen].DoAction();
                return true;
            }
        }

        private sealed class SaveListPrompt : Prompt
        {
            private List<string> _saves = new List<string>();

            public override void Print()
            {
                _saves = SaveFiles();
                Console.WriteLine("== Saved games (" + FileDriver.SaveFolder + ") ==");
                for (int i = 0; i < _saves.Count; i++)
                {
                    string hero = MBSaveLoad.GetSaveFileWithName(_saves[i])?.MetaData["MainHeroName"];
                    Console.WriteLine("  " + (i + 1) + ") " + _saves[i] + (hero == null ? "" : " - " + hero));
                }
                Console.WriteLine("  Choose a save to load by number or name; \"-\" alone: back.");
            }

            public override bool Answer(string line)
            {
                int chosen = Choose(line, _saves);
                if (line != "-" && chosen < 0) return false;
                ScreenManager.PopScreen();
                if (chosen >= 0) LoadSave(_saves[chosen]);
                return true;
            }
        }

        private sealed class ScreenPrompt : Prompt
        {
            private readonly ScreenBase _screen;

            public ScreenPrompt(ScreenBase screen) { _screen = screen; }

            public override void Print()
            {
                Console.WriteLine("== " + _screen.GetType().Name + " ==" + (LayerPrompt.HasMovies(_screen) ? "" : " (nothing is drawn; Enter closes it)"));
            }

            public override bool Answer(string line)
            {
                if (LayerPrompt.HasMovies(_screen)) return false;
                if (ScreenManager.TopScreen == _screen) ScreenManager.PopScreen();
                return true;
            }
        }

        /// <summary>Character creation asks for the main hero's name, then returns to the map.</summary>
        private sealed class CharacterCreationPrompt : Prompt
        {
            private readonly GameState _state;

            public CharacterCreationPrompt(GameState state) { _state = state; }

            public override void Print()
            {
                Console.WriteLine("== Character creation ==");
                Console.WriteLine("  Name your hero of " + Clan.PlayerClan?.Name + "; an empty line keeps \"" + Hero.MainHero?.Name + "\".");
            }

            public override bool Answer(string line)
            {
                if (line.Length > 0) Hero.MainHero.SetName(new TextObject(line), new TextObject(line));
                if (GameStateManager.Current.ActiveState == _state) GameStateManager.Current.PopState();
                CampaignEventDispatcher.Instance.OnCharacterCreationIsOver();
                return true;
            }
        }

        /// <summary>The map: where the main party is and goes, and the time control; `go NAME` gives the main
        /// party the move order a click on a settlement or party gives.</summary>
        private sealed class MapPrompt : Prompt
        {
            public override void Print()
            {
                MobileParty party = MobileParty.MainParty;
                CampaignTimeControlMode mode = Campaign.Current.TimeControlMode;
                object target = party?.DefaultBehavior == AiBehavior.None ? null : (object)party?.TargetSettlement?.Name ?? party?.TargetParty?.Name;
                Console.WriteLine("== Campaign map == " + Hero.MainHero?.Name + " of " + Clan.PlayerClan?.Name
                    + (party?.CurrentSettlement != null ? " in " + party.CurrentSettlement.Name : " " + Where(party?.Position ?? CampaignVec2.Zero))
                    + (target != null ? " going to " + target : "") + ", " + party?.MemberRoster.TotalManCount + " men, day " + (int)CampaignTime.Now.ToDays
                    + ", time " + (mode == CampaignTimeControlMode.Stop || mode == CampaignTimeControlMode.FastForwardStop ? "paused"
                        : mode.ToString().Contains("FastForward") ? "fast forward" : "playing") + ".");
                Console.WriteLine("  Settlements: " + string.Join(", ", Settlement.All.Select(s => s.Name + " " + Where(s.Position))) + ".");
                Console.WriteLine("  Parties: " + string.Join(", ", MobileParty.All.Where(p => p != party && p.IsActive && p.IsVisible && !p.IsGarrison && !p.IsMilitia)
                    .Select(p => p.Name + (p.CurrentSettlement != null ? " in " + p.CurrentSettlement.Name : " " + Where(p.Position)))) + ".");
                Console.WriteLine("  \"go NAME\" travels to a settlement or party (name or id); \"save NAME\" saves the campaign;");
                Console.WriteLine("  keys Space pauses or plays, keys 1 plays, keys 2 or keys 3 fast-forwards; Ctrl+C quits.");
            }

            public override bool Answer(string line)
            {
                string name = line.Length > 3 ? line.Substring(3).Trim() : "";
                if (line.StartsWith("go ", StringComparison.OrdinalIgnoreCase) && name.Length > 0) return Go(name);
                if (!line.StartsWith("save ", StringComparison.OrdinalIgnoreCase) || line.Length <= 5) return false;
                Campaign.Current.SaveHandler.SaveAs(line.Substring(5).Trim());
                Console.WriteLine("[launcher] Saved as " + line.Substring(5).Trim() + ".");
                return true;
            }

            private static string Where(CampaignVec2 position) => "at (" + position.X.ToString("0") + ", " + position.Y.ToString("0") + ")";

            private static bool Go(string name)
            {
                bool Named(object shown, string id) => string.Equals(shown?.ToString(), name, StringComparison.OrdinalIgnoreCase) || string.Equals(id, name, StringComparison.OrdinalIgnoreCase);
                MobileParty main = MobileParty.MainParty;
                Settlement settlement = Settlement.All.FirstOrDefault(s => Named(s.Name, s.StringId));
                MobileParty party = settlement == null ? MobileParty.All.FirstOrDefault(p => p != main && p.IsActive && Named(p.Name, p.StringId)) : null;
                if (settlement == null && party == null)
                {
                    Console.WriteLine("  No settlement or party is named " + name + ".");
                    return false;
                }
                if (settlement != null) main.SetMoveGoToSettlement(settlement, MobileParty.NavigationType.Default, false);
                else main.SetMoveEngageParty(party, MobileParty.NavigationType.Default);
                Console.WriteLine("[launcher] Going to " + (settlement?.Name ?? party.Name) + ".");
                return true;
            }
        }
    }
}
