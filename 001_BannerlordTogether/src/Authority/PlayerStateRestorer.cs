/*
 * Turns a player-state packet into Base64 text for saving and back. It keeps two slots: the last
 * usable state, and an overview state for packets flagged as unsupported due to captivity.
 * StoreSerializedState picks the slot on write. TryRestoreUsable reads only the usable slot and
 * rejects captivity packets, while TryRestorePreflight prefers the overview slot and accepts any
 * packet that decodes.
 */
using System;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;

namespace Authority
{
    internal static class PlayerStateRestorer
    {
        /// <summary>
        /// Even when it returns false for a captivity packet, packet holds the decoded data. On a
        /// decode error packet is default and the failure is logged by length.
        /// </summary>
        internal static bool TryRestoreUsable(
            string savedPlayerState,
            out ClientPlayerStateDataPacket packet)
        {
            packet = default(ClientPlayerStateDataPacket);
            if (string.IsNullOrWhiteSpace(savedPlayerState))
            {
                return false;
            }

            try
            {
                packet = PacketSerializer.DeserializeClientPlayerStateData(
                    Convert.FromBase64String(savedPlayerState));
                return !IsCaptivityUnsupported(packet);
            }
            catch (Exception e)
            {
                DiagnosticLog2.File(
                    "[CLIENT PLAYERSTATE] Restore decode failed " +
                    "source=usable " +
                    "len=" + savedPlayerState.Length + " " +
                    "error=" + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        internal static bool TryRestorePreflight(
            string savedPlayerState,
            string savedOverviewState,
            out ClientPlayerStateDataPacket packet)
        {
            packet = default(ClientPlayerStateDataPacket);
            // The overview text wins whenever it is non-blank, so a captivity state stored after a
            // usable one is what preflight sees.
            string encoded = !string.IsNullOrWhiteSpace(savedOverviewState)
                ? savedOverviewState
                : savedPlayerState;
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            try
            {
                packet = PacketSerializer.DeserializeClientPlayerStateData(
                    Convert.FromBase64String(encoded));
                return true;
            }
            catch (Exception e)
            {
                DiagnosticLog2.File(
                    "[CLIENT PLAYERSTATE] Restore decode failed " +
                    "source=preflight " +
                    "len=" + encoded.Length + " " +
                    "error=" + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        internal static void StoreSerializedState(
            ClientPlayerStateDataPacket packet,
            ref string savedPlayerState,
            ref string savedOverviewState,
            ref bool savedOverviewDeferred)
        {
            string encoded = Convert.ToBase64String(
                PacketSerializer.SerializeClientPlayerStateData(packet));
            // A captivity packet leaves savedPlayerState as it was, so the last usable state
            // survives. A usable packet replaces it and clears the overview slot and its deferred
            // flag.
            if (IsCaptivityUnsupported(packet))
            {
                savedOverviewState = encoded;
                savedOverviewDeferred = true;
                return;
            }

            savedPlayerState = encoded;
            savedOverviewState = "";
            savedOverviewDeferred = false;
        }

        internal static bool IsCaptivityUnsupported(ClientPlayerStateDataPacket packet)
        {
            return packet.UnsupportedDueToCaptivity;
        }
    }
}
