// The stand-in launcher started with the game's `/multiplayer` arguments, as BattleLink starts it
// (`/multiplayer _MODULES_*...*_MODULES_ /Config DIR /LogOutputPath DIR`, BT_AUTOCONNECT_PATH naming the
// autoconnect file the module wrote): the game's multiplayer client. It fights no battle: it prints the
// server, battle and slot it would join and stays until the module's enter-idle signal for that battle
// (DIR/BattleLinkEnterIdle_<battle>.txt) or until it is ended; like a window tied to the game by a job
// object, it ends with the process that started it. It reads no input: its standard input is the game's.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Launcher
{
    internal static class MultiplayerClient
    {
        public static int Run(string[] args)
        {
            string path = Environment.GetEnvironmentVariable("BT_AUTOCONNECT_PATH");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Console.WriteLine("[multiplayer] No autoconnect file (BT_AUTOCONNECT_PATH): nothing to join.");
                return 1;
            }

            JsonElement join = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            string battleId = join.GetProperty("battleId").GetString();
            Console.WriteLine("[multiplayer] Joining " + join.GetProperty("serverName").GetString() + " at " + join.GetProperty("address").GetString() + ":" +
                join.GetProperty("port").GetInt32() + ", battle " + battleId + ", slot " + join.GetProperty("slotId").GetString() + ".");

            int index = Array.IndexOf(args, "/Config");
            string idle = Path.Combine(index >= 0 && index + 1 < args.Length ? args[index + 1] : Path.GetDirectoryName(path), "BattleLinkEnterIdle_" + battleId + ".txt");
            int parent = ParentId();
            while (!File.Exists(idle))
            {
                if (ParentId() != parent) return 0;
                Thread.Sleep(250);
            }

            Console.WriteLine("[multiplayer] Battle " + battleId + " is over: back to the lobby.");
            return 0;
        }

        /// <summary>The id of the process that started this one (0 where the system doesn't say); it changes when that process ends.</summary>
        private static int ParentId()
        {
            try
            {
                string stat = File.ReadAllText("/proc/self/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (IOException)
            {
                return 0;
            }
        }
    }
}
