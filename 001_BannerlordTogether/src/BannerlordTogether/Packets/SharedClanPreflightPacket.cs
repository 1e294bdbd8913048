/*
 * Preflight check for joining a shared clan. The request has the same fields as the join apply
 * request except the probe flag. The result gives an outcome, a flag with host and client native
 * leader ids, the fief policy, structured blocking reasons, warning and confirmation lines, and
 * cleanup candidates.
 */
namespace BannerlordTogether.Packets
{
    public struct SharedClanPreflightRequestPacket
    {
        public uint RequestId;
        public byte InitiatorSlot;
        public byte JoiningSlot;
        public byte TargetSlot;
        public bool ScaryConfirmationAccepted;
        public byte FiefPolicy;
        public int AssetCount;
        public SharedClanTransitionAssetPacket[] Assets;
    }

    /// <summary>
    /// Blocking reasons here carry a code, message, asset id and byte asset kind, whereas the apply
    /// and leave results carry plain strings.
    /// </summary>
    public struct SharedClanPreflightBlockingReasonPacket
    {
        public string Code;
        public string Message;
        public string AssetId;
        public byte AssetKind;
    }

    public struct SharedClanPreflightCleanupCandidatePacket
    {
        public string AssetId;
        public byte Kind;
        public string ReasonCode;
    }

    public struct SharedClanPreflightResultPacket
    {
        public uint RequestId;
        public byte Outcome;
        public byte AuthoritySlot;

        /// <summary>
        /// The two leader ids default to null when unset.
        /// </summary>
        public bool PreserveLocalNativeLeaders;
        public string HostNativeLeaderHeroId;
        public string ClientNativeLeaderHeroId;

        public byte FiefPolicy;
        public int BlockingReasonCount;
        public SharedClanPreflightBlockingReasonPacket[] BlockingReasons;
        public string[] WarningLines;
        public string[] ConfirmationLines;
        public int CleanupCandidateCount;
        public SharedClanPreflightCleanupCandidatePacket[] CleanupCandidates;
    }
}
