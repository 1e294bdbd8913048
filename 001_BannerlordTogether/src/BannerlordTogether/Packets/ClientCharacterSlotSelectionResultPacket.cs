/*
 * Reply to a character slot choice: a byte-backed status, the chosen display index and slot id,
 * whether client hero creation is needed, the roster epoch and hash, and a message.
 */
namespace BannerlordTogether.Packets
{
    public enum ClientCharacterSlotSelectionStatus : byte
    {
        /// <summary>
        /// Accepted is zero, so a default-initialized result reads as accepted.
        /// </summary>
        Accepted = 0,
        Rejected = 1,
        StaleRoster = 2,
        UnsafeSlot = 3,
        Busy = 4,
        Cancelled = 5
    }

    public struct ClientCharacterSlotSelectionResultPacket
    {
        public int RequestId;
        public ClientCharacterSlotSelectionStatus Status;
        public int DisplayIndex;
        public string SlotId;
        public bool RequiresClientHeroCreation;
        public int RosterEpoch;
        public string RosterHash;
        public string Message;
    }
}
