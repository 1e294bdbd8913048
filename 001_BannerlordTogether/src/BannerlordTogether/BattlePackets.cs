/*
 * Structs carry battle messages: start, join, takeover, result, encounter and presence, with
 * parties described by BattlePartyRef and outcomes by BattlePartyOutcome. Troop, prisoner and loot
 * data is held as separate arrays named per attribute, such as type ids, counts and wounded.
 * BattlePartyOutcome stores its party id and leader id inside its Party field. Its write-only
 * Troops property turns a TroopResult array into the three troop arrays. The remaining types are
 * plain fields with no behavior.
 */
using System.Linq;

namespace BannerlordTogether;

public struct BattlePartyOutcome
{
    /// <summary>
    /// Holds the values behind the PartyId and HeroId properties. Because this is a struct field,
    /// those setters change this outcome's own copy of it.
    /// </summary>
    public BattlePartyRef Party;
    public bool IsDestroyed;
    /// <summary>
    /// Filled as a set by the Troops setter, which makes TroopTypeIds, TroopCounts and TroopWounded
    /// the same length and puts them in the order of the TroopResult array.
    /// </summary>
    public string[] TroopTypeIds;
    public int[] TroopCounts;
    public int[] TroopWounded;
    /// <summary>
    /// No property derives the prisoner arrays, so they are set directly.
    /// </summary>
    public string[] PrisonerTypeIds;
    public int[] PrisonerCounts;
    public int[] PrisonerWounded;
    public float RenownGain;
    public float InfluenceGain;
    public string[] DeadHeroIds;

    /// <summary>The party's id and its leader's, kept in Party.</summary>
    public string PartyId { get => Party.PartyId; set => Party.PartyId = value; }
    /// <summary>
    /// Forwards to Party.LeaderHeroId and has no storage of its own. Setting it, or PartyId, on a
    /// copy of the outcome does not reach the original.
    /// </summary>
    public string HeroId { get => Party.LeaderHeroId; set => Party.LeaderHeroId = value; }
    public bool IsLord;
    public bool SurrenderedToPlayer;
    public int HeroesWounded;
    public int PrisonersRecruited;
    public HeroWoundInfo[] WoundedHeroes;

    /// <summary>The troop stacks, kept in the parallel troop arrays.</summary>
    public TroopResult[] Troops
    {
        // There is no getter, so troops are read back through the three arrays. Each assignment
        // replaces all three arrays. A null value throws from Select on the first line, before any
        // array is replaced.
        set
        {
            TroopTypeIds = value.Select(t => t.TroopId).ToArray();
            TroopCounts = value.Select(t => t.Remaining).ToArray();
            // Wounded is derived rather than stored: a stack with Remaining 10 and Healthy 7 gives
            // TroopCounts 10 and TroopWounded 3.
            TroopWounded = value.Select(t => t.Remaining - t.Healthy).ToArray();
        }
    }
}

/// <summary>
/// One troop stack of a battle outcome. Healthy is the count of the stack's members that are not
/// wounded.
/// </summary>
public struct TroopResult
{
    public string TroopId;
    /// <summary>
    /// Remaining counts the whole stack, wounded included; the Troops setter stores Remaining minus
    /// Healthy as the wounded count.
    /// </summary>
    public int Remaining;
    public int Healthy;
}

/// <summary>A hero's health after a battle.</summary>
public struct HeroWoundInfo
{
    public string HeroId;
    public int HitPoints;
}

public struct BattlePartyRef
{
    /// <summary>
    /// Party identity is a ulong sync id with a raw byte kind rather than an enum, and BattleSide
    /// is also a byte.
    /// </summary>
    public ulong WorldPartySyncId;
    public byte WorldPartyKind;
    public string PartyId;
    public string LeaderHeroId;
    public string CaravanOwnerHeroId;
    public string CaravanHomeSettlementId;
    public string VillageStringId;
    public string MilitiaHomeSettlementId;
    public bool IsPlayerParty;
    public float X;
    public float Y;
    public byte BattleSide;
    public int MemberCount;
    public int WoundedCount;
    public int HealthyCount;
    public int HealthyRegularCount;
    public int HealthyHeroCount;
    public string TroopRosterHash;
    public string[] TroopTypeIds;
    public int[] TroopCounts;
    public int[] TroopWounded;
    public string[] TroopHeroNames;
    public string[] TroopHeroFirstNames;
}

