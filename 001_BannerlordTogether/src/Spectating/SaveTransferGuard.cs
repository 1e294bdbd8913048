/*
 * Controls when a new save transfer may start and builds and recognises the matching busy error.
 * TryBeginTransfer refuses while any of the eight busy flags in SaveTransferState is set. It then
 * returns the unchanged state and a reason taken from the first set flag. Otherwise it returns a
 * new state with the pending request raised, InitialJoin mode, and the caller's epoch and hero
 * flag. A busy error is built with InitialEpoch and a fixed prefix, and IsBusyError recognises one
 * by those same two markers.
 */
using System;
using BannerlordTogether.Packets;

namespace Spectating
{
    internal static class SaveTransferGuard
    {
        internal const int InitialEpoch = 0;

        private const string BusyErrorPrefix = "Host save transfer is busy (";

        internal static bool TryBeginTransfer(SaveTransferState state, int transferEpoch, bool includesHero, out SaveTransferState next, out string busyReason)
        {
            if (IsBusy(state))
            {
                next = state;
                busyReason = DescribeBusyState(state);
                return false;
            }
            // The other flags are copied from state but are all false at this point because IsBusy
            // failed. Only the pending request, mode, epoch and hero flag actually change.
            next = new SaveTransferState(true, state.IsCaptureInProgress(), state.IsTransferActive(), state.IsWaitingLoadAck(), state.IsWaitingCharacterSlot(), state.IsWaitingClientPlayerState(), state.IsHostHardResyncLoad(), state.IsHostHardResyncTransferAfterLoad(), SaveTransferMode.InitialJoin, transferEpoch, includesHero);
            busyReason = "";
            return true;
        }

        internal static SaveTransferErrorPacket BuildBusyError(string reason)
        {
            // For example, reason "transfer-active" gives "Host save transfer is busy
            // (transfer-active). Please retry shortly."
            return new SaveTransferErrorPacket
            {
                Error = BusyErrorPrefix + reason + "). Please retry shortly.",
                TransferEpoch = InitialEpoch
            };
        }

        internal static bool IsBusyError(SaveTransferErrorPacket packet)
        {
            // Both markers must match. An error with a nonzero epoch never counts as busy, even
            // when its text starts with the prefix.
            if (packet.TransferEpoch == InitialEpoch)
            {
                return (packet.Error ?? "").StartsWith(BusyErrorPrefix, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when all four inputs are false.
        /// </summary>
        internal static bool AllClear(bool first, bool second, bool third, bool fourth)
        {
            return !first && !second && !third && !fourth;
        }

        private static bool IsBusy(SaveTransferState state)
        {
            return state.IsPendingRequest() || state.IsCaptureInProgress() || state.IsTransferActive() || state.IsWaitingLoadAck() || state.IsWaitingCharacterSlot() || state.IsWaitingClientPlayerState() || state.IsHostHardResyncLoad() || state.IsHostHardResyncTransferAfterLoad();
        }

        /// <summary>
        /// Checks the flags in the same order as IsBusy, so the reason names the first set flag.
        /// "idle" is returned only when no flag is set.
        /// </summary>
        private static string DescribeBusyState(SaveTransferState state)
        {
            if (state.IsPendingRequest())
            {
                return "pending-request";
            }
            if (state.IsCaptureInProgress())
            {
                return "capture-in-progress";
            }
            if (state.IsTransferActive())
            {
                return "transfer-active";
            }
            if (state.IsWaitingLoadAck())
            {
                return "waiting-load-ack";
            }
            if (state.IsWaitingCharacterSlot())
            {
                return "waiting-character-slot-selection";
            }
            if (state.IsWaitingClientPlayerState())
            {
                return "waiting-client-player-state";
            }
            if (state.IsHostHardResyncLoad())
            {
                return "host-hard-resync-load";
            }
            if (state.IsHostHardResyncTransferAfterLoad())
            {
                return "host-hard-resync-transfer-after-load";
            }
            return "idle";
        }
    }
}
