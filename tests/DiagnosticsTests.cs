using System;
using System.Collections.Generic;
using System.IO;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Packets;
using Diagnostics;
using Spectating;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class DiagnosticsLogTests
    {
        /// <summary>
        /// Each role writes its own file under BT_LOG_DIR, headed with SubModule.xml's version, and
        /// addresses never reach the file.
        /// </summary>
        [Theory]
        [InlineData(true, false, CoopSessionRole.GameplayClient, "host")]
        [InlineData(false, true, CoopSessionRole.Spectator, "spectator")]
        [InlineData(false, true, CoopSessionRole.GameplayClient, "client")]
        [InlineData(false, false, CoopSessionRole.GameplayClient, "solo")]
        public void LogFileIsNamedForTheRoleAndCarriesTheModuleVersion(bool host, bool client, CoopSessionRole requested, string role)
        {
            string logDir = Path.Combine(Path.GetTempPath(), "bt-tnet-log-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("BT_LOG_DIR", logDir);
            try
            {
                CoopSession.IsHost = host;
                CoopSession.IsClient = client;
                CoopSession.RequestedSessionRole = requested;

                DiagnosticLog2.InitializeLog();
                DiagnosticLog2.Log("peer 192.168.1.20 joined");

                string text = File.ReadAllText(Path.Combine(logDir, $"bt-sync-{role}.txt"));
                Assert.Contains($"=== BT Sync Log ({role})", text);
                Assert.Contains("BannerlordTogether Version: v1.3.16", text);
                Assert.Contains("peer <ip-redacted> joined", text);
                Assert.DoesNotContain("192.168.1.20", text);
            }
            finally
            {
                CoopSession.Reset();
                Environment.SetEnvironmentVariable("BT_LOG_DIR", null);
                Directory.Delete(logDir, true);
            }
        }
    }

    public class DiagnosticsRuleTests
    {
        [Theory]
        [InlineData(null, "")]
        [InlineData("host 10.0.0.5:47770 up", "host <ip-redacted>:47770 up")]
        [InlineData("join [2001:db8::1]:47770", "join [<ip-redacted>]:47770")]
        [InlineData("from fe80::1.", "from <ip-redacted>.")]
        [InlineData("mapped ::ffff:10.0.0.1 ok", "mapped <ip-redacted> ok")]
        [InlineData("build 1.3.16.400 at 12:30:45", "build 1.3.16.400 at 12:30:45")]
        public void IpRedactorHidesAddressesOnly(string input, string expected)
        {
            Assert.Equal(expected, IpRedactor.Redact(input));
        }

        /// <summary>One event is one line of key=value pairs that a reader can split on spaces.</summary>
        [Fact]
        public void TelemetryEventLineKeepsItsKeyValueShape()
        {
            string line = TelemetryLog.FormatEventLine(" Role Result ",
                TelemetryLog.CreateField("peer id", 3),
                TelemetryLog.CreateField("accepted", true),
                TelemetryLog.CreateField("  ", "dropped"),
                TelemetryLog.CreateField("reason", "said \"no\"\nagain"),
                TelemetryLog.CreateField("name", null));

            Assert.Equal("[BT-RUN] Role_Result peer_id=3 accepted=1 reason=\"said \\\"no\\\" again\" name=none", line);
        }

        [Fact]
        public void TelemetryOnceEventLogsOnlyAChangedValue()
        {
            string name = "tnet-" + Guid.NewGuid().ToString("N");
            Assert.True(TelemetryLog.ShouldLogEvent(name, "1|0|0"));
            Assert.False(TelemetryLog.ShouldLogEvent(" " + name + " ", "1|0|0"));
            Assert.True(TelemetryLog.ShouldLogEvent(name, "1|1|0"));
        }

        /// <summary>Spectators can't name themselves in chat; the host's record names them.</summary>
        [Fact]
        public void ChatSenderIsTakenFromTheHostsPeerRecord()
        {
            var spectator = new PeerSession(4, "spectator");
            spectator.SetRole(CoopSessionRole.Spectator);
            spectator.SetAccepted(true);
            spectator.SetSpectatorName("  Watcher\u0007 ");
            var fromSpectator = new PlayerChatPacket { SenderSide = PlayerChatSenderSide.Host, SenderHeroName = "The Host" };
            SenderSanitizer.ApplySenderRole(ref fromSpectator, spectator);
            Assert.Equal((PlayerChatSenderSide.Spectator, "Watcher"), (fromSpectator.SenderSide, fromSpectator.SenderHeroName));

            var gameplay = new PeerSession(5, "client");
            gameplay.SetRole(CoopSessionRole.GameplayClient);
            gameplay.SetAccepted(true);
            var fromClient = new PlayerChatPacket { SenderSide = PlayerChatSenderSide.Host, SenderHeroName = " " };
            SenderSanitizer.ApplySenderRole(ref fromClient, gameplay);
            Assert.Equal((PlayerChatSenderSide.Client, "Client"), (fromClient.SenderSide, fromClient.SenderHeroName));

            var pending = new PeerSession(6, "pending");
            pending.SetRole(CoopSessionRole.Spectator);
            var fromPending = new PlayerChatPacket { SenderSide = PlayerChatSenderSide.Host, SenderHeroName = "X" };
            SenderSanitizer.ApplySenderRole(ref fromPending, pending);
            Assert.Equal((PlayerChatSenderSide.Host, "X"), (fromPending.SenderSide, fromPending.SenderHeroName));
        }

        /// <summary>Sally-out requests are never taken, even from a tracked attacker.</summary>
        [Theory]
        [InlineData(EncounterKind.SallyOut, false)]
        [InlineData(EncounterKind.Normal, true)]
        public void EncounterFilterTakesOnlyTrackedNonSallyOutRequests(EncounterKind kind, bool accepted)
        {
            var request = new EncounterRequestPacket { AttackerPartyStringId = "party_a", Kind = kind };
            Assert.Equal(accepted, EncounterFilter.IsAttackerTracked(request, new HashSet<string> { "party_a" }));
        }

        /// <summary>The order of the merge rules: untracked first, then client over host encounter.</summary>
        [Theory]
        [InlineData(false, true, true, true, true, 0, "untracked")]
        [InlineData(true, true, true, true, true, 1, "client-encountered-player-remote-battle")]
        [InlineData(true, false, true, true, true, 2, "host-encountered-client-battle")]
        [InlineData(true, true, false, true, false, 3, "client-encountered-pure-ai-remote-battle")]
        [InlineData(true, false, false, true, false, 0, "no-merge-surface")]
        public void MergeDecisionFollowsTheRuleOrder(bool tracked, bool clientEncountered, bool hostEncountered,
            bool encounteredRemote, bool hasPlayerSide, int action, string reason)
        {
            var facts = new MergeFacts(hostEncountered, clientEncountered, tracked, encounteredRemote, hasPlayerSide,
                false, true, false, false, true, false, default);

            MergeDecision decision = MergeDecider.Decide(in facts);

            Assert.Equal(((ItemKind)action, reason), (decision.Action(), decision.Reason()));
            Assert.Equal(HealthState.Value2, decision.Alignment());
        }

        [Theory]
        [InlineData(false, true, true, true, 1)]
        [InlineData(true, true, true, true, 2)]
        [InlineData(true, false, true, true, 3)]
        [InlineData(true, false, false, false, 4)]
        [InlineData(true, false, false, true, 0)]
        public void ModeResolverChecksInPriorityOrder(bool hasCompany, bool allSleeping, bool foreignSide, bool canJoin, int mode)
        {
            Assert.Equal((OrderKind)mode, ModeResolver.ResolveMode(hasCompany, false, allSleeping, foreignSide, canJoin));
        }
    }
}