/// <summary>
/// Holds a roster as two arrays, type ids and counts, with no wounded array.
/// </summary>
public struct TroopRosterSnapshot
{
    public string[] TroopTypeIds;
    public int[] Counts;
}

public struct BattlePreEncounterMergeRequestPacket
{
    public uint RequestId;
    public string[] EnemyPartyIds;
    public TroopRosterSnapshot ClientTroopRoster;
}

public struct BattlePreEncounterTakeoverPacket
{
    public uint RequestId;
    public string[] EnemyPartyIds;
}

public struct BattleResultPacket
{
    /// <summary>
    /// This BattleId is a uint, while the BattleLink packets use a string id.
    /// </summary>
    public uint BattleId;
    public BattlePartyOutcome[] Parties;
    public bool IsPartialResult;
    public bool ClientParticipated;
    /// <summary>
    /// The Client-prefixed arrays hold the client's troops, troop XP and loot. Loot is split into
    /// item ids, counts and modifier ids.
    /// </summary>
    public string[] ClientTroopTypeIds;
    public int[] ClientTroopCounts;
    public int[] ClientTroopWounded;
    public bool ClientHeroCaptured;
    public string ClientHeroCaptorPartyId;
    public string[] ClientLootItemIds;
    public int[] ClientLootItemCounts;
    public string[] ClientLootItemModifierIds;
    public int[] ClientTroopXp;
    public int ClientGoldGain;
}

public struct BattleStartPacket
{
    public uint BattleId;
    public bool IsHostAuthority;
    public bool IsPlayerInvolved;
    public byte BattleType;
    public string SettlementId;
    /// <summary>
    /// Uses SiegeEngineEntry from the siege packets, alongside a float preparation progress.
    /// </summary>
    public SiegeEngineEntry[] SiegeEngines;
    public float SiegePreparationProgress;
    public BattlePartyRef[] AttackerParties;
    public BattlePartyRef[] DefenderParties;
}

public struct BattleTakeoverAckPacket
{
    public uint ClientBattleId;
    public TroopRosterSnapshot ClientTroopRoster;
}

public struct BattleTakeoverPacket
{
    public uint ClientBattleId;
    public string[] EnemyPartyIds;
}

public struct ClientBattleJoinPacket
{
    public uint BattleId;
    public string[] AttackerPartyIds;
    public string[] DefenderPartyIds;
    public int AttackerHealthyCount;
    public int DefenderHealthyCount;
    public string SnapshotHash;
}

public struct ClientBattleJoinAckPacket
{
    public uint BattleId;
    public bool Accepted;
    public string Reason;
    public byte BattleType;
    public string SettlementId;
    public BattlePartyRef[] AttackerParties;
    public BattlePartyRef[] DefenderParties;
}

public struct ClientBattleJoinAbortPacket
{
    public uint BattleId;
    public string Reason;
}

public struct ClientBattlePresencePacket
{
    public bool IsInBattle;
    public uint BattleId;
    public string ActiveState;
    public string BattleContext;
    public uint SequenceNumber;
}

public struct EncounterHoldPacket
{
    public bool IsActive;
    public string PlayerPartyId;
    public BattlePartyRef[] Parties;
}

public enum EncounterKind : byte
{
    Normal = 0,
    SallyOut = 1,
}

public struct EncounterRequestPacket
{
    public string AttackerPartyStringId;
    public EncounterKind Kind;
    public string SettlementStringId;
    public ulong WorldPartySyncId;
    public byte WorldPartyKind;
}

public struct VillageBattlePendingContextPacket
{
    public uint SequenceNumber;
    public bool IsActive;
    public uint ContextId;
    public string SettlementId;
    public bool IsRaid;
    public byte EventType;
    public byte PlayerSide;
    public string HostMenuId;
    public bool HostInEncounter;
    public bool HostInSimulation;
    public bool HostInMission;
    public bool GhostAttached;
    public string AttachDecision;
    public string AttachBlockedReason;
    public BattlePartyRef[] AttackerParties;
    public BattlePartyRef[] DefenderParties;
}
