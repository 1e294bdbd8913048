/*
 * Opens the client's local copy of a battle mission from a host scene packet, choosing the opener
 * by the packet's mission kind. Lord's-hall and siege kinds prepare a siege MapEvent and open
 * through SceneIdentityBuilder. Other kinds first pass a merged-siege wait check, then build a
 * shadow MapEvent and open a hideout, village or field mission. When preparation fails, the code
 * logs, broadcasts a battle abort for the packet's battle id and restores campaign state, so the
 * client does not run a battle the host has no match for. The test helpers act only in test mode
 * or when a one-shot E2E flag is consumed.
 */
namespace TestCommands;

using System;
using System.Collections.Generic;
using BannerlordTogether;
using BannerlordTogether.Network;
using BannerlordTogether.Patches;
using BannerlordTogether.SpNativeBattle;
using BannerlordTogether.Testing;
using Diagnostics;
using SandBox.View.Map;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

/// <summary>
/// Holds no state of its own; the hideout pick and selection live in HideoutCoopMenuBehavior and
/// HideoutCoopSelectionRegistry.
/// </summary>
internal static class ClientMissionOpener
{
	/// <summary>
	/// Each early return leaves no mission open, and only after the abort and restore calls have
	/// run. The merged-siege check does its own abort and restore before returning false.
	/// </summary>
	public static void OpenClientMission(SceneIdentityPacket packet)
	{
		SpNativeMissionKind missionKind = (SpNativeMissionKind)packet.MissionKind;
		// In the keep path, the party composition manifest is applied before the defender check,
		// so the check sees the synced parties.
		if (missionKind == SpNativeMissionKind.SiegeLordsHall)
		{
			MapEvent keepMapEvent = ClientSiegeSync.PrepareSiegeMapEvent(packet);
			if (keepMapEvent == null)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE KEEP] Siege MapEvent not prepared - cannot open lord's hall mission");
				SpNativeBattleBehavior.BroadcastBattleAbort(packet.BattleId, "client keep MapEvent preparation failed");
				SpNativeBattleBehavior.RestoreCampaignState("client keep MapEvent preparation failed");
				return;
			}
			ClientSiegeSync.ApplyPartyCompositionManifest(packet, "client keep");
			if (!ClientSiegeSync.EnsureDefenderPresence(packet, keepMapEvent, out var reason))
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE KEEP] Defender preflight failed - cannot open lord's hall mission battleId=" + packet.BattleId + " reason=" + reason);
				SpNativeBattleBehavior.BroadcastBattleAbort(packet.BattleId, "client keep defender preflight failed: " + reason);
				// The keep path does more cleanup than the other failures: it tears down the local
				// siege and records an E2E marker before restoring campaign state.
				ClientSiegeSync.CleanupLocalSiege("client keep defender preflight failed battleId=" + packet.BattleId + ": " + reason, true, true);
				SpNativeBattleBehavior.MarkE2EClientKeepDefenderPreflightCleanup("battleId=" + packet.BattleId + ": " + reason);
				SpNativeBattleBehavior.RestoreCampaignState("client keep defender preflight failed: " + reason);
				// Runs last so the test fixture checks the state left after all cleanup steps.
				ReportKeepPreflightCleanup();
				return;
			}
			// The owned-roster baseline is taken after the manifest and defender checks but before
			// the mission opens, so it records the roster the mission starts with.
			SpNativeBattleClientMissionBehavior.CapturePendingOwnedRosterBaseline("client keep before OpenMission");
			SceneIdentityBuilder.OpenLordsHallMission(packet, "client");
			return;
		}
		if (missionKind == SpNativeMissionKind.SiegeWithDeployment)
		{
			MapEvent siegeMapEvent = ClientSiegeSync.PrepareSiegeMapEvent(packet);
			if (siegeMapEvent == null)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE SIEGE] Siege MapEvent not prepared - cannot open siege mission");
				SpNativeBattleBehavior.BroadcastBattleAbort(packet.BattleId, "client siege MapEvent preparation failed");
				SpNativeBattleBehavior.RestoreCampaignState("client siege MapEvent preparation failed");
				return;
			}
			ClientSiegeSync.ApplyPartyCompositionManifest(packet, "client siege");
			// An empty SettlementId gives a null settlement, which is only passed to the
			// diagnostics logs.
			Settlement settlement = (string.IsNullOrEmpty(packet.SettlementId) ? null : Settlement.Find(packet.SettlementId));
			ClientSiegeSync.LogSiegeDiagnostics("after-composition-before-open", packet, settlement, siegeMapEvent, BattleSideEnum.Attacker);
			SpNativeBattleClientMissionBehavior.CapturePendingOwnedRosterBaseline("client siege before OpenMission");
			// The two diagnostics logs around this call show the map state before and after the
			// optional E2E mutation.
			ApplyTestBadMapState(packet);
			ClientSiegeSync.LogSiegeDiagnostics("immediately-before-open-siege-mission", packet, settlement, siegeMapEvent, BattleSideEnum.Attacker);
			SceneIdentityBuilder.OpenSiegeMission(packet, "client");
			return;
		}
		if (missionKind == SpNativeMissionKind.Hideout)
		{
			// Resets the scene-observed latch before any failure path can run, so a stale latch
			// from an earlier hideout cannot stay set. It is set again only after a hideout
			// mission actually opens.
			SpNativeBattleBehavior.ResetClientHideoutSceneObserved();
		}
		// A false result means the check has already aborted and restored state, so this only
		// returns.
		if (!PrepareMergedSiegeFieldInterruption(packet, missionKind))
		{
			return;
		}
		MapEvent shadowMapEvent = ClientSiegeSync.CreateShadowMapEvent(packet);
		if (shadowMapEvent == null)
		{
			// As in the siege branches, this failure broadcasts an abort and restores state.
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE] Shadow MapEvent not built — cannot open mission");
			SpNativeBattleBehavior.BroadcastBattleAbort(packet.BattleId, "client shadow MapEvent creation failed");
			SpNativeBattleBehavior.RestoreCampaignState("client shadow MapEvent creation failed");
			return;
		}
		SpNativeBattleClientMissionBehavior.CapturePendingOwnedRosterBaseline("client shadow before OpenMission");
		if (missionKind == SpNativeMissionKind.Hideout)
		{
			// Null when the packet carries no usable selection; the fallback is applied further
			// down.
			FlattenedTroopRoster advertisedTroops = BuildSelectedHideoutRoster(packet);
			// Cleared every time so a selection from a previous hideout never carries over, even
			// when the packet has no troop ids.
			HideoutCoopSelectionRegistry.Clear();
			if (packet.HideoutTroopCharacterIds != null && packet.HideoutTroopCharacterIds.Length != 0)
			{
				Dictionary<CharacterObject, int> selectedTroops = new Dictionary<CharacterObject, int>();
				bool includesPlayerOrGhost = false;
				for (int i = 0; i < packet.HideoutTroopCharacterIds.Length; i++)
				{
					CharacterObject character = MBObjectManager.Instance?.GetObject<CharacterObject>(packet.HideoutTroopCharacterIds[i] ?? "");
					// A counts array shorter than the ids gives count 0, and that entry is
					// skipped.
					int count = ((packet.HideoutTroopCounts != null && i < packet.HideoutTroopCounts.Length) ? packet.HideoutTroopCounts[i] : 0);
					if ((object)character == null || count <= 0)
					{
						continue;
					}
					// The player and the remote ghost are recorded only as a flag, never as troop
					// counts.
					if (((BasicCharacterObject)character).IsPlayerCharacter || IsRemoteGhostCharacter(character))
					{
						includesPlayerOrGhost = true;
						continue;
					}
					// Duplicate ids are summed: ids [a, a, b] with counts [2, 3, 1] give a=5, b=1.
					selectedTroops.TryGetValue(character, out var existingCount);
					selectedTroops[character] = existingCount + count;
				}
				Dictionary<CharacterObject, int> clientOwnHideoutPick = HideoutCoopMenuBehavior.ClientOwnHideoutPick;
				// A non-empty own pick, or one that includes the player, makes this client the
				// side that splits the selection.
				if (clientOwnHideoutPick != null && (clientOwnHideoutPick.Count > 0 || HideoutCoopMenuBehavior.ClientOwnHideoutPickIncludesPlayer))
				{
					if (selectedTroops.Count > 0 | includesPlayerOrGhost)
					{
						Dictionary<CharacterObject, int> ownPick = new Dictionary<CharacterObject, int>(clientOwnHideoutPick);
						Dictionary<CharacterObject, int> remainingTroops = new Dictionary<CharacterObject, int>(selectedTroops);
						// Subtracts the own pick from the packet selection to get the rest. With
						// selected a=5 and own a=2, remaining a=3. With own a=5 or more, a is
						// removed. An own-pick entry that was never selected gives a negative
						// remainder, and Remove does nothing.
						foreach (KeyValuePair<CharacterObject, int> item in ownPick)
						{
							remainingTroops.TryGetValue(item.Key, out var selectedCount);
							int remainder = selectedCount - item.Value;
							if (remainder > 0)
							{
								remainingTroops[item.Key] = remainder;
							}
							else
							{
								remainingTroops.Remove(item.Key);
							}
						}
						HideoutCoopSelectionRegistry.SetForHost(ownPick, HideoutCoopMenuBehavior.ClientOwnHideoutPickIncludesPlayer, remainingTroops, includesPlayerOrGhost);
					}
				}
				else if (selectedTroops.Count > 0 | includesPlayerOrGhost)
				{
					// Without an own pick, the whole packet selection is stored as the client's
					// side.
					HideoutCoopSelectionRegistry.SetForClient(selectedTroops, includesPlayerOrGhost);
				}
			}
			try
			{
				// Used only when the packet selection gave no roster. If the build throws,
				// advertisedTroops stays null and is still passed to the opener.
				advertisedTroops = advertisedTroops ?? SceneIdentityBuilder.BuildMergedHideoutRoster(shadowMapEvent);
			}
			catch (Exception ex)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE HIDEOUT] merged-roster build failed, using MainParty default: " + ex.Message);
			}
			Mission mission = null;
			bool openedAmbush = false;
			if (packet.HideoutIsAmbush)
			{
				// The ambush path prefers SettlementId and falls back to HideoutSettlementId.
				string settlementId = (!string.IsNullOrEmpty(packet.SettlementId) ? packet.SettlementId : packet.HideoutSettlementId);
				Settlement hideoutSettlement = Settlement.Find(settlementId);
				Location location = hideoutSettlement?.LocationComplex?.GetLocationWithId("hideout_center");
				// An existing LocationEncounter is left untouched; one is created only when the
				// settlement was found and none exists.
				if (hideoutSettlement != null && PlayerEncounter.LocationEncounter == null)
				{
					PlayerEncounter.LocationEncounter = new HideoutEncounter(hideoutSettlement);
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE HIDEOUT] created LocationEncounter for settlement='" + hideoutSettlement.StringId + "'");
				}
				// A missing hideout_center location leaves openedAmbush false, so the assault
				// opener below runs instead.
				if (location == null)
				{
					DiagnosticLog2.WriteLine("[CLIENT SPNATIVE HIDEOUT] ambush fallback to assault: missing hideout_center Location for settlement='" + settlementId + "'");
				}
				else
				{
					try
					{
						mission = CampaignMission.OpenHideoutAmbushMission(packet.SceneName, advertisedTroops, location) as Mission;
						openedAmbush = true;
					}
					catch (Exception ex2)
					{
						string exceptionText = ex2.GetBaseException().ToString();
						DiagnosticLog2.WriteLine("[CLIENT SPNATIVE HIDEOUT] OpenHideoutAmbushMission THREW; ABORTING (cannot diverge to assault while host runs ambush). settlement='" + settlementId + "' scene='" + packet.SceneName + "' exception=" + exceptionText);
						// Any failure to show the message is swallowed so the abort and restore
						// below still run.
						try
						{
							InformationManager.DisplayMessage(new InformationMessage("[BT] Sneak-in failed to open; aborting battle: " + ex2.GetBaseException().Message, new Color(1f, 0.4f, 0.4f)));
						}
						catch
						{
						}
						SpNativeBattleBehavior.BroadcastBattleAbort(packet.BattleId, "client ambush opener threw");
						SpNativeBattleBehavior.RestoreCampaignState("client ambush opener threw");
						return;
					}
				}
			}
			if (!openedAmbush)
			{
				mission = CampaignMission.OpenHideoutBattleMission(packet.SceneName, advertisedTroops, false) as Mission;
			}
			AtmosphereSync.ApplySceneWeather(packet, "client-hideout", mission);
			// The latch is set for both ambush and assault, and only after the opener has
			// returned.
			SpNativeBattleBehavior.MarkClientHideoutSceneObserved(packet.SceneName);
			DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE HIDEOUT] opened hideout mission scene='{packet.SceneName}' isAmbush={packet.HideoutIsAmbush} (scene-parity latch set)");
		}
		else if (missionKind == SpNativeMissionKind.VillageBattle)
		{
			SceneIdentityBuilder.OpenVillageMission(packet, "client");
		}
		else
		{
			// Any kind not matched above, including the default one, opens as a field battle with
			// an initializer built from the packet.
			Mission fieldMission = CampaignMission.OpenBattleMission(AtmosphereSync.CreateInitializerRecord(packet)) as Mission;
			AtmosphereSync.ApplySceneWeather(packet, "client-field", fieldMission);
		}
	}

	/// <summary>
	/// Gates field battles that arrive while the client is waiting in a merged siege. It returns
	/// true at once for any non-default kind, or when no merged-siege wait is active. In that state
	/// it requires, in order: interrupt metadata, an accepted source event type, a settlement id,
	/// client participation, the default wait mode and a successful suspend of the attacker wait.
	/// The first check to fail aborts, restores and returns false.
	/// </summary>
	private static bool PrepareMergedSiegeFieldInterruption(SceneIdentityPacket packet, SpNativeMissionKind kind)
	{
		if (kind != default(SpNativeMissionKind))
		{
			return true;
		}
		SiegeSyncBehavior instance = SiegeSyncBehavior.Instance;
		// A null SiegeSyncBehavior instance counts as not waiting, so the battle proceeds.
		if (instance?.IsClientMergedSiegeWaiting() != true)
		{
			return true;
		}
		// Null ids become empty strings so the log and abort messages never hold null.
		string battleId = packet.BattleId ?? "";
		string settlementId = packet.MergedSiegeInterruptionSettlementId ?? "";
		if (!packet.IsMergedSiegeInterruption)
		{
			string missingMetadataReason = "client merged-siege wait received field battle without interrupt metadata";
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Rejecting field mission battleId=" + battleId + " " + $"sourceEvent={(MapEvent.BattleTypes)packet.SourceMapEventType} reason={missingMetadataReason}");
			SpNativeBattleBehavior.BroadcastBattleAbort(battleId, missingMetadataReason);
			SpNativeBattleBehavior.RestoreCampaignState(missingMetadataReason);
			return false;
		}
		MapEvent.BattleTypes sourceMapEventType = (MapEvent.BattleTypes)packet.SourceMapEventType;
		if (!SiegeSyncBehavior.IsMergedSiegeFieldInterruptionSource(sourceMapEventType))
		{
			string unexpectedSourceReason = $"unexpected source event {sourceMapEventType}";
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Rejecting field mission battleId=" + battleId + " settlement=" + settlementId + " reason=" + unexpectedSourceReason);
			SpNativeBattleBehavior.BroadcastBattleAbort(battleId, unexpectedSourceReason);
			SpNativeBattleBehavior.RestoreCampaignState(unexpectedSourceReason);
			return false;
		}
		if (string.IsNullOrWhiteSpace(settlementId))
		{
			string missingSettlementReason = "missing merged-siege interruption settlement";
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Rejecting field mission battleId=" + battleId + " reason=" + missingSettlementReason);
			SpNativeBattleBehavior.BroadcastBattleAbort(battleId, missingSettlementReason);
			SpNativeBattleBehavior.RestoreCampaignState(missingSettlementReason);
			return false;
		}
		if (!packet.MergedSiegeInterruptionClientParticipates)
		{
			string notParticipantReason = "client not marked participant settlement=" + settlementId;
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Rejecting field mission battleId=" + battleId + " reason=" + notParticipantReason);
			SpNativeBattleBehavior.BroadcastBattleAbort(battleId, notParticipantReason);
			SpNativeBattleBehavior.RestoreCampaignState(notParticipantReason);
			return false;
		}
		// Only the wait mode's default value is accepted; any other mode is rejected here before
		// the suspend is tried.
		if (instance.GetClientMergedSiegeWaitingMode() != default)
		{
			string unsupportedModeReason = $"unsupported wait mode {instance.GetClientMergedSiegeWaitingMode()}";
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Rejecting field mission battleId=" + battleId + " settlement=" + settlementId + " reason=" + unsupportedModeReason);
			SpNativeBattleBehavior.BroadcastBattleAbort(battleId, unsupportedModeReason);
			SpNativeBattleBehavior.RestoreCampaignState(unsupportedModeReason);
			return false;
		}
		// The suspend is tried last, after all metadata checks pass, so a rejected packet never
		// changes the wait state.
		if (!instance.TrySuspendClientMergedAttackerWaitForSpNativeFieldInterruption(settlementId, battleId, packet.SourceMapEventType, out var reason))
		{
			string suspendFailedReason = "failed to suspend merged attacker wait: " + reason;
			DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Rejecting field mission battleId=" + battleId + " settlement=" + settlementId + " reason=" + suspendFailedReason);
			SpNativeBattleBehavior.BroadcastBattleAbort(battleId, suspendFailedReason);
			SpNativeBattleBehavior.RestoreCampaignState(suspendFailedReason);
			return false;
		}
		DiagnosticLog2.WriteLine("[CLIENT SPNATIVE MERGED-SIEGE INTERRUPT] Prepared field handoff battleId=" + battleId + " " + $"settlement={settlementId} sourceEvent={sourceMapEventType}");
		return true;
	}

	/// <summary>
	/// Only runs in test mode. It verifies the keep-defender cleanup and sends the result to the
	/// host when a client exists. It always writes the log line either way.
	/// </summary>
	private static void ReportKeepPreflightCleanup()
	{
		if (!CoopSession.IsTestMode)
		{
			return;
		}
		OperationStatus result = BattleJoinStateFixture.VerifyKeepDefenderCleanup();
		// A fixture IntValue of 1 means pass, which is why ExpectedValue is "1".
		bool passed = result.IntValue == 1;
		CoopClient client = CoopSession.Client;
		if (client != null)
		{
			TestReportPacket testReportPacket = default(TestReportPacket);
			testReportPacket.TestId = "SpNativeLiveSiegeKeepPreflightCleanup_ClientStateClearAfterPreflightAbort";
			testReportPacket.Passed = passed;
			testReportPacket.Phase = "client-keep-preflight";
			testReportPacket.ExpectedValue = "1";
			testReportPacket.ObservedValue = result.ObservedValue ?? "";
			testReportPacket.FailReason = (passed ? "" : (result.FailureReason ?? "client keep preflight cleanup marker/state missing"));
			client.SendTestReport(testReportPacket);
		}
		DiagnosticLog2.WriteLine("[BT TEST] SpNativeLiveSiegeKeepPreflightCleanup_ClientStateClearAfterPreflightAbort: immediate keep preflight cleanup report " + $"passed={(passed ? 1 : 0)} observed={result.ObservedValue ?? ""}");
	}

	/// <summary>
	/// When the one-shot E2E flag is consumed, clears the main party's MapEventSide just before the
	/// siege mission opens. It logs the main MapEvent, the side presence as 1 or 0, and the player
	/// MapEvent before and after the change.
	/// </summary>
	private static void ApplyTestBadMapState(SceneIdentityPacket packet)
	{
		if (!SpNativeBattleBehavior.TryConsumeE2ENextSiegeMissionOpenBadMapState(out var detail))
		{
			return;
		}
		string beforeState = "mainMapEvent=" + (MobileParty.MainParty?.MapEvent?.StringId ?? "none") + ";" + $"mapEventSide={((MobileParty.MainParty?.Party?.MapEventSide != null) ? 1 : 0)};" + "playerMapEvent=" + ((MapEvent.PlayerMapEvent)?.StringId ?? "none");
		if (MobileParty.MainParty?.Party != null)
		{
			MobileParty.MainParty.Party.MapEventSide = null;
		}
		DiagnosticLog2.WriteLine("[BT TEST] Applied bad siege mission-open map state battleId=" + packet.BattleId + " detail=" + detail + ";before=" + beforeState + ";afterMainMapEvent=" + (MobileParty.MainParty?.MapEvent?.StringId ?? "none") + ";" + $"afterMapEventSide={((MobileParty.MainParty?.Party?.MapEventSide != null) ? 1 : 0)}");
	}

	/// <summary>
	/// Turns the packet's parallel id and count arrays into a roster. Blank ids, non-positive
	/// counts and unknown characters are skipped. The local player is added with count 1 and the
	/// remote ghost is added once when either is absent. The result is null only when the arrays
	/// are null or empty, or when nothing, player and ghost included, was added. For example, ids
	/// [x] with counts [0] plus a resolvable player give a roster of just the player, total 1.
	/// </summary>
	private static FlattenedTroopRoster BuildSelectedHideoutRoster(SceneIdentityPacket packet)
	{
		if (packet.HideoutTroopCharacterIds == null || packet.HideoutTroopCounts == null || packet.HideoutTroopCharacterIds.Length == 0)
		{
			return null;
		}
		FlattenedTroopRoster flattenedTroopRoster = new FlattenedTroopRoster(packet.HideoutTroopCharacterIds.Length);
		int total = 0;
		bool hasLocalPlayer = false;
		bool hasRemoteGhost = false;
		for (int i = 0; i < packet.HideoutTroopCharacterIds.Length; i++)
		{
			string characterId = packet.HideoutTroopCharacterIds[i] ?? "";
			int count = ((i < packet.HideoutTroopCounts.Length) ? packet.HideoutTroopCounts[i] : 0);
			if (string.IsNullOrWhiteSpace(characterId) || count <= 0)
			{
				continue;
			}
			CharacterObject character = MBObjectManager.Instance?.GetObject<CharacterObject>(characterId);
			if ((object)character == null)
			{
				DiagnosticLog2.WriteLine("[CLIENT SPNATIVE HIDEOUT] selected roster skipped missing character='" + characterId + "'");
				continue;
			}
			flattenedTroopRoster.Add(character, count);
			if (((BasicCharacterObject)character).IsPlayerCharacter)
			{
				hasLocalPlayer = true;
			}
			if (IsRemoteGhostCharacter(character))
			{
				hasRemoteGhost = true;
			}
			total += count;
		}
		CharacterObject playerCharacter = CharacterObject.PlayerCharacter;
		// The player is appended even when the selection held no troops, so a hideout roster
		// always includes the local hero when one exists.
		if ((object)playerCharacter != null && !hasLocalPlayer)
		{
			flattenedTroopRoster.Add(playerCharacter, 1);
			hasLocalPlayer = true;
			total++;
		}
		CharacterObject ghostCharacter = HideoutCoopMenuBehavior.ResolveRemoteGhostCharacter();
		if ((object)ghostCharacter != null && !hasRemoteGhost)
		{
			flattenedTroopRoster.Add(ghostCharacter);
			hasRemoteGhost = true;
			total++;
		}
		if (total <= 0)
		{
			return null;
		}
		// types counts every packet entry, skipped ones included, so it can be larger than the
		// number of entries added.
		DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE HIDEOUT] using host selected hideout roster types={packet.HideoutTroopCharacterIds.Length} " + $"total={total} localPlayer={(hasLocalPlayer ? 1 : 0)} remoteGhost={(hasRemoteGhost ? 1 : 0)}");
		return flattenedTroopRoster;
	}

	/// <summary>
	/// Matches by the character's StringId or its hero's StringId, compared ordinally. It returns
	/// false for a null character or when no ghost id is set.
	/// </summary>
	private static bool IsRemoteGhostCharacter(CharacterObject obj)
	{
		string ghostHeroStringId = CoopSession.GhostHeroStringId;
		if ((object)obj != null && !string.IsNullOrEmpty(ghostHeroStringId))
		{
			if (!string.Equals(obj.StringId, ghostHeroStringId, StringComparison.Ordinal))
			{
				return string.Equals(obj.HeroObject?.StringId, ghostHeroStringId, StringComparison.Ordinal);
			}
			return true;
		}
		return false;
	}
}
