/*
 * Small value types that describe parties and sieges: flags, snapshots, identities, participant
 * roles, labels and two mutable records. PartyIdentity carries the only real logic: it turns null
 * strings into empty ones, treats an identity with no sync id and no text ids as empty, and
 * matches two identities by sync id, then party id, then leader hero id. FromPartyRef builds one
 * from a BattlePartyRef, and SiegeRecord and SiegeStatus store attacker, defender, host and other
 * parties as such values. The record structs expose every field through a getter method and a Set
 * method.
 */
using System;

namespace Diagnostics;

internal readonly struct PartyFlags
{
	public bool IsPrimary { get; }

	public bool IsSecondary { get; }

	public bool IsTertiary { get; }

	public PartyFlags(bool isPrimary, bool isSecondary, bool isTertiary)
	{
		IsPrimary = isPrimary;
		IsSecondary = isSecondary;
		IsTertiary = isTertiary;
	}
}

internal readonly struct PartySnapshot
{
	public TimingKind Key { get; }

	public UnitKind Timing { get; }

	public SizeKind State { get; }

	public bool HasState
	{
		get
		{
			// True whenever the underlying value of State is not zero.
			return (int)State != 0;
		}
	}

	public PartySnapshot(TimingKind key, UnitKind timing, SizeKind state)
	{
		Key = key;
		Timing = timing;
		State = state;
	}
}

internal readonly struct PartyIdentity
{
	/// <summary>
	/// Zero means no sync id, which makes matching fall back to the string ids.
	/// </summary>
	public ulong SyncId { get; }

	public byte Kind { get; }

	public string PartyId { get; }

	public string LeaderHeroId { get; }

	public PartyIdentity(ulong syncId, byte kind, string partyId, string leaderHeroId)
	{
		SyncId = syncId;
		Kind = kind;
		// Null inputs become empty strings, so identities made here never hold null text.
		PartyId = partyId ?? string.Empty;
		LeaderHeroId = leaderHeroId ?? string.Empty;
	}

	public bool IsEmpty
	{
		get
		{
			// Kind is ignored here; default(PartyIdentity) is empty because its null strings pass
			// IsNullOrEmpty.
			return SyncId == 0L && string.IsNullOrEmpty(PartyId) && string.IsNullOrEmpty(LeaderHeroId);
		}
	}

	public bool MatchesIdentity(in PartyIdentity other)
	{
		// An empty identity matches nothing, not even another empty one.
		if (IsEmpty || other.IsEmpty)
		{
			return false;
		}
		// When both sides have a sync id it decides alone: {5, kind 1} and {5, kind 2} do not
		// match even if their party ids are equal.
		if (SyncId != 0L && other.SyncId != 0L)
		{
			if (SyncId == other.SyncId)
			{
				return Kind == other.Kind;
			}
			return false;
		}
		// Party ids are used only if a sync id is missing on either side: {5, "p1"} and {0, "p1"}
		// match here.
		if (!string.IsNullOrEmpty(PartyId) && !string.IsNullOrEmpty(other.PartyId))
		{
			return string.Equals(PartyId, other.PartyId, StringComparison.Ordinal);
		}
		// Leader hero ids are the last resort, used only when one side lacks a party id.
		if (!string.IsNullOrEmpty(LeaderHeroId) && !string.IsNullOrEmpty(other.LeaderHeroId))
		{
			return string.Equals(LeaderHeroId, other.LeaderHeroId, StringComparison.Ordinal);
		}
		// No id kind is present on both sides, so nothing can be compared and it is not a match.
		return false;
	}

	public static PartyIdentity FromPartyRef(in BannerlordTogether.BattlePartyRef partyRef)
	{
		// Maps the ref's sync id, kind, party id and leader hero id in order; null strings in the
		// ref become empty.
		return new PartyIdentity(partyRef.WorldPartySyncId, partyRef.WorldPartyKind, partyRef.PartyId, partyRef.LeaderHeroId);
	}
}

/// <summary>
/// Mutable struct, so calling a Set method on a copy, such as one returned from a method, changes
/// only that copy.
/// </summary>
internal struct SiegeRecord
{
	private string title;
	private BannerlordTogether.MergedSiegeMode mode;
	private PhaseKind target;
	private QueueKind origin;
	private QualityKind destination;
	private RegionKind route;
	private global::Authority.ScopeKind battle;
	private PartyIdentity attacker;
	private PartyIdentity defender;
	private PartyIdentity observer;
	private string note;
	private uint seed;
	private string code;
	private string label;
	private RankKind schedule;
	private string token;
	private DateTime created;
	private DateTime updated;
	private TimeSpan duration;

	public string Title() => title;

	public void SetTitle(string value) => title = value;

	public BannerlordTogether.MergedSiegeMode Mode() => mode;

	public void SetMode(BannerlordTogether.MergedSiegeMode value) => mode = value;

	public PhaseKind Target() => target;

