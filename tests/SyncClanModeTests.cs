using System;
using Authority;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncClanModeTests : IDisposable
    {
        public void Dispose() => SyncWorld.Reset();

        /// <summary>Each player in his own "player_faction" is two clans (Separate); both main heroes in
        /// the same clan is one shared clan (Shared).</summary>
        [Theory]
        [InlineData(false, (int)ScopeKind.Value1)]
        [InlineData(true, (int)ScopeKind.Value2)]
        public void ClientLearnsTheClanModeFromTheHostsIdentity(bool sameClan, int expected)
        {
            var host = new SyncWorld();
            var client = new SyncWorld();
            if (sameClan)
            {
                foreach (SyncWorld world in new[] { host, client })
                {
                    world.Enter();
                    Hero.MainHero.Clan = world.Clan("clan_shared", "lord_shared");
                }
            }

            ClanModeSyncBehavior behavior = SyncWorld.ExchangeClanIdentity(client, localIsHost: false, host);

            Assert.Equal((ScopeKind)expected, behavior.CurrentMode);
        }

        /// <summary>The host's clan action asks the shared-clan preflight with the fief policy Skip2; the
        /// join confirmed in its inquiry asks it again with that policy.</summary>
        [Fact]
        public void ConfirmedSharedClanPreflightKeepsTheRequestedFiefPolicy()
        {
            var host = new SyncWorld();
            ClanModeSyncBehavior behavior = SyncWorld.ExchangeClanIdentity(host, localIsHost: true, new SyncWorld());
            host.Enter();
            CoopSession.IsHost = true;
            InquiryData shown = null;
            Action<InquiryData> show = data => shown = data;
            InformationManager.InquiryShown += show;
            try
            {
                behavior.RequestHostSharedClanPreflightForClient(false, FiefPolicy.Skip2);
                shown.AffirmativeAction();
            }
            finally
            {
                InformationManager.InquiryShown -= show;
            }

            Assert.Equal((byte)FiefPolicy.Skip2, behavior.LastSharedClanPreflightResult.FiefPolicy);
        }
    }
}
