/*
 * An immutable snapshot of save transfer progress. It holds eight busy flags plus the transfer
 * mode, epoch and a hero-inclusion flag, each exposed through a getter method. Because every field
 * is readonly, a change means building a new value, as SaveTransferGuard.TryBeginTransfer does.
 * default(SaveTransferState) has every flag false, epoch 0 and the mode's zero value.
 */
using BannerlordTogether.Packets;

namespace Spectating
{
    internal readonly struct SaveTransferState
    {
        private readonly bool _isPendingRequest;
        private readonly bool _isCaptureInProgress;
        private readonly bool _isTransferActive;
        private readonly bool _isWaitingLoadAck;
        private readonly bool _isWaitingCharacterSlot;
        private readonly bool _isWaitingClientPlayerState;
        private readonly bool _isHostHardResyncLoad;
        private readonly bool _isHostHardResyncTransferAfterLoad;
        private readonly SaveTransferMode _transferMode;
        private readonly int _transferEpoch;
        private readonly bool _includesHero;

        /// <summary>
        /// The eight bools are positional and share one type. Swapping two arguments still compiles
        /// but moves state into the wrong flag, so callers must keep this exact order.
        /// </summary>
        public SaveTransferState(bool isPendingRequest, bool isCaptureInProgress, bool isTransferActive, bool isWaitingLoadAck, bool isWaitingCharacterSlot, bool isWaitingClientPlayerState, bool isHostHardResyncLoad, bool isHostHardResyncTransferAfterLoad, SaveTransferMode transferMode, int transferEpoch, bool includesHero)
        {
            _isPendingRequest = isPendingRequest;
            _isCaptureInProgress = isCaptureInProgress;
            _isTransferActive = isTransferActive;
            _isWaitingLoadAck = isWaitingLoadAck;
            _isWaitingCharacterSlot = isWaitingCharacterSlot;
            _isWaitingClientPlayerState = isWaitingClientPlayerState;
            _isHostHardResyncLoad = isHostHardResyncLoad;
            _isHostHardResyncTransferAfterLoad = isHostHardResyncTransferAfterLoad;
            _transferMode = transferMode;
            _transferEpoch = transferEpoch;
            _includesHero = includesHero;
        }

        /// <summary>
        /// These eight getters are the checks SaveTransferGuard tests, in declaration order, when
        /// deciding whether a transfer is busy.
        /// </summary>
        public bool IsPendingRequest() => _isPendingRequest;

        public bool IsCaptureInProgress() => _isCaptureInProgress;

        public bool IsTransferActive() => _isTransferActive;

        public bool IsWaitingLoadAck() => _isWaitingLoadAck;

        public bool IsWaitingCharacterSlot() => _isWaitingCharacterSlot;

        public bool IsWaitingClientPlayerState() => _isWaitingClientPlayerState;

        public bool IsHostHardResyncLoad() => _isHostHardResyncLoad;

        public bool IsHostHardResyncTransferAfterLoad() => _isHostHardResyncTransferAfterLoad;

        public SaveTransferMode GetTransferMode() => _transferMode;

        /// <summary>
        /// Returns the epoch exactly as the caller supplied it to the constructor.
        /// </summary>
        public int GetTransferEpoch() => _transferEpoch;

        public bool IncludesHero() => _includesHero;
    }
}
