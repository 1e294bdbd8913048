/*
 * Turns transport settings into simple checks: how many peers each transport kind allows, whether
 * a counter is within 32 of a reference, and when queued relay chunks may go out.
 */
namespace Authority
{
    internal static class CoopTransportRules
    {
        public const int DirectPeerLimit = 64;
        public const int SteamRelayPeerLimit = 2;
        public const int ChunkAlignment = 8;
        public const int SyncWindow = 32;
        public const double HalfTurnDegrees = 180d;

        public static int GetPeerLimit(BannerlordTogether.CoopTransportKind kind)
        {
            if (kind != BannerlordTogether.CoopTransportKind.SteamRelay)
            {
                return DirectPeerLimit;
            }

            return SteamRelayPeerLimit;
        }

        /// <summary>
        /// Only a forward gap is bounded: 41 against 10 gives 31, inside; 42 gives 32, outside; a
        /// negative gap also passes.
        /// </summary>
        public static bool IsWithinSyncWindow(int current, int reference)
        {
            return current - reference < SyncWindow;
        }

        /// <summary>
        /// Non-relay kinds never send here; with 20 chunks in total, 16 or 20 pending send and 12
        /// does not, so partial batches go out only in multiples of 8.
        /// </summary>
        public static bool IsChunkSendable(BannerlordTogether.CoopTransportKind kind, int pendingChunks, int totalChunks)
        {
            if (kind != BannerlordTogether.CoopTransportKind.SteamRelay)
            {
                return false;
            }

            if (pendingChunks <= 0)
            {
                return false;
            }

            if (pendingChunks >= totalChunks)
            {
                return true;
            }

            return pendingChunks % ChunkAlignment == 0;
        }
    }
}
