using System;
using System.Text.RegularExpressions;
using Xunit;
using static BannerlordTogether.Tests.JoinJobsTests;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// The campaign map as a player uses it, through the stand-in launcher as processes: a host on a new sandbox
    /// campaign and a client by Direct IP; travel with `go NAME`, the game menus the module adds options to, and
    /// the map's time keys, meeting the other player's party, a trade the client opens with Ctrl+Y.
    /// </summary>
    [Collection("Port 47770")]
    public class MapJobsTests
    {
        [Fact]
        public void GoToATownOpensItsMenuAndTheClientSeesTheHostArrive()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);

            host.Answer("[BT] Client ready. Resuming game.", "go Northhold");
            host.WaitFor("== Menu town: Northhold ==");
            host.WaitFor(") Leave");
            Reprint(client, "== Campaign map == Bryn", shown => shown.Contains("Arin's Party in Northhold"));
        }

        [Fact]
        public void TheHostRunsTheHideoutOptionTheModuleAdds()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);

            host.Answer("[BT] Client ready. Resuming game.", "go Forest Hideout");
            client.Answer("== Campaign map == Bryn", "go Forest Hideout");
            client.WaitFor("== Menu coop_hideout_waiting: Forest Hideout ==");
            // Paused, the hour stays: by day the assault is the option that is enabled, by night the sneak-in.
            host.Answer("== Menu hideout_place: Forest Hideout ==", "keys Space");
            Match option = null;
            Reprint(host, "== Menu hideout_place", shown => (option = Regex.Match(shown, @"\d\) ((Assault|Sneak in) together)\n")).Success);
            host.Answer("== Menu hideout_place", option.Groups[1].Value);
            client.WaitFor("[Live Battle] Joining");
        }

        [Fact]
        public void KeysSpacePausesTheHostAndTheClientFollows()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);
            Reprint(client, "== Campaign map == Bryn", shown => shown.Contains("time playing."));

            host.Answer("[BT] Client ready. Resuming game.", "keys Space");
            host.WaitFor("time paused.");
            Reprint(client, "== Campaign map == Bryn", shown => shown.Contains("time paused."));
        }

        [Fact]
        public void MeetingTheClientsPartyOpensThePlayerInteractionAndBothDeclareWar()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);

            host.Answer("[BT] Client ready. Resuming game.", "go Northhold");
            host.WaitFor("== Menu town: Northhold ==");
            host.Answer(") Leave", "Leave");
            host.Answer("== Campaign map == Arin", "go Bryn's Party");
            host.Answer("== Player Interaction ==", "Declare war");
            client.Answer("== Player Interaction ==", "Declare war");
            host.WaitFor("[BT] Player clans are now at war.");
            client.WaitFor("[BT] Player clans are now at war.");
        }

        [Fact]
        public void TradedTroopsReachTheClientAndItsTradePanelCloses()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);

            client.Answer("[BT] Session ready", "keys Ctrl+Y");
            client.Answer(") Trade", "Trade");
            host.Answer("Client wants to trade with you.", "Accept");
            host.Answer(") Add troop", "Add troop");
            host.Answer("== Add Trade Troop ==", "Northern Recruit");
            host.Answer("== Add Troop Quantity ==", "5");
            host.Answer("- Northern Recruit x5", "Ready");
            client.Answer("Host Offer [READY]", "keys Ctrl+Y");
            client.Answer(") Ready", "Ready");
            client.WaitFor("[BT] Trade completed.");
            Reprint(client, "== Campaign map == Bryn", shown => shown.Contains(", 6 men,"));
        }

        internal static (Proc Host, Proc Client) Join(Run run)
        {
            Proc host = run.HostSandbox("Direct IP");
            Proc client = run.Launcher("--coop-client 127.0.0.1");
            client.Answer("== Select Character ==", "1");
            client.Answer("== Character creation ==", "Bryn");
            client.WaitFor("[launcher] Loading saved game bt_received_host");
            return (host, client);
        }

        /// <summary>Shows the prompt again (an empty line) until its last showing holds what is looked for.</summary>
        internal static void Reprint(Proc proc, string header, Func<string, bool> holds)
        {
            WaitUntil(() =>
            {
                proc.Answer(header, "");
                string output = proc.Output + "\n";
                return holds(output.Substring(output.LastIndexOf(header, StringComparison.Ordinal)));
            }, () => header + " to show what is looked for:\n" + proc.Output);
        }
    }
}
