/*
 * Identity and standing of one player's clan, keyed by a byte slot and ordered by a uint sequence
 * number. It carries hero, party and clan ids, name and banner, tier, renown, influence, kingdom,
 * culture and mode strings. A second group adds further clan details.
 */
namespace BannerlordTogether.Packets
{
    public struct PlayerClanIdentitySnapshotPacket
    {
        public uint SequenceNumber;
        public byte Slot;
        public string PlayerHeroId;
        public string PlayerPartyId;
        public string PlayerClanId;
        public string HeroClanId;
        public string ClanName;
        public string ClanBannerCode;
        public int ClanTier;
        public float ClanRenown;
        public float ClanInfluence;
        public string KingdomId;
        public string CultureId;
        public string GameMode;
        public string GameType;

        /// <summary>
        /// Further clan details: informal name, leader hero, two uint color values, the original
        /// banner code, a mercenary flag and current strength.
        /// </summary>
        public string ClanInformalName;
        public string ClanLeaderHeroId;
        public uint ClanColor;
        public uint ClanColor2;
        public string ClanOriginalBannerCode;
        public bool IsUnderMercenaryService;
        public float CurrentStrength;
    }
}
