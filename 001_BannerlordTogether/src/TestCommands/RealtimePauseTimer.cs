using BannerlordTogether;
using TaleWorlds.CampaignSystem;

namespace TestCommands
{
    /// <summary>
    /// Deterministic realtime pause policy for E2E tests only.
    /// </summary>
    internal static class RealtimePauseTimer
    {
        private static bool _realtimePending;

        private static bool _countdownArmed;

        private static float _countdownRemaining;

        /// <summary>
        /// Pending records that campaign time was seen paused or stopped; it stays set until
        /// ClearRealtimePending is called.
        /// </summary>
        internal static bool IsRealtimePending()
            => _realtimePending;

        internal static void ClearRealtimePending()
            => _realtimePending = false;

        /// <summary>Host-only: schedule the wall-clock Realtime timeout.</summary>
        internal static void ArmRealtimeCountdown(float seconds)
        {
            if (!CoopSession.IsHost)
                return;

            _countdownArmed = true;
            // Negative durations clamp to zero, so the countdown fires on the next host tick.
            _countdownRemaining = seconds < 0f ? 0f : seconds;
        }

        /// <summary>
        /// Test mode: record that campaign time is paused or stopped.
        /// Host-only: count Realtime down and apply SetPaused once on timeout.
        /// </summary>
        internal static void TickRealtimeCountdown(float dt)
        {
            if (!CoopSession.IsTestMode || Campaign.Current == null)
                return;

            // Recorded on every peer in test mode, before the host-only check below.
            if (CoopSession.IsPaused || Campaign.Current.TimeControlMode == CampaignTimeControlMode.Stop)
                _realtimePending = true;

            if (!CoopSession.IsHost || !_countdownArmed)
                return;

            // Example: armed at 2s with dt 0.5 per tick, it fires on the fourth tick when
            // remaining reaches 0.
            _countdownRemaining -= dt;
            if (_countdownRemaining > 0f)
                return;

            // Disarmed before unpausing so SetPaused runs only once per arm.
            _countdownArmed = false;
            CoopSubModule.SetPaused(false, "E2ERealtime", true);
        }
    }
}
