/*
 * Prepares, on a co-op client, the campaign state that a native battle mission needs, driven by a
 * SceneIdentityPacket from the host. For sieges, PrepareSiegeMapEvent ensures a local SiegeEvent,
 * moves the main party to its side, finds or starts the assault MapEvent, copies the host's roster
 * manifest, attaches the packet's parties, binds the player encounter and validates the result.
 * For other battles, CreateShadowMapEvent builds a field, raid or hideout MapEvent from resolved
 * party markers. Both paths resolve markers the same way: client main party, host ghost, hideout
 * settlement, world-party sync id, or plain StringId. Three static strings are shared state: the
 * battle and settlement of a SiegeEvent this class created, and a queued cleanup reason. Failures
 * are logged and reported as null or false with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
	internal static partial class ClientSiegeSync
	{
		/// <summary>
		/// Runs the siege preparation steps in a fixed order: local SiegeEvent, defender guard,
		/// positioning, PlayerSiege, assault event, manifest, party attach, encounter bind,
		/// validation. Each step relies on the previous one; for example, binding needs the assault
		/// event and validation needs the binding. Any rejection or exception returns null after
		/// undoing what it can, so a non-null result is always an event that has passed
		/// ValidateSiegeMapEvent.
		/// </summary>
		public static TaleWorlds.CampaignSystem.MapEvents.MapEvent PrepareSiegeMapEvent(SceneIdentityPacket packet)
		{
			// The client's side comes from the host's side and the ally flag. For example, a host
			// attacker with a non-allied client gives Defender.
			BattleSideEnum side = ClientSiegeSync.GetClientSide(packet);
			// Only fortifications can carry a siege; a missing or empty SettlementId rejects
			// before any campaign state is touched.
			Settlement settlement = string.IsNullOrEmpty(packet.SettlementId) ? null : Settlement.Find(packet.SettlementId);
			if (settlement == null || !settlement.IsFortification)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": settlement='" + packet.SettlementId + "' missing or not fortification");
				return null;
			}
			MobileParty mainParty = MobileParty.MainParty;
			PartyBase partyBase = (mainParty != null) ? mainParty.Party : null;
			if (partyBase == null)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": MainParty missing");
				return null;
			}
			try
			{
				string siegeReason;
				// A SiegeEvent must exist before the positioning and PlayerSiege steps below. On
				// rejection, FinalizeLocalSiegeEvent only acts if this class created a SiegeEvent,
				// so an existing one is left alone.
				if (!ClientSiegeSync.EnsureLocalSiegeEvent(packet, settlement, side, out siegeReason))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": local SiegeEvent not available reason=" + siegeReason);
					ClientSiegeSync.FinalizeLocalSiegeEvent(packet.BattleId, "prepare rejected: no local SiegeEvent");
					return null;
				}
				ClientSiegeSync.LogSiegeDiagnostics("after-local-siege-event", packet, settlement, null, side);
				string guardReason;
				string guardDetail;
				// ShellGuard may report a problem with the settlement's defenders. In that case
				// the preparation stops before any party is moved or any battle is started.
				if (ShellGuard.FindSiegeProblem(settlement, out guardReason, out guardDetail))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE GUARD] Prepare rejected battleId=" + packet.BattleId + ": unsafe settlement defender state reason=" + guardReason + " " + guardDetail);
					ClientSiegeSync.FinalizeLocalSiegeEvent(packet.BattleId, "prepare rejected: unsafe defender state");
					return null;
				}
				// An attacking client that has no besieger camp, or whose camp belongs to another
				// settlement's siege, first adopts the settlement's existing camp and is then
				// ordered to besiege it.
				if (side == BattleSideEnum.Attacker && (mainParty.BesiegerCamp == null || !string.Equals(mainParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId, settlement.StringId, StringComparison.Ordinal)))
				{
					if (settlement.SiegeEvent?.BesiegerCamp != null)
					{
						mainParty.BesiegerCamp = settlement.SiegeEvent.BesiegerCamp;
					}
					mainParty.SetMoveBesiegeSettlement(settlement, MobileParty.NavigationType.Default);
				}
				else if (side == BattleSideEnum.Defender && !string.Equals(mainParty.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
				{
					// A defender that is not yet inside the settlement drops any besieger camp, is
					// ordered to defend the settlement, and is then placed in it directly, so it
					// stands inside before the assault starts.
					ClientSiegeSync.ClearStaleBesiegerCamp(mainParty, settlement, packet.BattleId);
					mainParty.SetMoveDefendSettlement(settlement, false, MobileParty.NavigationType.Default);
					ClientSiegeSync.EnterDefendedSettlement(mainParty, settlement, packet.BattleId);
				}
				else if (side == BattleSideEnum.Defender)
				{
					// A defender already inside only needs its besieger camp cleared, because a
					// party cannot be both besieger and defender.
					ClientSiegeSync.ClearStaleBesiegerCamp(mainParty, settlement, packet.BattleId);
				}
				// PlayerSiege is restarted only when it is missing or the recorded side differs.
				// This keeps an existing matching player siege intact.
				if (PlayerSiege.PlayerSiegeEvent == null || PlayerSiege.PlayerSide != side)
				{
					PlayerSiege.StartPlayerSiege(side, false, settlement);
				}
				ClientSiegeSync.LogSiegeDiagnostics("after-player-siege-start", packet, settlement, null, side);
				// An assault event that already exists for this settlement is reused. A new
				// assault is only started when none can be found.
				MapEvent mapEvent = ClientSiegeSync.FindSiegeAssaultEvent(settlement);
				string startReason;
				if (mapEvent == null && !ClientSiegeSync.TryStartSiegeAssault(packet, settlement, side, out mapEvent, out startReason))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": local siege assault not created reason=" + startReason);
					// Full cleanup may call FinalizeLocalSiegeEvent with a different battle id and
					// be skipped by the id check. The explicit call with packet.BattleId then
					// still finalizes the created SiegeEvent; if the fields were already cleared
					// it returns at once.
					ClientSiegeSync.CleanupLocalSiege("prepare rejected siege assault not created battleId=" + packet.BattleId + ": " + startReason, true, true);
					ClientSiegeSync.FinalizeLocalSiegeEvent(packet.BattleId, "prepare rejected: " + startReason);
					return null;
				}
				ClientSiegeSync.LogSiegeDiagnostics("after-siege-assault-create", packet, settlement, mapEvent, side);
				// The host's roster snapshots are copied onto local parties before they join the
				// event, so side troop counts and the later validation see the host's composition.
				ClientSiegeSync.ApplyPartyCompositionManifest(packet, "client siege attach");
				string attachReason;
				// The remaining rejections rely on CleanupLocalSiege alone, whose full path ends
				// by finalizing any SiegeEvent this class recorded.
				if (!ClientSiegeSync.AttachPacketParties(mapEvent, packet, out attachReason))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": packet party attach failed reason=" + attachReason);
					ClientSiegeSync.CleanupLocalSiege("prepare rejected packet party attach failed battleId=" + packet.BattleId + ": " + attachReason, true, true);
					return null;
				}
				ClientSiegeSync.LogSiegeDiagnostics("after-packet-party-attach", packet, settlement, mapEvent, side);
				string bindReason;
				// Binding makes the main party and PlayerEncounter point at the assault event on
				// the client's side. ValidateSiegeMapEvent checks exactly that, so binding must
				// come first.
				if (!ClientSiegeSync.BindMainPartyToSiege(packet, settlement, mapEvent, side, out bindReason))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": bind failed reason=" + bindReason);
					ClientSiegeSync.CleanupLocalSiege("prepare rejected bind failed battleId=" + packet.BattleId + ": " + bindReason, true, true);
					return null;
				}
				ClientSiegeSync.LogSiegeDiagnostics("after-main-party-bind", packet, settlement, mapEvent, side);
				string validationReason;
				if (!ClientSiegeSync.ValidateSiegeMapEvent(mapEvent, packet, side, out validationReason))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Prepare rejected battleId=" + packet.BattleId + ": " + validationReason);
					ClientSiegeSync.CleanupLocalSiege("prepare rejected validation failed battleId=" + packet.BattleId + ": " + validationReason, true, true);
					return null;
				}
				ClientSiegeSync.LogSiegeDiagnostics("validated-before-open", packet, settlement, mapEvent, side);
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE SIEGE] Prepared siege MapEvent battleId=",
					packet.BattleId,
					" ",
					string.Format("settlement={0} mapEvent={1} side={2} ", settlement.StringId, mapEvent.StringId, side),
					"menu=",
					Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none"
				}));
				// At this point the event is a live siege assault for this settlement, with the
				// main party on the expected side and both sides holding healthy troops.
				return mapEvent;
			}
			catch (Exception ex)
			{
				// The settlement is known to be non-null here, because null settlements were
				// rejected before the try block.
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE SIEGE] Prepare failed battleId=",
					packet.BattleId,
					" settlement=",
					settlement.StringId,
					": ",
					ex.GetType().Name,
					": ",
					ex.Message
				}));
				// Unexpected exceptions get the same full cleanup as rejections, then fall through
				// to return null.
				ClientSiegeSync.CleanupLocalSiege("prepare exception battleId=" + packet.BattleId, true, true);
			}
			return null;
		}

		/// <summary>
		/// Makes sure the native lords-hall fight would have defenders to deploy. If the model's
		/// defender priority list is already non-empty, nothing changes. Otherwise the packet's
		/// hall defender counts are used to top up one defender party's roster, and the list is
		/// checked again. For example, counts [5, 0, -2, 3] give packetTotal 8, because only
		/// positive counts are summed.
		/// </summary>
		internal static bool EnsureDefenderPresence(SceneIdentityPacket packet, MapEvent mapEvent, out string reason)
		{
			reason = "ok";
			if (mapEvent == null || mapEvent.IsFinalized)
			{
				reason = "map-event-missing-or-finalized";
				return false;
			}
			// Non-positive counts are ignored, so an array holding only zeros counts as an empty
			// packet roster.
			int packetTotal = (packet.LordsHallDefenderTroopCounts != null) ? Enumerable.Sum(Enumerable.Where<int>(packet.LordsHallDefenderTroopCounts, (int count) => count > 0)) : 0;
			int priorityBefore = ClientSiegeSync.GetDefenderPriorityCount(mapEvent);
			// Any native defender in the priority list passes the preflight without repair; the
			// packet total is only logged.
			if (priorityBefore > 0)
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE KEEP] Defender preflight passed battleId=",
					packet.BattleId,
					" ",
					string.Format("priority={0} packetTotal={1}", priorityBefore, packetTotal)
				}));
				return true;
			}
			// With no native defenders and nothing in the packet to rebuild from, repair is
			// impossible.
			if (packetTotal <= 0)
			{
				reason = "native-defender-priority=0 packet-defender-roster-empty";
				return false;
			}
			MapEventSide defenderSide = mapEvent.GetMapEventSide(BattleSideEnum.Defender);
			// The repair target must have a member roster; FindDefenderRepairTarget may also
			// attach a world party to the defender side as a side effect.
			MobileParty target = ClientSiegeSync.FindDefenderRepairTarget(packet, defenderSide);
			if (((target != null) ? target.MemberRoster : null) == null)
			{
				reason = "no-mobile-defender-party";
				return false;
			}
			int added = ClientSiegeSync.RepairDefenderRoster(packet, defenderSide, target);
			// The priority list is probed again after adding troops. Success depends on the model
			// now finding defenders, not on how many troops were added.
			int priorityAfter = ClientSiegeSync.GetDefenderPriorityCount(mapEvent);
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				"[CLIENT SPNATIVE KEEP] Defender roster repair battleId=",
				packet.BattleId,
				" settlement=",
				packet.SettlementId,
				" target=",
				target.StringId ?? "none",
				" ",
				string.Format("packetTotal={0} priorityBefore={1} priorityAfter={2} added={3}", new object[] { packetTotal, priorityBefore, priorityAfter, added })
			}));
			if (priorityAfter <= 0)
			{
				reason = string.Format("native-defender-priority=0-after-repair added={0}", added);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Asks the campaign's SiegeLordsHallFightModel for the defender priority list, capped at
		/// the model's MaxDefenderSideTroopCount, and counts its troops. A null list or any
		/// exception gives 0, which callers treat the same as having no defenders.
		/// </summary>
		private static int GetDefenderPriorityCount(MapEvent mapEvent)
		{
			int result;
			try
			{
				FlattenedTroopRoster priorityList = Campaign.Current.Models.SiegeLordsHallFightModel.GetPriorityListForLordsHallFightMission(mapEvent, BattleSideEnum.Defender, Campaign.Current.Models.SiegeLordsHallFightModel.MaxDefenderSideTroopCount);
				result = ((priorityList != null) ? Enumerable.Count<CharacterObject>(priorityList.Troops) : 0);
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE KEEP] Defender priority probe failed mapEvent=",
					((mapEvent != null) ? mapEvent.StringId : null) ?? "none",
					" ex=",
					ex.GetType().Name,
					":",
					ex.Message
				}));
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// Picks a non-main party on the defender side to receive repaired troops. The order is:
		/// packet defender ids (first a party already on the side, else a world party attached to
		/// the side), then the largest active party on the side, then the settlement garrison, then
		/// its militia. Returns null when every option fails.
		/// </summary>
		private static MobileParty FindDefenderRepairTarget(SceneIdentityPacket packet, MapEventSide side)
		{
			if (side == null)
			{
				return null;
			}
			if (packet.DefenderPartyStringIds != null)
			{
				foreach (string id in packet.DefenderPartyStringIds)
				{
					if (!string.IsNullOrEmpty(id) && id != PartyStandInMarkers.Client && id != "<BT:HOST>" && id != "<BT:HIDEOUT>")
					{
						MobileParty sideParty = Enumerable.FirstOrDefault<MobileParty>(Enumerable.Select<MapEventParty, MobileParty>(side.Parties, (MapEventParty party) => party?.Party?.MobileParty), (MobileParty candidate) => candidate != null && string.Equals(candidate.StringId, id, StringComparison.Ordinal));
						// A matching party already on the side is used as long as it has a roster
						// and is not the main party.
						if (((sideParty != null) ? sideParty.MemberRoster : null) != null && !sideParty.IsMainParty)
						{
							return sideParty;
						}
						// Otherwise the id is searched among all mobile parties, and the match is
						// used only if TryAttachDefenderParty can put it on the defender side.
						MobileParty worldParty = Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && string.Equals(candidate.StringId, id, StringComparison.Ordinal));
						if (ClientSiegeSync.TryAttachDefenderParty(side, worldParty, "packet-defender-id:" + id))
						{
							return worldParty;
						}
					}
				}
			}
			// Falls back to the active non-main party on the side with the most men. LINQ's
			// OrderByDescending is stable, so ties keep side order and the first of them wins.
			MobileParty largestParty = Enumerable.FirstOrDefault<MobileParty>(Enumerable.OrderByDescending<MobileParty, int>(Enumerable.Where<MobileParty>(Enumerable.Select<MapEventParty, MobileParty>(side.Parties, (MapEventParty party) => party?.Party?.MobileParty), (MobileParty party) => party?.MemberRoster != null && party.IsActive && !party.IsMainParty), (MobileParty party) => party.MemberRoster.TotalManCount));
			if (largestParty != null)
			{
				return largestParty;
			}
			Settlement settlement = string.IsNullOrEmpty(packet.SettlementId) ? null : Settlement.Find(packet.SettlementId);
			// Town is null for settlements that are not towns, which leaves garrisonParty null and
			// the attach attempt returning false.
			MobileParty garrisonParty = (settlement != null) ? settlement.Town?.GarrisonParty : null;
			if (ClientSiegeSync.TryAttachDefenderParty(side, garrisonParty, "settlement-garrison"))
			{
				return garrisonParty;
			}
			MobileParty militiaParty = (settlement != null) ? settlement.MilitiaPartyComponent?.MobileParty : null;
			if (ClientSiegeSync.TryAttachDefenderParty(side, militiaParty, "settlement-militia"))
			{
				return militiaParty;
			}
			return null;
		}

		/// <summary>
		/// Puts a party on the given defender side when that is allowed. Null parties, parties
		/// without a roster, inactive parties and the main party are refused. A party already on
		/// the side counts as success without any change, and a party busy on another map event
		/// side is refused and logged.
		/// </summary>
		private static bool TryAttachDefenderParty(MapEventSide side, MobileParty party, string source)
		{
			if (side == null)
			{
				return false;
			}
			if (((party != null) ? party.Party : null) == null || party.MemberRoster == null)
			{
				return false;
			}
			if (!party.IsActive || party.IsMainParty || party == MobileParty.MainParty)
			{
				return false;
			}
			// Membership is checked first, so a party already on this side is never reassigned.
			if (Enumerable.Any<MapEventParty>(side.Parties, (MapEventParty candidate) => candidate?.Party?.MobileParty == party))
			{
				return true;
			}
			// A party engaged on another side is left where it is, rather than being pulled out of
			// a different battle.
			if (party.Party.MapEventSide != null && party.Party.MapEventSide != side)
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE KEEP] Defender materialization candidate busy ",
					string.Format("party={0} source={1} side={2} ", party.StringId ?? "none", source, party.Party.MapEventSide.MissionSide),
					"mapEvent=",
					party.Party.MapEventSide.MapEvent?.StringId ?? "none"
				}));
				return false;
			}
			try
			{
				// Setting MapEventSide is what adds the party to the side; an exception here is
				// logged and reported as false.
				party.Party.MapEventSide = side;
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE KEEP] Defender materialization party attached ",
					string.Format("party={0} source={1} side={2} ", party.StringId ?? "none", source, side.MissionSide),
					string.Format("roster={0}", party.MemberRoster.TotalManCount)
				}));
				return true;
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE KEEP] Defender materialization party attach failed party=",
					party.StringId ?? "none",
					" source=",
					source,
					" ex=",
					ex.GetType().Name,
					":",
					ex.GetBaseException().Message
				}));
			}
			return false;
		}

		/// <summary>
		/// Pairs LordsHallDefenderTroopCharacterIds with LordsHallDefenderTroopCounts by index and
		/// adds any shortfall of healthy troops to the target's roster. Returns the total added.
		/// For example, if 10 of a character are wanted and the side holds 6 healthy, 4 are added.
		/// </summary>
		private static int RepairDefenderRoster(SceneIdentityPacket packet, MapEventSide side, MobileParty target)
		{
			int added = 0;
			string[] characterIds = packet.LordsHallDefenderTroopCharacterIds ?? Array.Empty<string>();
			int[] counts = packet.LordsHallDefenderTroopCounts ?? Array.Empty<int>();
			for (int index = 0; index < characterIds.Length; index++)
			{
				string characterId = characterIds[index] ?? "";
				// An id without a matching count entry is treated as wanting 0 and skipped.
				int wanted = (index < counts.Length) ? counts[index] : 0;
				if (!string.IsNullOrWhiteSpace(characterId) && wanted > 0)
				{
					// Character ids are resolved through MBObjectManager; ids that do not resolve
					// are logged and skipped.
					CharacterObject character = MBObjectManager.Instance?.GetObject<CharacterObject>(characterId);
					if (character == null)
					{
						DiagnosticLog2.WriteLine("[CLIENT SPNATIVE KEEP] Defender repair skipped missing character id='" + characterId + "'");
					}
					else if (character.IsHero)
					{
						DiagnosticLog2.WriteLine("[CLIENT SPNATIVE KEEP] Defender repair skipped hero character id='" + characterId + "'");
					}
					else
					{
						// Present troops are counted across the whole defender side, not only the
						// target, so troops in other parties reduce the shortfall.
						int present = ClientSiegeSync.CountHealthyTroops(side, character);
						int missing = wanted - present;
						if (missing > 0)
						{
							// Only a positive shortfall is added. A side that already has the
							// wanted number or more gets nothing removed.
							target.MemberRoster.AddToCounts(character, missing, false, 0, 0, true, -1);
							added += missing;
						}
					}
				}
			}
			return added;
		}

		/// <summary>
		/// Sums healthy members of one character across all mobile-party rosters on the side.
		/// Healthy means Number minus WoundedNumber, clamped at zero; for example, 12 men with 5
		/// wounded count as 7. Only the first roster entry found by FindIndexOfTroop is read in
		/// each roster.
		/// </summary>
		private static int CountHealthyTroops(MapEventSide side, CharacterObject character)
		{
			if (side == null || character == null)
			{
				return 0;
			}
			int total = 0;
			foreach (MapEventParty party in side.Parties)
			{
				TroopRoster troopRoster = party?.Party?.MobileParty?.MemberRoster;
				if (troopRoster != null)
				{
					int troopIndex = troopRoster.FindIndexOfTroop(character);
					if (troopIndex >= 0)
					{
						TroopRosterElement element = troopRoster.GetElementCopyAtIndex(troopIndex);
						total += Math.Max(0, element.Number - element.WoundedNumber);
					}
				}
			}
			return total;
		}

		/// <summary>
		/// Returns true at once when the settlement already has a SiegeEvent. That event is not
		/// recorded in the static fields, so FinalizeLocalSiegeEvent will never finalize it.
		/// Otherwise it starts a siege with a usable attacker and records the battle and settlement
		/// ids, so cleanup can later undo exactly that siege.
		/// </summary>
		private static bool EnsureLocalSiegeEvent(SceneIdentityPacket packet, Settlement settlement, BattleSideEnum side, out string reason)
		{
			reason = "ok";
			if (((settlement != null) ? settlement.SiegeEvent : null) != null)
			{
				return true;
			}
			// When the client attacks, the main party leads the siege; when it defends, an
			// attacker is found among the packet's attacker parties or the settlement's besieger
			// camp.
			MobileParty attacker = (side == BattleSideEnum.Attacker) ? MobileParty.MainParty : ClientSiegeSync.FindLocalAttacker(packet, settlement);
			if (((attacker != null) ? attacker.Party : null) == null || !attacker.IsActive)
			{
				reason = "no usable local attacker";
				return false;
			}
			try
			{
				Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, attacker);
				// StartSiegeEvent is checked by its effect on the settlement rather than by a
				// return value.
				if (settlement.SiegeEvent == null)
				{
					reason = "StartSiegeEvent produced no settlement SiegeEvent";
					return false;
				}
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE SIEGE] Created local SiegeEvent battleId=",
					packet.BattleId,
					" ",
					string.Format("settlement={0} attacker={1} side={2}", settlement.StringId, attacker.StringId, side)
				}));
				// These ids are recorded only after a successful start. They are the only state
				// that lets FinalizeLocalSiegeEvent and CleanupLocalSiege identify this
				// client-created siege.
				ClientSiegeSync.localSiegeBattleId = packet.BattleId ?? "";
				ClientSiegeSync.localSiegeSettlementId = settlement.StringId ?? "";
				return true;
			}
			catch (Exception ex)
			{
				reason = ex.GetType().Name + ":" + ex.GetBaseException().Message;
			}
			return false;
		}

		/// <summary>
		/// Removes the besieger camp from a party about to defend, logging which settlement that
		/// camp was besieging. Does nothing when there is no camp.
		/// </summary>
		private static void ClearStaleBesiegerCamp(MobileParty party, Settlement settlement, string battleId)
		{
			if (party.BesiegerCamp == null)
			{
				return;
			}
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				"[CLIENT SPNATIVE SIEGE] Clearing stale defender BesiegerCamp battleId=",
				battleId,
				" settlement=",
				settlement.StringId,
				" campSettlement=",
				party.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"
			}));
			party.BesiegerCamp = null;
		}

		/// <summary>
		/// Builds the local MapEvent for non-siege battles. It clears any leftover encounter,
		/// resolves both sides' parties from packet markers, applies the host manifest, puts the
		/// right leaders first, and creates a raid, hideout or field battle event from those
		/// leaders. Remaining parties are attached afterwards, and the event is validated; a
		/// rejected event is finalized, not returned.
		/// </summary>
		public static MapEvent CreateShadowMapEvent(SceneIdentityPacket packet)
		{
			PartyBase clientMain = (MobileParty.MainParty != null) ? MobileParty.MainParty.Party : null;
			if (clientMain == null)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent: MainParty has no PartyBase");
				return null;
			}
			// EmptyPartyIdChecker.HasEmptyPartyId must accept the packet; the rejection log reads
			// a failure as the host packet lacking the client main-party marker.
			if (!EmptyPartyIdChecker.HasEmptyPartyId(packet))
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE] Shadow MapEvent rejected battleId=",
					packet.BattleId,
					": host SceneIdentity has no client main-party marker"
				}));
				return null;
			}
			// A previous encounter or map event still attached to the player would conflict with
			// the new event, so building stops if it cannot be cleared.
			if (!ClientSiegeSync.ClearStaleEncounter(packet.BattleId))
			{
				return null;
			}
			PartyBase hostStandIn = ClientSiegeSync.FindHostStandInParty();
			SpNativeMissionKind missionKind = (SpNativeMissionKind)packet.MissionKind;
			PartyBase hideoutSettlementStandIn = null;
			if (missionKind == SpNativeMissionKind.Hideout)
			{
				Settlement hideout = string.IsNullOrEmpty(packet.HideoutSettlementId) ? null : Settlement.Find(packet.HideoutSettlementId);
				hideoutSettlementStandIn = (hideout != null) ? hideout.Party : null;
				if (hideoutSettlementStandIn == null)
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE HIDEOUT] cannot resolve hideout settlement '" + packet.HideoutSettlementId + "' for shadow defender leader — aborting shadow build");
					return null;
				}
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE HIDEOUT] resolved defender settlement='",
					hideoutSettlementStandIn.Settlement?.StringId ?? "?",
					"' ",
					string.Format("isHideout={0}", hideoutSettlementStandIn.Settlement?.IsHideout)
				}));
			}
			string ghostIds = string.Join(",", CoopSession.GhostPartyIds);
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] GhostPartyIds=[" + ghostIds + "] hostStandInParty='" + (hostStandIn?.MobileParty?.StringId ?? "(null)") + "'");
			// Unresolvable markers are skipped rather than failing, so each list can be shorter
			// than its marker array.
			List<PartyBase> attackers = ClientSiegeSync.ResolveSideParties(packet.AttackerPartyStringIds, "attacker", clientMain, hostStandIn, hideoutSettlementStandIn);
			List<PartyBase> defenders = ClientSiegeSync.ResolveSideParties(packet.DefenderPartyStringIds, "defender", clientMain, hostStandIn, hideoutSettlementStandIn);
			if (attackers == null || defenders == null)
			{
				return null;
			}
			// Each side needs at least one party, because element 0 of each list becomes that
			// side's leader.
			if (attackers.Count == 0 || defenders.Count == 0)
			{
				DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] Shadow MapEvent: empty side roster (att={0} def={1})", attackers.Count, defenders.Count));
				return null;
			}
			// The manifest is applied only after both sides resolved, and before event creation,
			// so the new event starts from the host's roster counts.
			ClientSiegeSync.ApplyCompositionManifest(packet, "client shadow", clientMain, hostStandIn, hideoutSettlementStandIn);
			PartyBase clientLeader = clientMain;
			BattleSideEnum clientSide = ClientSiegeSync.GetClientSide(packet);
			List<PartyBase> clientSideParties = (clientSide == BattleSideEnum.Attacker) ? attackers : defenders;
			bool isVillage = missionKind == SpNativeMissionKind.VillageBattle;
			Settlement village = null;
			if (isVillage)
			{
				village = ClientSiegeSync.FindVillageSettlement(packet);
				if (((village != null) ? village.Party : null) == null)
				{
					DiagnosticLog2.WriteLine(string.Concat(new string[]
					{
						"[CLIENT SPNATIVE VILLAGE] Shadow MapEvent rejected battleId=",
						packet.BattleId,
						": settlement='",
						packet.SettlementId,
						"' missing or not a village"
					}));
					return null;
				}
				// For a village battle, the village's party is moved to the front of the
				// defenders, making it the defender leader.
				ClientSiegeSync.MoveToFront(defenders, village.Party);
			}
			// The client leads its own side except when it defends a village, where the village
			// must keep the defender lead. For example, with a village defender list [client,
			// village], the list stays [village, client].
			if (!isVillage || clientSide == BattleSideEnum.Attacker)
			{
				ClientSiegeSync.MoveToFront(clientSideParties, clientLeader);
			}
			try
			{
				// The leaders go to the component factory, which attaches them; the other parties
				// are attached by AssignExtraParties starting at index 1.
				PartyBase attackerLeader = attackers[0];
				PartyBase defenderLeader = defenders[0];
				// The mission kind decides the event type: village battles become raids, hideouts
				// become hideout events, and everything else a field battle.
				SpNativeMissionKind eventKind = (SpNativeMissionKind)packet.MissionKind;
				MapEvent mapEvent;
				if (eventKind == SpNativeMissionKind.VillageBattle)
				{
					mapEvent = RaidEventComponent.CreateRaidEvent(attackerLeader, defenderLeader).MapEvent;
				}
				else if (eventKind == SpNativeMissionKind.Hideout)
				{
					mapEvent = HideoutEventComponent.CreateHideoutEvent(attackerLeader, defenderLeader, false).MapEvent;
				}
				else
				{
					mapEvent = FieldBattleEventComponent.CreateFieldBattleEvent(attackerLeader, defenderLeader).MapEvent;
				}
				ClientSiegeSync.AssignExtraParties(mapEvent.AttackerSide, attackers);
				ClientSiegeSync.AssignExtraParties(mapEvent.DefenderSide, defenders);
				string rejectReason;
				// Validation failure finalizes the event, so no half-built event is left holding
				// the main party.
				if (!ClientSiegeSync.ValidateShadowMapEvent(mapEvent, packet, out rejectReason))
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent rejected before mission open: " + rejectReason);
					ClientSiegeSync.FinalizeShadowEvent(mapEvent);
					return null;
				}
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE] Shadow MapEvent created: id=",
					mapEvent.StringId,
					" ",
					string.Format("attackerParties={0} defenderParties={1} ", attackers.Count, defenders.Count),
					string.Format("eventType={0} settlement={1} ", mapEvent.EventType, ((mapEvent.MapEventSettlement != null) ? mapEvent.MapEventSettlement.StringId : null) ?? "none"),
					string.Format("mainPartyMapEventNotNull={0}", ((MobileParty.MainParty != null) ? MobileParty.MainParty.MapEvent : null) != null)
				}));
				return mapEvent;
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent creation failed: " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Turns a side's marker array into local parties in marker order. Markers that cannot be
		/// resolved and duplicates are skipped with a log line, never returned as null. Only the
		/// "siege-defender" label adds a ShellGuard check, so that filter applies to siege
		/// attachment, not to shadow events. A null marker array gives an empty list.
		/// </summary>
		private static List<PartyBase> ResolveSideParties(string[] markers, string sideLabel, PartyBase clientMain, PartyBase hostStandIn, PartyBase hideoutSettlementStandIn)
		{
			if (markers == null)
			{
				return new List<PartyBase>();
			}
			List<PartyBase> list = new List<PartyBase>();
			for (int index = 0; index < markers.Length; index++)
			{
				string marker = markers[index];
				PartyBase partyBase = null;
				string source = "?";
				// The hideout marker needs the hideout settlement party; without it the entry is
				// skipped.
				if (marker == "<BT:HIDEOUT>")
				{
					if (hideoutSettlementStandIn == null)
					{
						DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] {0}[{1}]: hideout settlement marker but settlement not resolved, skipping", sideLabel, index));
						continue;
					}
					partyBase = hideoutSettlementStandIn;
					source = "hideout-settlement";
				}
				else if (marker == PartyStandInMarkers.Client)
				{
					partyBase = clientMain;
					source = "client-main";
				}
				else if (marker == "<BT:HOST>")
				{
					// The host marker maps to the local ghost party found by FindHostStandInParty;
					// without one the entry is skipped.
					if (hostStandIn == null)
					{
						DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] {0}[{1}]: host stand-in marker but no local ghost-representing-host found, skipping", sideLabel, index));
						continue;
					}
					partyBase = hostStandIn;
					source = "host-ghost";
				}
				else
				{
					ulong syncId;
					WorldPartyKind kind;
					string fallbackId;
					// World-party markers are looked up in the registry by sync id and kind. The
					// fallback StringId is searched only when the registry gives no party and a
					// fallback id exists. The source label records which path succeeded.
					if (PartyStandInMarkers.TryParseWorldParty(marker, out syncId, out kind, out fallbackId))
					{
						MobileParty worldParty = WorldPartyRegistry.FindRegisteredParty(syncId, kind);
						if (((worldParty != null) ? worldParty.Party : null) == null && !string.IsNullOrEmpty(fallbackId))
						{
							worldParty = Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && candidate.StringId == fallbackId);
							if (((worldParty != null) ? worldParty.Party : null) != null)
							{
								source = "worldparty-fallback-stringid";
							}
						}
						else
						{
							source = "worldparty-sync";
						}
						if (((worldParty != null) ? worldParty.Party : null) == null)
						{
							DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] {0}[{1}]: world party syncId={2} kind={3} ", new object[] { sideLabel, index, syncId, kind }) + "fallback='" + fallbackId + "' not found locally, skipping");
							continue;
						}
						partyBase = worldParty.Party;
					}
					else
					{
						// Any other marker is treated as a plain MobileParty StringId.
						MobileParty mobileParty = Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && candidate.StringId == marker);
						if (((mobileParty != null) ? mobileParty.Party : null) == null)
						{
							DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] {0}[{1}]: party '{2}' not found locally, skipping", sideLabel, index, marker));
							continue;
						}
						partyBase = mobileParty.Party;
						source = "stringid-lookup";
					}
				}
				if (list.Contains(partyBase))
				{
					DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] {0}[{1}]: resolved party (source={2}) already added, skipping duplicate", sideLabel, index, source));
				}
				else
				{
					if (string.Equals(sideLabel, "siege-defender", StringComparison.Ordinal))
					{
						string problem;
						// The guard checks the party together with its current settlement. A
						// reported problem drops this party from the siege defender list.
						if (ShellGuard.FindPartyProblem(partyBase, partyBase.MobileParty?.CurrentSettlement, out problem))
						{
							DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE SIEGE GUARD] {0}[{1}]: unsafe defender resolved ", sideLabel, index) + "id='" + marker + "' source=" + source + " reason=" + problem + " party=" + ShellGuard.DescribeParty(partyBase.MobileParty));
							continue;
						}
					}
					list.Add(partyBase);
					DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] {0}[{1}]: resolved id='{2}' source={3} party='{4}'", new object[]
					{
						sideLabel,
						index,
						marker,
						source,
						partyBase.MobileParty?.StringId ?? "?"
					}));
				}
			}
			return list;
		}

		internal static void ApplyPartyCompositionManifest(SceneIdentityPacket packet, string context)
		{
			PartyBase clientMain = MobileParty.MainParty?.Party;
			PartyBase hostStandIn = ClientSiegeSync.FindHostStandInParty();
			PartyBase hideoutSettlementStandIn = null;
			if (packet.MissionKind == 2)
			{
				string settlementId = string.IsNullOrEmpty(packet.SettlementId) ? packet.HideoutSettlementId : packet.SettlementId;
				hideoutSettlementStandIn = string.IsNullOrWhiteSpace(settlementId) ? null : Settlement.Find(settlementId)?.Party;
			}
			ClientSiegeSync.ApplyCompositionManifest(packet, context, clientMain, hostStandIn, hideoutSettlementStandIn);
		}

		/// <summary>
		/// Logs both sides' manifests for telemetry, then rewrites the rosters of local parties
		/// from the host's BattlePartyRef snapshots. The summary line is written only when at least
		/// one side carried snapshots.
		/// </summary>
		internal static void ApplyCompositionManifest(SceneIdentityPacket packet, string context, PartyBase clientStandIn, PartyBase hostStandIn, PartyBase hideoutSettlementStandIn)
		{
			AgentTelemetry.LogPartyManifest("CLIENT", packet.BattleId, context, "attacker", packet.AttackerPartyStringIds, packet.AttackerPartyRefs);
			AgentTelemetry.LogPartyManifest("CLIENT", packet.BattleId, context, "defender", packet.DefenderPartyStringIds, packet.DefenderPartyRefs);
			int attackerApplied = ClientSiegeSync.ApplySideManifest(packet.BattleId, packet.AttackerPartyStringIds, packet.AttackerPartyRefs, "attacker", context, clientStandIn, hostStandIn, hideoutSettlementStandIn);
			int defenderApplied = ClientSiegeSync.ApplySideManifest(packet.BattleId, packet.DefenderPartyStringIds, packet.DefenderPartyRefs, "defender", context, clientStandIn, hostStandIn, hideoutSettlementStandIn);
			int attackerRefs = (packet.AttackerPartyRefs != null) ? packet.AttackerPartyRefs.Length : 0;
			int defenderRefs = (packet.DefenderPartyRefs != null) ? packet.DefenderPartyRefs.Length : 0;
			if (attackerRefs > 0 || defenderRefs > 0)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE COMPOSITION] Applied host manifest battleId=" + packet.BattleId + " " + string.Format("context={0} attackerApplied={1}/{2} ", context, attackerApplied, attackerRefs) + string.Format("defenderApplied={0}/{1}", defenderApplied, defenderRefs));
			}
		}

		/// <summary>
		/// Applies one side's snapshots, pairing markers and refs by index up to the shorter
		/// length, and returns how many rosters were rewritten. For example, 3 markers and 2 refs
		/// process indexes 0 and 1 and log a length mismatch. No refs means nothing to apply.
		/// </summary>
		private static int ApplySideManifest(string battleId, string[] markers, BattlePartyRef[] refs, string sideLabel, string context, PartyBase clientStandIn, PartyBase hostStandIn, PartyBase hideoutSettlementStandIn)
		{
			if (markers == null)
			{
				markers = Array.Empty<string>();
			}
			if (refs == null)
			{
				refs = Array.Empty<BattlePartyRef>();
			}
			if (refs.Length == 0)
			{
				return 0;
			}
			int count = Math.Min(markers.Length, refs.Length);
			if (markers.Length != refs.Length)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE COMPOSITION] Manifest length mismatch battleId=" + battleId + " " + string.Format("side={0} markers={1} refs={2}", sideLabel, markers.Length, refs.Length));
			}
			int applied = 0;
			for (int index = 0; index < count; index++)
			{
				string marker = markers[index] ?? "";
				BattlePartyRef partyRef = refs[index];
				// An empty marker falls back to the snapshot's own PartyId, so a ref can still
				// find its party by StringId.
				if (string.IsNullOrEmpty(marker) && !string.IsNullOrEmpty(partyRef.PartyId))
				{
					marker = partyRef.PartyId;
				}
				string source;
				MobileParty mobileParty = ClientSiegeSync.ResolveMarkerParty(marker, clientStandIn, hostStandIn, hideoutSettlementStandIn, out source)?.MobileParty;
				if (((mobileParty != null) ? mobileParty.MemberRoster : null) == null)
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE COMPOSITION] Skip roster apply battleId=" + battleId + " " + string.Format("context={0} side={1}[{2}] marker={3} ", new object[] { context, sideLabel, index, ClientSiegeSync.DescribeMarker(marker) }) + "source=" + source + " reason=no-mobile-roster");
				}
				else
				{
					string failReason;
					if (ClientSiegeSync.ApplyRosterSnapshot(mobileParty, partyRef, battleId, sideLabel, index, marker, context, out failReason))
					{
						applied++;
					}
					else
					{
						DiagnosticLog2.WriteLine("[CLIENT SPNATIVE COMPOSITION] Roster apply failed battleId=" + battleId + " " + string.Format("context={0} side={1}[{2}] party={3} ", new object[]
						{
							context,
							sideLabel,
							index,
							mobileParty.StringId ?? "none"
						}) + "marker=" + ClientSiegeSync.DescribeMarker(marker) + " reason=" + failReason);
					}
				}
			}
			return applied;
		}

		/// <summary>
		/// Resolves one marker the same way ResolveSideParties does, but returns null instead of
		/// skipping and does no duplicate or guard checks. The out source names the path taken, or
		/// whether a world-party or StringId lookup found nothing.
		/// </summary>
		private static PartyBase ResolveMarkerParty(string marker, PartyBase clientStandIn, PartyBase hostStandIn, PartyBase hideoutSettlementStandIn, out string source)
		{
			if (marker == "<BT:HIDEOUT>")
			{
				source = "hideout-settlement";
				return hideoutSettlementStandIn;
			}
			if (marker == PartyStandInMarkers.Client)
			{
				source = "client-main";
				return clientStandIn;
			}
			if (marker == "<BT:HOST>")
			{
				source = "host-ghost";
				return hostStandIn;
			}
			ulong syncId;
			WorldPartyKind kind;
			string fallbackId;
			if (PartyStandInMarkers.TryParseWorldParty(marker, out syncId, out kind, out fallbackId))
			{
				// The registry result wins; the fallback StringId search runs only if the registry
				// returns null and a fallback id is present.
				MobileParty worldParty = WorldPartyRegistry.FindRegisteredParty(syncId, kind) ?? (string.IsNullOrEmpty(fallbackId) ? null : Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && candidate.StringId == fallbackId));
				source = (worldParty != null) ? "worldparty-sync" : "worldparty-missing";
				return worldParty?.Party;
			}
			MobileParty mobileParty = string.IsNullOrEmpty(marker) ? null : Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && candidate.StringId == marker);
			if (mobileParty != null)
			{
				source = "stringid-lookup";
				return mobileParty.Party;
			}
			source = "stringid-missing";
			return null;
		}

		/// <summary>
		/// Rewrites a party's roster from one host snapshot. The snapshot needs at least one troop
		/// type, with count and wounded arrays at least as long as the type array; for example, 3
		/// types with 2 counts is rejected as malformed. The before and after totals are logged for
		/// comparison with the host's counts and hash.
		/// </summary>
		private static bool ApplyRosterSnapshot(MobileParty party, BattlePartyRef snapshot, string battleId, string sideLabel, int index, string marker, string context, out string reason)
		{
			reason = "ok";
			string[] troopTypeIds = snapshot.TroopTypeIds ?? Array.Empty<string>();
			int[] troopCounts = snapshot.TroopCounts ?? Array.Empty<int>();
			int[] troopWounded = snapshot.TroopWounded ?? Array.Empty<int>();
			if (troopTypeIds.Length == 0)
			{
				reason = "empty-roster-snapshot";
				return false;
			}
			if (troopCounts.Length < troopTypeIds.Length || troopWounded.Length < troopTypeIds.Length)
			{
				reason = string.Format("malformed-snapshot types={0} counts={1} wounded={2}", troopTypeIds.Length, troopCounts.Length, troopWounded.Length);
				return false;
			}
			int totalBefore = party.MemberRoster.TotalManCount;
			int woundedBefore = party.MemberRoster.TotalWounded;
			bool isMain = party == MobileParty.MainParty || party.IsMainParty;
			bool isGhost = !string.IsNullOrEmpty(party.StringId) && CoopSession.GhostPartyIds.Contains(party.StringId);
			bool preserveHeroes = marker == "<BT:HOST>" || marker == PartyStandInMarkers.Client || isMain || isGhost;
			try
			{
				// When heroes are kept, no leader id is passed, so the restore cannot replace the
				// local leader of a player-controlled party.
				PartyRosters.RestoreRosterCounts(party, troopTypeIds, troopCounts, troopWounded, preserveHeroes ? null : snapshot.LeaderHeroId, preserveHeroes);
				if (!preserveHeroes)
				{
					PartyRosters.RestoreLeader(party, snapshot.LeaderHeroId, "[CLIENT SPNATIVE COMPOSITION]");
				}
				// The party visual is flagged dirty after its roster has changed.
				party.Party?.SetVisualAsDirty();
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE COMPOSITION] Applied roster battleId=",
					battleId,
					" ",
					string.Format("context={0} side={1}[{2}] marker={3} ", new object[] { context, sideLabel, index, ClientSiegeSync.DescribeMarker(marker) }),
					string.Format("party={0} isMain={1} isGhost={2} ", party.StringId ?? "none", isMain ? 1 : 0, isGhost ? 1 : 0),
					string.Format("preserveHeroes={0} ", preserveHeroes ? 1 : 0),
					string.Format("before={0}/{1} after={2}/{3} ", new object[]
					{
						totalBefore,
						woundedBefore,
						party.MemberRoster.TotalManCount,
						party.MemberRoster.TotalWounded
					}),
					string.Format("host={0}/{1} healthy={2} hash={3}", new object[]
					{
						snapshot.MemberCount,
						snapshot.WoundedCount,
						snapshot.HealthyCount,
						snapshot.TroopRosterHash ?? ""
					})
				}));
				AgentTelemetry.LogPartyRoster("CLIENT", battleId, context + ":after-apply", sideLabel, index, marker, party, "sourceHostHash=" + snapshot.TroopRosterHash);
				return true;
			}
			catch (Exception ex)
			{
				reason = ex.GetType().Name + ": " + ex.GetBaseException().Message;
			}
			return false;
		}

		private static string DescribeMarker(string marker)
		{
			if (marker == PartyStandInMarkers.Client)
			{
				return "<CLIENT-MAIN>";
			}
			if (marker == "<BT:HOST>")
			{
				return "<HOST-MAIN>";
			}
			if (!(marker == "<BT:HIDEOUT>"))
			{
				return marker ?? "";
			}
			return "<HIDEOUT-SETTLEMENT>";
		}

		/// <summary>
		/// Returns the packet's settlement only if it exists and is a village, so raid events are
		/// never built around a town or castle.
		/// </summary>
		private static Settlement FindVillageSettlement(SceneIdentityPacket packet)
		{
			Settlement settlement = string.IsNullOrWhiteSpace(packet.SettlementId) ? null : Settlement.Find(packet.SettlementId);
			if (settlement != null && settlement.IsVillage)
			{
				return settlement;
			}
			return null;
		}

		/// <summary>
		/// Returns the first id in CoopSession.GhostPartyIds that matches a live mobile party with
		/// a PartyBase. The order of GhostPartyIds therefore decides which party stands in for the
		/// host.
		/// </summary>
		private static PartyBase FindHostStandInParty()
		{
			foreach (string ghostId in CoopSession.GhostPartyIds)
			{
				MobileParty mobileParty = Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty party) => party != null && party.StringId == ghostId);
				if (((mobileParty != null) ? mobileParty.Party : null) != null)
				{
					return mobileParty.Party;
				}
			}
			return null;
		}

		/// <summary>
		/// Clears any leftover PlayerEncounter, player MapEvent or main-party map event side before
		/// a shadow event is built. Each of the three steps runs in its own try, so one failure
		/// does not stop the others. Returns true only if all three are gone afterwards, and
		/// returns true at once if none existed.
		/// </summary>
		private static bool ClearStaleEncounter(string battleId)
		{
			bool hasEncounter = PlayerEncounter.Current != null;
			bool hasPlayerMapEvent = MapEvent.PlayerMapEvent != null;
			bool hasMainMapEvent = ((MobileParty.MainParty != null) ? MobileParty.MainParty.MapEvent : null) != null;
			if (!hasEncounter && !hasPlayerMapEvent && !hasMainMapEvent)
			{
				return true;
			}
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Clearing stale encounter before shadow battleId=" + battleId + " " + ClientSiegeSync.DescribeEncounterState("before"));
			try
			{
				// Finishing the encounter comes first. The player map event is then finalized only
				// if it survived that and is not yet finalized.
				if (PlayerEncounter.Current != null)
				{
					PlayerEncounter.Finish(false);
				}
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] PlayerEncounter.Finish failed before shadow battleId=" + battleId + ": " + ex.GetType().Name + ": " + ex.Message);
			}
			try
			{
				MapEvent mapEvent = MapEvent.PlayerMapEvent;
				if (mapEvent != null && !mapEvent.IsFinalized)
				{
					mapEvent.FinalizeEvent();
				}
			}
			catch (Exception ex2)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] PlayerMapEvent finalize failed before shadow battleId=" + battleId + ": " + ex2.GetType().Name + ": " + ex2.Message);
			}
			try
			{
				// The main party's MapEventSide is cleared last, to detach it from an event that
				// neither step above removed.
				PartyBase party = MobileParty.MainParty?.Party;
				if (((party != null) ? party.MapEventSide : null) != null)
				{
					party.MapEventSide = null;
				}
			}
			catch (Exception ex3)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] MainParty MapEventSide clear failed before shadow battleId=" + battleId + ": " + ex3.GetType().Name + ": " + ex3.Message);
			}
			bool survived = PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null || ((MobileParty.MainParty != null) ? MobileParty.MainParty.MapEvent : null) != null;
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				"[CLIENT SPNATIVE] Stale encounter clear result battleId=",
				battleId,
				" ",
				string.Format("cleared={0} {1}", !survived, ClientSiegeSync.DescribeEncounterState("after"))
			}));
			if (survived)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent rejected: stale encounter survived cleanup battleId=" + battleId);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds a one-line snapshot of encounter and player map event state for logs, using
		/// "none" for each missing piece.
		/// </summary>
		private static string DescribeEncounterState(string phase)
		{
			PlayerEncounter current = PlayerEncounter.Current;
			MapEvent battle = PlayerEncounter.Battle;
			MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
			MapEvent mainMapEvent = (MobileParty.MainParty != null) ? MobileParty.MainParty.MapEvent : null;
			return string.Concat(new string[]
			{
				"phase=",
				phase,
				" encounter=",
				(current != null) ? "active" : "none",
				" battle=",
				(battle != null) ? battle.StringId : "none",
				" playerSide=",
				(current != null) ? current.PlayerSide.ToString() : "none",
				" winningSide=",
				(battle != null) ? battle.WinningSide.ToString() : "none",
				" hasWinner=",
				(battle != null) ? battle.HasWinner.ToString() : "none",
				" state=",
				(battle != null) ? battle.BattleState.ToString() : "none",
				" playerMapEvent=",
				(playerMapEvent != null) ? playerMapEvent.StringId : "none",
				" mainPartyMapEvent=",
				(mainMapEvent != null) ? mainMapEvent.StringId : "none"
			});
		}

		/// <summary>
		/// Writes a verbose snapshot of siege and encounter state at a named stage, only when
		/// verbose logging is on. Exceptions are logged and never reach the caller, so diagnostics
		/// cannot interrupt preparation.
		/// </summary>
		internal static void LogSiegeDiagnostics(string stage, SceneIdentityPacket packet, Settlement settlement, MapEvent mapEvent, BattleSideEnum side)
		{
			if (!DiagnosticLog2.IsVerboseEnabled())
			{
				return;
			}
			try
			{
				MobileParty mainParty = MobileParty.MainParty;
				PartyBase mainPartyBase = PartyBase.MainParty;
				MapEvent playerBattle = PlayerEncounter.Battle;
				MapEvent playerMapEvent = MapEvent.PlayerMapEvent;
				MapEvent mainMapEvent = mainParty?.MapEvent;
				MapEvent settlementMapEvent = settlement?.Party?.MapEvent;
				MapEvent siegeLeaderMapEvent = settlement?.SiegeEvent?.BesiegerCamp?.LeaderParty?.MapEvent;
				// The effective event is the first non-null of the given event, the encounter
				// battle, the main party's event, the player map event, the settlement's event and
				// the siege leader's event. Its sides are described in full.
				MapEvent effective = mapEvent ?? playerBattle ?? mainMapEvent ?? playerMapEvent ?? settlementMapEvent ?? siegeLeaderMapEvent;
				// A missing main party or roster is logged as -1, to keep it apart from a real
				// count of 0.
				string mainRoster = string.Format("mainRoster={0}/{1}", mainParty?.MemberRoster?.TotalManCount ?? -1, mainParty?.MemberRoster?.TotalWounded ?? -1);
				string mainCamp = mainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
				string localSiege = settlement?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none";
				string playerSiege = PlayerSiege.BesiegedSettlement?.StringId ?? "none";
				string playerSiegeSide = (PlayerSiege.PlayerSiegeEvent != null) ? PlayerSiege.PlayerSide.ToString() : "none";
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE SIEGE VERBOSE] stage=",
					stage,
					" battleId=",
					packet.BattleId,
					" packetSettlement=",
					packet.SettlementId,
					" settlement=",
					settlement?.StringId ?? "none",
					" ",
					string.Format("clientSide={0} packetScene={1} wallLevel={2} ", side, packet.SceneName ?? "", packet.SceneUpgradeLevel),
					"currentMenu=",
					Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none",
					" mainParty=",
					mainParty?.StringId ?? "none",
					" mainSide=",
					(mainPartyBase != null) ? mainPartyBase.Side.ToString() : "none",
					" ",
					mainRoster,
					" mainMapEvent=",
					ClientSiegeSync.DescribeMapEventShort(mainMapEvent),
					" ",
					string.Format("mainCamp={0} playerEncounter={1} ", mainCamp, (PlayerEncounter.Current != null) ? 1 : 0),
					"playerSide=",
					PlayerEncounter.Current?.PlayerSide.ToString() ?? "none",
					" playerBattle=",
					ClientSiegeSync.DescribeMapEventShort(playerBattle),
					" playerMapEvent=",
					ClientSiegeSync.DescribeMapEventShort(playerMapEvent),
					" settlementMapEvent=",
					ClientSiegeSync.DescribeMapEventShort(settlementMapEvent),
					" siegeLeaderMapEvent=",
					ClientSiegeSync.DescribeMapEventShort(siegeLeaderMapEvent),
					" localSiegeEvent=",
					localSiege,
					" playerSiege=",
					playerSiege,
					"/",
					playerSiegeSide,
					" effective=",
					ClientSiegeSync.DescribeMapEvent(effective, side),
					" attacker=",
					ClientSiegeSync.DescribeMapEventSide(effective, BattleSideEnum.Attacker),
					" defender=",
					ClientSiegeSync.DescribeMapEventSide(effective, BattleSideEnum.Defender)
				}));
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE SIEGE VERBOSE] stage=",
					stage,
					" battleId=",
					packet.BattleId,
					" diagnostic-failed ",
					ex.GetType().Name,
					": ",
					ex.Message
				}));
			}
		}

		/// <summary>
		/// Short event label: id (or "(blank)"), event type, a siege assault flag of 1 or 0, and
		/// battle state.
		/// </summary>
		private static string DescribeMapEventShort(MapEvent mapEvent)
		{
			if (mapEvent == null)
			{
				return "none";
			}
			string id = string.IsNullOrWhiteSpace(mapEvent.StringId) ? "(blank)" : mapEvent.StringId;
			return string.Format("{0}/{1}/siege={2}/state={3}", new object[]
			{
				id,
				mapEvent.EventType,
				mapEvent.IsSiegeAssault ? 1 : 0,
				mapEvent.BattleState
			});
		}

		/// <summary>
		/// Longer event label that adds the finalized flag, the event's player side, the expected
		/// side, the settlement and both leader parties.
		/// </summary>
		private static string DescribeMapEvent(MapEvent mapEvent, BattleSideEnum expectedSide)
		{
			if (mapEvent == null)
			{
				return "none";
			}
			string id = string.IsNullOrWhiteSpace(mapEvent.StringId) ? "(blank)" : mapEvent.StringId;
			return string.Format("id={0};type={1};siege={2};", id, mapEvent.EventType, mapEvent.IsSiegeAssault ? 1 : 0) + string.Format("finalized={0};playerSide={1};", mapEvent.IsFinalized ? 1 : 0, mapEvent.PlayerSide) + string.Format("expectedSide={0};settlement={1};", expectedSide, ((mapEvent.MapEventSettlement != null) ? mapEvent.MapEventSettlement.StringId : null) ?? "none") + "attackerLeader=" + ClientSiegeSync.DescribePartyBase(mapEvent.GetLeaderParty(BattleSideEnum.Attacker)) + ";defenderLeader=" + ClientSiegeSync.DescribePartyBase(mapEvent.GetLeaderParty(BattleSideEnum.Defender));
		}

		/// <summary>
		/// Describes one side: party count, troop count, healthy regulars plus heroes, whether the
		/// main party is present, and up to 8 parties, with "|..." added when there are more.
		/// Errors are returned as text rather than thrown.
		/// </summary>
		private static string DescribeMapEventSide(MapEvent mapEvent, BattleSideEnum side)
		{
			if (mapEvent == null)
			{
				return string.Format("{0}:none", side);
			}
			string result;
			try
			{
				MapEventSide mapEventSide = mapEvent.GetMapEventSide(side);
				if (mapEventSide == null)
				{
					result = string.Format("{0}:none", side);
				}
				else
				{
					string partyList = string.Join("|", Enumerable.Select<MapEventParty, string>(Enumerable.Take<MapEventParty>(mapEventSide.Parties, 8), (MapEventParty p) => ClientSiegeSync.DescribePartyBase(p?.Party)));
					if (mapEventSide.Parties.Count > 8)
					{
						partyList += "|...";
					}
					bool hasMain = Enumerable.Any<MapEventParty>(mapEventSide.Parties, (MapEventParty p) => p?.Party == PartyBase.MainParty);
					result = string.Format("{0}:parties={1};troops={2};", side, mapEventSide.Parties.Count, mapEventSide.TroopCount) + string.Format("healthy={0}+{1};", mapEventSide.GetTotalHealthyTroopCountOfSide(), mapEventSide.GetTotalHealthyHeroCountOfSide()) + string.Format("hasMain={0};list=[{1}]", hasMain ? 1 : 0, partyList);
				}
			}
			catch (Exception ex)
			{
				result = string.Format("{0}:error={1}:{2}", side, ex.GetType().Name, ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Labels a party with the mobile party's data when it has one, otherwise the PartyBase's
		/// name, faction and roster. The men and wounded counts are -1 when no roster exists.
		/// </summary>
		private static string DescribePartyBase(PartyBase party)
		{
			if (party == null)
			{
				return "none";
			}
			MobileParty mobileParty = party.MobileParty;
			string name = mobileParty?.StringId ?? party.Name?.ToString() ?? "none";
			string faction = mobileParty?.MapFaction?.StringId ?? party.MapFaction?.StringId ?? "none";
			int men = mobileParty?.MemberRoster?.TotalManCount ?? ((party.MemberRoster != null) ? party.MemberRoster.TotalManCount : (-1));
			int wounded = mobileParty?.MemberRoster?.TotalWounded ?? ((party.MemberRoster != null) ? party.MemberRoster.TotalWounded : (-1));
			return string.Format("{0}:{1}:f={2}:men={3}/{4}", new object[] { name, party.Side, faction, men, wounded });
		}

		/// <summary>
		/// Checks a freshly built shadow event before a mission is opened. The main party must be
		/// bound to it on the client's side. For MissionKind 4 the event must be a raid at the
		/// packet's settlement. The client's side must contain the main party and have troops, with
		/// at least one healthy regular or hero.
		/// </summary>
		private static bool ValidateShadowMapEvent(MapEvent mapEvent, SceneIdentityPacket packet, out string reason)
		{
			reason = "";
			BattleSideEnum clientSide = ClientSiegeSync.GetClientSide(packet);
			PartyBase mainParty = MobileParty.MainParty?.Party;
			if (mainParty == null)
			{
				reason = "MainParty missing";
				return false;
			}
			// The factory is expected to have attached the main party, which makes
			// MainParty.MapEvent point at this event.
			if (MobileParty.MainParty?.MapEvent != mapEvent)
			{
				reason = "MainParty.MapEvent does not point at shadow event";
				return false;
			}
			if (mainParty.Side != clientSide)
			{
				reason = string.Format("MainParty side mismatch actual={0} expected={1}", mainParty.Side, clientSide);
				return false;
			}
			if (packet.MissionKind == 4)
			{
				if (!mapEvent.IsRaid)
				{
					reason = string.Format("village shadow is not raid event type={0}", mapEvent.EventType);
					return false;
				}
				string settlementId = ((mapEvent.MapEventSettlement != null) ? mapEvent.MapEventSettlement.StringId : null) ?? "";
				if (!string.Equals(settlementId, packet.SettlementId ?? "", StringComparison.Ordinal))
				{
					reason = "village settlement mismatch actual=" + settlementId + " expected=" + packet.SettlementId;
					return false;
				}
			}
			MapEventSide mapEventSide = mapEvent.GetMapEventSide(clientSide);
			// Membership is checked by PartyBase identity, so only the actual main party counts,
			// not a copy of its troops.
			bool hasMain = Enumerable.Any<MapEventParty>(mapEventSide.Parties, (MapEventParty p) => p.Party == mainParty);
			int mainMembers = mainParty.MobileParty?.MemberRoster?.TotalManCount ?? 0;
			int mainWounded = mainParty.MobileParty?.MemberRoster?.TotalWounded ?? 0;
			int troopCount = mapEventSide.TroopCount;
			int healthyRegulars = mapEventSide.GetTotalHealthyTroopCountOfSide();
			int healthyHeroes = mapEventSide.GetTotalHealthyHeroCountOfSide();
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				"[CLIENT SPNATIVE] Shadow MapEvent preflight side=",
				clientSide.ToString(),
				" ",
				string.Format("hasMain={0} sideParties={1} sideTroops={2} ", hasMain, mapEventSide.Parties.Count, troopCount),
				string.Format("healthyRegulars={0} healthyHeroes={1} ", healthyRegulars, healthyHeroes),
				string.Format("mainMembers={0} mainWounded={1}", mainMembers, mainWounded)
			}));
			if (!hasMain)
			{
				reason = "client side does not contain MainParty";
				return false;
			}
			// Troops that are all wounded leave nothing to deploy, so healthy regulars plus heroes
			// must be positive as well as the troop count.
			if (troopCount <= 0 || healthyRegulars + healthyHeroes <= 0)
			{
				reason = string.Format("client side has no deployable troops sideTroops={0} ", troopCount) + string.Format("healthyRegulars={0} healthyHeroes={1} ", healthyRegulars, healthyHeroes) + string.Format("mainMembers={0} mainWounded={1}", mainMembers, mainWounded);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Starts an assault against the walls and then looks up the resulting event through
		/// FindSiegeAssaultEvent. The attacker is the main party when the client attacks, otherwise
		/// a local attacker from FindLocalAttacker. Exceptions become the reason text.
		/// </summary>
		private static bool TryStartSiegeAssault(SceneIdentityPacket packet, Settlement settlement, BattleSideEnum side, out MapEvent mapEvent, out string reason)
		{
			mapEvent = null;
			reason = "";
			try
			{
				if (side == BattleSideEnum.Attacker)
				{
					StartBattleAction.ApplyStartAssaultAgainstWalls(MobileParty.MainParty, settlement);
					mapEvent = ClientSiegeSync.FindSiegeAssaultEvent(settlement);
					reason = (mapEvent == null) ? "attacker-start-produced-no-map-event" : "ok";
					return mapEvent != null;
				}
				MobileParty attacker = ClientSiegeSync.FindLocalAttacker(packet, settlement);
				if (attacker == null)
				{
					reason = "no-local-attacker";
					return false;
				}
				StartBattleAction.ApplyStartAssaultAgainstWalls(attacker, settlement);
				mapEvent = ClientSiegeSync.FindSiegeAssaultEvent(settlement);
				reason = (mapEvent == null) ? "defender-start-produced-no-map-event" : "ok";
				return mapEvent != null;
			}
			catch (Exception ex)
			{
				reason = ex.GetType().Name + ":" + ex.Message;
			}
			return false;
		}

		/// <summary>
		/// Makes PlayerEncounter and the main party point at the siege event on the client's side.
		/// An encounter that is missing, at another settlement or on another battle is finished and
		/// replaced by a fresh one. A direct bind runs whenever the party or the encounter battle
		/// still differs, and the final checks confirm both the event and the player side.
		/// </summary>
		private static bool BindMainPartyToSiege(SceneIdentityPacket packet, Settlement settlement, MapEvent mapEvent, BattleSideEnum side, out string reason)
		{
			reason = "";
			if (mapEvent == null)
			{
				reason = "map-event-missing";
				return false;
			}
			MapEvent battle = PlayerEncounter.Battle;
			// The encounter is kept only when all three conditions hold: it exists, its settlement
			// is this one, and its battle is this event.
			bool encounterMatches = PlayerEncounter.Current != null && string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlement.StringId, StringComparison.Ordinal) && battle == mapEvent;
			if (!encounterMatches)
			{
				try
				{
					if (PlayerEncounter.Current != null)
					{
						PlayerEncounter.Finish(false);
					}
				}
				catch (Exception ex)
				{
					DiagnosticLog2.WriteLine(string.Concat(new string[]
					{
						"[CLIENT SPNATIVE SIEGE] PlayerEncounter.Finish before bind failed battleId=",
						packet.BattleId,
						": ",
						ex.GetType().Name,
						": ",
						ex.Message
					}));
				}
				// Finish can fail and leave the old encounter in place; a new one is started only
				// when none remains.
				if (PlayerEncounter.Current == null)
				{
					PlayerEncounter.Start();
				}
			}
			if (MobileParty.MainParty?.MapEvent != mapEvent || PlayerEncounter.Battle != mapEvent)
			{
				if (!ClientSiegeSync.BindMainPartyDirect(mapEvent, side, out reason))
				{
					return false;
				}
			}
			if (MobileParty.MainParty?.MapEvent != mapEvent)
			{
				reason = "main-party-not-bound mainMapEvent=" + (MobileParty.MainParty?.MapEvent?.StringId ?? "none") + " target=" + (mapEvent.StringId ?? "none");
				return false;
			}
			if (PlayerEncounter.Current?.PlayerSide != side)
			{
				reason = string.Concat(new string[]
				{
					"player-side-mismatch actual=",
					PlayerEncounter.Current?.PlayerSide.ToString() ?? "none",
					" ",
					string.Format("expected={0}", side)
				});
				return false;
			}
			reason = "ok";
			return true;
		}

		/// <summary>
		/// Binds by assigning the main party to the target side and then calling
		/// PlayerEncounter.Init. Init runs after the side assignment so the encounter picks up the
		/// main party's new event. Both the event links and the player side are checked afterwards.
		/// </summary>
		private static bool BindMainPartyDirect(MapEvent mapEvent, BattleSideEnum side, out string reason)
		{
			reason = "";
			if (mapEvent == null || mapEvent.IsFinalized)
			{
				reason = "bind target map event missing/finalized";
				return false;
			}
			if (PartyBase.MainParty == null)
			{
				reason = "main PartyBase missing";
				return false;
			}
			MapEventSide mapEventSide = mapEvent.GetMapEventSide(side);
			if (mapEventSide == null)
			{
				reason = string.Format("target side missing side={0}", side);
				return false;
			}
			if (PlayerEncounter.Current == null)
			{
				PlayerEncounter.Start();
			}
			// Assigning MapEventSide adds the main party to that side of the event.
			PartyBase.MainParty.MapEventSide = mapEventSide;
			PlayerEncounter.Init();
			if (MobileParty.MainParty?.MapEvent != mapEvent || PlayerEncounter.Battle != mapEvent)
			{
				reason = string.Concat(new string[]
				{
					"direct bind failed mainMapEvent=",
					MobileParty.MainParty?.MapEvent?.StringId ?? "none",
					" playerBattle=",
					PlayerEncounter.Battle?.StringId ?? "none",
					" target=",
					mapEvent.StringId ?? "none"
				});
				return false;
			}
			if (PlayerEncounter.Current?.PlayerSide != side)
			{
				reason = string.Concat(new string[]
				{
					"direct bind side mismatch actual=",
					PlayerEncounter.Current?.PlayerSide.ToString() ?? "none",
					" ",
					string.Format("expected={0}", side)
				});
				return false;
			}
			return true;
		}

		/// <summary>
		/// Final siege check. The event must be a live siege assault at the packet's settlement,
		/// the main party must be bound to it with the expected player side, and both the client's
		/// side and the enemy side must have troops with at least one healthy member.
		/// </summary>
		private static bool ValidateSiegeMapEvent(MapEvent mapEvent, SceneIdentityPacket packet, BattleSideEnum side, out string reason)
		{
			reason = "";
			if (mapEvent == null || mapEvent.IsFinalized)
			{
				reason = "siege map event missing/finalized";
				return false;
			}
			if (mapEvent.EventType != MapEvent.BattleTypes.Siege || !mapEvent.IsSiegeAssault)
			{
				reason = string.Format("not siege assault eventType={0} isSiegeAssault={1}", mapEvent.EventType, mapEvent.IsSiegeAssault);
				return false;
			}
			if (!string.Equals(mapEvent.MapEventSettlement?.StringId, packet.SettlementId, StringComparison.Ordinal))
			{
				reason = "settlement mismatch actual=" + (mapEvent.MapEventSettlement?.StringId ?? "none") + " expected=" + packet.SettlementId;
				return false;
			}
			if (MobileParty.MainParty?.MapEvent != mapEvent)
			{
				reason = "MainParty.MapEvent does not point at siege event";
				return false;
			}
			if (mapEvent.PlayerSide != side)
			{
				reason = string.Format("MapEvent.PlayerSide mismatch actual={0} expected={1}", mapEvent.PlayerSide, side);
				return false;
			}
			MapEventSide mapEventSide = mapEvent.GetMapEventSide(side);
			bool hasMain = Enumerable.Any<MapEventParty>(mapEventSide.Parties, (MapEventParty party) => party.Party == PartyBase.MainParty);
			int troopCount = mapEventSide.TroopCount;
			int healthyRegulars = mapEventSide.GetTotalHealthyTroopCountOfSide();
			int healthyHeroes = mapEventSide.GetTotalHealthyHeroCountOfSide();
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				string.Format("[CLIENT SPNATIVE SIEGE] Siege preflight side={0} hasMain={1} ", side, hasMain),
				string.Format("sideParties={0} sideTroops={1} ", mapEventSide.Parties.Count, troopCount),
				string.Format("healthyRegulars={0} healthyHeroes={1}", healthyRegulars, healthyHeroes)
			}));
			if (!hasMain)
			{
				reason = "client side does not contain MainParty";
				return false;
			}
			if (troopCount <= 0 || healthyRegulars + healthyHeroes <= 0)
			{
				reason = "client side has no deployable troops";
				return false;
			}
			// The enemy side is checked too, because a siege with no deployable enemies gives the
			// mission nobody to fight.
			BattleSideEnum oppositeSide = side.GetOppositeSide();
			MapEventSide enemySide = mapEvent.GetMapEventSide(oppositeSide);
			int enemyTroops = (enemySide != null) ? enemySide.TroopCount : 0;
			int enemyRegulars = (enemySide != null) ? enemySide.GetTotalHealthyTroopCountOfSide() : 0;
			int enemyHeroes = (enemySide != null) ? enemySide.GetTotalHealthyHeroCountOfSide() : 0;
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				string.Format("[CLIENT SPNATIVE SIEGE] Siege enemy preflight side={0} ", oppositeSide),
				string.Format("sideParties={0} sideTroops={1} ", (enemySide != null) ? enemySide.Parties.Count : 0, enemyTroops),
				string.Format("healthyRegulars={0} healthyHeroes={1}", enemyRegulars, enemyHeroes)
			}));
			if (enemyTroops <= 0 || enemyRegulars + enemyHeroes <= 0)
			{
				reason = string.Format("enemy side has no deployable troops side={0}", oppositeSide);
				return false;
			}
			return true;
		}

		private static bool AttachPacketParties(MapEvent mapEvent, SceneIdentityPacket packet, out string reason)
		{
			reason = "ok";
			if (mapEvent == null || mapEvent.IsFinalized)
			{
				reason = "map-event-missing-or-finalized";
				return false;
			}
			PartyBase clientMain = PartyBase.MainParty;
			if (clientMain == null)
			{
				reason = "main-party-missing";
				return false;
			}
			PartyBase hostStandIn = ClientSiegeSync.FindHostStandInParty();
			List<PartyBase> attackers = ClientSiegeSync.ResolveSideParties(packet.AttackerPartyStringIds, "siege-attacker", clientMain, hostStandIn, null);
			List<PartyBase> defenders = ClientSiegeSync.ResolveSideParties(packet.DefenderPartyStringIds, "siege-defender", clientMain, hostStandIn, null);
			int attackerMarkers = (packet.AttackerPartyStringIds != null) ? packet.AttackerPartyStringIds.Length : 0;
			int defenderMarkers = (packet.DefenderPartyStringIds != null) ? packet.DefenderPartyStringIds.Length : 0;
			if (attackers == null || defenders == null)
			{
				reason = "side-party-resolution-null";
				return false;
			}
			// ResolveSideParties silently skips unresolved, duplicate or guard-rejected entries,
			// so comparing counts is how such skips become a failure here.
			if (attackers.Count != attackerMarkers || defenders.Count != defenderMarkers)
			{
				reason = string.Concat(new string[]
				{
					string.Format("side-party-resolution-mismatch attackers={0}/{1} ", attackers.Count, attackerMarkers),
					string.Format("defenders={0}/{1}", defenders.Count, defenderMarkers)
				});
				return false;
			}
			if (!ClientSiegeSync.AttachPartiesToSide(mapEvent.AttackerSide, attackers, "attacker", out reason))
			{
				return false;
			}
			if (!ClientSiegeSync.AttachPartiesToSide(mapEvent.DefenderSide, defenders, "defender", out reason))
			{
				return false;
			}
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				"[CLIENT SPNATIVE SIEGE] Attached packet parties battleId=",
				packet.BattleId,
				" ",
				string.Format("attackers={0}/{1} defenders={2}/{3} ", new object[] { attackers.Count, attackerMarkers, defenders.Count, defenderMarkers }),
				string.Format("attackerSideParties={0} ", (mapEvent.AttackerSide != null) ? mapEvent.AttackerSide.Parties.Count : 0),
				string.Format("defenderSideParties={0}", (mapEvent.DefenderSide != null) ? mapEvent.DefenderSide.Parties.Count : 0)
			}));
			return true;
		}

		/// <summary>
		/// Puts each listed party on the side unless it is already there. Stops at the first null
		/// party or failed assignment, leaving parties attached before it in place.
		/// </summary>
		private static bool AttachPartiesToSide(MapEventSide side, List<PartyBase> parties, string sideLabel, out string reason)
		{
			reason = "ok";
			if (side == null)
			{
				reason = "side-missing side=" + sideLabel;
				return false;
			}
			for (int index = 0; index < parties.Count; index++)
			{
				PartyBase party = parties[index];
				if (party == null)
				{
					reason = string.Format("party-null side={0}[{1}]", sideLabel, index);
					return false;
				}
				if (!Enumerable.Any<MapEventParty>(side.Parties, (MapEventParty p) => ((p != null) ? p.Party : null) == party))
				{
					try
					{
						party.MapEventSide = side;
						DiagnosticLog2.WriteLine(string.Concat(new string[]
						{
							string.Format("[CLIENT SPNATIVE SIEGE] Attached packet party side={0}[{1}] ", sideLabel, index),
							"party=",
							party.MobileParty?.StringId ?? party.Name?.ToString() ?? "?",
							" ",
							string.Format("targetSide={0}", side.MissionSide)
						}));
					}
					catch (Exception ex)
					{
						reason = string.Concat(new string[]
						{
							string.Format("attach-failed side={0}[{1}] ", sideLabel, index),
							"party=",
							party.MobileParty?.StringId ?? party.Name?.ToString() ?? "?",
							" ex=",
							ex.GetType().Name,
							":",
							ex.GetBaseException().Message
						});
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Finds a live siege assault for the settlement. It checks the encounter battle, the
		/// encountered battle, the main party's event, the player map event, the settlement's event
		/// and the siege leader's event in that order, then the events of the camp's involved
		/// parties. Returns null when none match.
		/// </summary>
		private static MapEvent FindSiegeAssaultEvent(Settlement settlement)
		{
			if (settlement == null)
			{
				return null;
			}
			MapEvent[] candidates = new MapEvent[]
			{
				PlayerEncounter.Battle,
				(PlayerEncounter.Current != null) ? PlayerEncounter.EncounteredBattle : null,
				MobileParty.MainParty?.MapEvent,
				MapEvent.PlayerMapEvent,
				settlement.Party?.MapEvent,
				settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.MapEvent
			};
			foreach (MapEvent candidate in candidates)
			{
				if (ClientSiegeSync.IsSiegeAssaultFor(candidate, settlement))
				{
					return candidate;
				}
			}
			BesiegerCamp besiegerCamp = settlement.SiegeEvent?.BesiegerCamp;
			if (besiegerCamp == null)
			{
				return null;
			}
			return Enumerable.FirstOrDefault<MapEvent>(Enumerable.Select<PartyBase, MapEvent>(besiegerCamp.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege), (PartyBase party) => party.MobileParty?.MapEvent), (MapEvent mapEvent) => ClientSiegeSync.IsSiegeAssaultFor(mapEvent, settlement));
		}

		/// <summary>
		/// A match must be unfinalized, of type Siege, flagged as a siege assault and tied to this
		/// settlement by ordinal StringId.
		/// </summary>
		private static bool IsSiegeAssaultFor(MapEvent mapEvent, Settlement settlement)
		{
			return mapEvent != null && !mapEvent.IsFinalized && mapEvent.EventType == MapEvent.BattleTypes.Siege && mapEvent.IsSiegeAssault && string.Equals(mapEvent.MapEventSettlement?.StringId, settlement.StringId, StringComparison.Ordinal);
		}

		/// <summary>
		/// Picks a local party to attack the settlement on the client's behalf. Packet attacker
		/// markers come first, skipping the client marker; then the besieger camp's leader; then
		/// any camp party involved in siege events. Each candidate must pass IsUsableAttacker.
		/// </summary>
		private static MobileParty FindLocalAttacker(SceneIdentityPacket packet, Settlement settlement)
		{
			PartyBase hostStandIn = ClientSiegeSync.FindHostStandInParty();
			if (packet.AttackerPartyStringIds != null)
			{
				foreach (string marker in packet.AttackerPartyStringIds)
				{
					if (!string.IsNullOrEmpty(marker) && !(marker == PartyStandInMarkers.Client))
					{
						MobileParty candidateParty = null;
						if (marker == "<BT:HOST>")
						{
							candidateParty = hostStandIn?.MobileParty;
						}
						else
						{
							ulong syncId;
							WorldPartyKind kind;
							string fallbackId;
							if (PartyStandInMarkers.TryParseWorldParty(marker, out syncId, out kind, out fallbackId))
							{
								candidateParty = WorldPartyRegistry.FindRegisteredParty(syncId, kind) ?? Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && candidate.StringId == fallbackId);
							}
							else
							{
								candidateParty = Enumerable.FirstOrDefault<MobileParty>(MobileParty.All, (MobileParty candidate) => candidate != null && candidate.StringId == marker);
							}
						}
						if (ClientSiegeSync.IsUsableAttacker(candidateParty, settlement))
						{
							return candidateParty;
						}
					}
				}
			}
			MobileParty leaderParty = settlement.SiegeEvent?.BesiegerCamp?.LeaderParty;
			if (ClientSiegeSync.IsUsableAttacker(leaderParty, settlement))
			{
				return leaderParty;
			}
			BesiegerCamp besiegerCamp = settlement.SiegeEvent?.BesiegerCamp;
			if (besiegerCamp == null)
			{
				return null;
			}
			return Enumerable.FirstOrDefault<MobileParty>(Enumerable.Select<PartyBase, MobileParty>(besiegerCamp.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege), (PartyBase party) => party.MobileParty), (MobileParty party) => ClientSiegeSync.IsUsableAttacker(party, settlement));
		}

		/// <summary>
		/// Moves a party into the settlement, leaving any other settlement first. Does nothing if
		/// the party is already there or either argument is null.
		/// </summary>
		private static void EnterDefendedSettlement(MobileParty party, Settlement settlement, string battleId)
		{
			if (party == null || settlement == null)
			{
				return;
			}
			if (party.CurrentSettlement == settlement)
			{
				return;
			}
			if (party.CurrentSettlement != null)
			{
				LeaveSettlementAction.ApplyForParty(party);
			}
			EnterSettlementAction.ApplyForParty(party, settlement);
			DiagnosticLog2.WriteLine(string.Concat(new string[]
			{
				"[CLIENT SPNATIVE SIEGE] Entered defended settlement for siege join battleId=",
				battleId,
				" settlement=",
				settlement.StringId,
				" currentSettlement=",
				((party.CurrentSettlement != null) ? party.CurrentSettlement.StringId : null) ?? "none"
			}));
		}

		/// <summary>
		/// A usable attacker is active, has a PartyBase, is not the main party, and is at war with
		/// the settlement's faction whenever both factions are known.
		/// </summary>
		private static bool IsUsableAttacker(MobileParty party, Settlement settlement)
		{
			if (party == null || !party.IsActive || party.Party == null)
			{
				return false;
			}
			if (party == MobileParty.MainParty || party.IsMainParty)
			{
				return false;
			}
			IFaction partyFaction = party.MapFaction;
			if (partyFaction != null)
			{
				IFaction settlementFaction = settlement?.MapFaction;
				if (settlementFaction != null && !partyFaction.IsAtWarWith(settlementFaction))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Attaches list entries from index 1 onward, because the leader at index 0 was already
		/// attached by the event factory. A failed assignment is logged and the loop continues.
		/// </summary>
		private static void AssignExtraParties(MapEventSide side, List<PartyBase> parties)
		{
			if (side == null)
			{
				return;
			}
			if (parties == null)
			{
				return;
			}
			for (int index = 1; index < parties.Count; index++)
			{
				try
				{
					parties[index].MapEventSide = side;
				}
				catch (Exception ex)
				{
					DiagnosticLog2.WriteLine(string.Format("[CLIENT SPNATIVE] MapEventSide assign failed for '{0}' on {1}: ", parties[index].MobileParty?.StringId ?? "?", side.MissionSide) + ex.GetType().Name + ": " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Moves a party to index 0, or inserts it there if it is absent. For example, [A, B, C]
		/// with C gives [C, A, B], and [A, B] with D gives [D, A, B].
		/// </summary>
		private static void MoveToFront(List<PartyBase> parties, PartyBase party)
		{
			int position = parties.IndexOf(party);
			if (position == 0)
			{
				return;
			}
			if (position > 0)
			{
				parties.RemoveAt(position);
			}
			parties.Insert(0, party);
		}

		/// <summary>
		/// The host's side comes from HostIsAttacker; an allied client shares it, and any other
		/// client takes the opposite side.
		/// </summary>
		private static BattleSideEnum GetClientSide(SceneIdentityPacket packet)
		{
			BattleSideEnum hostSide = packet.HostIsAttacker ? BattleSideEnum.Attacker : BattleSideEnum.Defender;
			if (!packet.ClientIsHostAlly)
			{
				return hostSide.GetOppositeSide();
			}
			return hostSide;
		}

		/// <summary>
		/// Finalizes an event and logs the outcome; exceptions are logged rather than rethrown, and
		/// null is ignored.
		/// </summary>
		public static void FinalizeShadowEvent(MapEvent mapEvent)
		{
			if (mapEvent == null)
			{
				return;
			}
			try
			{
				mapEvent.FinalizeEvent();
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent finalized: id=" + mapEvent.StringId);
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent finalize failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Undoes local siege state on a client. It returns early when no siege was recorded and
		/// the main party is in neither a siege assault nor a player siege. Each step runs in its
		/// own try. A light cleanup (fullCleanup false) only finalizes the main party's event and
		/// detaches its side; a full cleanup also ends PlayerSiege, the besieger camp, the
		/// settlement stay and the encounter, then the recorded SiegeEvent.
		/// </summary>
		public static void CleanupLocalSiege(string reason, bool finalizeMapEvent = true, bool fullCleanup = true)
		{
			if (!CoopSession.IsClient)
			{
				return;
			}
			MobileParty mainParty = MobileParty.MainParty;
			if (string.IsNullOrEmpty(ClientSiegeSync.localSiegeSettlementId))
			{
				bool inSiegeAssault = mainParty?.MapEvent?.IsSiegeAssault ?? false;
				if (!inSiegeAssault && PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement == null)
				{
					return;
				}
			}
			try
			{
				MapEvent mapEvent = mainParty?.MapEvent;
				// The main party's event is finalized only when requested and not already
				// finalized; RunDeferredCleanup passes false here.
				if (finalizeMapEvent && mapEvent != null && !mapEvent.IsFinalized)
				{
					ClientSiegeSync.FinalizeShadowEvent(mapEvent);
				}
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup map event failed reason=" + reason + ": " + ex.Message);
			}
			try
			{
				if (mainParty?.Party?.MapEventSide != null)
				{
					mainParty.Party.MapEventSide = null;
				}
			}
			catch (Exception ex2)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup MapEventSide failed reason=" + reason + ": " + ex2.Message);
			}
			if (!fullCleanup)
			{
				DiagnosticLog2.WriteLine(string.Concat(new string[]
				{
					"[CLIENT SPNATIVE SIEGE] Light cleanup detached local siege state ",
					string.Format("reason={0} finalizeMapEvent={1}", reason, finalizeMapEvent)
				}));
				return;
			}
			try
			{
				if (PlayerSiege.PlayerSiegeEvent != null)
				{
					PlayerSiege.FinalizePlayerSiege();
				}
			}
			catch (Exception ex3)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup PlayerSiege failed reason=" + reason + ": " + ex3.Message);
			}
			try
			{
				if (mainParty?.BesiegerCamp != null)
				{
					DiagnosticLog2.WriteLine(string.Concat(new string[]
					{
						"[CLIENT SPNATIVE SIEGE] Cleanup clearing BesiegerCamp reason=",
						reason,
						" settlement=",
						mainParty.BesiegerCamp.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"
					}));
					mainParty.BesiegerCamp = null;
				}
			}
			catch (Exception ex4)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup BesiegerCamp failed reason=" + reason + ": " + ex4.Message);
			}
			try
			{
				if (mainParty?.CurrentSettlement != null)
				{
					string settlementId = mainParty.CurrentSettlement.StringId ?? "";
					LeaveSettlementAction.ApplyForParty(mainParty);
					DiagnosticLog2.WriteLine(string.Concat(new string[]
					{
						"[CLIENT SPNATIVE SIEGE] Cleanup left current settlement reason=",
						reason,
						" settlement=",
						settlementId
					}));
				}
			}
			catch (Exception ex5)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup leave settlement failed reason=" + reason + ": " + ex5.Message);
				// If leaving the settlement throws, CurrentSettlement is cleared directly so the
				// party is not left inside.
				try
				{
					if (mainParty?.CurrentSettlement != null)
					{
						mainParty.CurrentSettlement = null;
					}
				}
				catch (Exception ex6)
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup direct settlement clear failed reason=" + reason + ": " + ex6.Message);
				}
			}
			try
			{
				if (PlayerEncounter.Current != null)
				{
					PlayerEncounter.Finish(false);
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup finished PlayerEncounter reason=" + reason);
				}
			}
			catch (Exception ex7)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup PlayerEncounter.Finish failed reason=" + reason + ": " + ex7.Message);
			}
			// The session's battle id is preferred, falling back to the recorded one. A mismatch
			// with the recorded id makes FinalizeLocalSiegeEvent leave the SiegeEvent alone.
			ClientSiegeSync.FinalizeLocalSiegeEvent(CoopSession.SpNativeBattleId ?? ClientSiegeSync.localSiegeBattleId, reason);
		}

		/// <summary>
		/// Records a cleanup reason for later. Only the first reason is kept until
		/// RunDeferredCleanup consumes it.
		/// </summary>
		public static void QueueDeferredCleanup(string reason)
		{
			if (!CoopSession.IsClient)
			{
				return;
			}
			if (string.IsNullOrEmpty(ClientSiegeSync.deferredCleanupReason))
			{
				ClientSiegeSync.deferredCleanupReason = reason;
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Deferred live-siege cleanup queued reason=" + reason);
			}
		}

		/// <summary>
		/// Runs a queued cleanup once no mission or player encounter is active. The reason is
		/// cleared before the merged-wait check, so a cleanup skipped for an active wait is dropped
		/// rather than retried. The cleanup keeps the map event unfinalized but otherwise runs in
		/// full.
		/// </summary>
		public static void RunDeferredCleanup()
		{
			if (!CoopSession.IsClient || string.IsNullOrEmpty(ClientSiegeSync.deferredCleanupReason))
			{
				return;
			}
			if (TaleWorlds.MountAndBlade.Mission.Current != null || PlayerEncounter.Current != null)
			{
				return;
			}
			string reason = ClientSiegeSync.deferredCleanupReason;
			ClientSiegeSync.deferredCleanupReason = "";
			if (SiegeSyncBehavior.Instance?.IsClientMergedSiegeWaiting(null) ?? false)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Deferred live-siege cleanup skipped reason=" + reason + " mergedWaitActive=1");
				return;
			}
			ClientSiegeSync.CleanupLocalSiege("deferred:" + reason, false, true);
		}

		/// <summary>
		/// Finalizes the SiegeEvent that EnsureLocalSiegeEvent created, and nothing else. It does
		/// nothing if no settlement was recorded, or if both battle ids are non-empty and differ.
		/// The camp is finalized before the settlement, and the recorded ids are cleared in
		/// finally, even when finalizing throws.
		/// </summary>
		private static void FinalizeLocalSiegeEvent(string battleId, string reason)
		{
			if (string.IsNullOrEmpty(ClientSiegeSync.localSiegeSettlementId))
			{
				return;
			}
			if (!string.IsNullOrEmpty(ClientSiegeSync.localSiegeBattleId) && !string.IsNullOrEmpty(battleId) && !string.Equals(ClientSiegeSync.localSiegeBattleId, battleId, StringComparison.Ordinal))
			{
				return;
			}
			Settlement settlement = Settlement.Find(ClientSiegeSync.localSiegeSettlementId);
			SiegeEvent siegeEvent = settlement?.SiegeEvent;
			try
			{
				siegeEvent?.BesiegerCamp?.FinalizeSiegeEvent();
				settlement?.FinalizeSiegeEvent();
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup finalized local SiegeEvent battleId=" + ClientSiegeSync.localSiegeBattleId + " settlement=" + ClientSiegeSync.localSiegeSettlementId + " reason=" + reason);
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Cleanup local SiegeEvent failed battleId=" + ClientSiegeSync.localSiegeBattleId + " settlement=" + ClientSiegeSync.localSiegeSettlementId + " reason=" + reason + ": " + ex.Message);
			}
			finally
			{
				ClientSiegeSync.localSiegeBattleId = "";
				ClientSiegeSync.localSiegeSettlementId = "";
			}
		}

		/// <summary>
		/// Battle id under which this class created a local SiegeEvent; empty when none is
		/// recorded.
		/// </summary>
		private static string localSiegeBattleId = "";

		/// <summary>
		/// Settlement of the SiegeEvent this class created. Its emptiness is the check that turns
		/// siege finalization and early cleanup exits on or off.
		/// </summary>
		private static string localSiegeSettlementId = "";

		/// <summary>
		/// Pending cleanup reason set by QueueDeferredCleanup and consumed by RunDeferredCleanup;
		/// empty means nothing is queued.
		/// </summary>
		private static string deferredCleanupReason = "";
	}
}
