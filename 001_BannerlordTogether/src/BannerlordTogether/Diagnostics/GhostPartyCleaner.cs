/*
 * Removes co-op ghost parties from the running campaign and logs their state before and after
 * removal. StripGhostParties selects parties whose id is in CoopSession.GhostPartyIds or starts
 * with bt_ghost_. It destroys each one, first neutralising spectator projection parties through
 * PrepareDestroyParty, then detaches and removes the party leader and any remote companion mirror
 * heroes from its roster. When anything was stripped, it clears the session's ghost ids,
 * projection ids, speeds and hero id, resets role-specific services, and audits what remains. The
 * Read helpers wrap each property read in try/catch, so a failing getter becomes a fallback or
 * error marker instead of aborting the log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
namespace BannerlordTogether.Diagnostics;

internal static class GhostPartyCleaner
{
	/// <summary>
	/// Writes one diagnostic line with a snapshot of the party: activity, leader, owner, cultures,
	/// faction, map event, settlement, siege, roster sizes, and membership in the campaign list and
	/// the co-op id sets. Flags log as 1 or 0, or as -1 when the getter throws.
	/// </summary>
	internal static void LogPartyCleanupState(string marker, string source, MobileParty party)
	{
		if (party == null)
		{
			global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PartyCleanupState marker=" + marker + " source=" + source + " party=none");
			return;
		}
		// The empty fallback keeps the id-set lookups below valid; if the getter throws, the id
		// becomes an error: string that simply matches nothing.
		string partyId = ReadText(() => party.StringId, "");
		Hero leaderHero = ReadOrNull(() => party.LeaderHero);
		// GetPartyOwner already swallows exceptions; ReadOrNull adds a second guard around the
		// call.
		Hero owner = ReadOrNull(() => GetPartyOwner(party));
		global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PartyCleanupState marker=" + marker + " source=" + source + " " + $"party={partyId} active={ReadFlag(() => party.IsActive)} visible={ReadFlag(() => party.IsVisible)} " + $"inspected={ReadFlag(() => party.IsInspected)} leader={ReadText(() => leaderHero?.StringId)} " + "leaderState=" + ReadText(() => leaderHero?.HeroState.ToString(), "none") + " leaderClan=" + ReadText(() => leaderHero?.Clan?.StringId, "none") + " leaderCulture=" + ReadText(() => leaderHero?.Culture?.StringId ?? leaderHero?.CharacterObject?.Culture?.StringId, "none") + " owner=" + ReadText(() => owner?.StringId) + " ownerCulture=" + ReadText(() => owner?.Culture?.StringId ?? owner?.CharacterObject?.Culture?.StringId, "none") + " partyCulture=" + GetPartyCultureId(party) + " faction=" + ReadText(() => party.MapFaction?.StringId, "none") + " " + $"mapEvent={ReadFlag(() => party.MapEvent != null)} mapEventSide={ReadFlag(() => party.Party?.MapEventSide != null)} " + "currentSettlement=" + ReadText(() => party.CurrentSettlement?.StringId, "none") + " siege=" + ReadText(() => party.SiegeEvent?.BesiegedSettlement?.StringId, "none") + " " + $"memberCount={ReadCount(() => party.MemberRoster?.TotalManCount ?? 0)} memberTypes={ReadCount(() => party.MemberRoster?.Count ?? 0)} " + $"prisonerCount={ReadCount(() => party.PrisonRoster?.TotalManCount ?? 0)} prisonerTypes={ReadCount(() => party.PrisonRoster?.Count ?? 0)} " + $"inAll={ReadFlag(() => Campaign.Current?.MobileParties.Contains(party) ?? false)} ghostId={((CoopSession.GhostPartyIds.Contains(partyId)) ? 1 : 0)} " + $"projectionId={((CoopSession.SpectatorProjectionPartyIds.Contains(partyId)) ? 1 : 0)}");
	}

	/// <summary>
	/// Detaches a party from the map before it is destroyed: clears its map event side, leaves its
	/// settlement, hides it and freezes its AI. Each step has its own try, so a failure is logged
	/// and the later steps still run. The 0/1 counters record which steps succeeded and appear in
	/// the summary line.
	/// </summary>
	internal static void PrepareDestroyParty(MobileParty party, string marker, string source)
	{
		if (party == null)
		{
			return;
		}
		string partyId = ReadText(() => party.StringId, "none");
		int mapEventSideCleared = 0;
		int settlementCleared = 0;
		int hidden = 0;
		int aiHeld = 0;
		try
		{
			if (party.Party?.MapEventSide != null)
			{
				party.Party.MapEventSide = null;
				mapEventSideCleared = 1;
			}
		}
		catch (Exception ex)
		{
			global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PrepareDestroy map-event-side clear failed marker=" + marker + " source=" + source + " party=" + partyId + " error=" + ex.GetType().Name + ": " + ex.GetBaseException().Message);
		}
		try
		{
			if (party.CurrentSettlement != null)
			{
				LeaveSettlementAction.ApplyForParty(party);
				// Counts as cleared only if the leave action actually emptied CurrentSettlement.
				settlementCleared = ((party.CurrentSettlement == null) ? 1 : 0);
			}
		}
		catch (Exception ex2)
		{
			global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PrepareDestroy leave-settlement failed marker=" + marker + " source=" + source + " party=" + partyId + " settlement=" + ReadText(() => party.CurrentSettlement?.StringId, "none") + " error=" + ex2.GetType().Name + ": " + ex2.GetBaseException().Message);
			try
			{
				// Fallback for when the leave action throws: the settlement reference is dropped
				// directly.
				party.CurrentSettlement = null;
				settlementCleared = 1;
			}
			catch (Exception ex3)
			{
				global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PrepareDestroy settlement clear failed marker=" + marker + " source=" + source + " party=" + partyId + " error=" + ex3.GetType().Name + ": " + ex3.GetBaseException().Message);
			}
		}
		try
		{
			party.IsVisible = false;
			party.IsInspected = false;
			party.Party?.SetVisualAsDirty();
			hidden = 1;
		}
		catch (Exception ex4)
		{
			global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PrepareDestroy hide failed marker=" + marker + " source=" + source + " party=" + partyId + " error=" + ex4.GetType().Name + ": " + ex4.GetBaseException().Message);
		}
		try
		{
			// Stops new AI decisions, passes 99999 to both the no-attack setting and the ignore
			// window in hours, and holds movement.
			party.Ai?.SetDoNotMakeNewDecisions(doNotMakeNewDecisions: true);
			party.Ai?.SetDoNotAttackMainParty(99999);
			party.SetMoveModeHold();
			party.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(99999f));
			aiHeld = 1;
		}
		catch (Exception ex5)
		{
			global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PrepareDestroy ai-hold failed marker=" + marker + " source=" + source + " party=" + partyId + " error=" + ex5.GetType().Name + ": " + ex5.GetBaseException().Message);
		}
		global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] PrepareDestroy marker=" + marker + " source=" + source + " " + $"party={partyId} mapEventSideCleared={mapEventSideCleared} settlementCleared={settlementCleared} " + $"hidden={hidden} aiHeld={aiHeld}");
	}

	/// <summary>
	/// Returns the counts of stripped parties, leaders and roster heroes. With no campaign it
	/// returns all zeros and leaves session state untouched.
	/// </summary>
	internal static CleanupCounts StripGhostParties(string source)
	{
		if (Campaign.Current == null)
		{
			return new CleanupCounts(0, 0);
		}
		// Copied to a list first, so the loop does not enumerate the campaign's party collection
		// while parties are being destroyed.
		List<MobileParty> list = Campaign.Current.MobileParties.Where((MobileParty m) => m != null && (CoopSession.GhostPartyIds.Contains(m.StringId) || m.StringId.StartsWith("bt_ghost_", StringComparison.Ordinal))).ToList();
		int leaderCount = 0;
		int rosterHeroCount = 0;
		foreach (MobileParty item in list)
		{
			LogPartyCleanupState("before-strip-destroy", source, item);
			// The leader and roster heroes are captured before DestroyPartyAction runs, so they
			// can still be cleaned up through these references afterwards.
			Hero ghostLeader = item.LeaderHero;
			// Collects only remote companion mirror heroes that are neither the leader nor the
			// main hero; Distinct removes a hero that appears in several roster elements.
			List<Hero> rosterHeroes = item.MemberRoster.GetTroopRoster().Select((TroopRosterElement m) => m.Character?.HeroObject).Where((Hero h) => h != null && h != ghostLeader && h != Hero.MainHero && CoopClientPlayerStateBehavior.IsRemoteCompanionMirrorHero(h)).Distinct()
				.ToList();
			try
			{
				if (IsSpectatorProjectionParty(item))
				{
					PrepareDestroyParty(item, "before-strip-destroy", source);
				}
				// A failed destroy is logged, but the captured heroes are still detached below.
				DestroyPartyAction.Apply(null, item);
			}
			catch (Exception ex)
			{
				global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] DestroyParty failed source=" + source + " party=" + item.StringId + " error=" + ex.GetType().Name + ": " + ex.Message);
			}
			LogPartyCleanupState("after-strip-destroy", source, item);
			// The clan is cleared before the forced removal and again after it. Failures in each
			// step are swallowed, so the remaining steps and the count still happen.
			if (ghostLeader != null)
			{
				string oldClanId = ghostLeader.Clan?.StringId ?? "none";
				try
				{
					if (ghostLeader.Clan != null)
					{
						ghostLeader.Clan = null;
					}
				}
				catch
				{
				}
				try
				{
					KillCharacterAction.ApplyByRemove(ghostLeader, showNotification: false, isForced: true);
				}
				catch
				{
				}
				try
				{
					if (ghostLeader.Clan != null)
					{
						ghostLeader.Clan = null;
					}
				}
				catch
				{
				}
				// Counted even if every step above failed.
				leaderCount++;
				global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] DetachedGhostHero source=" + source + " " + $"hero={ghostLeader.StringId ?? ""} oldClan={oldClanId} state={ghostLeader.HeroState}");
			}
			foreach (Hero rosterHero in rosterHeroes)
			{
				if (rosterHero == null)
				{
					continue;
				}
				// Heroes that the companion guard releases are counted and skip the manual detach
				// below.
				if (global::Authority.CompanionHeroGuard.TryReleaseRemoteCompanion(rosterHero, source ?? ""))
				{
					rosterHeroCount++;
					continue;
				}
				string oldClanId2 = rosterHero.Clan?.StringId ?? "none";
				try
				{
					if (rosterHero.CompanionOf != null)
					{
						rosterHero.CompanionOf = null;
					}
				}
				catch
				{
				}
				try
				{
					if (rosterHero.Clan != null)
					{
						rosterHero.Clan = null;
					}
				}
				catch
				{
				}
				try
				{
					KillCharacterAction.ApplyByRemove(rosterHero, showNotification: false, isForced: true);
				}
				catch
				{
				}
				try
				{
					if (rosterHero.Clan != null)
					{
						rosterHero.Clan = null;
					}
				}
				catch
				{
				}
				rosterHeroCount++;
				global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] DetachedGhostRosterHero source=" + source + " " + $"hero={rosterHero.StringId ?? ""} oldClan={oldClanId2} state={rosterHero.HeroState}");
			}
		}
		// Session ghost state is reset only when something was stripped, so a call that finds
		// nothing leaves the id sets intact.
		if (list.Count > 0)
		{
			CoopSession.GhostPartyIds.Clear();
			CoopSession.SpectatorProjectionPartyIds.Clear();
			CoopSession.GhostPartySpeeds.Clear();
			CoopSession.GhostHeroStringId = "";
			// Spectators reset their projection service, and hosts reset their packet dispatcher.
			if (global::BannerlordTogether.CoopSession.IsSpectator)
			{
				global::Spectating.SpectatorProjectionService.Instance.Reset("ghost-save-cleanup");
			}
			if (global::BannerlordTogether.CoopSession.IsHost)
			{
				PacketDispatcher.GetInstance().Reset("ghost-save-cleanup");
			}
			global::Diagnostics.DiagnosticLog2.WriteLine("[GHOST SAVE] StripGhostPartiesForSave source=" + source + " " + $"parties={list.Count} leaders={leaderCount} rosterHeroes={rosterHeroCount}");
			// The id sets were cleared just above, so during this call the audit can match only
			// the bt_ghost_ prefix.
			AuditRemainingGhostParties(source);
		}
		return new CleanupCounts(list.Count, leaderCount, rosterHeroCount);
	}

	/// <summary>
	/// Logs the count and per-party state of any ghost or projection party still in the campaign.
	/// Writes nothing when none remain.
	/// </summary>
	private static void AuditRemainingGhostParties(string source)
	{
		if (Campaign.Current == null)
		{
			return;
		}
		List<MobileParty> list = Campaign.Current.MobileParties.Where((MobileParty m) => m != null && (CoopSession.GhostPartyIds.Contains(m.StringId) || CoopSession.SpectatorProjectionPartyIds.Contains(m.StringId) || m.StringId.StartsWith("bt_ghost_", StringComparison.Ordinal))).ToList();
		if (list.Count != 0)
		{
			global::Diagnostics.DiagnosticLog2.WriteLine($"[GHOST SAVE] RemainingGhostPartyAudit source={source ?? ""} count={list.Count}");
			{
				foreach (MobileParty item in list)
				{
					LogPartyCleanupState("remaining-after-strip", source, item);
				}
				return;
			}
		}
	}

	private static Hero GetPartyOwner(MobileParty party)
	{
		try
		{
			return party.Party?.Owner;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Returns error:TypeName instead of throwing, so the caller's log line stays intact.
	/// </summary>
	private static string GetPartyCultureId(MobileParty party)
	{
		try
		{
			return party.Party?.Culture?.StringId ?? "none";
		}
		catch (Exception ex)
		{
			return "error:" + ex.GetType().Name;
		}
	}

	/// <summary>
	/// A party counts as a spectator projection party if its id has the bt_ghost_spectator prefix
	/// or is in the projection id set.
	/// </summary>
	private static bool IsSpectatorProjectionParty(MobileParty party)
	{
		string partyId = ReadText(() => party.StringId, "");
		return partyId.StartsWith("bt_ghost_spectator", StringComparison.Ordinal) || CoopSession.SpectatorProjectionPartyIds.Contains(partyId);
	}

	private static T ReadOrNull<T>(Func<T> read) where T : class
	{
		try
		{
			return read();
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Calls with a single argument bind to this overload, so a null result logs as none.
	/// </summary>
	private static string ReadText(Func<string> read)
	{
		return ReadText(read, "none");
	}

	/// <summary>
	/// A null result becomes the fallback, but an exception yields error:TypeName rather than the
	/// fallback.
	/// </summary>
	private static string ReadText(Func<string> read, string fallback = "none")
	{
		try
		{
			return read() ?? fallback;
		}
		catch (Exception ex)
		{
			return "error:" + ex.GetType().Name;
		}
	}

	private static int ReadCount(Func<int> read, int fallback = 0)
	{
		try
		{
			return read();
		}
		catch
		{
			return fallback;
		}
	}

	/// <summary>
	/// Tri-state result: 1 for true, 0 for false, and -1 when the read throws.
	/// </summary>
	private static int ReadFlag(Func<bool> read)
	{
		try
		{
			return read() ? 1 : 0;
		}
		catch
		{
			return -1;
		}
	}
}
