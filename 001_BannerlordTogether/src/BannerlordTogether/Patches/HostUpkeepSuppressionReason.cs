/*
 * Reasons for suppressing host upkeep, valued 0 for None through 5 for Conversation.
 */
namespace BannerlordTogether.Patches
{
    internal enum HostUpkeepSuppressionReason
    {
        None,
        MissionState,
        MapMenu,
        ActiveStateDisabled,
        NonMapState,
        Conversation
    }
}
