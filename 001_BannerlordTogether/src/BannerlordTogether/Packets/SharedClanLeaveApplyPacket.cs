/*
 * Request and result for applying a shared clan leave. The request names the initiator and leaving
 * slots plus a confirmation flag and a restore probe flag. The result carries the same clan
 * snapshot fields as the join and preview results, along with blocking reasons, free-text result
 * lines and spouse migration details.
 */
namespace BannerlordTogether.Packets
{
    public struct SharedClanLeaveApplyRequestPacket
    {
        public uint RequestId;
        public byte InitiatorSlot;
        public byte LeavingSlot;
        public bool ScaryConfirmationAccepted;
        public bool NativeRestoreProbeRequested;
    }

    public struct SharedClanLeaveApplyResultPacket
    {
        public uint RequestId;
        public byte Outcome;
        public byte AuthoritySlot;
        public byte LeavingSlot;
        public bool NativeRestoreProbeRequested;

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
        /// <summary>
        /// BlockingReasonCount is its own field, not derived from BlockingReasons.Length. Here
        /// reasons are plain strings, unlike the structured preflight reasons.
        /// </summary>
        public int BlockingReasonCount;
        public string[] BlockingReasons;
        public string[] ResultLines;
        public byte SpouseMigrationOutcome;
        public byte SpouseMigrationOwnerSlot;
        public string SpouseMigrationSpouseHeroId;
        public string SpouseMigrationTargetClanId;
    }
}
