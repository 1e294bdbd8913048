using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static BannerlordTogether.Tests.JoinJobsTests;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// The module's own end-to-end harness run through the stand-in launcher: a host that loads a
    /// co-op save by --coop-test-autoload-save, a client that joins it over loopback, both with
    /// --coop-test --coop-test-auto-run. Once the client is in, the host's runner sends its steps to
    /// the client, collects the reports and writes the suite's report to --coop-test-output.
    /// </summary>
    [Collection("Port 47770")]
    public class HarnessTests
    {
        [Fact]
        public void PauseSmokeSuiteRunsBetweenHostAndClientAndPasses()
        {
            string text = RunSuite("pause-smoke");
            Assert.Contains("[BT TEST] Suite: pause-smoke", text);
            // A step the client answers: the host's runner got the client's report back.
            Assert.Contains("TEST|PauseSmoke_ClientPlayableAfterUnpause|PASSED|", text);
            Match result = Regex.Match(text, @"^RESULT:(\d+)/(\d+):PASSED\r?$", RegexOptions.Multiline);
            Assert.True(result.Success, text);
            Assert.Equal(result.Groups[2].Value, result.Groups[1].Value);
        }

        /// <summary>
        /// Leaving a host battle's join menu ends the client's takeover of it, so the client can
        /// click the battle's parties again and gets the join menu anew.
        /// </summary>
        [Fact]
        public void ClientJoinsAHostBattleAgainAfterLeavingItsJoinMenu()
        {
            string text = RunSuite("party-battle-client-join-full-gameplay-smoke");
            Assert.Contains("TEST|PartyBattleClientJoinFullGameplay_ClientImmediateReClickLord|PASSED|", text);
            Assert.Contains("TEST|PartyBattleClientJoinFullGameplay_ClientEnemyNativeContactJoin|PASSED|", text);
        }

        [Fact]
        public void FieldBattleSuiteChecksTheClientWhileBothStandInTheBattle()
        {
            // A co-op field battle with the joined client: the host's commands reach the client in
            // the battle, and the mission's kill cheat fells the 25 enemies the burst asks for.
            string text = RunSuite("spnative-ts25-save-roster-field-smoke");
            Assert.Contains("TEST|SpNativeTs25SaveRosterFieldSmoke_ClientSceneActive|PASSED|", text);
            Assert.Contains("TEST|SpNativeTs25SaveRosterFieldSmoke_HostCheatKillEnemy|PASSED|", text);
        }

        /// <summary>
        /// The client's mirror of its own caravan stands in the client's player clan, led by a
        /// companion of that clan: the harness compares both with that clan.
        /// </summary>
        [Fact]
        public void CompanionAssetDisbandSuiteFindsTheClientCaravanInTheClientsClan()
        {
            string text = RunSuite("companion-asset-disband-smoke");
            Assert.Contains("TEST|CompanionAssetDisband_ClientCaravanActualClanBound|PASSED|", text);
            Assert.Contains("TEST|CompanionAssetDisband_ClientCaravanCompanionBound|PASSED|", text);
        }

        private static string RunSuite(string suite)
        {
            using var run = new Run();
            string report = Path.Combine(run.Dir, "report.txt");

            // The save to host: a sandbox co-op campaign made through the host's menus.
            run.HostSandbox("Direct IP").Stop();
            string save = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(run.Dir, "saves"), "*.sav").Single());

            string harness = "--coop-test --coop-test-auto-run --coop-test-suite " + suite + " --coop-test-output \"" + report + "\"";
            Run.WaitForHostPortFree();
            Proc host = run.Launcher("--coop-host " + harness + " --coop-test-autoload-save " + save);
            host.WaitFor("[launcher] Loading saved game " + save);
            Proc client = run.Launcher("--coop-client 127.0.0.1 " + harness);
            client.Answer("== Select Character ==", "1");
            client.Answer("== Character creation ==", "Bryn");
            // A battle suite runs past one wait's limit: each wait is for the report's next line.
            string text;
            while (!(text = Run.Read(report)).Contains("RESULT:"))
                WaitUntil(() => Run.Read(report).Length > text.Length, () => "the harness's report\n" + host.Output + "\n" + client.Output);
            return text;
        }
    }
}
