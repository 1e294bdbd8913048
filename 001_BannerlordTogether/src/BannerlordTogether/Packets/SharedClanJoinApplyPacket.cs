/*
 * Request and result for applying a shared clan join. The request names initiator, joining and
 * target slots, a fief policy byte and transition assets. The result echoes the id and slots, then
 * carries a clan snapshot, blocking reasons, cleanup candidates and spouse migration details.
 * Outcome, states, slots and policies are raw bytes rather than enum types.
 */
namespace BannerlordTogether.Packets
{
    public struct SharedClanJoinApplyRequestPacket
    {
        public uint RequestId;
        public byte InitiatorSlot;
        public byte JoiningSlot;
        public byte TargetSlot;
        public bool ScaryConfirmationAccepted;
        public bool NativeApplyProbeRequested;
        public byte FiefPolicy;
        /// <summary>
        /// AssetCount is stored apart from Assets, so it can differ from Assets.Length unless the
        /// sender sets both.
        /// </summary>
        public int AssetCount;
        public SharedClanTransitionAssetPacket[] Assets;
    }

    public struct SharedClanJoinApplyResultPacket
    {
        public uint RequestId;
        public byte Outcome;
        public byte AuthoritySlot;
        public byte JoiningSlot;
        public byte TargetSlot;
        public bool NativeApplyProbeRequested;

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
        /// BlockingReasonCount and CleanupCandidateCount likewise stand apart from their arrays.
        /// </summary>
        public int BlockingReasonCount;
        public string[] BlockingReasons;
        public int CleanupCandidateCount;
        public SharedClanPreflightCleanupCandidatePacket[] CleanupCandidates;
        public byte SpouseMigrationOutcome;
        public byte SpouseMigrationOwnerSlot;
        public string SpouseMigrationSpouseHeroId;
        public string SpouseMigrationTargetClanId;
    }
}