	public void SetTarget(PhaseKind value) => target = value;

	public QueueKind Origin() => origin;

	public void SetOrigin(QueueKind value) => origin = value;

	public QualityKind Destination() => destination;

	public void SetDestination(QualityKind value) => destination = value;

	public RegionKind Route() => route;

	public void SetRoute(RegionKind value) => route = value;

	public global::Authority.ScopeKind Battle() => battle;

	public void SetBattle(global::Authority.ScopeKind value) => battle = value;

	public PartyIdentity Attacker() => attacker;

	public void SetAttacker(PartyIdentity value) => attacker = value;

	public PartyIdentity Defender() => defender;

	public void SetDefender(PartyIdentity value) => defender = value;

	public PartyIdentity Observer() => observer;

	public void SetObserver(PartyIdentity value) => observer = value;

	public string Note() => note;

	public void SetNote(string value) => note = value;

	public uint Seed() => seed;

	public void SetSeed(uint value) => seed = value;

	public string Code() => code;

	public void SetCode(string value) => code = value;

	public string Label() => label;

	public void SetLabel(string value) => label = value;

	public RankKind Schedule() => schedule;

	public void SetSchedule(RankKind value) => schedule = value;

	public string Token() => token;

	public void SetToken(string value) => token = value;

	public DateTime Created() => created;

	public void SetCreated(DateTime value) => created = value;

	public DateTime Updated() => updated;

	public void SetUpdated(DateTime value) => updated = value;

	public TimeSpan Duration() => duration;

	public void SetDuration(TimeSpan value) => duration = value;
}

/// <summary>
/// Mutable struct like SiegeRecord: changes through Set methods stay in the variable they were made
/// on.
/// </summary>
internal struct SiegeStatus
{
	private ParticipantState options;
	private bool isActive;
	private bool isLocked;
	private PartyIdentity host;
	private PartyIdentity guest;
	private PartyIdentity escort;
	private bool isReady;
	private bool isPaused;
	private bool isHidden;
	private bool isSynced;
	private global::Authority.ScopeKind encounter;
	private string banner;
	private uint strength;
	private string faction;
	private string culture;
	private bool isOnline;
	private DateTime timestamp;

	public ParticipantState Options() => options;

	public void SetOptions(ParticipantState value) => options = value;

	public bool IsActive() => isActive;

	public void SetActive(bool value) => isActive = value;

	public bool IsLocked() => isLocked;

	public void SetLocked(bool value) => isLocked = value;

	public PartyIdentity Host() => host;

	public void SetHost(PartyIdentity value) => host = value;

	public PartyIdentity Guest() => guest;

	public void SetGuest(PartyIdentity value) => guest = value;

	public PartyIdentity Escort() => escort;

	public void SetEscort(PartyIdentity value) => escort = value;

	public bool IsReady() => isReady;

	public void SetReady(bool value) => isReady = value;

	public bool IsPaused() => isPaused;

	public void SetPaused(bool value) => isPaused = value;

	public bool IsHidden() => isHidden;

	public void SetHidden(bool value) => isHidden = value;

	public bool IsSynced() => isSynced;

	public void SetSynced(bool value) => isSynced = value;

	public global::Authority.ScopeKind Encounter() => encounter;

	public void SetEncounter(global::Authority.ScopeKind value) => encounter = value;

	public string Banner() => banner;

	public void SetBanner(string value) => banner = value;

	public uint Strength() => strength;

	public void SetStrength(uint value) => strength = value;

	public string Faction() => faction;

	public void SetFaction(string value) => faction = value;

	public string Culture() => culture;

	public void SetCulture(string value) => culture = value;

	public bool IsOnline() => isOnline;

	public void SetOnline(bool value) => isOnline = value;

	public DateTime Timestamp() => timestamp;

	public void SetTimestamp(DateTime value) => timestamp = value;
}

internal readonly struct SiegeParticipant
{
	public SideKind Role { get; }

	public SizeKind State { get; }

	public PhaseKind Target { get; }

	public SiegeParticipant(SideKind role, SizeKind state, PhaseKind target)
	{
		Role = role;
		State = state;
		Target = target;
	}

	public bool IsAttacker
	{
		get
		{
			// Maps Role to a side: Value0 is attacker, Value1 defender, Value2 observer; any other
			// SideKind value makes all three flags false.
			return Role == SideKind.Value0;
		}
	}

	public bool IsDefender
	{
		get
		{
			return Role == SideKind.Value1;
		}
	}

	public bool IsObserver
	{
		get
		{
			return Role == SideKind.Value2;
		}
	}
}

internal readonly struct PartyLabels
{
	public string PrimaryText { get; }

	public string SecondaryText { get; }

	public PartyLabels(string primaryText, string secondaryText)
	{
		// Null texts are stored as empty strings, so readers never need a null check.
		PrimaryText = primaryText ?? string.Empty;
		SecondaryText = secondaryText ?? string.Empty;
	}
}
