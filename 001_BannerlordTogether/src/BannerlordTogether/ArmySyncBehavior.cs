using System;
using System.Collections.Generic;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
 
namespace BannerlordTogether;
 
/// <summary>
/// One instance serves both roles: OnTick checks CoopSession on every tick, so on the host the
/// fields hold broadcast state, and on a client they hold applied-sequence, revision and throttle
/// state.
/// </summary>
public class ArmySyncBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// Both timestamps start at MinValue, so the first eligible HostTick passes the 2 s throttle
    /// and is forced into a full snapshot.
    /// </summary>
    private DateTime _lastBroadcast = DateTime.MinValue;
    private DateTime _lastFullBroadcast = DateTime.MinValue;
    private const double BroadcastIntervalSec = 2;
    private const double FullSnapshotIntervalSec = 10;
    /// <summary>
    /// Sorted, length-prefixed leader ids from the last sent snapshot. A difference forces a full
    /// snapshot even when the army count is unchanged, for example when one army disbands while
    /// another forms in the same interval.
    /// </summary>
    private string _lastArmyLeaderSetFingerprint = "";
    /// <summary>
    /// Seconds between partial re-sends of an army whose fingerprint has not changed, chosen by the
    /// distance band in GetArmyLodInterval.
    /// </summary>
    private const double ArmyNearbyIntervalSec = 2;
    private const double ArmyRegionalIntervalSec = 5;
    private const double ArmyDistantIntervalSec = 10;
    /// <summary>
    /// Built lazily on first use because the fifth threshold depends on Campaign.MapDiagonal.
    /// </summary>
    private DistanceBand[] _armyTiers;
    /// <summary>
    /// Keyed by leader party string id with ordinal comparison; it holds when each army was last
    /// sent. The dictionary is pruned by CleanupArmyLodState and cleared when an empty snapshot
    /// goes out.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastBroadcastByArmy = new(StringComparer.Ordinal);
    /// <summary>
    /// Last fingerprint sent per leader id; a mismatch with the current fingerprint makes
    /// ShouldSendArmyCandidate send that army at once.
    /// </summary>
    private readonly Dictionary<string, string> _lastArmyFingerprints = new(StringComparer.Ordinal);
    /// <summary>
    /// MaxValue means not yet started; OnTick stamps the real time on the first tick of an active
    /// session, and HostTick counts its 5 s delay from that stamp.
    /// </summary>
    private DateTime _startupTime = DateTime.MaxValue;
    private const double StartupDelaySec = 5;

    /// <summary>
    /// True only while CreateArmyAllowingRemotePlayerProxyForDebug is constructing an army on the
    /// host whose leader is a remote-player proxy. That method raises the counter before the Army
    /// constructor and lowers it in a finally block.
    /// </summary>
    internal static bool IsHostGhostArmyInsertionAllowed => s_hostGhostArmyInsertionScope > 0;

    /// <summary>
    /// Reflection handles to private game fields. The silent add, remove and clear helpers write
    /// _army and _parties directly instead of going through the game's join and leave actions, and
    /// DisableArmyPeriodicTicks reads the two tick-event fields.
    /// </summary>
    private static readonly FieldInfo s_armyField =
        typeof(MobileParty).GetField("_army", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_partiesField =
        typeof(Army).GetField("_parties", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_hourlyTickField =
        typeof(Army).GetField("_hourlyTickEvent", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_tickField =
        typeof(Army).GetField("_tickEvent", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static int s_hostGhostArmyInsertionScope;

    /// <summary>
    /// Host-side counter; each snapshot takes the pre-incremented value, so the first snapshot
    /// carries 1, which passes a client's initial _lastAppliedSequence of 0.
    /// </summary>
    private uint _sequenceNumber;
    /// <summary>
    /// Client-side throttle for SuppressClientArmyTicks, which then sweeps at most once every 2 s.
    /// </summary>
    private DateTime _lastClientArmySweep = DateTime.MinValue;
    private const double ClientArmySweepIntervalSec = 2;
    /// <summary>
    /// Separate 30 s throttles: the first limits detail log bursts in
    /// PrepareClientArmiesForNativeUi, the second limits the on-screen warning.
    /// </summary>
    private DateTime _lastClientArmyUiAuditLogUtc = DateTime.MinValue;
    private DateTime _lastClientArmyUiBlockWarningUtc = DateTime.MinValue;
    private const double ClientArmyUiAuditLogIntervalSec = 30;
    private const double ClientArmyUiBlockWarningIntervalSec = 30;
    /// <summary>
    /// Count of all current armies at the last send, recorded on partial sends as well; HostTick
    /// compares it to decide whether an empty or a full snapshot is due.
    /// </summary>
    private int _lastBroadcastArmyCount;
    /// <summary>
    /// Incremented for each test request made from this instance; the host echoes it in the result
    /// so the two can be matched in logs.
    /// </summary>
    private uint _playerArmyIntentId;
    /// <summary>
    /// Host-side revision, raised only when an intent is accepted. Clients compare it with
    /// _lastAppliedPlayerArmyMembershipRevision and drop results that are not newer.
    /// </summary>
    private uint _playerArmyMembershipRevision;
    private uint _lastAppliedPlayerArmyMembershipRevision;
    /// <summary>
    /// Last result seen by either role, whether accepted or rejected; exposed with
    /// HasLastPlayerArmyResult for callers that poll for an outcome.
    /// </summary>
    private PlayerArmyResultPacket _lastPlayerArmyResult;
    private bool _hasLastPlayerArmyResult;
    /// <summary>
    /// Client-side highest applied snapshot sequence; ApplyBatch ignores any snapshot whose
    /// sequence is not above it.
    /// </summary>
    private uint _lastAppliedSequence;

    /// <summary>
    /// Set in RegisterEvents; the static AddPartyToArmyForDebug overload uses it to push a
    /// snapshot.
    /// </summary>
    public static ArmySyncBehavior? Instance { get; private set; }
    internal bool HasLastPlayerArmyResult => _hasLastPlayerArmyResult;
    internal PlayerArmyResultPacket LastPlayerArmyResult => _lastPlayerArmyResult;
    internal uint PlayerArmyMembershipRevision => _playerArmyMembershipRevision;
 
    public override void RegisterEvents()
    {
        Instance = this;
        // TickEvent is the only campaign event this behavior subscribes to; snapshots, intents and
        // results otherwise arrive through the public and internal methods.
        CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
    }
 
    /// <summary>
    /// Writes and reads nothing, so none of this state survives a save; it is rebuilt at runtime
    /// from the live campaign and the network.
    /// </summary>
    public override void SyncData(IDataStore dataStore)
    {
    }
 
    private void OnTick(float dt)
    {
        // Outside an active session nothing runs, not even the startup stamp, so the host delay
        // always counts from the first active tick.
        if (!CoopSession.IsActive) return;

        if (_startupTime == DateTime.MaxValue)
            _startupTime = DateTime.UtcNow;

        // The client sweep runs before host work and is self-throttled to every 2 s, so armies the
        // game forms on its own on a client also lose their native ticks.
        if (CoopSession.IsClient)
            SuppressClientArmyTicks();

        if (CoopSession.IsHost) HostTick();
    }
 
    private void HostTick()
    {
        // The host stays silent for the first 5 s of the session and during a native single-player
        // battle.
        if ((DateTime.UtcNow - _startupTime).TotalSeconds < StartupDelaySec) return;
        if (CoopSession.InSpNativeBattle)
            return;
        // _lastBroadcast is stamped before any work, so an attempt that ends up sending nothing
        // still waits the full 2 s before the next one.
        if ((DateTime.UtcNow - _lastBroadcast).TotalSeconds < BroadcastIntervalSec) return;
        _lastBroadcast = DateTime.UtcNow;

        var armyCandidates = BuildCurrentArmyCandidates();
        var currentArmies = armyCandidates
            .Select(c => c.CandidateEntry)
            .ToArray();

        // No armies now and none reported last time, so there is nothing to tell clients and no
        // packet is sent.
        if (currentArmies.Length == 0 && _lastBroadcastArmyCount == 0)
            return;

        // Armies went from some to none. One full, empty snapshot tells clients to disband
        // everything, and all LOD state is reset so that the next army to appear goes out in a
        // full snapshot, because the count changes from 0 to 1.
        if (currentArmies.Length == 0)
        {
            var empty = new ArmySnapshot
            {
                SequenceNumber = ++_sequenceNumber,
                IsPartial = false,
                Armies = currentArmies
            };
            CoopSession.Server?.BroadcastArmySnapshot(empty);
            _lastBroadcastArmyCount = 0;
            _lastFullBroadcast = DateTime.UtcNow;
            _lastArmyLeaderSetFingerprint = "";
            _lastBroadcastByArmy.Clear();
            _lastArmyFingerprints.Clear();
            return;
        }

        var now = DateTime.UtcNow;
        var leaderFingerprint = BuildArmyLeaderSetFingerprint(currentArmies.Select(entry => entry.LeaderPartyId));
        // Worked case: at t=0 a full snapshot of 3 armies goes out. At t=4 the same 3 leaders
        // exist, so a partial is built. At t=6 a fourth army forms, 4 differs from 3, so a full
        // snapshot is sent. At t=16, 10 s after the last full snapshot, another full one is due.
        var shouldSendFull =
            _lastFullBroadcast == DateTime.MinValue ||
            (now - _lastFullBroadcast).TotalSeconds >= FullSnapshotIntervalSec ||
            currentArmies.Length != _lastBroadcastArmyCount ||
            !string.Equals(leaderFingerprint, _lastArmyLeaderSetFingerprint, StringComparison.Ordinal);

        ArmyEntry[] snapshotArmies;
        bool partial;
        if (shouldSendFull)
        {
            snapshotArmies = currentArmies;
            partial = false;
            _lastFullBroadcast = now;
        }
        else
        {
            // A partial snapshot carries only armies whose fingerprint changed or whose distance
            // interval has run out. When none qualify, nothing is sent, and the count, the leader
            // fingerprint and the full-snapshot timer stay as they were.
            snapshotArmies = armyCandidates
                .Where(candidate => ShouldSendArmyCandidate(candidate, now))
                .Select(candidate => candidate.CandidateEntry)
                .ToArray();
            if (snapshotArmies.Length == 0)
                return;
            partial = true;
        }

        var snapshot = new ArmySnapshot
        {
            SequenceNumber = ++_sequenceNumber,
            IsPartial = partial,
            Armies = snapshotArmies
        };
        CoopSession.Server?.BroadcastArmySnapshot(snapshot);
        // Count and leader fingerprint describe the whole current set even after a partial send,
        // because the next full-or-partial decision compares against the whole set.
        _lastBroadcastArmyCount = currentArmies.Length;
        _lastArmyLeaderSetFingerprint = leaderFingerprint;
        // Only armies actually in this packet get their time and fingerprint recorded; armies left
        // out stay due and qualify on the next attempt.
        var sentLeaderIds = new HashSet<string>(
            snapshotArmies.Select(entry => entry.LeaderPartyId).Where(id => !string.IsNullOrEmpty(id)),
            StringComparer.Ordinal);
        RecordSentArmyCandidates(
            armyCandidates.Where(candidate => sentLeaderIds.Contains(candidate.CandidateEntry.LeaderPartyId)),
            now);
        // Drops LOD state for leaders that no longer lead an army, so an army re-formed later
        // under the same leader counts as new and is sent at once.
        CleanupArmyLodState(armyCandidates);
    }

    /// <summary>
    /// Acts only on a host in test mode. It sends every current army as a full snapshot and resets
    /// the throttle, the full-snapshot timer, the count and the leader fingerprint, so the next
    /// HostTick normally builds a partial. Per-army LOD state is left as it was.
    /// </summary>
    internal void SendFullSyncForTest(string reason)
    {
        if (!CoopSession.IsHost || !CoopSession.IsTestMode) return;

        _lastBroadcast = DateTime.UtcNow;
        var currentArmies = BuildCurrentArmyEntries();
        var snapshot = new ArmySnapshot
        {
            SequenceNumber = ++_sequenceNumber,
            IsPartial = false,
            Armies = currentArmies
        };
        CoopSession.Server?.BroadcastArmySnapshot(snapshot);
        _lastBroadcastArmyCount = currentArmies.Length;
        _lastFullBroadcast = DateTime.UtcNow;
        _lastArmyLeaderSetFingerprint = BuildArmyLeaderSetFingerprint(currentArmies.Select(entry => entry.LeaderPartyId));
        DiagnosticLog2.WriteLine($"[DEBUG] SendFullSyncForTest armies={currentArmies.Length} sequence={snapshot.SequenceNumber} reason={reason}");
    }

    private static ArmyEntry[] BuildCurrentArmyEntries()
    {
        return BuildCurrentArmyCandidates()
            .Select(candidate => candidate.CandidateEntry)
            .ToArray();
    }

    /// <summary>
    /// Pipeline: keep army leaders, build each entry, drop entries whose member list is empty after
    /// map-faction filtering, then attach the leader position and fingerprint once per army.
    /// Returns an empty array when no campaign is loaded.
    /// </summary>
    private static ArmyCandidate[] BuildCurrentArmyCandidates()
    {
        if (Campaign.Current == null)
            return Array.Empty<ArmyCandidate>();

        return Campaign.Current.MobileParties
            .Where(IsLeaderOfFactionArmy)
            .Select(BuildArmyEntry)
            .Where(entry => entry.MemberPartyIds.Length != 0)
            .Select(entry => new ArmyCandidate(
                entry,
                ResolveLeaderPosition(entry.LeaderPartyId),
                BuildArmyFingerprint(entry)))
            .ToArray();
    }

    /// <summary>
    /// Only the leader party passes, so each army appears once. Parties with a CoopPartyComponent
    /// are excluded unless they are remote-player proxies, and parties without a map faction are
    /// excluded.
    /// </summary>
    private static bool IsLeaderOfFactionArmy(MobileParty party)
    {
        if (party.Army == null || party.Army.LeaderParty != party)
            return false;
        if (party.PartyComponent is CoopPartyComponent && !IsRemotePlayerProxyParty(party))
            return false;
        return party.MapFaction != null;
    }

    /// <summary>
    /// IsLeaderOfFactionArmy guarantees leader.Army is set. Arrays run in parallel: index i of
    /// MemberPartyIds, MemberPartyRefs and MemberIsRemotePlayerProxy describe the same party, and
    /// the same holds for the merged arrays. Plain string ids are kept next to the richer refs so
    /// receivers can fall back to them.
    /// </summary>
    private static ArmyEntry BuildArmyEntry(MobileParty leader)
    {
        var army = leader.Army;
        var members = army.Parties.Where(p => p.MapFaction != null).ToArray();
        var merged = leader.AttachedParties.Where(p => p.MapFaction != null).ToArray();
        return new ArmyEntry
        {
            LeaderPartyId = leader.StringId,
            ArmyType = (byte)army.ArmyType,
            KingdomId = army.Kingdom?.StringId ?? "",
            MemberPartyIds = members.Select(p => p.StringId).ToArray(),
            MergedPartyIds = merged.Select(p => p.StringId).ToArray(),
            LeaderPartyRef = BuildArmyPartyRef(leader),
            MemberPartyRefs = members.Select(BuildArmyPartyRef).ToArray(),
            MergedPartyRefs = merged.Select(BuildArmyPartyRef).ToArray(),
            LeaderIsRemotePlayerProxy = IsRemotePlayerProxyParty(leader),
            MemberIsRemotePlayerProxy = members.Select(IsRemotePlayerProxyParty).ToArray(),
            MergedIsRemotePlayerProxy = merged.Select(IsRemotePlayerProxyParty).ToArray()
        };
    }

    /// <summary>
    /// A leader without an id is never sent in a partial. A leader never sent before, or one whose
    /// fingerprint changed, goes out at once; otherwise distance decides. Example: an unchanged
    /// army last sent 4 s ago waits if its band weight is 5, and is sent if its band weight is 2.
    /// </summary>
    private bool ShouldSendArmyCandidate(ArmyCandidate candidate, DateTime now)
    {
        var leaderId = candidate.CandidateEntry.LeaderPartyId ?? "";
        if (leaderId.Length == 0) return false;

        if (!_lastArmyFingerprints.TryGetValue(leaderId, out var previousFingerprint)
            || !string.Equals(previousFingerprint, candidate.CandidateFingerprint, StringComparison.Ordinal))
        {
            return true;
        }

        if (!_lastBroadcastByArmy.TryGetValue(leaderId, out var lastSentUtc))
            return true;

        var intervalSec = GetArmyLodInterval(candidate.CandidatePosition);
        return (now - lastSentUtc).TotalSeconds >= intervalSec;
    }

    /// <summary>
    /// Called only after the packet went out; it overwrites the time and fingerprint for each sent
    /// leader.
    /// </summary>
    private void RecordSentArmyCandidates(IEnumerable<ArmyCandidate> candidates, DateTime now)
    {
        foreach (var candidate in candidates)
        {
            var leaderId = candidate.CandidateEntry.LeaderPartyId ?? "";
            if (leaderId.Length == 0) continue;
            _lastBroadcastByArmy[leaderId] = now;
            _lastArmyFingerprints[leaderId] = candidate.CandidateFingerprint;
        }
    }

    private void CleanupArmyLodState(ArmyCandidate[] candidates)
    {
        var activeLeaderIds = new HashSet<string>(
            candidates.Select(candidate => candidate.CandidateEntry.LeaderPartyId).Where(id => !string.IsNullOrEmpty(id)),
            StringComparer.Ordinal);
        foreach (var leaderId in _lastBroadcastByArmy.Keys.ToList())
        {
            if (!activeLeaderIds.Contains(leaderId))
                _lastBroadcastByArmy.Remove(leaderId);
        }

        foreach (var leaderId in _lastArmyFingerprints.Keys.ToList())
        {
            if (!activeLeaderIds.Contains(leaderId))
                _lastArmyFingerprints.Remove(leaderId);
        }
    }

    /// <summary>
    /// Passes the squared distance from the reference position to the army's leader position to
    /// BandTable.FindBandIndex with these tiers. The chosen band's Weight is the re-send interval
    /// in seconds.
    /// </summary>
    private double GetArmyLodInterval(Vec2 armyPosition)
    {
        if (_armyTiers == null)
        {
            var mapDiagonal = Campaign.MapDiagonal;
            _armyTiers = BuildArmyTiers(mapDiagonal);
        }

        var referencePosition = GetArmyLodReferencePosition();
        var dist2 = (armyPosition - referencePosition).LengthSquared;
        int tierIndex = BandTable.FindBandIndex(dist2, _armyTiers);
        return _armyTiers[tierIndex].Weight;
    }

    /// <summary>
    /// Thresholds rise in order. Math.Max keeps the fifth at 351 or more, so it stays above the 350
    /// band even when the map diagonal is smaller, and float.MaxValue catches everything beyond.
    /// Only the first band uses 2 s and the second 5 s; the rest use 10 s.
    /// </summary>
    private static DistanceBand[] BuildArmyTiers(float mapDiagonal)
    {
        float maxRegionalDist = Math.Max(mapDiagonal, 351f);
        return new[]
        {
            new DistanceBand(30f,             ArmyNearbyIntervalSec),
            new DistanceBand(100f,            ArmyRegionalIntervalSec),
            new DistanceBand(200f,            ArmyDistantIntervalSec),
            new DistanceBand(350f,            ArmyDistantIntervalSec),
            new DistanceBand(maxRegionalDist, ArmyDistantIntervalSec),
            new DistanceBand(float.MaxValue,  ArmyDistantIntervalSec),
        };
    }

    /// <summary>
    /// On the host, ghost ids are remote players' proxy parties, so distance is measured from the
    /// first active one found. The fallback is the main party, then the origin.
    /// </summary>
    private static Vec2 GetArmyLodReferencePosition()
    {
        if (Campaign.Current != null && CoopSession.GhostPartyIds.Count > 0)
        {
            var ghost = Campaign.Current.MobileParties
                .FirstOrDefault(p => p != null && p.IsActive && CoopSession.GhostPartyIds.Contains(p.StringId));
            if (ghost != null)
                return ghost.Position.ToVec2();
        }

        var mainParty = MobileParty.MainParty;
        return mainParty != null ? mainParty.Position.ToVec2() : Vec2.Zero;
    }

    /// <summary>
    /// Linear scan over all mobile parties. A missing id or party yields Vec2.Zero, so that army's
    /// distance is measured from the origin.
    /// </summary>
    private static Vec2 ResolveLeaderPosition(string leaderPartyId)
    {
        if (Campaign.Current == null || string.IsNullOrEmpty(leaderPartyId)) return Vec2.Zero;
        var leader = Campaign.Current.MobileParties.FirstOrDefault(p => p.StringId == leaderPartyId);
        return leader?.Position.ToVec2() ?? Vec2.Zero;
    }

    /// <summary>
    /// Gathers every identity key the client-side resolver can use. A sync id and kind of 0 mean
    /// the party has no world-sync identity, and an empty string means the component type does not
    /// apply. IsPlayerParty marks the host's own main party, which a client maps to its ghost of
    /// the host player.
    /// </summary>
    private static ArmyPartyRef BuildArmyPartyRef(MobileParty party)
    {
        var caravan = party.PartyComponent as CaravanPartyComponent;
        var villager = party.PartyComponent as VillagerPartyComponent;
        var militia = party.PartyComponent as MilitiaPartyComponent;
        var hasWorldRef = WorldPartySyncBehavior.TryGetWorldPartyIdentity(party, out var syncId, out var kind);
        return new ArmyPartyRef
        {
            WorldPartySyncId = hasWorldRef ? syncId : 0,
            WorldPartyKind = hasWorldRef ? (byte)kind : (byte)0,
            PartyId = party.StringId,
            LeaderHeroId = PartyIdResolver.ResolveLeaderHeroId(party),
            CaravanOwnerHeroId = caravan?.Owner?.StringId ?? "",
            CaravanHomeSettlementId = caravan?.Settlement?.StringId ?? "",
            VillageStringId = villager?.Village?.Settlement.StringId ?? "",
            MilitiaHomeSettlementId = militia?.Settlement.StringId ?? "",
            IsPlayerParty = party == MobileParty.MainParty
        };
    }

    /// <summary>
    /// Covers every field of the entry, so any change to type, kingdom, membership, merge state,
    /// refs or proxy flags changes the string and triggers a partial send. Position is not part of
    /// the entry, so movement alone never does.
    /// </summary>
    private static string BuildArmyFingerprint(ArmyEntry entry)
    {
        var sb = new StringBuilder();
        Append(sb, entry.LeaderPartyId);
        Append(sb, entry.ArmyType.ToString());
        Append(sb, entry.KingdomId);
        AppendArmyPartyRef(sb, entry.LeaderPartyRef);
        Append(sb, entry.LeaderIsRemotePlayerProxy ? "1" : "0");
        AppendStringArray(sb, entry.MemberPartyIds);
        AppendArmyPartyRefs(sb, entry.MemberPartyRefs);
        AppendBoolArray(sb, entry.MemberIsRemotePlayerProxy);
        AppendStringArray(sb, entry.MergedPartyIds);
        AppendArmyPartyRefs(sb, entry.MergedPartyRefs);
        AppendBoolArray(sb, entry.MergedIsRemotePlayerProxy);
        return sb.ToString();
    }

    /// <summary>
    /// Order-independent: empty ids are dropped and the rest sorted ordinally. Example:
    /// ["b","a",""] becomes "1:a|1:b|".
    /// </summary>
    private static string BuildArmyLeaderSetFingerprint(IEnumerable<string> leaderIds)
    {
        var sb = new StringBuilder();
        foreach (var id in leaderIds.Where(id => !string.IsNullOrEmpty(id)).OrderBy(id => id, StringComparer.Ordinal))
            Append(sb, id);
        return sb.ToString();
    }

    /// <summary>
    /// Writes the count first, then each ref. A null array and an empty one both produce "1:0|", so
    /// they fingerprint alike.
    /// </summary>
    private static void AppendArmyPartyRefs(StringBuilder sb, ArmyPartyRef[] refs)
    {
        Append(sb, (refs?.Length ?? 0).ToString());
        if (refs == null) return;
        for (int i = 0; i < refs.Length; i++)
            AppendArmyPartyRef(sb, refs[i]);
    }

    private static void AppendArmyPartyRef(StringBuilder sb, ArmyPartyRef partyRef)
    {
        Append(sb, partyRef.WorldPartySyncId.ToString());
        Append(sb, partyRef.WorldPartyKind.ToString());
        Append(sb, partyRef.PartyId);
        Append(sb, partyRef.LeaderHeroId);
        Append(sb, partyRef.CaravanOwnerHeroId);
        Append(sb, partyRef.CaravanHomeSettlementId);
        Append(sb, partyRef.VillageStringId);
        Append(sb, partyRef.MilitiaHomeSettlementId);
        Append(sb, partyRef.IsPlayerParty ? "1" : "0");
    }

    private static void AppendStringArray(StringBuilder sb, string[] values)
    {
        Append(sb, (values?.Length ?? 0).ToString());
        if (values == null) return;
        for (int i = 0; i < values.Length; i++)
            Append(sb, values[i]);
    }

    private static void AppendBoolArray(StringBuilder sb, bool[] values)
    {
        Append(sb, (values?.Length ?? 0).ToString());
        if (values == null) return;
        for (int i = 0; i < values.Length; i++)
            Append(sb, values[i] ? "1" : "0");
    }

    /// <summary>
    /// Each value becomes its length, a colon, the value and a bar, so boundaries can't blur:
    /// "ab","c" gives "2:ab|1:c|" while "a","bc" gives "1:a|2:bc|". Null is written as empty,
    /// "0:|".
    /// </summary>
    private static void Append(StringBuilder sb, string value)
    {
        value ??= "";
        sb.Append(value.Length);
        sb.Append(':');
        sb.Append(value);
        sb.Append('|');
    }

    private static bool IsRemotePlayerProxyParty(MobileParty party)
    {
        return CoopSession.GhostPartyIds.Contains(party.StringId);
    }
 
    /// <summary>
    /// Client-side apply of one snapshot. The sequence is recorded before any entry is processed,
    /// so a repeat of the same sequence is ignored even when this pass skipped some entries.
    /// </summary>
    public void ApplyBatch(ArmySnapshot snap)
    {
        if (snap.SequenceNumber <= _lastAppliedSequence)
            return;
        _lastAppliedSequence = snap.SequenceNumber;

        // Default string comparer. It collects every id form of each reported leader (wire id, ref
        // id and resolved local id), so the full-snapshot disband pass matches an army however its
        // leader was resolved.
        var expectedLeaderIds = new HashSet<string>(snap.Armies?.Length ?? 0);
        foreach (var e in snap.Armies ?? Array.Empty<ArmyEntry>())
        {
            var leaderRef = BuildArmyPartyRefItem(e.LeaderPartyRef, e.LeaderPartyId, e.LeaderIsRemotePlayerProxy);
            // An entry with no identity key at all is skipped and adds nothing to the expected
            // set.
            if (!HasUsablePartyRef(leaderRef.PartyRef) && string.IsNullOrEmpty(leaderRef.LegacyPartyId))
                continue;

            // Ids are added before resolution, so a leader that can't be resolved on this client
            // still counts as expected, and any local army it leads survives the disband pass.
            if (!string.IsNullOrEmpty(e.LeaderPartyId))
                expectedLeaderIds.Add(e.LeaderPartyId);
            if (!string.IsNullOrEmpty(leaderRef.PartyRef.PartyId))
                expectedLeaderIds.Add(leaderRef.PartyRef.PartyId);

            if (!TryResolveArmyParty(leaderRef, "leader", out var leader, out var leaderResolve))
            {
                DiagnosticLog2.WriteLine($"Leader not found, skipping army: {DescribeArmyPartyRef(leaderRef)} resolve={leaderResolve}");
                continue;
            }

            // A ghost may lead only when the host flagged its leader as the host's main party; on
            // a client that ghost stands for the host player. A ghost reached any other way, for
            // example by string id, is not used as a leader.
            bool useGhostLeader = leaderRef.PartyRef.IsPlayerParty && CoopSession.IsClient && CoopSession.GhostPartyIds.Contains(leader.StringId);
            if (CoopSession.GhostPartyIds.Contains(leader.StringId) && !useGhostLeader)
            {
                DiagnosticLog2.WriteLine($"Skipped ghost as army leader leaderPartyId={e.LeaderPartyId} resolved={leader.StringId} - likely dialog desync");
                continue;
            }
            if (CoopSession.GhostPartyIds.Contains(leader.StringId) && useGhostLeader)
                DiagnosticLog2.WriteLine($"Using remote player ghost as army leader leaderPartyId={e.LeaderPartyId} resolved={leader.StringId}");

            expectedLeaderIds.Add(leader.StringId);

            // When the leader sits in another army as a member, that whole army is disbanded
            // first. A disband error is logged and creation is still attempted; if creation fails,
            // the entry is skipped.
            if (leader.Army == null || leader.Army.LeaderParty != leader)
            {
                if (leader.Army != null)
                {
                    try { DisbandArmyAction.ApplyByUnknownReason(leader.Army); }
                    catch (Exception ex) { DiagnosticLog2.WriteLine($"Disband error leader={leader.StringId}: {ex.Message}"); }
                }

                var newArmy = CreateClientArmy(leader, (Army.ArmyTypes)e.ArmyType, e.KingdomId);
                if (newArmy == null)
                {
                    DiagnosticLog2.WriteLine($"CreateClientArmy null leader={leader.StringId} kingdom={e.KingdomId}");
                    continue;
                }
                DiagnosticLog2.WriteLine($"Created army for {leader.StringId}");
            }

            // The merged ids are resolved to local ids up front so each member below can be
            // checked against them.
            var expectedMergedIds = ResolveArmyPartyIds(e.MergedPartyRefs, e.MergedPartyIds, e.MergedIsRemotePlayerProxy, "merged");
            int addedMembers = 0;
            int unresolvedMembers = 0;
            // Local ids of the leader and of each resolved member; after the loop, any other party
            // in the army is treated as no longer a member.
            var expectedArmyIds = new HashSet<string>(StringComparer.Ordinal) { leader.StringId };
            foreach (var memberRef in BuildArmyPartyRefItems(e.MemberPartyRefs, e.MemberPartyIds, e.MemberIsRemotePlayerProxy))
            {
                if (!TryResolveArmyParty(memberRef, "member", out var mp, out var memberResolve))
                {
                    unresolvedMembers++;
                    DiagnosticLog2.WriteLine($"[ARMY] Member not found leader={leader.StringId} member={DescribeArmyPartyRef(memberRef)} resolve={memberResolve}");
                    continue;
                }
                expectedArmyIds.Add(mp.StringId);
                // The leader is never re-added. The local main party joins only when the entry
                // flags it as the host's proxy of this client's player.
                if (mp == leader)
                    continue;
                if (mp == MobileParty.MainParty && !memberRef.RepresentsLocalPlayer)
                    continue;
                var shouldMerge = expectedMergedIds.Contains(mp.StringId);

                // Member already in this army: only the merge state is reconciled. Merging is
                // skipped while the party is in a settlement, and unmerging just clears
                // AttachedTo.
                if (mp.Army == leader.Army)
                {
                    if (shouldMerge && mp.AttachedTo != leader && mp.CurrentSettlement == null)
                    {
                        try { leader.Army.AddPartyToMergedParties(mp); }
                        catch (Exception ex) { DiagnosticLog2.WriteLine($"Merge error member={mp.StringId}: {ex.Message}"); }
                    }
                    else if (!shouldMerge && mp.AttachedTo == leader)
                    {
                        mp.AttachedTo = null;
                    }
                    continue;
                }

                // Otherwise the party is moved in by the silent add, which also takes it out of
                // any previous army's list.
                if (AddPartyToArmySilent(leader.Army!, mp, shouldMerge, out var addReason))
                {
                    addedMembers++;
                    continue;
                }

                DiagnosticLog2.WriteLine($"[ARMY] Add member failed leader={leader.StringId} member={mp.StringId} reason={addReason}");
            }

            if (addedMembers > 0)
                DiagnosticLog2.WriteLine($"Added {addedMembers} members to {leader.StringId} (total: {leader.Army!.Parties.Count})");

            // Removal runs only when every member resolved; a member that failed to resolve would
            // otherwise look absent and be dropped. Example: the host lists 4 members and the
            // client resolves 3, so nothing is removed this pass. The local main party is never
            // removed here.
            if (unresolvedMembers == 0)
            {
                foreach (var p in leader.Army!.Parties.ToList())
                {
                    if (p == leader) continue;
                    if (p == MobileParty.MainParty) continue;
                    if (expectedArmyIds.Contains(p.StringId)) continue;
                    RemovePartyFromArmySilent(leader.Army, p, out _);
                }
            }
            else
            {
                DiagnosticLog2.WriteLine($"[ARMY] Removal deferred leader={leader.StringId} unresolvedMembers={unresolvedMembers}");
            }
        }

        // A partial snapshot omits unchanged armies, so only a full one can show that an army is
        // gone.
        if (snap.IsPartial) return;
        if (Campaign.Current == null) return;

        // Every army found through its leader party gets its native ticks disabled, and is
        // disbanded when its leader's id is not in expectedLeaderIds.
        foreach (var army in Campaign.Current.MobileParties
                     .Where(p => p.Army != null && p == p.Army.LeaderParty)
                     .Select(p => p.Army)
                     .Distinct()
                     .ToList())
        {
            DisableArmyPeriodicTicks(army!);
            if (army?.LeaderParty != null && !expectedLeaderIds.Contains(army.LeaderParty.StringId))
            {
                try { DisbandArmyAction.ApplyByUnknownReason(army); }
                catch (Exception ex) { DiagnosticLog2.WriteLine($"Dissolve error leader={army.LeaderParty?.StringId}: {ex.Message}"); }
            }
        }
    }

    /// <summary>
    /// When the ref has no usable key, the plain id is copied into PartyId so that resolution has
    /// something to look up. The flag is the host's proxy flag; on a client it means the entry is
    /// this client's own player.
    /// </summary>
    private static ArmyPartyRefItem BuildArmyPartyRefItem(ArmyPartyRef partyRef, string legacyPartyId, bool representsLocalPlayer)
    {
        if (!HasUsablePartyRef(partyRef) && !string.IsNullOrEmpty(legacyPartyId))
            partyRef.PartyId = legacyPartyId;
        return new ArmyPartyRefItem(partyRef, legacyPartyId, representsLocalPlayer);
    }

    /// <summary>
    /// Pads the parallel arrays. The item count is the longer of refs and ids; a missing ref
    /// becomes a new empty ArmyPartyRef, a missing id becomes "", and a missing flag becomes false.
    /// Example: 3 refs, 2 ids and no flags give a third item with id "" and all three flags false.
    /// </summary>
    private static IEnumerable<ArmyPartyRefItem> BuildArmyPartyRefItems(ArmyPartyRef[] partyRefs, string[] legacyPartyIds, bool[] remotePlayerProxyFlags)
    {
        partyRefs ??= Array.Empty<ArmyPartyRef>();
        legacyPartyIds ??= Array.Empty<string>();
        remotePlayerProxyFlags ??= Array.Empty<bool>();
        int count = Math.Max(partyRefs.Length, legacyPartyIds.Length);
        for (int i = 0; i < count; i++)
        {
            var partyRef = i < partyRefs.Length ? partyRefs[i] : new ArmyPartyRef();
            var legacyPartyId = i < legacyPartyIds.Length ? legacyPartyIds[i] : "";
            var representsLocalPlayer = i < remotePlayerProxyFlags.Length && remotePlayerProxyFlags[i];
            yield return BuildArmyPartyRefItem(partyRef, legacyPartyId, representsLocalPlayer);
        }
    }

    /// <summary>
    /// Returns the local string ids of the parties that resolve; refs that fail to resolve are
    /// dropped without a log line.
    /// </summary>
    private static HashSet<string> ResolveArmyPartyIds(ArmyPartyRef[] partyRefs, string[] legacyPartyIds, bool[] remotePlayerProxyFlags, string role)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in BuildArmyPartyRefItems(partyRefs, legacyPartyIds, remotePlayerProxyFlags))
        {
            if (TryResolveArmyParty(item, role, out var party, out _))
                ids.Add(party.StringId);
        }
        return ids;
    }

    /// <summary>
    /// Order: the local-player flag, then the host's main party flag, then the detailed resolver,
    /// then the plain string id. resolve names the path that matched or the last reason for
    /// failure.
    /// </summary>
    private static bool TryResolveArmyParty(ArmyPartyRefItem item, string role, out MobileParty party, out string resolve)
    {
        party = null!;
        resolve = "none";
        if (Campaign.Current == null)
        {
            resolve = "campaign-null";
            return false;
        }
        // A client entry flagged as its own player maps only to the active local main party, with
        // no fallback to the other keys.
        if (CoopSession.IsClient && item.RepresentsLocalPlayer)
        {
            var mainParty = MobileParty.MainParty;
            if (mainParty?.IsActive == true)
            {
                party = mainParty;
                resolve = "local-player-from-remote-proxy";
                return true;
            }
            resolve = "local-player-main-party-missing";
            return false;
        }

        var partyRef = item.PartyRef;
        // On a client, the host's main party maps to the ghost party that stands for the host
        // player.
        if (CoopSession.IsClient && partyRef.IsPlayerParty)
            return TryResolveRemotePlayerGhostParty(out party, out resolve);

        if (HasUsablePartyRef(partyRef))
        {
            var resolved = PartyResolver.ResolveDetailed(
                partyRef.WorldPartySyncId,
                partyRef.WorldPartyKind,
                partyRef.PartyId,
                partyRef.LeaderHeroId,
                partyRef.CaravanOwnerHeroId,
                partyRef.CaravanHomeSettlementId,
                partyRef.VillageStringId,
                partyRef.MilitiaHomeSettlementId);
            // A detailed match that lands on the local main party is rejected; the main party can
            // be reached only through the flag path above.
            if (resolved.ResolvedParty != null && resolved.ResolvedParty != MobileParty.MainParty)
            {
                party = resolved.ResolvedParty;
                resolve = resolved.GetResolutionKind();
                return true;
            }
            resolve = resolved.ResolvedParty == MobileParty.MainParty
                ? "local-main-party"
                : resolved.GetBlockReason();
        }

        // Fallback by exact string id, still excluding the main party. It runs even after the
        // detailed resolver failed, and that failure reason stays in resolve if this lookup fails
        // too.
        if (!string.IsNullOrEmpty(item.LegacyPartyId))
        {
            var legacy = Campaign.Current.MobileParties
                .FirstOrDefault(p => p.StringId == item.LegacyPartyId && p != MobileParty.MainParty);
            if (legacy != null)
            {
                party = legacy;
                resolve = "legacy-stringid";
                return true;
            }
        }

        // "no-match-keys" is written only when no earlier step set a reason; role has to be
        // non-empty, and every caller passes a role.
        if (!string.IsNullOrEmpty(role) && resolve == "none")
            resolve = "no-match-keys";
        return false;
    }

    /// <summary>
    /// Picks the first active party whose id is in GhostPartyIds, in MobileParties order, so with
    /// several ghosts the first one wins. The two failure reasons tell an empty id set apart from
    /// ghosts that are not loaded.
    /// </summary>
    private static bool TryResolveRemotePlayerGhostParty(out MobileParty party, out string resolve)
    {
        party = null!;
        if (Campaign.Current == null)
        {
            resolve = "campaign-null";
            return false;
        }
        if (CoopSession.GhostPartyIds.Count == 0)
        {
            resolve = "remote-player-ghost-missing";
            return false;
        }

        var ghost = Campaign.Current.MobileParties
            .FirstOrDefault(p => p != null && p.IsActive && CoopSession.GhostPartyIds.Contains(p.StringId));
        if (ghost == null)
        {
            resolve = "remote-player-ghost-not-loaded";
            return false;
        }

        party = ghost;
        resolve = "remote-player-ghost";
        return true;
    }

    /// <summary>
    /// Any one key is enough; the party kind on its own does not count.
    /// </summary>
    private static bool HasUsablePartyRef(ArmyPartyRef partyRef)
    {
        return partyRef.WorldPartySyncId != 0
            || !string.IsNullOrEmpty(partyRef.PartyId)
            || !string.IsNullOrEmpty(partyRef.LeaderHeroId)
            || !string.IsNullOrEmpty(partyRef.CaravanOwnerHeroId)
            || !string.IsNullOrEmpty(partyRef.CaravanHomeSettlementId)
            || !string.IsNullOrEmpty(partyRef.VillageStringId)
            || !string.IsNullOrEmpty(partyRef.MilitiaHomeSettlementId);
    }

    private static string DescribeArmyPartyRef(ArmyPartyRefItem item)
    {
        var kind = (WorldPartyKind)item.PartyRef.WorldPartyKind;
        return "legacy=" + ValueOrNone(item.LegacyPartyId)
            + " partyId=" + ValueOrNone(item.PartyRef.PartyId)
            + " " + $"syncId={item.PartyRef.WorldPartySyncId} kind={kind} leader={ValueOrNone(item.PartyRef.LeaderHeroId)}";
    }

    private static string ValueOrNone(string value)
    {
        return string.IsNullOrEmpty(value) ? "none" : value;
    }

    /// <summary>
    /// Builds a Join intent carrying refs for both player kinds. A host processes it in place; a
    /// client serializes it to the host and logs the send. Context defaults to "e2e".
    /// </summary>
    internal void RequestPlayerArmyJoinForTest(PlayerArmyPlayerKind leaderKind, PlayerArmyPlayerKind memberKind, bool merge, string context)
    {
        var intent = new PlayerArmyIntentPacket
        {
            IntentId = ++_playerArmyIntentId,
            ActionKind = PlayerArmyActionKind.Join,
            LeaderKind = leaderKind,
            MemberKind = memberKind,
            Merge = merge,
            Context = context ?? "e2e",
            LeaderPartyRef = BuildPlayerKindRef(leaderKind),
            MemberPartyRef = BuildPlayerKindRef(memberKind)
        };

        if (CoopSession.IsHost)
        {
            HandlePlayerArmyIntent(intent);
            return;
        }

        CoopSession.Client?.SendRaw(PacketSerializer.SerializePlayerArmyIntent(intent));
        DiagnosticLog2.WriteLine($"[PLAYER ARMY] Sent intent id={intent.IntentId} action={intent.ActionKind} " +
            $"leader={leaderKind} member={memberKind} merge={merge} context={intent.Context}");
    }

    /// <summary>
    /// Same flow as the join request, with Merge always false.
    /// </summary>
    internal void RequestPlayerArmyLeaveForTest(PlayerArmyPlayerKind leaderKind, PlayerArmyPlayerKind memberKind, string context)
    {
        var intent = new PlayerArmyIntentPacket
        {
            IntentId = ++_playerArmyIntentId,
            ActionKind = PlayerArmyActionKind.Leave,
            LeaderKind = leaderKind,
            MemberKind = memberKind,
            Merge = false,
            Context = context ?? "e2e",
            LeaderPartyRef = BuildPlayerKindRef(leaderKind),
            MemberPartyRef = BuildPlayerKindRef(memberKind)
        };

        if (CoopSession.IsHost)
        {
            HandlePlayerArmyIntent(intent);
            return;
        }

        CoopSession.Client?.SendRaw(PacketSerializer.SerializePlayerArmyIntent(intent));
        DiagnosticLog2.WriteLine($"[PLAYER ARMY] Sent intent id={intent.IntentId} action={intent.ActionKind} " +
            $"leader={leaderKind} member={memberKind} context={intent.Context}");
    }

    /// <summary>
    /// Only the host evaluates intents; it applies the change while building the result and then
    /// publishes the result.
    /// </summary>
    public void HandlePlayerArmyIntent(PlayerArmyIntentPacket intent)
    {
        if (!CoopSession.IsHost)
            return;

        DiagnosticLog2.WriteLine($"[PLAYER ARMY] Handling intent id={intent.IntentId} action={intent.ActionKind} " +
            $"leader={intent.LeaderKind} member={intent.MemberKind} context={intent.Context}");

        var result = BuildPlayerArmyResult(intent, applyOnHost: true);
        PublishPlayerArmyResult(result);
    }

    /// <summary>
    /// Both roles record every result; rejected ones end there, and the host has already applied
    /// accepted ones. A client applies only strictly newer revisions: with 3 applied, 3 again is
    /// ignored and 5 is applied even if 4 never came. A failed local apply leaves the stored
    /// revision unchanged.
    /// </summary>
    public void HandlePlayerArmyResult(PlayerArmyResultPacket result)
    {
        RecordPlayerArmyResult(result);
        if (!result.Accepted)
            return;

        if (CoopSession.IsHost)
            return;

        if (result.MembershipRevision <= _lastAppliedPlayerArmyMembershipRevision)
        {
            DiagnosticLog2.WriteLine($"[PLAYER ARMY] Ignored stale result id={result.IntentId} rev={result.MembershipRevision} " +
                  $"lastApplied={_lastAppliedPlayerArmyMembershipRevision}");
            return;
        }

        if (!TryApplyPlayerArmyResultLocal(result, out var localReason))
        {
            DiagnosticLog2.WriteLine($"[PLAYER ARMY] Local apply failed id={result.IntentId} rev={result.MembershipRevision} reason={localReason}");
            return;
        }

        _lastAppliedPlayerArmyMembershipRevision = result.MembershipRevision;
    }

    /// <summary>
    /// On acceptance, _lastBroadcast is reset and HostTick is called directly, so the army snapshot
    /// follows without waiting out the 2 s throttle. The startup delay, the battle check and the
    /// full-or-partial rules still apply.
    /// </summary>
    private void PublishPlayerArmyResult(PlayerArmyResultPacket result)
    {
        var payload = PacketSerializer.SerializePlayerArmyResult(result);
        CoopSession.Server?.BroadcastRawReliableOrdered(payload);
        RecordPlayerArmyResult(result);

        if (result.Accepted)
        {
            _lastBroadcast = DateTime.MinValue;
            HostTick();
        }
    }

    private void RecordPlayerArmyResult(PlayerArmyResultPacket result)
    {
        _lastPlayerArmyResult = result;
        _hasLastPlayerArmyResult = true;
        DiagnosticLog2.WriteLine($"[PLAYER ARMY] Result id={result.IntentId} rev={result.MembershipRevision} " +
            $"action={result.ActionKind} accepted={result.Accepted} leader={result.LeaderKind} " +
            $"member={result.MemberKind} reason={result.Reason}");
    }

    /// <summary>
    /// The result starts as rejected with the current revision, and each check sets a reason and
    /// returns. Revision is raised only on acceptance: at revision 7 an accepted result carries 8
    /// and the host moves to 8, while a rejected one carries 7. On acceptance, the refs are rebuilt
    /// from the resolved parties.
    /// </summary>
    private PlayerArmyResultPacket BuildPlayerArmyResult(PlayerArmyIntentPacket intent, bool applyOnHost)
    {
        var result = new PlayerArmyResultPacket
        {
            IntentId = intent.IntentId,
            MembershipRevision = _playerArmyMembershipRevision,
            ActionKind = intent.ActionKind,
            LeaderKind = intent.LeaderKind,
            MemberKind = intent.MemberKind,
            Merge = intent.Merge,
            Accepted = false,
            Reason = "not-evaluated",
            LeaderPartyRef = BuildPlayerKindRef(intent.LeaderKind),
            MemberPartyRef = BuildPlayerKindRef(intent.MemberKind)
        };

        if (!IsSupportedPlayerArmyPair(intent.LeaderKind, intent.MemberKind, out var pairReason))
        {
            result.Reason = pairReason;
            return result;
        }

        if (Campaign.Current == null)
        {
            result.Reason = "campaign-null";
            return result;
        }

        if (!TryResolvePlayerKindParty(intent.LeaderKind, out var leader, out var leaderResolve))
        {
            result.Reason = "leader-" + leaderResolve;
            return result;
        }
        if (!TryResolvePlayerKindParty(intent.MemberKind, out var member, out var memberResolve))
        {
            result.Reason = "member-" + memberResolve;
            return result;
        }

        // Computed for both actions but enforced only for Join; a Leave goes ahead when both
        // parties resolve. The leader's reason is reported first when both fail.
        var leaderUseful = CanUsePlayerArmyParty(leader, "leader", out var leaderReason);
        var memberUseful = CanUsePlayerArmyParty(member, "member", out var memberReason);
        if (intent.ActionKind == PlayerArmyActionKind.Join)
        {
            if (!leaderUseful || !memberUseful)
            {
                result.Reason = !string.IsNullOrEmpty(leaderReason) ? leaderReason : memberReason;
                return result;
            }
        }

        if (applyOnHost && !TryApplyPlayerArmyIntentLocal(intent, leader, member, out var applyReason))
        {
            result.Reason = applyReason;
            return result;
        }

        result.Accepted = true;
        result.Reason = "accepted";
        result.MembershipRevision = ++_playerArmyMembershipRevision;
        result.LeaderPartyRef = BattleSyncBehavior.BuildPartyRef(leader);
        result.MemberPartyRef = BattleSyncBehavior.BuildPartyRef(member);
        return result;
    }

    /// <summary>
    /// Wraps the intent as an accepted result so the host and clients share the same apply code.
    /// </summary>
    private static bool TryApplyPlayerArmyIntentLocal(PlayerArmyIntentPacket intent, MobileParty leader, MobileParty member, out string reason)
    {
        return TryApplyPlayerArmyResultLocal(new PlayerArmyResultPacket
        {
            ActionKind = intent.ActionKind,
            LeaderKind = intent.LeaderKind,
            MemberKind = intent.MemberKind,
            Merge = intent.Merge,
            Accepted = true
        }, leader, member, out reason);
    }

    /// <summary>
    /// Each client resolves both parties by kind from its own viewpoint: HostPlayer is the ghost
    /// and ClientPlayer is the local main party.
    /// </summary>
    private static bool TryApplyPlayerArmyResultLocal(PlayerArmyResultPacket result, out string reason)
    {
        reason = "";
        if (!TryResolvePlayerKindParty(result.LeaderKind, out var leader, out var leaderResolve))
        {
            reason = "leader-" + leaderResolve;
            return false;
        }
        if (!TryResolvePlayerKindParty(result.MemberKind, out var member, out var memberResolve))
        {
            reason = "member-" + memberResolve;
            return false;
        }

        return TryApplyPlayerArmyResultLocal(result, leader, member, out reason);
    }

    /// <summary>
    /// The client repeats the usability checks because its local state may differ from the host's
    /// at the moment the result arrives.
    /// </summary>
    private static bool TryApplyPlayerArmyResultLocal(PlayerArmyResultPacket result, MobileParty leader, MobileParty member, out string reason)
    {
        reason = "";

        if (result.ActionKind == PlayerArmyActionKind.Join)
        {
            if (CoopSession.IsClient)
            {
                if (!CanUsePlayerArmyParty(leader, "leader", out reason))
                    return false;
                if (!CanUsePlayerArmyParty(member, "member", out reason))
                    return false;
            }

            // Reuses the army the leader already leads, or creates one; the join fails when the
            // leader is a member of someone else's army.
            if (!TryEnsurePlayerArmyForLeader(leader, out var army, out reason))
                return false;

            // A member already in this army with no merge requested needs no change and counts as
            // success.
            if (member != leader && member.Army != army)
            {
                if (!AddPartyToArmySilent(army, member, result.Merge, out reason))
                    return false;
            }
            else if (member != leader && result.Merge && member.AttachedTo != leader && member.CurrentSettlement == null)
            {
                try
                {
                    army.AddPartyToMergedParties(member);
                }
                catch (Exception ex)
                {
                    reason = "merge-existing-member-failed party=" + member.StringId + ": " + ex.GetBaseException().Message;
                    DiagnosticLog2.WriteLine("[PLAYER ARMY] " + reason);
                    return false;
                }
            }

            DiagnosticLog2.WriteLine("[PLAYER ARMY] Applied join leader=" + leader.StringId +
                " member=" + member.StringId +
                $" merge={result.Merge} parties={army.Parties.Count}");
            return true;
        }

        if (result.ActionKind == PlayerArmyActionKind.Leave)
        {
            // The leader's army is preferred; the member's army is used only when the leader has
            // none.
            var army = leader.Army ?? member.Army;
            // Both checks refuse to touch an army that this leader does not lead, whether the
            // mismatch is found through the member or through the leader's own army.
            if (member.Army != null && member.Army.LeaderParty != leader)
            {
                reason = "leave-member-in-unrelated-army member=" + member.StringId +
                         " armyLeader=" + (member.Army.LeaderParty?.StringId ?? "none");
                DiagnosticLog2.WriteLine("[PLAYER ARMY] " + reason);
                return false;
            }
            if (army != null && army.LeaderParty != leader)
            {
                reason = "leave-army-leader-mismatch leader=" + leader.StringId +
                         " armyLeader=" + (army.LeaderParty?.StringId ?? "none");
                DiagnosticLog2.WriteLine("[PLAYER ARMY] " + reason);
                return false;
            }

            if (member.Army != null && !RemovePartyFromArmySilent(member.Army, member, out reason))
                return false;

            // Once only the leader is left the army is cleared. Example: a leader plus one member
            // make 2 parties; after the member leaves, 1 remains and the army is cleared.
            if (army != null && army.LeaderParty == leader && army.Parties.Count <= 1)
            {
                if (!ClearPlayerArmySilent(army, out reason))
                    return false;
            }

            DiagnosticLog2.WriteLine("[PLAYER ARMY] Applied leave leader=" + leader.StringId + " member=" + member.StringId);
            return true;
        }

        reason = $"unsupported-action-{result.ActionKind}";
        return false;
    }

    /// <summary>
    /// An existing army must be led by this leader. A new one uses the Patrolling type; its kingdom
    /// is taken from the map faction first, then the leader hero's clan. Creation goes through the
    /// debug helper, which raises the ghost insertion scope when the leader is a ghost on the host.
    /// </summary>
    private static bool TryEnsurePlayerArmyForLeader(MobileParty leader, out Army army, out string reason)
    {
        army = null!;
        reason = "";

        if (leader.Army != null)
        {
            if (leader.Army.LeaderParty != leader)
            {
                reason = "leader-already-member leader=" + leader.StringId +
                         " armyLeader=" + (leader.Army.LeaderParty?.StringId ?? "none");
                return false;
            }
            army = leader.Army;
            return true;
        }

        var kingdom = leader.MapFaction as Kingdom ?? leader.LeaderHero?.Clan?.Kingdom;
        if (kingdom == null)
        {
            reason = "leader-no-kingdom leader=" + leader.StringId;
            return false;
        }

        army = CreateArmyAllowingRemotePlayerProxyForDebug(
            kingdom,
            leader,
            Army.ArmyTypes.Patrolling,
            "player-army-authority");
        if (army == null)
        {
            reason = "create-army-failed leader=" + leader.StringId;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Both kinds must be set and different, and each must be HostPlayer or ClientPlayer. Equal
    /// kinds report "leader-member-same-player" before the known-kind check is reached.
    /// </summary>
    private static bool IsSupportedPlayerArmyPair(PlayerArmyPlayerKind leaderKind, PlayerArmyPlayerKind memberKind, out string reason)
    {
        reason = "";
        if (leaderKind == PlayerArmyPlayerKind.None || memberKind == PlayerArmyPlayerKind.None)
        {
            reason = "missing-player-kind";
            return false;
        }
        if (leaderKind == memberKind)
        {
            reason = "leader-member-same-player";
            return false;
        }
        if (!IsKnownPlayerKind(leaderKind) || !IsKnownPlayerKind(memberKind))
        {
            reason = "unknown-player-kind";
            return false;
        }
        return true;
    }

    private static bool IsKnownPlayerKind(PlayerArmyPlayerKind kind)
    {
        return kind == PlayerArmyPlayerKind.HostPlayer || kind == PlayerArmyPlayerKind.ClientPlayer;
    }

    /// <summary>
    /// Returns the first failing check, with the role as a prefix: inactive, then in a map event or
    /// on a map event side, then inside a settlement.
    /// </summary>
    private static bool CanUsePlayerArmyParty(MobileParty party, string role, out string reason)
    {
        reason = "";
        if (!party.IsActive)
        {
            reason = role + "-inactive";
            return false;
        }
        if (party.MapEvent != null || party.Party?.MapEventSide != null)
        {
            reason = role + "-in-map-event";
            return false;
        }
        if (party.CurrentSettlement != null)
        {
            reason = role + "-inside-settlement";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each kind maps to the local main party on its own side and to the ghost party on the other
    /// side.
    /// </summary>
    private static bool TryResolvePlayerKindParty(PlayerArmyPlayerKind kind, out MobileParty party, out string reason)
    {
        party = null!;
        reason = "";
        if (kind == PlayerArmyPlayerKind.HostPlayer)
        {
            if (CoopSession.IsHost)
                return TryResolveLocalMainParty(out party, out reason);
            return TryResolveRemotePlayerGhostParty(out party, out reason);
        }

        if (kind == PlayerArmyPlayerKind.ClientPlayer)
        {
            if (CoopSession.IsClient)
                return TryResolveLocalMainParty(out party, out reason);
            return TryResolveRemotePlayerGhostParty(out party, out reason);
        }

        reason = "unsupported-player-kind";
        return false;
    }

    private static bool TryResolveLocalMainParty(out MobileParty party, out string reason)
    {
        party = null!;
        var mainParty = MobileParty.MainParty;
        if (mainParty?.IsActive == true)
        {
            party = mainParty;
            reason = "local-main-party";
            return true;
        }
        reason = "local-main-party-missing";
        return false;
    }

    /// <summary>
    /// Returns default when the party can't be resolved, for example when the ghost is not loaded
    /// yet.
    /// </summary>
    private static BattlePartyRef BuildPlayerKindRef(PlayerArmyPlayerKind kind)
    {
        if (TryResolvePlayerKindParty(kind, out var party, out _))
            return BattleSyncBehavior.BuildPartyRef(party);
        return default;
    }

    /// <summary>
    /// Kingdom comes from the host-given id, then the leader hero's clan, then the map faction;
    /// with none, the result is null. Periodic ticks are deleted right after construction so native
    /// army AI never runs on this client army.
    /// </summary>
    private static Army? CreateClientArmy(MobileParty leaderParty, Army.ArmyTypes armyType, string kingdomId)
    {
        try
        {
            Kingdom? kingdom = null;
            if (!string.IsNullOrEmpty(kingdomId))
                kingdom = Kingdom.All.FirstOrDefault(k => k.StringId == kingdomId);
            if (kingdom == null)
                kingdom = leaderParty.LeaderHero?.Clan?.Kingdom ?? leaderParty.MapFaction as Kingdom;
            if (kingdom == null) return null;

            var army = new Army(kingdom, leaderParty, armyType);
            DisableArmyPeriodicTicks(army);
            return army;
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"Create army error leader={leaderParty.StringId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true when there is nothing to check, meaning not a client or no campaign, or when no
    /// army shows a risk after repair. It returns false whenever any army is still risky, whether
    /// or not the warning is shown.
    /// </summary>
    internal bool PrepareClientArmiesForNativeUi(string source, bool showBlockedWarning = true, bool logVerbose = true)
    {
        if (!CoopSession.IsClient || !CoopSession.IsActive || Campaign.Current == null)
            return true;

        var nowUtc = DateTime.UtcNow;
        // Detail lines are throttled to one burst per 30 s. The summary line is always logged.
        // logVerbose false leaves the detail lines out altogether.
        var detailsThrottled = !logVerbose || (nowUtc - _lastClientArmyUiAuditLogUtc).TotalSeconds < ClientArmyUiAuditLogIntervalSec;
        if (!detailsThrottled)
            _lastClientArmyUiAuditLogUtc = nowUtc;

        // Armies come from party membership and from the kingdom lists, then are deduplicated, so
        // an army that only one source knows is still checked.
        var armies = Campaign.Current.MobileParties
            .Where(p => p?.Army != null)
            .Select(p => p.Army!)
            .Concat(Kingdom.All.SelectMany(k => k.Armies ?? Enumerable.Empty<Army>()))
            .Where(a => a != null)
            .Distinct()
            .ToList();

        int repairedCount = 0;
        // Repair runs before the risk scan, so an army whose only problem was a missing settlement
        // target counts as clean.
        foreach (var army in armies)
        {
            if (TryRepairClientArmyForNativeUi(army, out var repairReason, out var repairTarget))
            {
                repairedCount++;
                if (!detailsThrottled)
                    DiagnosticLog2.WriteLine($"[KINGDOM][ARMYUI] RepairedArmy source={source} reason={repairReason} target={repairTarget} {BuildNativeArmyUiIdentityLog(army)}");
            }
        }

        int suspiciousCount = 0;
        foreach (var army in armies)
        {
            var reason = GetNativeArmyUiRiskReason(army);
            if (string.IsNullOrEmpty(reason))
                continue;

            suspiciousCount++;
            if (!detailsThrottled)
                DiagnosticLog2.WriteLine(BuildNativeArmyUiAuditLog(source, army, reason));
        }

        DiagnosticLog2.WriteLine($"[KINGDOM][ARMYUI] PreflightComplete source={source} " +
            $"armies={armies.Count} repaired={repairedCount} suspicious={suspiciousCount} throttledDetails={(detailsThrottled ? 1 : 0)} role=client");

        if (suspiciousCount == 0)
            return true;

        if (showBlockedWarning)
        {
            ShowClientArmyUiBlockedWarning(nowUtc);
            DiagnosticLog2.WriteLine($"[KINGDOM][ARMYUI] NativeUiBlocked source={source} " +
                $"armies={armies.Count} repaired={repairedCount} suspicious={suspiciousCount} role=client");
        }
        else
        {
            DiagnosticLog2.WriteLine($"[KINGDOM][ARMYUI] NativeUiRiskDetected source={source} " +
                $"armies={armies.Count} repaired={repairedCount} suspicious={suspiciousCount} " +
                "role=client action=allow-native-factory");
        }
        return false;
    }

    /// <summary>
    /// Same checks with the on-screen warning suppressed; the detail lines still follow the 30 s
    /// throttle.
    /// </summary>
    internal void AuditClientArmiesForNativeUi(string source)
    {
        PrepareClientArmiesForNativeUi(source, showBlockedWarning: false);
    }

    /// <summary>
    /// Acts only when the leader's default behavior needs a settlement and the army's AI object is
    /// not a settlement; it then stores the first target found.
    /// </summary>
    private static bool TryRepairClientArmyForNativeUi(Army army, out string repairReason, out string repairTarget)
    {
        repairReason = "";
        repairTarget = "";
        var leader = army.LeaderParty;
        if (leader == null)
            return false;

        if (!IsSettlementBehaviorRequiringTarget(leader.DefaultBehavior))
            return false;

        if (army.AiBehaviorObject is Settlement)
            return false;

        var target = ResolveClientArmyUiSettlementTarget(leader);
        if (target == null)
            return false;

        army.AiBehaviorObject = target;
        repairReason = "settlement-ai-object-restored";
        repairTarget = target.StringId;
        return true;
    }

    /// <summary>
    /// Priority: target settlement, short-term target, besieged settlement, the siege event's
    /// settlement, the besieger camp's siege settlement, then the current settlement.
    /// </summary>
    private static Settlement? ResolveClientArmyUiSettlementTarget(MobileParty leader)
    {
        if (leader.TargetSettlement != null)
            return leader.TargetSettlement;
        if (leader.ShortTermTargetSettlement != null)
            return leader.ShortTermTargetSettlement;
        if (leader.BesiegedSettlement != null)
            return leader.BesiegedSettlement;

        var siege = leader.SiegeEvent?.BesiegedSettlement;
        if (siege != null)
            return siege;

        var besiegerSiege = leader.BesiegerCamp?.SiegeEvent?.BesiegedSettlement;
        if (besiegerSiege != null)
            return besiegerSiege;

        if (leader.CurrentSettlement != null)
            return leader.CurrentSettlement;

        return null;
    }

    /// <summary>
    /// Shown at most once every 30 s, however often the preflight fails.
    /// </summary>
    private void ShowClientArmyUiBlockedWarning(DateTime nowUtc)
    {
        if ((nowUtc - _lastClientArmyUiBlockWarningUtc).TotalSeconds < ClientArmyUiBlockWarningIntervalSec)
            return;
        _lastClientArmyUiBlockWarningUtc = nowUtc;
        InformationManager.DisplayMessage(new InformationMessage(
            "[BT] Kingdom army data is still syncing; try opening the Kingdom tab again in a moment.",
            Colors.Yellow));
    }

    /// <summary>
    /// Returns the distinct reasons joined by commas; an empty string means no risk. Example: an
    /// inactive leader with no hero in an army with no kingdom gives
    /// "leader-inactive,leader-hero-null,kingdom-null".
    /// </summary>
    private static string GetNativeArmyUiRiskReason(Army army)
    {
        var reasons = new List<string>();
        var leader = army.LeaderParty;
        if (leader == null)
        {
            reasons.Add("leader-party-null");
        }
        else
        {
            if (!leader.IsActive)
                reasons.Add("leader-inactive");
            if (leader.LeaderHero == null)
                reasons.Add("leader-hero-null");
            else if (leader.LeaderHero.IsDead)
                reasons.Add("leader-hero-dead");
            if (leader.Army != army)
                reasons.Add("leader-army-mismatch");

            if (IsSettlementBehaviorRequiringTarget(leader.DefaultBehavior))
            {
                // This rule matches what the repair step can restore: a settlement AI object on
                // the army.
                if (army.AiBehaviorObject is not Settlement)
                    reasons.Add("settlement-behavior-target-missing");
            }

            // Party-targeting behaviors are checked against the leader's TargetParty; the repair
            // step does not restore this one.
            if (IsPartyBehaviorRequiringTarget(leader.DefaultBehavior) &&
                leader.TargetParty == null)
            {
                reasons.Add("party-behavior-target-missing");
            }
        }

        // The not-in-kingdom-list reason applies only when a kingdom is set.
        if (army.Kingdom == null)
            reasons.Add("kingdom-null");
        else if (!army.Kingdom.Armies.Contains(army))
            reasons.Add("not-in-kingdom-list");

        if (army.Parties == null || army.Parties.Count == 0)
            reasons.Add("member-list-empty");

        return string.Join(",", reasons.Distinct());
    }

    private static bool IsSettlementBehaviorRequiringTarget(AiBehavior behavior)
    {
        return behavior == AiBehavior.GoToSettlement
            || behavior == AiBehavior.PatrolAroundPoint
            || behavior == AiBehavior.RaidSettlement
            || behavior == AiBehavior.BesiegeSettlement
            || behavior == AiBehavior.DefendSettlement;
    }

    private static bool IsPartyBehaviorRequiringTarget(AiBehavior behavior)
    {
        return behavior == AiBehavior.GoAroundParty
            || behavior == AiBehavior.EngageParty
            || behavior == AiBehavior.EscortParty;
    }

    private static string BuildNativeArmyUiAuditLog(string source, Army army, string reason)
    {
        return $"[KINGDOM][ARMYUI] UnsafeArmyObserved source={source} reason={reason} " +
            BuildNativeArmyUiIdentityLog(army);
    }

    /// <summary>
    /// A single line of every field the risk checks read, with "none" or 0 standing for absent
    /// values, so one log entry shows why an army was flagged.
    /// </summary>
    private static string BuildNativeArmyUiIdentityLog(Army army)
    {
        var leader = army.LeaderParty;
        var kingdomContainsArmy = army.Kingdom?.Armies.Contains(army) ?? false;
        return $"kingdom={army.Kingdom?.StringId ?? "none"} inKingdomList={(kingdomContainsArmy ? 1 : 0)} " +
            $"leader={leader?.StringId ?? "none"} leaderActive={(leader?.IsActive == true ? 1 : 0)} " +
            $"leaderHero={leader?.LeaderHero?.StringId ?? "none"} leaderHeroDead={(leader?.LeaderHero?.IsDead == true ? 1 : 0)} " +
            $"leaderArmyMatch={(leader?.Army == army ? 1 : 0)} parties={army.Parties?.Count ?? 0} " +
            $"behavior={(leader?.DefaultBehavior.ToString() ?? "none")} short={(leader?.ShortTermBehavior.ToString() ?? "none")} " +
            $"aiObject={DescribeArmyAiObject(army.AiBehaviorObject)} " +
            $"targetSettlement={leader?.TargetSettlement?.StringId ?? "none"} " +
            $"shortTargetSettlement={leader?.ShortTermTargetSettlement?.StringId ?? "none"} " +
            $"targetParty={leader?.TargetParty?.StringId ?? "none"} " +
            $"shortTargetParty={leader?.ShortTermTargetParty?.StringId ?? "none"} " +
            $"currentSettlement={leader?.CurrentSettlement?.StringId ?? "none"} " +
            $"besieged={leader?.BesiegedSettlement?.StringId ?? "none"} " +
            $"siege={leader?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"} " +
            $"mapEvent={leader?.MapEvent?.StringId ?? "none"}";
    }

    /// <summary>
    /// Falls back to the runtime type name for map points that are neither settlements nor parties.
    /// </summary>
    private static string DescribeArmyAiObject(IMapPoint? mapPoint)
    {
        if (mapPoint == null)
            return "none";
        if (mapPoint is Settlement settlement)
            return "settlement:" + settlement.StringId;
        if (mapPoint is MobileParty mobileParty)
            return "party:" + mobileParty.StringId;
        return mapPoint.GetType().Name;
    }

    /// <summary>
    /// Client-only and throttled to every 2 s; it reaches only armies linked from some party's
    /// Army, not those that appear in kingdom lists alone.
    /// </summary>
    private void SuppressClientArmyTicks()
    {
        if (!CoopSession.IsClient || Campaign.Current == null) return;
        if ((DateTime.UtcNow - _lastClientArmySweep).TotalSeconds < ClientArmySweepIntervalSec) return;
        _lastClientArmySweep = DateTime.UtcNow;

        var armies = Campaign.Current.MobileParties
            .Where(p => p?.Army != null)
            .Select(p => p.Army!)
            .Distinct()
            .ToList();
        foreach (var army in armies)
            DisableArmyPeriodicTicks(army);
    }

    /// <summary>Deletes the army's periodic tick events so native army AI does not run.</summary>
    internal static void DisableArmyPeriodicTicks(Army army)
    {
        // Null is ignored, and reflection or event errors are logged rather than thrown, so
        // callers in loops carry on with the next army.
        if (army == null) return;
        try
        {
            var hourly = s_hourlyTickField.GetValue(army) as MBCampaignEvent;
            var tick = s_tickField.GetValue(army) as MBCampaignEvent;
            hourly?.DeletePeriodicEvent();
            tick?.DeletePeriodicEvent();
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"Disable tick error leader={army.LeaderParty?.StringId ?? "none"}: {ex.Message}");
        }
    }

    /// <summary>Debug-only helper for runtime E2E army membership tests.</summary>
    internal static void AddPartyToArmyForDebug(Army army, MobileParty party, bool merge, string reason)
    {
        // The add's failure reason is discarded, and the log line is written whether or not the
        // add succeeded.
        AddPartyToArmySilent(army, party, merge, out _);
        DiagnosticLog2.WriteLine($"[DEBUG] AddPartyToArmyForDebug party={party.StringId} " +
            $"leader={army.LeaderParty?.StringId ?? "none"} merge={merge} reason={reason}");
    }

    /// <summary>sendSnapshot sends the host's army snapshot right after the add.</summary>
    internal static void AddPartyToArmyForDebug(Army army, MobileParty party, bool sendSnapshot, string reason, bool merge = true)
    {
        // The bool in third place selects this overload. The snapshot send happens only on a host
        // in test mode, through SendFullSyncForTest, and merging defaults to true.
        AddPartyToArmyForDebug(army, party, merge, reason);
        if (sendSnapshot)
            Instance?.SendFullSyncForTest(reason);
    }

    /// <summary>
    /// Returns null when the Army constructor throws. The counter is raised only for a ghost leader
    /// on the host and is always lowered in finally, so it is back where it started after each
    /// call.
    /// </summary>
    internal static Army? CreateArmyAllowingRemotePlayerProxyForDebug(Kingdom kingdom, MobileParty leaderParty, Army.ArmyTypes armyType, string reason)
    {
        bool ghostLeader = CoopSession.IsHost && CoopSession.GhostPartyIds.Contains(leaderParty.StringId);
        try
        {
            if (ghostLeader)
                s_hostGhostArmyInsertionScope++;
            var army = new Army(kingdom, leaderParty, armyType);
            DisableArmyPeriodicTicks(army);
            DiagnosticLog2.WriteLine($"[DEBUG] CreateArmyAllowingRemotePlayerProxyForDebug leader={leaderParty.StringId} " +
                $"ghostLeader={ghostLeader} reason={reason}");
            return army;
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"[DEBUG] CreateArmyAllowingRemotePlayerProxyForDebug failed leader={leaderParty.StringId} " +
                $"reason={reason}: {ex.Message}");
            return null;
        }
        finally
        {
            if (ghostLeader)
                s_hostGhostArmyInsertionScope--;
        }
    }

    /// <summary>
    /// Clears only the party's own army reference and attachment; the army's member list is left as
    /// it is.
    /// </summary>
    internal static void ClearBlockedGhostArmyReference(MobileParty party, string reason)
    {
        if (party == null) return;
        try
        {
            s_armyField.SetValue(party, null);
            if (party.AttachedTo != null)
                party.AttachedTo = null!;
            DiagnosticLog2.WriteLine($"[HOST] Cleared blocked ghost army reference party={party.StringId} reason={reason}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"[HOST] Failed to clear blocked ghost army reference party={party.StringId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the party out of any other army's list and clears its attachment, then sets _army,
    /// adds the party to _parties without duplicates and merges if asked. Afterwards it verifies
    /// each effect, so a write that did not take returns false with a reason instead of reporting
    /// success.
    /// </summary>
    private static bool AddPartyToArmySilent(Army army, MobileParty party, bool merge, out string reason)
    {
        reason = "";
        try
        {
            if (party.Army != null && party.Army != army)
            {
                (s_partiesField.GetValue(party.Army) as List<MobileParty>)?.Remove(party);
                if (party.AttachedTo != null) party.AttachedTo = null!;
            }
            s_armyField.SetValue(party, army);
            var list = s_partiesField.GetValue(army) as List<MobileParty>;
            if (list == null)
            {
                reason = "add-party-list-missing party=" + party.StringId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }
            if (!list.Contains(party)) list.Add(party);
            // Merging is skipped while the party is inside a settlement, and the later
            // verification makes the same exemption.
            if (merge && party.AttachedTo != army.LeaderParty && party.CurrentSettlement == null)
                army.AddPartyToMergedParties(party);
            if (party.Army != army)
            {
                reason = "add-party-army-not-set party=" + party.StringId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }
            if (!list.Contains(party))
            {
                reason = "add-party-list-not-updated party=" + party.StringId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }
            if (merge && party.CurrentSettlement == null && party.AttachedTo != army.LeaderParty)
            {
                reason = "add-party-merge-not-attached party=" + party.StringId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            reason = "add-party-failed party=" + party.StringId + ": " + ex.GetBaseException().Message;
            DiagnosticLog2.WriteLine(reason);
            return false;
        }
    }

    /// <summary>
    /// The local main party leaves any army wait menu first; if that fails, nothing is changed.
    /// Then _army is cleared, the attachment to this leader removed and the list entry dropped. For
    /// the main party, MapState.OnLeaveArmy runs, and both effects are verified afterwards.
    /// </summary>
    private static bool RemovePartyFromArmySilent(Army army, MobileParty party, out string reason)
    {
        reason = "";
        try
        {
            if (!ExitLocalPlayerArmyWaitMenuForSync(party, "player-army-remove", out reason))
                return false;
            s_armyField.SetValue(party, null);
            if (party.AttachedTo == army.LeaderParty) party.AttachedTo = null!;
            var list = s_partiesField.GetValue(army) as List<MobileParty>;
            list?.Remove(party);
            if (party == MobileParty.MainParty)
                (GameStateManager.Current.ActiveState as MapState)?.OnLeaveArmy();
            if (party.Army != null)
            {
                reason = "remove-party-army-not-cleared party=" + party.StringId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }
            if (list?.Contains(party) == true)
            {
                reason = "remove-party-list-not-cleared party=" + party.StringId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            reason = "remove-party-failed party=" + party.StringId + ": " + ex.GetBaseException().Message;
            DiagnosticLog2.WriteLine(reason);
            return false;
        }
    }

    /// <summary>
    /// Only the local main party in "army_wait" or "army_wait_at_settlement" is affected. It ends
    /// the wait and exits to the last menu; if a menu context remains, menu mode is exited on the
    /// map state, and a context that still remains is reported as failure.
    /// </summary>
    private static bool ExitLocalPlayerArmyWaitMenuForSync(MobileParty party, string source, out string reason)
    {
        reason = "";
        if (party != MobileParty.MainParty)
            return true;

        var campaign = Campaign.Current;
        var menuId = campaign?.CurrentMenuContext?.GameMenu?.StringId ?? "";
        if (!string.Equals(menuId, "army_wait", StringComparison.Ordinal) &&
            !string.Equals(menuId, "army_wait_at_settlement", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            campaign?.CurrentMenuContext?.GameMenu?.EndWait();
            GameMenu.ExitToLast();
            DiagnosticLog2.WriteLine("[PLAYER ARMY] Exited local army wait menu source=" + source + " menu=" + menuId);
        }
        catch (Exception ex)
        {
            reason = "exit-army-wait-menu-failed menu=" + menuId + ": " + ex.GetBaseException().Message;
            DiagnosticLog2.WriteLine("[PLAYER ARMY] " + reason);
            return false;
        }

        if (campaign?.CurrentMenuContext != null)
        {
            try
            {
                var activeMenuId = campaign.CurrentMenuContext?.GameMenu?.StringId ?? "none";
                (GameStateManager.Current?.ActiveState as MapState)?.ExitMenuMode();
                DiagnosticLog2.WriteLine("[PLAYER ARMY] Forced local army wait menu exit source=" + source + " menu=" + activeMenuId);
            }
            catch (Exception ex)
            {
                reason = "force-exit-army-wait-menu-failed menu=" + menuId + ": " + ex.GetBaseException().Message;
                DiagnosticLog2.WriteLine("[PLAYER ARMY] " + reason);
                return false;
            }
        }

        if (campaign?.CurrentMenuContext != null)
        {
            reason = "army-wait-menu-still-active menu=" + (campaign.CurrentMenuContext.GameMenu?.StringId ?? "none");
            DiagnosticLog2.WriteLine("[PLAYER ARMY] " + reason);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes every party, including the leader, through the silent remove and stops at the first
    /// failure, leaving earlier removals in place. After checking the list is empty, it sets
    /// Kingdom to null and deletes the army's periodic ticks.
    /// </summary>
    private static bool ClearPlayerArmySilent(Army army, out string reason)
    {
        reason = "";
        try
        {
            var leaderId = army.LeaderParty?.StringId ?? "none";
            var parties = s_partiesField.GetValue(army) as List<MobileParty>;
            if (parties == null)
            {
                reason = "clear-army-list-missing leader=" + leaderId;
                DiagnosticLog2.WriteLine(reason);
                return false;
            }

            foreach (var p in parties.ToList())
            {
                if (!RemovePartyFromArmySilent(army, p, out var removeReason))
                {
                    reason = removeReason;
                    return false;
                }
            }

            if (parties.Count != 0)
            {
                reason = $"clear-army-list-not-empty leader={leaderId} count={parties.Count}";
                DiagnosticLog2.WriteLine(reason);
                return false;
            }

            army.Kingdom = null!;
            DisableArmyPeriodicTicks(army);
            DiagnosticLog2.WriteLine("[PLAYER ARMY] Cleared player army leader=" + leaderId);
            return true;
        }
        catch (Exception ex)
        {
            reason = "clear-army-failed: " + ex.GetBaseException().Message;
            DiagnosticLog2.WriteLine(reason);
            return false;
        }
    }

    /// <summary>
    /// A leader's whole army is disbanded; any other party is removed silently, with the removal's
    /// failure reason ignored. Exceptions are logged and not rethrown.
    /// </summary>
    internal static void DetachPartyFromArmyIfPresent(MobileParty party, string reason)
    {
        if (party?.Army == null) return;
        try
        {
            var army = party.Army;
            if (army.LeaderParty == party)
            {
                DisbandArmyAction.ApplyByUnknownReason(army);
                DiagnosticLog2.WriteLine($"Detached destroyed leader party={party.StringId} by disbanding army reason={reason}");
                return;
            }

            RemovePartyFromArmySilent(army, party, out _);
            DiagnosticLog2.WriteLine($"Detached party={party.StringId} from army leader={army.LeaderParty?.StringId ?? "none"} reason={reason}");
        }
        catch (Exception ex)
        {
            DiagnosticLog2.WriteLine($"Detach party error party={party.StringId} reason={reason}: {ex.Message}");
        }
    }
    /// <summary>
    /// Per-tick view of one host army: the entry, the leader position and the fingerprint are
    /// computed once and reused by the send filter, the recording step and the cleanup.
    /// </summary>
    private readonly struct ArmyCandidate
    {
        private readonly ArmyEntry _entry;
        private readonly Vec2 _position;
        private readonly string _fingerprint;
        public ArmyCandidate(ArmyEntry entry, Vec2 position, string fingerprint)
        {
            _entry = entry;
            _position = position;
            _fingerprint = fingerprint;
        }
        public ArmyEntry CandidateEntry => _entry;
        public Vec2 CandidatePosition => _position;
        public string CandidateFingerprint => _fingerprint;
    }

    /// <summary>
    /// One resolvable party slot from a snapshot; a null plain id is stored as "", so later checks
    /// only need to test for empty.
    /// </summary>
    private readonly struct ArmyPartyRefItem
    {
        private readonly ArmyPartyRef _partyRef;
        private readonly string _legacyPartyId;
        private readonly bool _representsLocalPlayer;
        public ArmyPartyRefItem(ArmyPartyRef partyRef, string legacyPartyId, bool representsLocalPlayer)
        {
            _partyRef = partyRef;
            _legacyPartyId = legacyPartyId ?? "";
            _representsLocalPlayer = representsLocalPlayer;
        }
        public ArmyPartyRef PartyRef => _partyRef;
        public string LegacyPartyId => _legacyPartyId;
        public bool RepresentsLocalPlayer => _representsLocalPlayer;
    }
}
