using System;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SessionFlagTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BT_SPNATIVE_CRASH_BREADCRUMBS", null);
            CoopSession.ShowVerboseInGameMessages = false;
            CoopSession.EnableDebugHotkeys = false;
            CoopSession.Tier2RecorderProbeEnabled = false;
            CoopSession.Tier2RecorderProbeFlipGameType = false;
            CoopSession.Tier2RecorderProbeBackupEnabled = false;
            CoopSession.Tier2RecorderProbeFullBootstrap = false;
            CoopSession.EnableSpNativeCrashBreadcrumbs = false;
        }

        [Fact]
        public void LaunchFlagsMatchWholeAndCaseInsensitiveAndTier2VariantsTurnOnWhatTheyNeed()
        {
            CoopSession.ApplyCommandLineFlags(new[] { "game.exe", "--COOP-Chat", "--coop-debug-hotkeys", "--coop-hotkeys-x", "--bt-tier2-full-bootstrap" });

            Assert.True(CoopSession.ShowVerboseInGameMessages);
            Assert.True(CoopSession.EnableDebugHotkeys);
            Assert.True(CoopSession.Tier2RecorderProbeEnabled);
            Assert.True(CoopSession.Tier2RecorderProbeFlipGameType);
            Assert.True(CoopSession.Tier2RecorderProbeFullBootstrap);
            Assert.False(CoopSession.Tier2RecorderProbeBackupEnabled);
        }

        [Fact]
        public void EnvironmentSwitchSetsAFlagNoArgumentGave()
        {
            Environment.SetEnvironmentVariable("BT_SPNATIVE_CRASH_BREADCRUMBS", " Yes ");

            CoopSession.ApplyCommandLineFlags(new[] { "game.exe" });

            Assert.True(CoopSession.EnableSpNativeCrashBreadcrumbs);
        }
    }
}
