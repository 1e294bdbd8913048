/*
 * Turns the parties on one side of a finished map event into BattlePartyOutcome records, then
 * declares the private holder types the battle sync behavior keeps its state in.
 * CollectSideOutcomes reads each party's gained renown and influence, heroes who died in battle,
 * and, unless the party is to be destroyed, its current member and prison rosters, and adds one
 * outcome per mobile party to result.Outcomes. The nested types are plain state holders with no
 * logic beyond property access. Their defaults are chosen so most strings and arrays start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Adds at most one outcome per event party to result.Outcomes and returns with nothing
        /// added when the side or its party list is null. Event parties with no MobileParty are
        /// skipped, so the number of outcomes can be smaller than the side's party count. For each
        /// kept party the host announcement runs before the outcome is built, and a log line is
        /// written after it.
        /// </summary>
        private static void CollectSideOutcomes(MapEventSide side, ref BattleResult2 result)
        {
            if (side?.Parties == null)
                return;

            foreach (var eventParty in side.Parties)
            {
                var party = eventParty.Party?.MobileParty; 
                if (party == null)
                    continue;

                // Runs only when BanditSyncBehavior.Instance is non-null, and is tagged with the
                // battle id, for example "battle-result:42", so the announcement can be tied to
                // this result.
                BanditSyncBehavior.Instance?.EnsureHostPartyAnnounced(party, $"battle-result:{result.BattleId}", true);

                // A party can only be marked destroyed when the result is not a victory; on a
                // victory every party collected here keeps its rosters in the outcome, whatever
                // ShouldDestroyPartyAfterBattle would say.
                bool isDestroyed = !result.IsVictory && ShouldDestroyPartyAfterBattle(result.MapEvent, party);

                var outcome = new BattlePartyOutcome
                {
                    Party        = BuildPartyRef(party),
                    IsDestroyed  = isDestroyed,
                    RenownGain   = eventParty.GainedRenown,
                    InfluenceGain = eventParty.GainedInfluence
                };

                // Dead heroes are read from the battle's DiedInBattle roster, not the party's
                // current roster, and are recorded for destroyed and surviving parties alike.
                var deadHeroIds = new List<string>();
                foreach (TroopRosterElement el in eventParty.DiedInBattle.GetTroopRoster())
                    if (el.Character != null && el.Character.IsHero)
                        deadHeroIds.Add(el.Character.StringId);
                outcome.DeadHeroIds = deadHeroIds.ToArray();

                if (!isDestroyed)
                {
                    // Three parallel lists share one index: entry i of ids, counts and wounded
                    // describes the same roster element. For example, a troop type with 10 men of
                    // whom 3 are wounded becomes id, 10 and 3 at the same position.
                    var ttIds = new List<string>(); var ttCounts = new List<int>(); var ttWounded = new List<int>();
                    foreach (TroopRosterElement el in party.MemberRoster.GetTroopRoster())
                    {
                        // Elements with a null Character are dropped from all three lists at once,
                        // which keeps the arrays aligned.
                        if (el.Character != null)
                        {
                            ttIds.Add(el.Character.StringId); ttCounts.Add(el.Number); ttWounded.Add(el.WoundedNumber);
                        }
                    }
                    outcome.TroopTypeIds = ttIds.ToArray(); outcome.TroopCounts = ttCounts.ToArray(); outcome.TroopWounded = ttWounded.ToArray();

                    // Prisoners use the same parallel layout as troops, built from the party's
                    // prison roster.
                    var prIds = new List<string>(); var prCounts = new List<int>(); var prWounded = new List<int>();
                    foreach (TroopRosterElement el in party.PrisonRoster.GetTroopRoster())
                    {
                        if (el.Character != null)
                        {
                            prIds.Add(el.Character.StringId); prCounts.Add(el.Number); prWounded.Add(el.WoundedNumber);
                        }
                    }
                    outcome.PrisonerTypeIds = prIds.ToArray(); outcome.PrisonerCounts = prCounts.ToArray(); outcome.PrisonerWounded = prWounded.ToArray();
                }
                else
                {
                    // Destroyed parties get empty arrays rather than null, so the Length reads in
                    // the log line below and any reader of the outcome need no null checks.
                    outcome.TroopTypeIds   = Array.Empty<string>(); outcome.TroopCounts     = Array.Empty<int>(); outcome.TroopWounded   = Array.Empty<int>();
                    outcome.PrisonerTypeIds = Array.Empty<string>(); outcome.PrisonerCounts = Array.Empty<int>(); outcome.PrisonerWounded = Array.Empty<int>();
                }

                global::Diagnostics.DiagnosticLog.Info($"[{result.Summary}] BuildBattleResult: party={party.StringId} destroyed={isDestroyed} troopTypes={outcome.TroopTypeIds.Length} prisoners={outcome.PrisonerTypeIds.Length} deadHeroes={outcome.DeadHeroIds.Length}");
                result.Outcomes.Add(outcome);
            }
        }

        /// <summary>
        /// Immutable description of one battle side, with values fixed by the constructor.
        /// </summary>
        private readonly struct BattleSideInfo
        {
            private readonly BattleSide side3;

            private readonly string name;

            private readonly bool isLeader;

            private readonly bool isHidden;

            private readonly bool isActive;

            public BattleSideInfo(BattleSide side,
                     string name, bool isLeader, bool isHidden, bool isActive)
            {
                side3 = side;
                // A null name is stored as an empty string, so Name never returns null.
                this.name = name ?? string.Empty; this.isLeader = isLeader; this.isHidden = isHidden; this.isActive = isActive;
            }

            /// <summary>
            /// Computed from Side rather than stored; it is true only when Side is
            /// BattleSide.Start.
            /// </summary>
            public bool IsPlayerSide { get { return Side == BattleSide.Start; } }
            public BattleSide Side { get { return side3; } }
            public string Name { get { return name; } }
            public bool IsLeader { get { return isLeader; } }
            public bool IsHidden { get { return isHidden; } }
            public bool IsActive { get { return isActive; } }
        }

        /// <summary>
        /// Mutable record of an adoption in progress. The two id sets are created once, are
        /// readonly and have no setters, so callers change them in place and cannot swap in another
        /// set.
        /// </summary>
        private sealed class PendingBattleAdoption
        {
            public AdoptionState Session { get { return session; } set { session = value; } }

            public DateTime StartTime { get { return startTime; } set { startTime = value; } }

            public HashSet<string> ParticipantIds { get { return participantIds; } }
            public HashSet<string> DeadHeroIds { get { return deadHeroIds; } }

            public int RoundCount { get { return roundCount; } set { roundCount = value; } }

            public int LastRound { get { return lastRound; } set { lastRound = value; } }

            public int TurnCount { get { return turnCount; } set { turnCount = value; } }

            /// <summary>
            /// Nullable, so it stays null until a caller assigns an end time, unlike StartTime,
            /// which defaults to DateTime's default value.
            /// </summary>
            public DateTime? EndTime { get { return endTime; } set { endTime = value; } }

            public PendingBattleAdoption()
            {
            }

            private AdoptionState session;

            private DateTime startTime;

            private readonly HashSet<string> participantIds = new HashSet<string>();

            private readonly HashSet<string> deadHeroIds = new HashSet<string>();

            private int roundCount;

            private int lastRound;

            private int turnCount;

            private DateTime? endTime;
        }

        /// <summary>
        /// Summary of one battle's state. Party arrays default to empty and strings to "", so a
        /// fresh instance can be enumerated and printed without null checks unless a setter assigns
        /// null.
        /// </summary>
        private sealed class DecisionBubble
        {
            public uint BattleId { get { return battleId; } set { battleId = value; } }

            public DateTime StartTime { get { return startTime; } set { startTime = value; } }

            public DateTime EndTime { get { return endTime; } set { endTime = value; } }

            public string Location { get { return location; } set { location = value; } }

            public bool IsFinished { get { return isFinished; } set { isFinished = value; } }

            public BattlePartyRef[] AttackerParties { get { return attackerParties; } set { attackerParties = value; } }

            public BattlePartyRef[] DefenderParties { get { return defenderParties; } set { defenderParties = value; } }

            public BattlePartyRef[] InvolvedParties { get { return involvedParties; } set { involvedParties = value; } }

            /// <summary>
            /// The counts are stored apart from the party arrays; nothing here keeps AttackerCount
            /// equal to AttackerParties.Length or DefenderCount equal to DefenderParties.Length.
            /// </summary>
            public int AttackerCount { get { return attackerCount; } set { attackerCount = value; } }

            public int DefenderCount { get { return defenderCount; } set { defenderCount = value; } }

            public string Summary { get { return summary; } set { summary = value; } }

            public DecisionBubble()
            {
            }

            private uint battleId;

            private string location = "";

            private DateTime startTime;

            private BattlePartyRef[] attackerParties = System.Array.Empty<BattlePartyRef>();

            private DateTime endTime;

            private bool isFinished;

            private BattlePartyRef[] defenderParties = System.Array.Empty<BattlePartyRef>();

            private BattlePartyRef[] involvedParties = System.Array.Empty<BattlePartyRef>();

            private int attackerCount;

            private int defenderCount;

            private string summary = "";
        }

        /// <summary>
        /// Per-participant snapshot. Id arrays start empty and Note starts as an empty string,
        /// while Party and PreviousParty start null.
        /// </summary>
        private sealed class ParticipantSnapshot
        {
            public MobileParty Party { get { return party; } set { party = value; } }

            public MobileParty PreviousParty { get { return previousParty; } set { previousParty = value; } }

            public string[] TroopTypeIds { get { return troopTypeIds; } set { troopTypeIds = value; } }

            public string[] PrisonerTypeIds { get { return prisonerTypeIds; } set { prisonerTypeIds = value; } }

            public string[] DeadHeroIds { get { return deadHeroIds; } set { deadHeroIds = value; } }

            /// <summary>
            /// Wounded and prisoner totals are single numbers, separate from the per-type arrays;
            /// nothing in this class ties them to those arrays' contents.
            /// </summary>
            public int WoundedCount { get { return woundedCount; } set { woundedCount = value; } }

            public int PrisonerCount { get { return prisonerCount; } set { prisonerCount = value; } }

            public string Note { get { return note; } set { note = value; } }

            public ParticipantSnapshot()
            {
            }

            private MobileParty party;

            private MobileParty previousParty;

            private string[] troopTypeIds = System.Array.Empty<string>();

            private string[] prisonerTypeIds = System.Array.Empty<string>();

            private string[] deadHeroIds = System.Array.Empty<string>();

            private int woundedCount;

            private int prisonerCount;

            private string note = string.Empty;
        }

        /// <summary>
        /// Public-field holder; outcome and party are not initialized and stay null until assigned,
        /// while reason starts as an empty string.
        /// </summary>
        private sealed class PendingPartyOutcome
        {
            public BattlePartyOutcome outcome;

            public MobileParty party;

            public string reason = "";
        }

        /// <summary>
        /// StartTime is a nullable CampaignTime, game time rather than wall-clock time, and remains
        /// null until set.
        /// </summary>
        private sealed class TrackedFrozenParty
        {
            public uint BattleId { get { return battleId; } set { battleId = value; } }

            public FreezeReason Phase { get { return phase; } set { phase = value; } }

            public double StartProgress { get { return startProgress; } set { startProgress = value; } }

            public double EndProgress { get { return endProgress; } set { endProgress = value; } }

            public CampaignTime? StartTime { get { return startTime; } set { startTime = value; } }

            public bool IsComplete { get { return isComplete; } set { isComplete = value; } }

            public TrackedFrozenParty()
            {
            }

            private uint battleId;

            private FreezeReason phase;

            private double startProgress;

            private double endProgress;

            private CampaignTime? startTime;

            private bool isComplete;
        }

        /// <summary>
        /// Holds a nullable last campaign time, a readiness flag and a label; the label is a public
        /// field starting as an empty string.
        /// </summary>
        private sealed class HostMissionFreezeEntry
        {
            public CampaignTime? LastTime { get { return lastTime; } set { lastTime = value; } }

            public bool IsReady { get { return isReady; } set { isReady = value; } }

            public string label = "";

            public HostMissionFreezeEntry()
            {
            }

            private CampaignTime? lastTime;

            private bool isReady;
        }

        /// <summary>
        /// Time and IsSet are stored separately; nothing here makes IsSet follow Time.HasValue, so
        /// a caller can set one without the other.
        /// </summary>
        private sealed class LocalEncounterHeldEntry
        {
            public CampaignTime? Time { get { return time; } set { time = value; } }

            public bool IsSet { get { return isSet; } set { isSet = value; } }

            public LocalEncounterHeldEntry()
            {
            }

            private CampaignTime? time;

            private bool isSet;
        }

        /// <summary>
        /// Uses wall-clock DateTime for StartTime and EndTime, unlike the CampaignTime values in
        /// the freeze entries, so its times do not follow in-game time. Both string ids start as
        /// empty strings.
        /// </summary>
        private sealed class VillageInterruptReleaseGuard
        {
            public uint BattleId { get { return battleId; } set { battleId = value; } }

            public string PartyId { get { return partyId; } set { partyId = value; } }

            public DateTime StartTime { get { return startTime; } set { startTime = value; } }

            public DateTime EndTime { get { return endTime; } set { endTime = value; } }

            public string MapEventId { get { return mapEventId; } set { mapEventId = value; } }

            public bool IsResolved { get { return isResolved; } set { isResolved = value; } }

            public double Progress { get { return progress; } set { progress = value; } }

            public bool IsSynced { get { return isSynced; } set { isSynced = value; } }

            public VillageInterruptReleaseGuard()
            {
            }

            private uint battleId;

            private string partyId = "";

            private DateTime startTime;

            private DateTime endTime;

            private string mapEventId = "";

            private bool isResolved;

            private double progress;

            private bool isSynced;
        }

        /// <summary>
        /// ArrivalTime is always present because it is not nullable, while DepartureTime can stay
        /// null; the three string ids start as empty strings.
        /// </summary>
        private sealed class BlockedCooldownEntry
        {
            public CampaignTime ArrivalTime { get { return arrivalTime; } set { arrivalTime = value; } }

            public CampaignTime? DepartureTime { get { return departureTime; } set { departureTime = value; } }

            public bool IsArrived { get { return isArrived; } set { isArrived = value; } }

            public string PartyId { get { return partyId; } set { partyId = value; } }

            public string TargetId { get { return targetId; } set { targetId = value; } }

            public string OriginId { get { return originId; } set { originId = value; } }

            public BlockedCooldownEntry()
            {
            }

            private CampaignTime? departureTime;

            private CampaignTime arrivalTime;

            private bool isArrived;

            private string partyId = "";

            private string targetId = "";

            private string originId = "";
        }

        /// <summary>
        /// Both id sets use ordinal comparison, so party ids are matched case-sensitively and
        /// without culture rules.
        /// </summary>
        private sealed class HostTakeoverCleanupContext
        {
            public HashSet<string> announcedParties = new HashSet<string>(StringComparer.Ordinal);

            public MapEvent mapEvent;

            public uint battleId;

            public int attackerCount;

            public int defenderCount;

            public int roundCount;

            public HashSet<string> completedParties = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class ClientRemoteBattleEvidence
        {
            public string label = "";

            /// <summary>
            /// Starts at DateTime.MinValue, so any real timestamp compares later than an instance
            /// that has never been synced.
            /// </summary>
            public DateTime lastSyncTime = DateTime.MinValue;

            public DateTime startTime;

            public DateTime endTime;
        }

        /// <summary>
        /// Public-field record of a quarantined lord. RemoveReceivedUtc starts at DateTime.MinValue
        /// and is paired with the RemoveReceived flag; LastWarnedUtc and QuarantinedAtUtc keep
        /// DateTime's default until assigned.
        /// </summary>
        private sealed class QuarantinedLordShell
        {
            public uint BattleId;

            public string HeroId = "";

            public string OwnerId = "";

            public string Context = "";

            public DateTime QuarantinedAtUtc;

            public string LeaderId = "";

            public string ArmyLeaderId = "";

            public string RemoveSource = "";

            public DateTime LastWarnedUtc;

            public DateTime RemoveReceivedUtc = DateTime.MinValue;

            public int MemberCount;

            public string SettlementId = "";

            public bool RemoveReceived;
        }
    }
}
