using Xunit;
using static BannerlordTogether.Tests.JoinJobsTests;
using static BannerlordTogether.Tests.MapJobsTests;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// Missions as a player opens them, through the stand-in launcher as processes: the co-op battle the host
    /// starts from the encounter menu with the client's party joined (the host's debug key K fells an enemy),
    /// the same battle seen by a spectator and its nameplate key, a walk around a town's center, and the siege
    /// battle of an enemy castle the host besieges and the client joins.
    /// </summary>
    [Collection("Port 47770")]
    public class MissionJobsTests
    {
        [Fact]
        public void ANativeBattleWithAJoinedClientOpensAndEndsOnBothSides()
        {
            using var run = new Run { HostArgs = "--coop-host --coop-hotkeys" };
            (Proc host, Proc client) = Join(run);
            host.Answer("[BT] Client ready. Resuming game.", "go Looters");
            host.Answer("You have met another party.", "");
            client.Answer("== Campaign map == Bryn", "go Looters");
            AttackTogether(host);

            host.Answer("== Mission: Battle ==", "ready");
            client.Answer("== Mission: Battle ==", "ready");
            Reprint(client, "== Mission: Battle ==", shown => shown.Contains("Defender: 7 active of 7 agents.") && shown.Contains("Main agent: Bryn"));
            for (int left = 7; left > 0; left--)
            {
                Reprint(host, "== Mission: Battle ==", shown => shown.Contains("Defender: " + left + " active"));
                Reprint(client, "== Mission: Battle ==", shown => shown.Contains("Defender: " + left + " active"));
                host.Answer("== Mission: Battle ==", "keys K");
            }
            client.WaitFor("[Live Battle] Victory!");
            client.WaitFor("[BT] Battle concluded");
            host.WaitFor("== Campaign map == Arin");
            Assert.Contains("outcome=HostSideWon", run.Log("host"));
        }

        [Fact]
        public void ASpectatorSeesTheHostsBattleAndItsKeyUTogglesItsNameplates()
        {
            using var run = new Run();
            Proc host = run.HostSandbox("Direct IP");
            Proc spectator = run.Launcher("--coop-spectator 127.0.0.1 --coop-chat");
            host.Answer("[BT] Save transfer complete.", "go Looters");
            spectator.WaitFor("== Campaign map == Arin");
            AttackTogether(host);

            Reprint(spectator, "== Mission: Battle ==", shown => shown.Contains("Defender: 7 active of 7 agents."));
            spectator.Answer("== Mission: Battle ==", "keys U");
            spectator.WaitFor("[BT] Spectator nameplates off");
            spectator.Answer("== Mission: Battle ==", "keys U");
            spectator.WaitFor("[BT] Spectator nameplates on");
        }

        [Fact]
        public void ATownWalkOpensForTheWalkingPlayer()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);
            client.Answer("== Campaign map == Bryn", "go Northhold");
            client.Answer("== Menu town: Northhold ==", "Take a walk");

            client.WaitFor("== Mission: TownCenter == scene town_north_center.");
            WaitUntil(() => run.Log("client").Contains("[TOWN-WALK] Mission behavior injected"), () => "the town walk behaviour\n" + run.Log("client"));
        }

        [Fact]
        public void AClientJoinsTheHostsSiegeOfAnEnemyCastleAndItsBattleOpensOnBothSides()
        {
            using var run = new Run();
            (Proc host, Proc client) = Join(run);
            host.Answer("[BT] Client ready. Resuming game.", "go Southwatch");
            host.Answer("== Menu castle_outside: Southwatch ==", "Besiege");
            host.WaitFor("== Menu menu_siege_strategies");
            client.Answer("== Campaign map == Bryn", "go Southwatch");
            client.Answer("== Menu join_siege_event: Southwatch ==", "Join the siege");
            client.WaitFor("== Menu bt_merged_siege_attacker_wait");
            Reprint(host, "== Menu menu_siege_strategies", shown => shown.Contains(") Attack! (SP Co-op Battle)\n"));
            host.Answer("== Menu menu_siege_strategies", "Attack! (SP");

            host.WaitFor("== Mission: SiegeMissionWithDeployment ==");
            Reprint(client, "== Mission: SiegeMissionWithDeployment ==", shown => shown.Contains("Defender: 40 active of 40 agents.") && shown.Contains("Main agent: Bryn"));
        }

        /// <summary>Chooses the module's co-op attack once the encounter menu offers it.</summary>
        private static void AttackTogether(Proc host)
        {
            Reprint(host, "== Menu encounter: Looters ==", shown => shown.Contains(") Attack! (SP Co-op Battle)\n"));
            host.Answer("== Menu encounter: Looters ==", "Attack! (SP");
        }
    }
}
