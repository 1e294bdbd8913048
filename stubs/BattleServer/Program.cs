// Stand-in for the dedicated battle server BattleLink plays its co-op battles on. It fights no battle: it
// watches the module's Battles/Pending folder, and for each battle the host exports (BL_<id>_Export.xml)
// writes the ready marker BL_<id>_Ready, prints the battle (sides, parties, troops), asks its user for the
// outcome (the winning side, then how many troops fell on each side, default none) and writes it as
// BL_<id>_Result.xml to Battles/Finished in the export's own terms, for BattleLinkResultApplier.
// Started by hand, `--battles-folder DIR` names the module's Battles folder and the outcome is typed on
// standard input. Started by BattleLinkServerManager (its DedicatedServerPath being this build output), it
// reads the folder from the server.properties the manager writes, logs to bt-server.txt in /LogOutputPath
// (where the manager looks for its ready line), and, its standard input being the game's, reads the
// outcome from the file it names. Like a server tied to the game by a job object, it ends with the
// process that started it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace BattleServerStandIn
{
    internal static class Program
    {
        private static StreamWriter _log;

        private static int Main(string[] args)
        {
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            string properties = Path.Combine(root, "server.properties");
            string battles = Option(args, "--battles-folder") ?? (File.Exists(properties)
                ? File.ReadAllLines(properties).Where(l => l.StartsWith("BattlesFolder=")).Select(l => l.Substring(14)).FirstOrDefault()
                : null);
            if (battles == null)
            {
                Console.WriteLine("[battle server] Name the module's Battles folder: --battles-folder DIR.");
                return 2;
            }

            string logDir = Option(args, "/LogOutputPath");
            if (logDir != null)
                _log = new StreamWriter(new FileStream(Path.Combine(logDir, "bt-server.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            bool typed = Option(args, "/dedicatedcustomserverconfigfile") == null;
            string pending = Path.Combine(battles, "Pending");
            string finished = Path.Combine(battles, "Finished");
            Directory.CreateDirectory(pending);
            Directory.CreateDirectory(finished);

            int parent = ParentId();
            bool idle = false;
            while (ParentId() == parent)
            {
                string export = Directory.GetFiles(pending, "BL_*_Export.xml").OrderBy(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (export == null)
                {
                    if (!idle) Say("[battle server] No pending export in " + pending + "; waiting.");
                    idle = true;
                    Thread.Sleep(250);
                    continue;
                }

                idle = false;
                if (!Serve(export, pending, finished, typed, parent)) return 0;
            }

            return 0;
        }

        /// <summary>Answers one exported battle; false when the input has ended or the game is gone.</summary>
        private static bool Serve(string exportPath, string pending, string finished, bool typed, int parent)
        {
            XElement export;
            try
            {
                export = XDocument.Load(exportPath).Root;
            }
            catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException)
            {
                Thread.Sleep(250); // still being written
                return true;
            }

            string id = (string)export.Element("BattleId");
            bool hostIsAttacker = (bool)export.Element("HostIsAttacker");
            File.WriteAllText(Path.Combine(pending, "BL_" + id + "_Ready"), "");
            Say("[battle server] Battle " + id + " on " + (string)export.Element("SceneName") + " is ready (the host is the " + (hostIsAttacker ? "attacker" : "defender") + ").");
            var sides = new[] { "Attacker", "Defender" };
            foreach (string side in sides)
            {
                string culture = (string)export.Element(side).Element("CultureId");
                Say("  " + side + (culture.Length > 0 ? " (culture " + culture + ")" : "") + ":");
                foreach (XElement party in Parties(export, side))
                {
                    string who = (bool)party.Element("IsPlayerParty") ? " (host)" : (bool)party.Element("IsGhostParty") ? " (guest)" : "";
                    Say("    " + (string)party.Element("PartyId") + " \"" + (string)party.Element("PartyName") + "\"" + who + ": " +
                        string.Join(", ", Troops(party).Select(t => (int)t.Element("Count") + " " + (string)t.Element("TroopId") + ((bool)t.Element("IsHero") ? " (hero)" : ""))));
                }
            }

            string outcomeFile = Path.Combine(pending, "BL_" + id + "_Outcome.txt");
            string[] words;
            while (true)
            {
                Say("[battle server] Outcome of " + id + ": the winning side (Attacker or Defender), then how many troops fell on the attacker's and on the defender's side (default 0), e.g. \"Attacker 3 5\"" +
                    (typed ? ":" : "; write it to " + outcomeFile));
                string line = typed ? Console.ReadLine() : WaitForFile(outcomeFile, parent);
                if (line == null) return false;
                if (!typed || Console.IsInputRedirected) Say("> " + line);
                words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length >= 1 && words.Length <= 3 && sides.Any(s => s.Equals(words[0], StringComparison.OrdinalIgnoreCase))
                    && words.Skip(1).All(w => int.TryParse(w, out int n) && n >= 0))
                    break;
            }

            string winner = sides.First(s => s.Equals(words[0], StringComparison.OrdinalIgnoreCase));
            var results = new List<XElement>();
            for (int s = 0; s < 2; s++)
            {
                int fallen = words.Length > s + 1 ? int.Parse(words[s + 1]) : 0;
                foreach (XElement party in Parties(export, sides[s]))
                {
                    var killed = new List<XElement>();
                    foreach (XElement troop in Troops(party).Where(t => !(bool)t.Element("IsHero")))
                    {
                        int count = Math.Min(fallen, (int)troop.Element("Count"));
                        if (count == 0) continue;
                        fallen -= count;
                        killed.Add(new XElement("CasualtyRecord", new XElement("TroopId", (string)troop.Element("TroopId")), new XElement("Count", count)));
                    }
                    results.Add(new XElement("PartyResultExport", new XElement("PartyId", (string)party.Element("PartyId")), new XElement("Killed", killed)));
                }
            }

            var result = new XElement("BattleLinkResult",
                new XElement("BattleId", id),
                new XElement("Winner", winner),
                new XElement("HostIsAttacker", hostIsAttacker),
                new XElement("XpPerSurvivor", 0),
                new XElement("PartyResults", results));
            string resultPath = Path.Combine(finished, "BL_" + id + "_Result.xml");
            result.Save(resultPath + ".tmp");
            File.Move(resultPath + ".tmp", resultPath, true);
            File.Delete(exportPath);
            Say("[battle server] Battle " + id + " over: " + winner + " won; result written to " + resultPath);
            return true;
        }

        private static IEnumerable<XElement> Parties(XElement export, string side)
        {
            return export.Element(side).Element("Parties").Elements("PartyExport");
        }

        private static IEnumerable<XElement> Troops(XElement party)
        {
            return party.Element("Troops").Elements("TroopExport");
        }

        /// <summary>The file's first line once it is written whole (the file is then taken); null if the game is gone.</summary>
        private static string WaitForFile(string path, int parent)
        {
            while (ParentId() == parent)
            {
                try
                {
                    string text = File.ReadAllText(path);
                    if (text.Contains('\n'))
                    {
                        File.Delete(path);
                        return text.Substring(0, text.IndexOf('\n')).Trim();
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(250);
            }
            return null;
        }

        private static void Say(string line)
        {
            Console.WriteLine(line);
            _log?.WriteLine(line);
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

        /// <summary>The value after the option's name, or null.</summary>
        private static string Option(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
