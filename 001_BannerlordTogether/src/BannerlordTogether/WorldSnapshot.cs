/*
 * One player's map state: position, move target, bearing, troop count, campaign hours, settlement
 * and activity flags. SpectatorPlayerProjectionMovementPacket holds the same fields in the same
 * order, except PartyId and SequenceNumber.
 */
namespace BannerlordTogether;

public struct WorldSnapshot
{
    public string PartyId;
    public float X;
    public float Y;
    public float MoveTargetX;
    public float MoveTargetY;
    public float BearingX;
    public float BearingY;
    public string Name;
    public int TroopCount;
    public double CampaignTimeHours;
    public uint SequenceNumber;
    public bool IsOnHorse;
    public string CurrentSettlementId;
    public bool IsInBattle;
    public float Speed;
    public string ActiveSiegeSettlementId;
    public string ActiveRaidSettlementId;
    public bool ActiveEncounter;
    public bool ActiveMapEvent;
    public bool ActiveMission;
    public bool ActiveConversation;
    public bool MapStateReady;
    public bool IsCaptive;
}
