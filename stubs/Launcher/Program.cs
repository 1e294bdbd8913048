// The stand-in launcher: the short program that does the game's part for the modules and no more. It
// loads the modules named by each SubModule.xml, calls their lifecycle in the game's order, shows the
// main menu, inquiries and messages as text and reads the choices from standard input, and runs the
// campaign a module starts. Its own command line is the modules' (they read the --coop-* flags);
// launcher options start with --launcher-:
//   --launcher-save-dir DIR       the save folder (default: a per-user folder)
//   --launcher-exit-after SECONDS ends the program after that time
// It ends on Ctrl+C, at the end of standard input, on the main menu's Exit, or after --launcher-exit-after.
// Started with the game's /multiplayer arguments it is the game's multiplayer client (MultiplayerClient.cs).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.Tableaus;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace Launcher
{
    internal static class Program
    {
        private const double FrameSeconds = 1.0 / 60.0;
        private static volatile bool _quit;

        private static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/multiplayer") >= 0) return MultiplayerClient.Run(args);
            string saveDir = Option(args, "--launcher-save-dir");
            string exitAfter = Option(args, "--launcher-exit-after");
            double exitAfterSeconds = exitAfter == null ? double.PositiveInfinity : double.Parse(exitAfter, CultureInfo.InvariantCulture);

            FileDriver.SaveFolder = Path.GetFullPath(saveDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "BannerlordTogether", "Saves"));
            Directory.CreateDirectory(FileDriver.SaveFolder);
            Console.WriteLine("[launcher] Saves: " + FileDriver.SaveFolder);

            var globalStates = new GameStateManager();
            Module.CurrentModule = new Module { GlobalGameStateManager = globalStates };
            GameStateManager.Current = globalStates;
            ThumbnailCacheManager.Current = new ThumbnailCacheManager();
            globalStates.PushState(globalStates.CreateState<InitialState>());
            Menus.AddGameOptions(() => _quit = true);

            var ui = new ConsoleUi();
            ui.Start();
            Steamworks.SteamAPI.Init();
            List<MBSubModuleBase> modules = ModuleLoader.LoadAll(ModuleLoader.FindModulesRoot());
            foreach (MBSubModuleBase module in modules) module.OnSubModuleLoad();
            foreach (MBSubModuleBase module in modules) module.OnBeforeInitialModuleScreenSetAsRoot();

            var game = new GameRunner(modules, Path.Combine(AppContext.BaseDirectory, "campaign.xml"));
            var menus = new Menus(game);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                _quit = true;
            };

            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!_quit && !ui.InputEnded && clock.Elapsed.TotalSeconds < exitAfterSeconds)
            {
                double now = clock.Elapsed.TotalSeconds;
                float dt = (float)(now - last);
                last = now;
                TaleWorlds.InputSystem.Input.NextFrame();
                foreach (MBSubModuleBase module in modules) module.OnApplicationTick(dt);
                ScreenManager.Tick(dt);
                game.Tick(dt);
                ui.Tick(menus.Current());
                double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }

            Console.WriteLine("[launcher] Exiting.");
            foreach (MBSubModuleBase module in modules) module.OnSubModuleUnloaded();
            return 0;
        }

        /// <summary>The value after the option's name, or null.</summary>
        private static string Option(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
