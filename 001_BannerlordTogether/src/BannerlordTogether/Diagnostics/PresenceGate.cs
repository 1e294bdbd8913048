/*
 * Returns true only when the tick, RPC category, connected client, game session, callback pump,
 * campaign and presence setting all hold, and the client is not disposed, no module is being
 * removed and no shutdown is requested.
 */
namespace BannerlordTogether.Diagnostics;

internal static class PresenceGate
{
    internal static bool Evaluate(
        bool tickRunning,
        bool rpcCategoryEnabled,
        bool rpcClientConnected,
        bool rpcClientDisposed,
        bool gameSessionActive,
        bool callbackPumpActive,
        bool campaignActive,
        bool moduleRemovalInProgress,
        bool reserved,
        bool presenceEnabled,
        bool shutdownRequested) =>
        tickRunning &&
        rpcCategoryEnabled &&
        rpcClientConnected &&
        !rpcClientDisposed &&
        gameSessionActive &&
        callbackPumpActive &&
        campaignActive &&
        !moduleRemovalInProgress &&
        presenceEnabled &&
        !shutdownRequested;
}
