/*
 * Marriage action request. Action and InitiatorSlot are raw bytes rather than enum types, and
 * RequestId lets the result be paired back to it.
 */
namespace BannerlordTogether.Packets
{
    public struct MarriageActionRequestPacket
    {
        public uint RequestId;
        public byte Action;
        public byte InitiatorSlot;
        public string ProposerHeroId;
        public string ProposedSpouseHeroId;
        public string Context;
        public bool NativeApplyRequested;
    }
}
