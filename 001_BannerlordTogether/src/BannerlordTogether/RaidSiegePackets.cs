namespace BannerlordTogether;

/// <summary>
/// Who controls a siege and how much the client may play.
/// </summary>
public enum SiegeAuthorityLayer
{
    HostCampaignAuthority = 0,
    ClientPlayableLocal = 1,
    ClientPresentationOnly = 2,
    ClientMergedWaiting = 3,
}

public enum SiegeScenarioKind
{
    None = 0,
    HostAttacksAlone = 1,        // Only host's party is in the 3D battle. Client view-only.
    ClientAttacksAlone = 2,      // Only client's party is in the 3D battle. Selects troop roster.
    ClientDefendsAlone = 3,      // Only client's party is in the 3D battle. Selects troop roster.
    HostDefendsAlone = 4,        // Only host's party is defending. Client view-only.
    BothAttackMerged = 5,        // Both parties are merged attackers.
    BothDefendMerged = 6,        // Both parties are merged defenders.
    BreakInToMergedDefense = 7,  // Someone attacks while the other side has already started a defense.
}

public struct SiegeEngineEntry
{
    /// <summary>
    /// Stored as a byte: 0 is attacker, 1 is defender.
    /// </summary>
    public byte BattleSide;       // 0=Attacker, 1=Defender
    public bool IsRanged;         // Ranged (catapult/ballista) vs melee (ram)
    public int SlotIndex;         // Which slot on the siege object
    public string SiegeEngineTypeId;
    public float Progress;        // 0.0-1.0 deployment progress
    public float Hitpoints;       // Current HP
    public bool IsDestroyed;
}

public struct SiegeEventChangedPacket
{
    /// <summary>
    /// Reports that a siege at this settlement started or ended.
    /// </summary>
    public string SettlementStringId;
    public bool IsSiegeStarted;
    public string AttackerFactionId;
    public string DefenderFactionId;
    public string[] BesiegerPartyIds;
    // Parallel to BesiegerPartyIds (same member count + order).
    public BattlePartyRef[] BesiegerPartyRefs;
}

public struct SiegeSnapshot
{
    public string SettlementStringId;

    // Wall section HP ratios (0.0 to 1.0), one per wall section.
    public float[] WallSectionHpRatios;

    /// <summary>
    /// Parallel to BesiegerPartyRefs, same count and order.
    /// </summary>
    public string[] BesiegerPartyIds;
    public BattlePartyRef[] BesiegerPartyRefs;
    /// <summary>
    /// Campaign time in hours when the siege began.
    /// </summary>
    public double SiegeStartTimeHours;

    public SiegeEngineEntry[] SiegeEngines;
    public float SiegePreparationProgress;
}

/// <summary>
/// Stored as one byte; keep values stable.
/// </summary>
public enum MergedSiegeMode : byte
{
    Attacker = 0,
    DefenderInsideSettlement = 1,
}

/// <summary>
/// Stored as one byte; keep values stable.
/// </summary>
public enum MergedSiegeStateKind : byte
{
    Active = 0,
    Declined = 1,
    Cancelled = 2,
    Resolved = 3,
}

public enum MergedSiegeAftermathKind : byte
{
    DefenderHeldSettlement = 0,
    DefendersCaptured = 1,
}

/// <summary>
/// Ask to join a siege beside the other player.
/// </summary>
public struct MergedSiegeRequestPacket
{
    public string SettlementStringId;
    public MergedSiegeMode Mode;
    /// <summary>
    /// Whether joining is allowed while an assault is already under way.
    /// </summary>
    public bool AllowActiveAssault;
    public string Source;
}

public struct MergedSiegeTakeoverPacket
{
    public string SettlementStringId;
    public MergedSiegeMode Mode;
    public string AuthorityPartyId;
    public string Reason;
}

/// <summary>
/// The client sends its troop roster when confirming a takeover.
/// </summary>
public struct MergedSiegeTakeoverAckPacket
{
    public string SettlementStringId;
    public MergedSiegeMode Mode;
    public TroopRosterSnapshot ClientTroopRoster;
}

public struct MergedSiegeStatePacket
{
    public string SettlementStringId;
    public MergedSiegeMode Mode;
    public MergedSiegeStateKind State;
}

public struct MergedSiegeLeavePacket
{
    public string SettlementStringId;
}

/// <summary>
/// Tells the receiver what to do after a merged siege; each Should flag is a separate step.
/// </summary>
public struct MergedSiegeAftermathPacket
{
    public string SettlementId;
    public MergedSiegeMode Mode;
    public MergedSiegeAftermathKind AftermathKind;
    public string AftermathMenuId;
    public string NewOwnerClanId;
    /// <summary>
    /// Whether the new owner clan is the receiving player's clan.
    /// </summary>
    public bool MapsToLocalPlayerClan;
    public bool ShouldRefreshTownState;
    public bool ShouldRefreshOwnerState;
    public bool ShouldClearSiegeEvent;
    public bool ShouldEnterSettlement;
    public bool IsMainHeroPrisoner;
    /// <summary>
    /// Only meaningful when IsMainHeroPrisoner is true.
    /// </summary>
    public BattlePartyRef CaptorPartyRef;
}

/// <summary>
/// Opens or closes the chance to join a siege; MenuId names the game menu linked to it.
/// </summary>
public struct SiegeJoinWindowPacket
{
    public string SettlementStringId;
    public MergedSiegeMode Mode;
    public bool IsOpen;
    public bool IsActiveAssaultWindow;
    public string MenuId;
    public string Source;
}
