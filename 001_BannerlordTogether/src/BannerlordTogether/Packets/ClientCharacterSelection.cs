namespace BannerlordTogether.Packets;

/// <summary>
/// Peer-safe projection of one account-scoped campaign character slot. Keep
/// this summary free of campaign object references so lobby selection can be
/// serialized, persisted, and echoed back without mutating a save.
/// </summary>
public struct ClientCharacterRosterSlotSummaryPacket
{
    /// <summary>
    /// Position in the lobby list; SlotId is the stable key for the slot.
    /// </summary>
    public int DisplayIndex;
    public string SlotId;
    public bool IsPopulated;
    public bool IsUnsafe;
    public bool RestoreSuppressed;
    public bool IsLocked;
    /// <summary>
    /// Peer holding the lock when IsLocked is set.
    /// </summary>
    public int LockedByPeerId;
    public string DisplayName;
    public int Gold;
    public int ClanTier;
}

/// <summary>
/// Read-only account roster supplied immediately after a client joins.
/// Epoch/hash values let the host reject a selection made from an older lobby.
/// </summary>
public struct ClientCharacterRosterSummaryPacket
{
    /// <summary>
    /// Lets a peer detect a roster built with another layout.
    /// </summary>
    public byte ProtocolVersion;
    public int RequestId;
    public int RosterEpoch;
    public string RosterHash;
    public ClientCharacterRosterSlotSummaryPacket[] Slots;
}

public enum ClientCharacterSlotSelectionKind : byte
{
    Select = 0,
    CreateNew = 1,
    Cancel = 2,
}

/// <summary>
/// Must echo the RosterEpoch and RosterHash of the roster it was chosen from, or the host can
/// reject it as stale.
/// </summary>
public struct ClientCharacterSlotSelectionPacket
{
    public int RequestId;
    public int RosterEpoch;
    public string RosterHash;
    public int DisplayIndex;
    /// <summary>
    /// DisplayIndex and SlotId both name the slot so the host can check they still agree.
    /// </summary>
    public string SlotId;
    public ClientCharacterSlotSelectionKind Kind;
}
