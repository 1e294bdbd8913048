/*
 * Preview of leaving a shared clan. The request names the initiator and leaving slots. The result
 * returns an outcome, the authority slot, a clan snapshot, blocking reasons as strings, and text
 * lines held in PreviewLines.
 */
namespace BannerlordTogether.Packets
{
    public struct SharedClanLeavePreviewRequestPacket
    {
        public uint RequestId;
        public byte InitiatorSlot;
        public byte LeavingSlot;
    }

    public struct SharedClanLeavePreviewResultPacket
    {
        public uint RequestId;
        public byte Outcome;
        public byte AuthoritySlot;
        public byte LeavingSlot;

        /// <summary>
        /// DormantState and DormantOwnerSlot are raw bytes, and zero is also what an unset field
        /// holds, so zero alone does not show the field was written.
        /// </summary>
        public byte DormantState;
        public byte DormantOwnerSlot;
        public string ClanId;
        public string LogicalClanId;
        public string ClanName;
        public string ClanInformalName;
        public string ClanBannerCode;
        public string ClanOriginalBannerCode;
        public int ClanTier;
        public float ClanRenown;
        public float ClanInfluence;
        public string CultureId;
        public uint ClanColor;
        public uint ClanColor2;
        public float CurrentStrength;
        public int BlockingReasonCount;
        public string[] BlockingReasons;

        public string[] PreviewLines;
    }
}
