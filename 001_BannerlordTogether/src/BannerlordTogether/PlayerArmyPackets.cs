/*
 * Intent and result packets cover a player joining or leaving an army, naming the leader and
 * member by kind and BattlePartyRef. The result repeats the intent's fields except Context, and
 * adds a uint membership revision, an accepted flag and a reason. Both enums start at None = 0.
 */
namespace BannerlordTogether;

public enum PlayerArmyActionKind : byte
{
    None = 0,
    Join = 1,
    Leave = 2,
}

public enum PlayerArmyPlayerKind : byte
{
    None = 0,
    HostPlayer = 1,
    ClientPlayer = 2,
}

public struct PlayerArmyIntentPacket
{
    public uint IntentId;
    public PlayerArmyActionKind ActionKind;
    public PlayerArmyPlayerKind LeaderKind;
    public PlayerArmyPlayerKind MemberKind;
    public bool Merge;
    public string Context;
    public BattlePartyRef LeaderPartyRef;
    public BattlePartyRef MemberPartyRef;
}

public struct PlayerArmyResultPacket
{
    public uint IntentId;
    public uint MembershipRevision;
    public PlayerArmyActionKind ActionKind;
    public PlayerArmyPlayerKind LeaderKind;
    public PlayerArmyPlayerKind MemberKind;
    public bool Merge;
    public bool Accepted;
    public string Reason;
    public BattlePartyRef LeaderPartyRef;
    public BattlePartyRef MemberPartyRef;
}
