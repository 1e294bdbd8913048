/*
 * Announces a save transfer: save name, total bytes and chunk size as ints, a SHA-256 string, game
 * id, transfer mode, epoch and the chosen character slot.
 */
namespace BannerlordTogether.Packets
{
    public enum SaveTransferMode : byte
    {
        /// <summary>
        /// InitialJoin is zero, so an unset mode reads as InitialJoin.
        /// </summary>
        InitialJoin = 0,
        InSessionResync = 1
    }

    public struct SaveTransferStartPacket
    {
        public string SaveName;
        public int TotalBytes;
        public int ChunkSize;
        public string Sha256;
        public string UniqueGameId;
        public bool RequiresClientHeroCreation;
        public SaveTransferMode TransferMode;
        public int TransferEpoch;
        public string SelectedCharacterSlotId;
        public bool SelectedCharacterSlotIsEmpty;
    }
}
