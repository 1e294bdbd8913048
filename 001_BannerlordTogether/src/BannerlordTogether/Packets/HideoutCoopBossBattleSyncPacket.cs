/*
 * Syncs the hideout boss battle; its only field is the ambush flag.
 */
namespace BannerlordTogether.Packets
{
    public struct HideoutCoopBossBattleSyncPacket
    {
        public bool IsAmbush;
    }
}
