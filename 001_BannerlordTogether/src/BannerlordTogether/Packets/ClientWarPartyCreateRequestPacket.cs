/*
 * Request to create a war party: the leader's identity and gold, a spawn settlement and
 * coordinates, and a list of TroopEntry values. TroopCount is its own field and is not derived
 * from Troops.Length.
 */
namespace BannerlordTogether.Packets
{
    public struct ClientWarPartyCreateRequestPacket
    {
        public uint RequestId;
        public string LeaderHeroId;
        public string LeaderCharacterId;
        public string LeaderName;
        public string LeaderCultureId;
        public bool LeaderIsFemale;
        public int LeaderGold;
        public string SpawnSettlementId;
        public float SpawnX;
        public float SpawnY;
        public int TroopCount;
        public TroopEntry[] Troops;
    }
}
