using System.IO;
using Xunit;
using static BannerlordTogether.Tests.JoinJobsTests;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// BattleLink through launcher processes, as README says: with BattleLinkConfig.json in the module's Battles
    /// folder, the host's co-op attack exports the battle, the stand-in battle server answers with the outcome
    /// typed at it, the host applies the result and tells the client; both start the multiplayer client (the
    /// launcher's /multiplayer mode), which ends when the battle is over.
    /// </summary>
    [Collection("Port 47770")]
    public class BattleLinkServerTests
    {
        [Fact]
        public void CoopAttackIsFoughtOnTheBattleServerAndItsOutcomeApplied()
        {
            string battles = Path.Combine(RepositoryRoot, "stubs", "Launcher", "bin", Configuration, "net10.0", "Modules", "BannerlordTogether", "Battles");
            string config = Path.Combine(battles, "BattleLinkConfig.json");
            // A new server serves what an earlier run left pending, as the game's does.
            if (Directory.Exists(Path.Combine(battles, "Pending"))) Directory.Delete(Path.Combine(battles, "Pending"), true);
            Directory.CreateDirectory(battles);
            File.WriteAllText(config, "{ \"BattleLinkEnabled\": true }");
            try
            {
                using var run = new Run();
                Proc server = run.Start(Path.Combine(RepositoryRoot, "stubs", "BattleServer", "bin", Configuration, "bin", "Win64_Shipping_Server", "DedicatedCustomServer.Starter.dll"),
                    "--battles-folder \"" + battles + "\"", false);
                server.WaitFor("[battle server] No pending export");
                Proc host = run.HostSandbox("Direct IP");
                Proc client = run.Launcher("--coop-client 127.0.0.1");
                client.Answer("== Select Character ==", "1");
                client.Answer("== Character creation ==", "Bryn");
                host.Answer("[BT] Client ready. Resuming game.", "go looters_1");
                host.WaitFor("== Menu encounter: Looters ==");
                client.Answer("[BT] Session ready", "go looters_1");
                // The guest's party joins the host's encounter, which then offers the co-op attack.
                WaitUntil(() => run.Log("host").Contains("[HOST MERGE] OnPreEncounterMergeRequest: consumed pending merge"), () => "the guest's party to join\n" + run.Log("host"));
                host.Answer("You have met another party.", "");
                host.Answer("Attack! (MP-Battlelink(OLD))", "Attack! (MP-Battlelink(OLD))");

                server.WaitFor("looters_1 \"Looters\": 7 looter");
                host.WaitFor(", slot Host.");
                client.WaitFor(", slot Guest.");
                server.Answer("[battle server] Outcome of", "Attacker 3 4");
                host.WaitFor("[BattleLink] Battle result applied. Victory!");
                host.WaitFor("[multiplayer] Battle");
                client.WaitFor("[BattleLink] Battle resolved by host.");
                client.WaitFor("[multiplayer] Battle");
                // The encounter ends with the battle it applied: the host's map shows again.
                WaitUntil(() => host.Output.Substring(host.Output.IndexOf("Battle result applied")).Contains("== Campaign map =="), () => "the map after the battle\n" + host.Output);
                string log = run.Log("host");
                Assert.Contains("Casualties applied for party main_hero_party_1: killed=3", log);
                Assert.Contains("Casualties applied for party looters_1: killed=4", log);
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
