/*
 * Tracks map events whose local battle start is still pending and later announces each one to the
 * co-op peer as a battle-start packet, alongside two host-only helpers used after battles. While
 * an event is pending, a decision bubble caches every attacker, defender and encounter-hold party
 * seen so far, merged by party id, so parties that drop out of the live event are not lost.
 * SendLocalBattleStart consumes the pending entry, folds the cached refs into the live sides for
 * player-involved events, registers and sends the packet, then discards the bubble.
 * _pendingLocalBattleStarts, _pendingDecisionBubbles and the encounter-hold fields are the shared
 * state, and a bubble is only created or refreshed while its event is still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using Diagnostics;

namespace BannerlordTogether;

public partial class BattleSyncBehavior : CampaignBehaviorBase
{
	private void LogSuspiciousSettlementNoWinnerCompletion(MapEvent mapEvent, uint battleId, string source, BattleSideInfo participation)
	{
		try
		{
			// Logging is host-only and only for events that ended without a winner; everything
			// else exits silently.
			if (!CoopSession.IsHost || mapEvent == null || mapEvent.HasWinner)
			{
				return;
			}
			// The settlement is taken from the first non-null source in this chain, so a siege
			// event with no settlement of its own can still be tied to the player's encounter,
			// siege or current location.
			Settlement settlement = mapEvent.MapEventSettlement ?? PlayerEncounter.EncounterSettlement ?? PlayerSiege.BesiegedSettlement ?? MobileParty.MainParty?.CurrentSettlement;
			// A battle counts as a settlement battle either through a fortified settlement or,
			// failing that, through a non-empty participation name.
			bool isSettlementBattle = settlement?.IsFortification == true || !string.IsNullOrEmpty(participation.Name);
			bool isSiegeType = mapEvent.EventType == MapEvent.BattleTypes.Siege || mapEvent.EventType == MapEvent.BattleTypes.SiegeOutside || mapEvent.EventType == MapEvent.BattleTypes.SallyOut || mapEvent.IsSiegeAssault || mapEvent.IsSiegeOutside || mapEvent.IsSallyOut;
			if (!isSettlementBattle || !isSiegeType)
			{
				return;
			}
			string campaignResult = DescribeCurrentCampaignBattleResult();
			string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
			DiagnosticLog.Log("[HOST SPNATIVE SIEGE RESULT DIAG] phase=complete-local-no-winner " + string.Format("battleId={0} source={1} settlement={2} ", battleId, source, (object)settlement?.StringId ?? (object)participation.Name ?? "none") + string.Format("ownerClan={0} eventType={1} ", settlement?.OwnerClan?.StringId ?? "none", mapEvent.EventType) + string.Format("isSiegeAssault={0} isSiegeOutside={1} ", mapEvent.IsSiegeAssault ? 1 : 0, mapEvent.IsSiegeOutside ? 1 : 0) + string.Format("isSallyOut={0} hasWinner={1} ", mapEvent.IsSallyOut ? 1 : 0, mapEvent.HasWinner ? 1 : 0) + string.Format("winner={0} defeated={1} playerSide={2} ", mapEvent.WinningSide, mapEvent.DefeatedSide, mapEvent.PlayerSide) + DescribeSideCounts("attacker", mapEvent.AttackerSide) + " " + DescribeSideCounts("defender", mapEvent.DefenderSide) + " " + $"participation={participation.Side} directParticipant={(participation.IsLeader ? 1 : 0)} " + $"clientMerged={(_mergedClientParticipating ? 1 : 0)} mergedBattle={_mergedClientBattleId} " + "campaignResult=" + campaignResult.Replace(' ', '_') + " " + $"playerEncounter={((PlayerEncounter.Current != null) ? 1 : 0)} " + "encounterSettlement=" + (PlayerEncounter.EncounterSettlement?.StringId ?? "none") + " playerSiege=" + (PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement?.StringId ?? "none") + " mainSettlement=" + (MobileParty.MainParty?.CurrentSettlement?.StringId ?? "none") + " mainMapEvent=" + (MobileParty.MainParty?.MapEvent?.StringId ?? "none") + " menu=" + menuId);
		}
		catch (Exception ex)
		{
			// Any failure while building the diagnostic line is logged and swallowed, so this
			// logging can never interrupt battle completion.
			DiagnosticLog.Log("[HOST SPNATIVE SIEGE RESULT DIAG] phase=complete-local-no-winner failed " + string.Format("battleId={0} source={1}: {2}: {3}", battleId, source, ex.GetType().Name, ex.GetBaseException().Message));
		}
	}

	private void SanitizeGhostAfterMergedBattle(BattleResultPacket result)
	{
		// Cleanup runs only on the host and only when the result says the client took part in the
		// merged battle.
		if (!CoopSession.IsHost)
		{
			return;
		}
		if (!result.ClientParticipated)
		{
			return;
		}
		MobileParty mobileParty = FindGhostParty("");
		if (mobileParty == null)
		{
			return;
		}
		int releasedHeroes = 0;
		// Heroes are collected into a distinct list before releasing them, so a hero listed more
		// than once is released at most once and the roster is not enumerated while it changes.
		foreach (Hero hero in (from r in mobileParty.PrisonRoster.GetTroopRoster()
				select r.Character?.HeroObject).Where((Hero h) => h != null)
			.Distinct()
			.ToList())
		{
			// Only heroes currently held as prisoners by this ghost party are released; heroes
			// held elsewhere are left alone.
			if (hero != null && hero.IsPrisoner && hero.PartyBelongedToAsPrisoner == mobileParty.Party)
			{
				try
				{
					// Each release is wrapped separately so one failing hero does not stop the
					// rest; releasedHeroes counts successful releases only.
					EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
					releasedHeroes++;
				}
				catch (Exception ex)
				{
					DiagnosticLog.Log("[HOST MERGE] Ghost prisoner release failed hero=" + hero.StringId + ": " + ex.Message);
				}
			}
		}
		if (mobileParty.LeaderHero?.IsPrisoner == true)
		{
			try
			{
				EndCaptivityAction.ApplyByReleasedAfterBattle(mobileParty.LeaderHero);
			}
			catch (Exception ex2)
			{
				DiagnosticLog.Log("[HOST MERGE] Ghost leader release failed hero=" + mobileParty.LeaderHero.StringId + ": " + ex2.Message);
			}
		}
		// The non-hero prisoner count is taken before ClearNonHeroPrisoners runs, because
		// afterwards the roster no longer holds them and the log would report zero.
		int clearedTroops = mobileParty.PrisonRoster.GetTroopRoster().Where((TroopRosterElement r) => r.Character?.HeroObject == null).Sum((TroopRosterElement r) => r.Number);
		ClearNonHeroPrisoners(mobileParty);
		if (result.ClientGoldGain > 0)
		{
			// Gold won by the client is taken back from the ghost, clamped at zero: with 300 gold
			// and a gain of 500, the party ends at 0 rather than -200.
			mobileParty.PartyTradeGold = Math.Max(0, mobileParty.PartyTradeGold - result.ClientGoldGain);
		}
		// Zero-count entries left by the releases and clearing are removed before the party visual
		// is refreshed.
		mobileParty.PrisonRoster.RemoveZeroCounts();
		mobileParty.Party.SetVisualAsDirty();
		DiagnosticLog.Log("[HOST MERGE] Ghost cleanup after battle: party=" + mobileParty.StringId + " " + string.Format("releasedHeroPrisoners={0} clearedTroopPrisoners={1} ", releasedHeroes, clearedTroops) + $"rolledBackGold={result.ClientGoldGain}");
	}

	private void FlushPendingLocalBattleStarts()
	{
		if (_pendingLocalBattleStarts.Count == 0)
		{
			return;
		}
		// A snapshot is iterated because SendLocalBattleStart removes each entry from
		// _pendingLocalBattleStarts, which would break enumeration of the live dictionary.
		foreach (KeyValuePair<MapEvent, uint> item in _pendingLocalBattleStarts.ToList())
		{
			// The bubble gets a final post-expansion refresh before the start is sent, so it
			// captures parties that joined during the tick.
			RefreshPendingDecisionBubble(item.Key, item.Value, "Tick:pre-flush", postExpansion: true);
			SendLocalBattleStart(item.Key, item.Value, "Tick");
		}
	}

	private void SendLocalBattleStartIfPending(MapEvent mapEvent, uint battleId, string source)
	{
		if (_pendingLocalBattleStarts.ContainsKey(mapEvent))
		{
			SendLocalBattleStart(mapEvent, battleId, source);
		}
	}

	internal void RefreshPendingEncounterBattleParticipants(MapEvent mapEvent, string source)
	{
		// Refreshes happen only in an active session for events that already have a battle id and
		// are still waiting to be announced.
		if (!CoopSession.IsActive || mapEvent == null || !_battleIds.TryGetValue(mapEvent, out var battleId) || !_pendingLocalBattleStarts.ContainsKey(mapEvent))
		{
			return;
		}
		RefreshPendingDecisionBubble(mapEvent, battleId, source, postExpansion: true);
	}

	private void ArmPendingDecisionBubble(MapEvent mapEvent, uint battleId, string source)
	{
		if (mapEvent != null)
		{
			// The initial side refs are kept twice: as the cached party lists, which later
			// refreshes extend, and as fixed counts, which the manifest log reports as the initial
			// sizes.
			BattlePartyRef[] attackerRefs = BuildPartyRefs(mapEvent.AttackerSide);
			BattlePartyRef[] defenderRefs = BuildPartyRefs(mapEvent.DefenderSide);
			DecisionBubble decisionBubble = new DecisionBubble();
			decisionBubble.BattleId = battleId;
			decisionBubble.StartTime = DateTime.UtcNow;
			// EndTime starts equal to StartTime and is advanced by each refresh.
			decisionBubble.EndTime = DateTime.UtcNow;
			decisionBubble.Location = source;
			decisionBubble.IsFinished = false;
			decisionBubble.AttackerParties = attackerRefs;
			decisionBubble.DefenderParties = defenderRefs;
			decisionBubble.InvolvedParties = Array.Empty<BattlePartyRef>();
			decisionBubble.AttackerCount = attackerRefs.Length;
			decisionBubble.DefenderCount = defenderRefs.Length;
			// The menu id at arming time is stored in Summary so the manifest log can compare it
			// with the menu at send time.
			decisionBubble.Summary = GetCurrentMenuId();
			DecisionBubble armed = decisionBubble;
			// Arming again for the same event replaces any earlier bubble instead of adding a
			// second one.
			_pendingDecisionBubbles[mapEvent] = armed;
			DiagnosticLog.Log($"[{(CoopSession.IsHost ? "HOST" : "CLIENT")}] DecisionBubble armed battleId={battleId} " + $"source={source} mapEvent={mapEvent.StringId} type={mapEvent.EventType} " + $"attackers={attackerRefs.Length} defenders={defenderRefs.Length} " + $"menu={ValueOrNone(armed.Summary)} finalized={mapEvent.IsFinalized} hasWinner={mapEvent.HasWinner}");
		}
	}

	private void RefreshPendingDecisionBubble(MapEvent mapEvent, uint battleId, string source, bool postExpansion)
	{
		if (mapEvent == null || !_pendingLocalBattleStarts.ContainsKey(mapEvent))
		{
			return;
		}
		// A refresh on a pending event with no bubble arms one first, then reads it back and
		// merges into it.
		if (!_pendingDecisionBubbles.TryGetValue(mapEvent, out var decisionBubble))
		{
			ArmPendingDecisionBubble(mapEvent, battleId, source);
			_pendingDecisionBubbles.TryGetValue(mapEvent, out decisionBubble);
		}
		if (decisionBubble != null)
		{
			BattlePartyRef[] attackerRefs = BuildPartyRefs(mapEvent.AttackerSide);
			BattlePartyRef[] defenderRefs = BuildPartyRefs(mapEvent.DefenderSide);
			TryGetNativeSiegeEncounterHoldSettlement(out Settlement nativeSiegeSettlement);
			BattlePartyRef[] holdRefs = BuildEncounterHoldRefs(PlayerEncounter.EncounteredMobileParty, nativeSiegeSettlement);
			decisionBubble.EndTime = DateTime.UtcNow;
			decisionBubble.Location = source;
			// IsFinished is sticky: once any post-expansion refresh has happened it stays true
			// even if a later refresh passes false.
			decisionBubble.IsFinished = decisionBubble.IsFinished || postExpansion;
			// Merging rather than replacing means a party seen in an earlier refresh stays cached
			// even when it is no longer on the live side.
			decisionBubble.AttackerParties = MergeRefsByPartyId(decisionBubble.AttackerParties, attackerRefs);
			decisionBubble.DefenderParties = MergeRefsByPartyId(decisionBubble.DefenderParties, defenderRefs);
			decisionBubble.InvolvedParties = MergeRefsByPartyId(decisionBubble.InvolvedParties, holdRefs);
			// Hold parties are applied locally and sent to the peer only when this refresh found
			// any.
			if (holdRefs.Length != 0)
			{
				RefreshLocalEncounterHeldParties(holdRefs, nativeSiegeSettlement);
				_localEncounterHeldReleaseAtUtc = DateTime.MinValue;
				SendEncounterHoldIfChanged(holdRefs, PlayerEncounter.EncounteredMobileParty, nativeSiegeSettlement, "decision-bubble:" + source);
			}
			DiagnosticLog.Log($"[{(CoopSession.IsHost ? "HOST" : "CLIENT")}] DecisionBubble refresh battleId={battleId} " + $"source={source} postExpansion={(postExpansion ? 1 : 0)} menu={ValueOrNone(GetCurrentMenuId())} " + $"currentAttackers={attackerRefs.Length} currentDefenders={defenderRefs.Length} " + $"cachedAttackers={decisionBubble.AttackerParties.Length} cachedDefenders={decisionBubble.DefenderParties.Length} " + $"holdRefs={decisionBubble.InvolvedParties.Length} finalized={mapEvent.IsFinalized} hasWinner={mapEvent.HasWinner}");
		}
	}

	private void SendEncounterHoldIfChanged(BattlePartyRef[] holdRefs, MobileParty encountered, Settlement nativeSiegeSettlement, string source)
	{
		holdRefs = holdRefs ?? Array.Empty<BattlePartyRef>();
		// Nothing is sent when the list is empty or when an active hold already carries an
		// identical set of refs, so repeated refreshes do not resend the same hold.
		if (MobileParty.MainParty == null || holdRefs.Length == 0 || (_encounterHoldActive && _hasEncounterHoldRefs && AreEncounterHoldRefsEqual(_encounterHoldRefs, holdRefs)))
		{
			return;
		}
		// In the post-siege case that the suppression check detects, the hold is handled by
		// SuppressPostSiegeEncounterHoldTrue and no hold state is recorded.
		if (ShouldSuppressPostSiegeEncounterHoldTrue(encountered, nativeSiegeSettlement, source, out var target, out var reason))
		{
			SuppressPostSiegeEncounterHoldTrue(source, target, reason);
			return;
		}
		// Hold state is recorded before sending, so the equality check above sees these refs on
		// the next call.
		_encounterHoldActive = true;
		_encounterHoldRefs = holdRefs;
		_hasEncounterHoldRefs = true;
		DiagnosticLog.Log("[" + (CoopSession.IsHost ? "HOST" : "CLIENT") + "] Send EncounterHold(true) source=" + source + " encountered=" + (encountered?.StringId ?? "none") + " " + $"settlement={nativeSiegeSettlement?.StringId ?? "none"} parties={holdRefs.Length}");
		SendEncounterHold(new EncounterHoldPacket
		{
			IsActive = true,
			PlayerPartyId = MobileParty.MainParty.StringId,
			Parties = holdRefs
		});
	}

	/// <summary>
	/// Union of two ref lists keyed by ordinal party id, where incoming entries replace existing
	/// ones with the same id and refs with a null or empty id are dropped; for example existing [A,
	/// B] and incoming [B2, C] (B2 sharing B's id) give [A, B2, C].
	/// </summary>
	private static BattlePartyRef[] MergeRefsByPartyId(BattlePartyRef[] existing, BattlePartyRef[] incoming)
	{
		Dictionary<string, BattlePartyRef> byPartyId = new Dictionary<string, BattlePartyRef>(StringComparer.Ordinal);
		BattlePartyRef[] refs = existing ?? Array.Empty<BattlePartyRef>();
		foreach (BattlePartyRef battlePartyRef in refs)
		{
			if (!string.IsNullOrEmpty(battlePartyRef.PartyId))
			{
				byPartyId[battlePartyRef.PartyId] = battlePartyRef;
			}
		}
		refs = incoming ?? Array.Empty<BattlePartyRef>();
		foreach (BattlePartyRef battlePartyRef2 in refs)
		{
			if (!string.IsNullOrEmpty(battlePartyRef2.PartyId))
			{
				byPartyId[battlePartyRef2.PartyId] = battlePartyRef2;
			}
		}
		// Ordinal sorting gives a stable order regardless of input order.
		return byPartyId.Values.OrderBy((BattlePartyRef r) => r.PartyId, StringComparer.Ordinal).ToArray();
	}

	/// <summary>
	/// The live refs passed in take precedence; cached bubble refs are only added when their party
	/// id is absent from both sides.
	/// </summary>
	private static void MergePendingDecisionBubbleSideRefs(DecisionBubble decisionBubble, ref BattlePartyRef[] attackerRefs, ref BattlePartyRef[] defenderRefs, uint battleId, string source)
	{
		if (decisionBubble == null)
		{
			return;
		}
		Dictionary<string, BattlePartyRef> attackerMap = PartyRefIndex.IndexByPartyId(attackerRefs);
		Dictionary<string, BattlePartyRef> defenderMap = PartyRefIndex.IndexByPartyId(defenderRefs);
		int addedAttackers = 0;
		int addedDefenders = 0;
		int sideConflicts = 0;
		BattlePartyRef[] refs = decisionBubble.AttackerParties ?? Array.Empty<BattlePartyRef>();
		foreach (BattlePartyRef battlePartyRef in refs)
		{
			if (!string.IsNullOrEmpty(battlePartyRef.PartyId) && !attackerMap.ContainsKey(battlePartyRef.PartyId))
			{
				// A cached attacker that is now a live defender is counted as a side conflict and
				// skipped, so no party ends up on both sides.
				if (defenderMap.ContainsKey(battlePartyRef.PartyId))
				{
					sideConflicts++;
					continue;
				}
				attackerMap[battlePartyRef.PartyId] = WithBattleSide(battlePartyRef, 1);
				addedAttackers++;
			}
		}
		refs = decisionBubble.DefenderParties ?? Array.Empty<BattlePartyRef>();
		foreach (BattlePartyRef battlePartyRef2 in refs)
		{
			if (!string.IsNullOrEmpty(battlePartyRef2.PartyId) && !defenderMap.ContainsKey(battlePartyRef2.PartyId))
			{
				// The defender pass also checks attackers added by the first pass, so a party
				// cached on both sides is kept as an attacker and counted as a conflict.
				if (attackerMap.ContainsKey(battlePartyRef2.PartyId))
				{
					sideConflicts++;
					continue;
				}
				defenderMap[battlePartyRef2.PartyId] = WithBattleSide(battlePartyRef2, 0);
				addedDefenders++;
			}
		}
		if (addedAttackers > 0 || addedDefenders > 0 || sideConflicts > 0)
		{
			DiagnosticLog.Log("[" + (CoopSession.IsHost ? "HOST" : "CLIENT") + "] DecisionBubble manifest merge " + string.Format("battleId={0} source={1} addedAttackers={2} ", battleId, source, addedAttackers) + string.Format("addedDefenders={0} sideConflicts={1} ", addedDefenders, sideConflicts) + string.Format("observedPostExpansion={0}", decisionBubble.IsFinished ? 1 : 0));
		}
		// Both sides are rebuilt sorted by ordinal party id, so the output order does not depend
		// on the input order.
		attackerRefs = attackerMap.Values.OrderBy((BattlePartyRef r) => r.PartyId, StringComparer.Ordinal).ToArray();
		defenderRefs = defenderMap.Values.OrderBy((BattlePartyRef r) => r.PartyId, StringComparer.Ordinal).ToArray();
	}

	private static BattlePartyRef WithBattleSide(BattlePartyRef source, byte battleSide)
	{
		// Used here with 1 for attacker refs and 0 for defender refs, so cached refs carry the
		// side they are being added to.
		source.BattleSide = battleSide;
		return source;
	}

	private static void LogPendingDecisionBubbleManifestSafety(DecisionBubble decisionBubble, BattlePartyRef[] attackerRefs, BattlePartyRef[] defenderRefs, MapEvent mapEvent, uint battleId, string source)
	{
		if (decisionBubble != null)
		{
			// Collects every non-empty party id present in the final manifest across both sides.
			HashSet<string> manifestPartyIds = new HashSet<string>(from r in (attackerRefs ?? Array.Empty<BattlePartyRef>()).Concat(defenderRefs ?? Array.Empty<BattlePartyRef>())
				select r.PartyId into id
				where !string.IsNullOrEmpty(id)
				select id, StringComparer.Ordinal);
			// Lists hold parties that never appear in the manifest, sorted and de-duplicated for
			// stable log output.
			string[] missingIds = (from r in decisionBubble.InvolvedParties ?? Array.Empty<BattlePartyRef>()
					select r.PartyId).Where((string id) => !string.IsNullOrEmpty(id) && !manifestPartyIds.Contains(id)).Distinct(StringComparer.Ordinal)
				.OrderBy((string id) => id, StringComparer.Ordinal)
				.ToArray();
			// WARN is raised only when the event has ended and either the bubble never saw a
			// post-expansion refresh or some hold parties are missing from the manifest; every
			// other case logs INFO.
			string level = ((string.Equals(source, "OnMapEventEnded", StringComparison.Ordinal) && (!decisionBubble.IsFinished || missingIds.Length != 0)) ? "WARN" : "INFO");
			DiagnosticLog.Log($"[BATTLE MANIFEST {level}] battleId={battleId} source={source} " + $"observedPostExpansion={(decisionBubble.IsFinished ? 1 : 0)} " + $"initialAttackers={decisionBubble.AttackerCount} initialDefenders={decisionBubble.DefenderCount} " + $"manifestAttackers={attackerRefs?.Length ?? 0} manifestDefenders={defenderRefs?.Length ?? 0} " + $"cachedAttackers={decisionBubble.AttackerParties.Length} cachedDefenders={decisionBubble.DefenderParties.Length} " + $"holdRefs={decisionBubble.InvolvedParties.Length} holdMissing={missingIds.Length} " + "missingIds=" + FormatIdList(missingIds) + " menu=" + ValueOrNone(GetCurrentMenuId()) + " " + $"initialMenu={ValueOrNone(decisionBubble.Summary)} finalized={mapEvent.IsFinalized} " + $"hasWinner={mapEvent.HasWinner} battleState={mapEvent.BattleState}");
		}
	}

	private void SendLocalBattleStart(MapEvent mapEvent, uint battleId, string source)
	{
		if (mapEvent == null)
		{
			return;
		}
		if (_pendingLocalBattleStarts.ContainsKey(mapEvent))
		{
			// Last refresh before the pending entry is consumed, while the event is still pending
			// and the bubble can still be updated.
			RefreshPendingDecisionBubble(mapEvent, battleId, source + ":pre-send", postExpansion: true);
		}
		bool wasPending = _pendingLocalBattleStarts.Remove(mapEvent);
		// A start that was never pending is only sent when it comes straight from
		// OnMapEventStarted; any other caller with no pending entry returns, so a battle is not
		// announced twice from the pending path.
		if (!wasPending && source != "OnMapEventStarted")
		{
			return;
		}
		BattlePartyRef[] attackerRefs = BuildPartyRefs(mapEvent.AttackerSide);
		BattlePartyRef[] defenderRefs = BuildPartyRefs(mapEvent.DefenderSide);
		BattleSideInfo participation = ClassifyLocalConflictParticipation(mapEvent);
		bool isPlayerInvolved = participation.IsHidden;
		// Cached bubble refs are merged only for pending events classified as player-involved.
		if (wasPending && isPlayerInvolved)
		{
			_pendingDecisionBubbles.TryGetValue(mapEvent, out var decisionBubble);
			MergePendingDecisionBubbleSideRefs(decisionBubble, ref attackerRefs, ref defenderRefs, battleId, source);
			LogPendingDecisionBubbleManifestSafety(decisionBubble, attackerRefs, defenderRefs, mapEvent, battleId, source);
		}
		// On the host, a pending siege that is no longer player-involved is discarded: its battle
		// id, pending record, bubble, membership and merged-client state are all cleared and no
		// packet is sent.
		if (wasPending && CoopSession.IsHost && !isPlayerInvolved && mapEvent.EventType == MapEvent.BattleTypes.Siege)
		{
			_battleIds.Remove(mapEvent);
			_pending.Remove(battleId);
			_pendingDecisionBubbles.Remove(mapEvent);
			BattleMembership.RemoveBattle(battleId);
			ClearMergedClientBattleState();
			DiagnosticLog.Log("[HOST] SendLocalBattleStart skipped stale pending siege battle id=" + $"{battleId} source={source} settlement={ValueOrNone(GetBattleStartSettlementId(mapEvent))} " + $"context={participation.Side} reason=no-longer-merged-or-player-relevant");
			return;
		}
		byte battleType = (byte)mapEvent.EventType;
		string battleStartSettlementId = GetBattleStartSettlementId(mapEvent);
		// Defaults are set before the call so the packet still carries an empty engine list and
		// zero progress when no siege visual state is available.
		SiegeEngineEntry[] siegeEngines = Array.Empty<SiegeEngineEntry>();
		float siegePreparationProgress = 0f;
		SiegeSyncBehavior.TryBuildBattleStartSiegeVisualState(mapEvent, out siegeEngines, out siegePreparationProgress);
		string role = (CoopSession.IsHost ? "HOST" : "CLIENT");
		// Disposable host battle parties are announced before the battle-start packet that lists
		// them.
		EnsureHostDisposableBattlePartiesAnnounced(mapEvent, battleId, "battle-start:" + source);
		DiagnosticLog.Log($"[{role}] SendLocalBattleStart id={battleId} source={source} " + $"type={mapEvent.EventType} settlement={ValueOrNone(battleStartSettlementId)} " + $"attackers={attackerRefs.Length} defenders={defenderRefs.Length} " + $"context={participation.Side} direct={participation.IsLeader}");
		foreach (BattlePartyRef battlePartyRef in attackerRefs)
		{
			DiagnosticLog2.Log($"  ATTACKER partyId={battlePartyRef.PartyId} pos=({battlePartyRef.X:F2},{battlePartyRef.Y:F2}) isPlayer={battlePartyRef.IsPlayerParty}");
		}
		foreach (BattlePartyRef battlePartyRef2 in defenderRefs)
		{
			DiagnosticLog2.Log($"  DEFENDER partyId={battlePartyRef2.PartyId} pos=({battlePartyRef2.X:F2},{battlePartyRef2.Y:F2}) isPlayer={battlePartyRef2.IsPlayerParty}");
		}
		BattleStartPacket battleStartPacket = new BattleStartPacket
		{
			BattleId = battleId,
			IsHostAuthority = CoopSession.IsHost,
			IsPlayerInvolved = isPlayerInvolved,
			BattleType = battleType,
			SettlementId = battleStartSettlementId,
			SiegeEngines = siegeEngines,
			SiegePreparationProgress = siegePreparationProgress,
			AttackerParties = attackerRefs,
			DefenderParties = defenderRefs
		};
		// The battle is registered locally before the packet goes out.
		RegisterLocalBattle(battleStartPacket);
		SendBattleStart(battleStartPacket);
		// The bubble is no longer needed once the start has been sent.
		_pendingDecisionBubbles.Remove(mapEvent);
		if (isPlayerInvolved)
		{
			// For player-involved battles, parties held during the encounter are released as soon
			// as the battle starts.
			ReleaseLocalEncounterHeldParties("battle-start");
			_localEncounterHeldReleaseAtUtc = DateTime.MinValue;
		}
	}
}
