using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static BannerlordTogether.Tests.LauncherTests;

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
            string dir = Path.Combine(Path.GetTempPath(), "bt-harness-" + Guid.NewGuid().ToString("N"));
            string logs = Path.Combine(dir, "logs");
            string saves = Path.Combine(dir, "saves");
            string report = Path.Combine(dir, "report.txt");
            Directory.CreateDirectory(logs);

            // The save to host: a sandbox co-op campaign made through the host's menus.
            WaitForHostPortFree();
            using (var maker = new LauncherProcess("--coop-host", logs, saves))
            {
                maker.Answer("== Main menu ==", "Host Co-op");
                maker.Answer("Choose how other players can find this session.", "Direct IP");
                maker.Answer("Choose the campaign to host.", "Create Sandbox Co-op");
                maker.Answer("== Character creation ==", "");
                maker.WaitFor("[BT] Hosting ready.");
            }
            string save = Path.GetFileNameWithoutExtension(Directory.GetFiles(saves, "*.sav").Single());

            string harness = "--coop-test --coop-test-auto-run --coop-test-suite pause-smoke --coop-test-output \"" + report + "\"";
            WaitForHostPortFree();
            using var host = new LauncherProcess("--coop-host " + harness + " --coop-test-autoload-save " + save, logs, saves);
            using var client = new LauncherProcess("--coop-client 127.0.0.1 " + harness, logs, saves, start: false);
            try
            {
                host.WaitFor("[launcher] Loading saved game " + save);
                client.Start();
                client.Answer("== Select Character ==", "1");
                client.Answer("== Character creation ==", "Bryn");
                WaitUntil(() => Read(report).Contains("RESULT:"), "the harness's report\n" + host.Output + "\n" + client.Output);

                string text = Read(report);
                Assert.Contains("[BT TEST] Suite: pause-smoke", text);
                // A step the client answers: the host's runner got the client's report back.
                Assert.Contains("TEST|PauseSmoke_ClientPlayableAfterUnpause|PASSED|", text);
                Match result = Regex.Match(text, @"^RESULT:(\d+)/(\d+):PASSED\r?$", RegexOptions.Multiline);
                Assert.True(result.Success, text);
                Assert.Equal(result.Groups[2].Value, result.Groups[1].Value);
                client.Stop();
                host.Stop();
                Directory.Delete(dir, true);
            }
            finally
            {
                client.Stop();
                host.Stop();
            }
        }
    }
}
