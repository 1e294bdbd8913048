/*
 * One asset in a clan transition: an id plus raw byte kind, owner slot and authority.
 */
namespace BannerlordTogether.Packets
{
    public struct SharedClanTransitionAssetPacket
    {
        public string AssetId;
        public byte Kind;
        public byte OwnerSlot;
        public byte Authority;
    }
}
