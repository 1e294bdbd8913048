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
			// Any non-zero State value counts as having a state.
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
	public ulong SyncId { get; }

	public byte Kind { get; }

	public string PartyId { get; }

	public string LeaderHeroId { get; }

	public PartyIdentity(ulong syncId, byte kind, string partyId, string leaderHeroId)
	{
		SyncId = syncId;
		Kind = kind;
		// Null ids are normalised to empty strings, so IsEmpty and MatchesIdentity only ever see
		// empty, never null.
		PartyId = partyId ?? string.Empty;
		LeaderHeroId = leaderHeroId ?? string.Empty;
	}

	public bool IsEmpty
	{
		get
		{
			return SyncId == 0L && string.IsNullOrEmpty(PartyId) && string.IsNullOrEmpty(LeaderHeroId);
		}
	}

	/// <summary>
	/// Matching goes by priority: sync id first, then party id, then leader hero id. A higher key
	/// decides the result as soon as both sides have it, so two identities with different non-zero
	/// SyncIds never match, even when their PartyIds are equal. An empty identity matches nothing,
	/// not even itself.
	/// </summary>
	public bool MatchesIdentity(in PartyIdentity other)
	{
		if (IsEmpty || other.IsEmpty)
		{
			return false;
		}
		if (SyncId != 0L && other.SyncId != 0L)
		{
			if (SyncId == other.SyncId)
			{
				// When the sync ids are equal, the Kind bytes must also be equal.
				return Kind == other.Kind;
			}
			return false;
		}
		if (!string.IsNullOrEmpty(PartyId) && !string.IsNullOrEmpty(other.PartyId))
		{
			return string.Equals(PartyId, other.PartyId, StringComparison.Ordinal);
		}
		if (!string.IsNullOrEmpty(LeaderHeroId) && !string.IsNullOrEmpty(other.LeaderHeroId))
		{
			return string.Equals(LeaderHeroId, other.LeaderHeroId, StringComparison.Ordinal);
		}
		// No key is present on both sides, for example only SyncId on one and only PartyId on the
		// other, so the identities are treated as different.
		return false;
	}

	public static PartyIdentity FromPartyRef(in BannerlordTogether.BattlePartyRef partyRef)
	{
		return new PartyIdentity(partyRef.WorldPartySyncId, partyRef.WorldPartyKind, partyRef.PartyId, partyRef.LeaderHeroId);
	}
}

internal struct SiegeRecord
{
	public string Title { get; set; }

	public BannerlordTogether.MergedSiegeMode Mode { get; set; }

	public PhaseKind Target { get; set; }

	public QueueKind Origin { get; set; }

	public QualityKind Destination { get; set; }

	public RegionKind Route { get; set; }

	public global::Authority.ScopeKind Battle { get; set; }

	public PartyIdentity Attacker { get; set; }

	public PartyIdentity Defender { get; set; }

	public PartyIdentity Observer { get; set; }

	public string Note { get; set; }

	public uint Seed { get; set; }

	public string Code { get; set; }

	public string Label { get; set; }

	public RankKind Schedule { get; set; }

	public string Token { get; set; }

	public DateTime Created { get; set; }

	public DateTime Updated { get; set; }

	public TimeSpan Duration { get; set; }
}

internal struct SiegeStatus
{
	public ParticipantState Options { get; set; }

	public bool IsActive { get; set; }

	public bool IsLocked { get; set; }

	public PartyIdentity Host { get; set; }

	public PartyIdentity Guest { get; set; }

	public PartyIdentity Escort { get; set; }

	public bool IsReady { get; set; }

	public bool IsPaused { get; set; }

	public bool IsHidden { get; set; }

	public bool IsSynced { get; set; }

	public global::Authority.ScopeKind Encounter { get; set; }

	public string Banner { get; set; }

	public uint Strength { get; set; }

	public string Faction { get; set; }

	public string Culture { get; set; }

	public bool IsOnline { get; set; }

	public DateTime Timestamp { get; set; }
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
		// Null texts are stored as empty strings, so readers never get null back.
		PrimaryText = primaryText ?? string.Empty;
		SecondaryText = secondaryText ?? string.Empty;
	}
}
