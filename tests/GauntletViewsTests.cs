using System.Threading;
using Xunit;
using static BannerlordTogether.Tests.JoinJobsTests;

namespace BannerlordTogether.Tests
{
    /// <summary>
    /// The module's Gauntlet movies as the launcher prints them: the map chat between a host and a client,
    /// and the credits screen from the main menu.
    /// </summary>
    [Collection("Port 47770")]
    public class GauntletViewsTests
    {
        [Fact]
        public void ChatLineTypedOnTheClientReachesTheHostPanel()
        {
            using var run = new Run();
            Proc host = run.HostSandbox("Direct IP");
            Proc client = run.Launcher("--coop-client 127.0.0.1");
            client.Answer("== Select Character ==", "1");
            client.Answer("== Character creation ==", "Bryn");
            client.WaitFor("== Campaign map == Bryn");
            host.WaitFor("[BT] Client ready. Resuming game.");
            WaitUntil(() => run.Log("client").Contains("RunReady side=client"), () => "the client to be ready\n" + client.Output);

            client.Answer("Session ready", "keys Ctrl+Enter");
            client.WaitFor("-- BTPlayerChatPanel --");
            client.WaitFor("[Send]");
            Thread.Sleep(500); // the chat key's cooldown
            client.Answer("Type a line", "hello there");
            client.Answer("  > hello there", "keys Enter");
            host.WaitFor("-- BTPlayerChatPanel --");
            host.WaitFor("  Bryn: hello there");
        }

        [Fact]
        public void CreditsScreenShowsItsMovieAndClosesByItsButton()
        {
            using var run = new Run();
            Proc launcher = run.Launcher("");
            launcher.Answer("== Main menu ==", "Bannerlord Together Credits");
            launcher.WaitFor("-- BTMainMenuCredits --");
            launcher.Answer("  [Close]", "Close");
            launcher.WaitFor("== Main menu ==");
        }
    }
}
