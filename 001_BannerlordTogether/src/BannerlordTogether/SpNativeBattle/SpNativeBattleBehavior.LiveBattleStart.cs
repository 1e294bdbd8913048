/*
 * Starts host-side co-op battles: a live battle built from the current player encounter, and a
 * friendly PvP duel between the host party and the client ghost party. StartLiveBattle works
 * through the checks in order. It reads PlayerEncounter.Battle and works out whether the gameplay
 * client takes part, which may hand off to the pre-open roster gate. It then makes a battle id,
 * resets the per-battle caches keyed to it, runs siege preflight and readiness checks, builds a
 * scene identity packet, and sends it to the client or to the ready spectators. Only then does it
 * stop campaign time and open the mission. Any check that fails before the packet is sent goes
 * through AbortLiveBattleStart, which undoes the per-battle state. The duel path builds a
 * synthetic field MapEvent and takes party snapshots, and CleanupFriendlyPvpSyntheticMapEvent
 * restores those snapshots and finalizes that event. Both paths share _activeHostSceneIdentity and
 * the CoopSession battle flags.
 */
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Roster;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        // Host: called by NetworkServerBehavior when first client sends MSG_READY_FOR_GAMEPLAY
        private void StartLiveBattle()
        {
            // The one-shot resume latch is read and cleared before any early return, so a latch
            // set for this call cannot carry over into a later call. When resuming, the gate's
            // reason is kept and ends up in the roster-ensure reason string further down.
            bool resumingPreOpenRosterGate = _resumePreOpenRosterGateOnce;
            string preOpenRosterGateResumeReason = _preOpenRosterGateResumeReason ?? "";
            _resumePreOpenRosterGateOnce = false;
            _preOpenRosterGateResumeReason = "";
            // While a roster gate is pending, only a call made with the resume latch set can get
            // past it. Any other call is dropped rather than queued, and it changes no battle
            // state.
            if (!resumingPreOpenRosterGate && _pendingPreOpenRosterGate != null)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE PREOPEN ROSTER] StartLiveBattle ignored: gate pending gateId={_pendingPreOpenRosterGate.Reason}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Waiting for client battle roster...",
                    new Color(0.65f, 0.85f, 1.0f)));
                return;
            }

            // Use the current PlayerEncounter battle instead of capturing a separate
            // MapEvent at battle-detect time: by the time the client is ready, the
            // encounter can have transitioned.
            //
            // MapEvent is THE source of truth for mission setup, and we must use
            // the CURRENT one. PlayerEncounter.Battle is the source.
            MapEvent battle = PlayerEncounter.Battle;
            // Returning here happens before any battle id or cache reset, so nothing needs
            // undoing.
            if (battle == null)
            {
                DiagnosticLog2.Debug("[HOST SPNATIVE] StartLiveBattle: no active MapEvent");
                return;
            }

            DiagnosticLog2.Debug(
                $"[HOST SPNATIVE] StartLiveBattle source " +
                $"mapEvent={battle.StringId ?? "none"} type={battle.EventType} isRaid={(battle.IsRaid ? 1 : 0)} " +
                $"settlement={battle.MapEventSettlement?.StringId ?? "none"} playerSide={battle.PlayerSide} " +
                $"attackerLeader={battle.AttackerSide?.LeaderParty?.MobileParty?.StringId ?? "none"} " +
                $"defenderLeader={battle.DefenderSide?.LeaderParty?.MobileParty?.StringId ?? "none"} " +
                $"encounterSettlement={PlayerEncounter.EncounterSettlement?.StringId ?? "none"} " +
                $"mainPartyMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"} " +
                $"playerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "none"}");

            // Runs before the ready-spectator checks and the ReadySpectatorPeerIds reads below,
            // which all happen during this same start.
            CoopSession.Server?.PruneStaleSpectatorPeersForBattleStart("live-battle-start");

            // True if the client is merged into the battle, has a ghost merge pending, or is in an
            // active host merged siege; see IsGameplayClientParticipatingInCurrentBattle.
            bool clientParticipatesAsGameplayParty = IsGameplayClientParticipatingInCurrentBattle();

            // Host can still drive a village/raid fight while the client has not
            // reached a gameplay-ready state. In that host-only mode the mission
            // simply opens without a client troop controller.
            bool hostOnlyVillageWithoutClientBattle = !clientParticipatesAsGameplayParty &&
                                                      IsVillageOrRaidBattle(battle);

            // Only a battle with no gameplay client that is also not a village or raid reaches the
            // spectator policy check. A host-only village fight skips it and opens even with no
            // spectator ready.
            if (!clientParticipatesAsGameplayParty && !hostOnlyVillageWithoutClientBattle)
            {
                bool readySpectatorConnected =
                    CoopSession.Server?.HasReadySpectators == true;
                // A refusal returns before the battle id exists, so this early exit also leaves
                // nothing to clean up.
                if (!ClientGhostPolicy.AllowsLiveBattleStart(
                        clientParticipatesAsGameplayParty,
                        readySpectatorConnected))
                {
                    DiagnosticLog2.Debug(
                        "[HOST SPNATIVE] StartLiveBattle blocked: no ready spectator " +
                        "for spectator-only battle");
                    InformationManager.DisplayMessage(new InformationMessage(
                        "[Live Battle] Waiting for the spectator to finish loading.",
                        new Color(1f, 0.85f, 0.35f, 1f)));
                    return;
                }
            }

            if (clientParticipatesAsGameplayParty)
            {
                // The ghost is merged into the current MapEvent before the roster gate and the
                // roster ensure below, so both of them see the merged battle.
                BattleSyncBehavior.Instance?.EnsureGhostMergedNow(battle);

                if (!resumingPreOpenRosterGate)
                {
                    // True means the start is deferred to the gate and this call ends. False means
                    // no gate could begin, and the start goes on in a degraded mode whose reason
                    // is recorded for the logs.
                    if (TryBeginPreOpenRosterGate(battle, out string gateDeferReason))
                    {
                        return;
                    }

                    preOpenRosterGateResumeReason = "degraded-no-gate reason=" + gateDeferReason;
                    DiagnosticLog2.Debug($"[HOST SPNATIVE PREOPEN ROSTER] GateSkipped {preOpenRosterGateResumeReason}");
                }

                // The reason text reads, for example, "StartLiveBattle-before-preflight
                // degraded-no-gate reason=X" on a fresh call, or carries the resumed gate reason
                // instead.
                BattleSyncBehavior.Instance?.EnsureRemoteMainPartyRosterForSpNativeLiveBattle(
                    "StartLiveBattle-before-preflight " + preOpenRosterGateResumeReason);
            }

            // New battle id (8-hex random) per battle start.
            string battleId = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The id is stored first because the cache, snapshot and ready-gate resets right after
            // it are all keyed to this battle.
            CoopSession.SpNativeBattleId = battleId;
            ResetHostSpawnReplayCache(battleId);
            AgentSpawnBinder.ClearEntitySnapshotsForNewBattle(battleId);
            DeploymentGate.ResetReadyGate(battleId, clientParticipatesAsGameplayParty);

            // Both flags are computed from the same test: a Siege event type, or IsSiegeAssault.
            // The keep-attack check uses one name, and the generic siege and scene-kind checks use
            // the other.
            bool isLordsHallAttack = battle.EventType == MapEvent.BattleTypes.Siege ||
                                     battle.IsSiegeAssault;
            bool isSiegeAssault = isLordsHallAttack;
            if (isLordsHallAttack)
            {
                // The settlement is looked up in this order: the MapEvent's own settlement, then
                // the encounter settlement, then the current settlement. The last two are used
                // only when they are fortifications. If none is found, defender linking is
                // skipped.
                Settlement immediatePreflightSettlement = battle.MapEventSettlement;
                if (immediatePreflightSettlement == null &&
                    PlayerEncounter.EncounterSettlement?.IsFortification == true)
                {
                    immediatePreflightSettlement = PlayerEncounter.EncounterSettlement;
                }
                if (immediatePreflightSettlement == null &&
                    Settlement.CurrentSettlement?.IsFortification == true)
                {
                    immediatePreflightSettlement = Settlement.CurrentSettlement;
                }

                if (immediatePreflightSettlement != null)
                {
                    // Defenders are linked to the settlement first and then attached to the
                    // MapEvent side. This happens before the roster capture and Inspect below, so
                    // both see the battle after the attachment.
                    SiegeSyncBehavior.EnsureSettlementDefenderPartyLinks(
                        immediatePreflightSettlement,
                        "host-live-preflight");
                    SiegeSyncBehavior.AttachSettlementDefendersToMapEventSide(
                        battle,
                        immediatePreflightSettlement,
                        "host-live-preflight");
                }
            }

            // Record pre-battle rosters so restore gets the correct numbers
            CapturePreBattleRosters(battle);

            // This snapshot supplies the Side, DeployedCount, IsLocked and Notes fields that the
            // abort checks below test.
            BattleSideState readinessManifest =
                AgentSpawnBinder.Inspect(battle, battleId, "StartLiveBattle-before-OpenMission");
            // The keep-attack path applies only when the battle is a siege and the settlement is
            // under siege. It then needs TryCountLordsHallDefenders to succeed, and its out values
            // are written into the abort reason.
            bool keepAttackSyntheticOverride = isLordsHallAttack &&
                                               SceneIdentityBuilder.IsSettlementUnderSiege(battle);
            if (keepAttackSyntheticOverride &&
                !SceneIdentityBuilder.TryCountLordsHallDefenders(
                    battle,
                    out int actualDeployableTotalForStart,
                    out string actualDeployableDetailForStart))
            {
                AbortLiveBattleStart(
                    battleId,
                    "siege lord's hall has no native deployable defenders; " +
                    $"priority={actualDeployableTotalForStart} detail={actualDeployableDetailForStart}; " +
                    $"preflight={readinessManifest.Notes}",
                    "[Live Battle] Cannot start co-op keep attack: no healthy defenders remain in the keep.");
                // PlayerEncounter.Update runs after the abort only when the detail string is
                // exactly "defender-priority=0", compared ordinally. Any other failure detail just
                // returns.
                if (string.Equals(
                        actualDeployableDetailForStart,
                        "defender-priority=0",
                        StringComparison.Ordinal))
                {
                    PlayerEncounter.Update();
                }
                return;
            }

            // This generic siege check runs only outside the keep-attack path. It aborts when the
            // inspected side is Attacker and DeployedCount is zero or below, for example
            // DeployedCount=0.
            if (isSiegeAssault &&
                !keepAttackSyntheticOverride &&
                readinessManifest.Side == BattleSideEnum.Attacker &&
                readinessManifest.DeployedCount <= 0)
            {
                AbortLiveBattleStart(
                    battleId,
                    "siege MapEvent defender side has no deployable troops; preflight=" +
                    readinessManifest.Notes,
                    "[Live Battle] Cannot start co-op siege: native defender side is empty.");
                return;
            }

            // The player's side must include the ghost party. Block the open
            // until the ghost has actually joined the engagement.
            if (ClientGhostPolicy.RequiresClientParty(clientParticipatesAsGameplayParty) &&
                !readinessManifest.IsLocked)
            {
                // IsLocked false means the inspection did not confirm the client ghost on the
                // host's side. The abort clears the battle id and the ready gate set above.
                AbortLiveBattleStart(
                    battleId,
                    "host MapEvent player side did not include the client ghost party",
                    "[Live Battle] Cannot start co-op battle: client party was not attached to the host battle.");
                return;
            }

            if (!clientParticipatesAsGameplayParty)
            {
                // This only logs which spectator-style start is happening. The count is 0 when
                // there is no server.
                DiagnosticLog2.Debug(hostOnlyVillageWithoutClientBattle
                    ? $"[VILLAGE FLOW] Host-only village/raid live battle without gameplay client stand-in " +
                      $"battleId={battleId} mapEvent={battle.StringId ?? "none"} " +
                      $"settlement={battle.MapEventSettlement?.StringId ?? "none"} " +
                      $"readySpectators={CoopSession.Server?.ReadySpectatorPeerIds.Length ?? 0}"
                    : $"[HOST SPNATIVE] Starting host+spectator battle without gameplay client stand-in " +
                      $"battleId={battleId} readySpectators={CoopSession.Server?.ReadySpectatorPeerIds.Length ?? 0}");
            }

            SceneIdentityPacket packet;
            // Any exception from the build ends the start through the abort path. The user sees
            // the base exception's message, not the wrapper's.
            try
            {
                packet = SceneIdentityBuilder.BuildBattleSceneIdentity(
                    battle,
                    battleId,
                    true,
                    default(SpNativeBattleMode),
                    false);
            }
            catch (Exception ex)
            {
                AbortLiveBattleStart(
                    battleId,
                    "scene identity build failed: " + ex.GetType().Name + ": " + ex.GetBaseException().Message,
                    "[Live Battle] Cannot start co-op battle: " + ex.GetBaseException().Message);
                return;
            }

            DiagnosticLog2.Debug(
                $"[HOST SPNATIVE] SceneIdentity built battleId={battleId} " +
                $"missionKind={(SpNativeMissionKind)packet.MissionKind} scene={packet.SceneName ?? ""} " +
                $"settlement={packet.SettlementId ?? ""} sourceType={battle.EventType} isRaid={(battle.IsRaid ? 1 : 0)} " +
                BuildSceneIdentityCorrelationForLog(packet));

            // In test mode the latch is used up only by a SiegeLordsHall packet. For any other
            // kind it stays set and waits for a later lord's hall battle.
            if (CoopSession.IsTestMode && _e2eForceNextLordsHallEmptyDefenderRoster)
            {
                if (packet.MissionKind == (byte)SpNativeMissionKind.SiegeLordsHall)
                {
                    _e2eForceNextLordsHallEmptyDefenderRoster = false;
                    // Only positive counts are summed, for example [5,0,3] gives 8. A null array
                    // logs 0.
                    int previousDefenderTotal = packet.LordsHallDefenderTroopCounts?.Where(c => c > 0).Sum() ?? 0;
                    // The arrays are emptied after the build and before serialization, so the
                    // packet that is sent and opened has no lord's hall defenders.
                    packet.LordsHallDefenderTroopCharacterIds = Array.Empty<string>();
                    packet.LordsHallDefenderTroopCounts = Array.Empty<int>();
                    DiagnosticLog2.Debug(
                        $"[BT TEST] Applied empty lord's hall defender roster battleId={battleId} " +
                        $"previousDefenderTotal={previousDefenderTotal}");
                }
                else
                {
                    DiagnosticLog2.Debug(
                        $"[BT TEST] Waiting to apply empty lord's hall defender roster latch battleId={battleId} " +
                        $"missionKind={packet.MissionKind}");
                }
            }

            // This flag is only used to skip spectator-only delivery further down.
            bool isHideoutScene = packet.MissionKind == (byte)SpNativeMissionKind.Hideout;
            // A siege assault must produce one of the two siege mission kinds. Any other kind,
            // such as a field battle, aborts.
            if (isSiegeAssault &&
                packet.MissionKind != (byte)SpNativeMissionKind.SiegeWithDeployment &&
                packet.MissionKind != (byte)SpNativeMissionKind.SiegeLordsHall)
            {
                AbortLiveBattleStart(
                    battleId,
                    "siege assault did not produce a siege scene identity",
                    "[Live Battle] Cannot start co-op siege: siege mission identity was incomplete.");
                return;
            }

            // A raid, or any battle at a village settlement, must produce VillageBattle. This is
            // checked even for host-only village fights.
            if (battle.IsRaid || battle.MapEventSettlement?.IsVillage == true)
            {
                if (packet.MissionKind != (byte)SpNativeMissionKind.VillageBattle)
                {
                    AbortLiveBattleStart(
                        battleId,
                        "raid/village MapEvent did not produce a VillageBattle scene identity",
                        "[Live Battle] Cannot start co-op village battle: village scene identity was incomplete.");
                    return;
                }
            }

            // The correlation log below reports the same empty-party-id test as clientMarker. A
            // participating client without it aborts here, which is the last abort before anything
            // is sent.
            if (ClientGhostPolicy.RequiresClientParty(clientParticipatesAsGameplayParty) &&
                !EmptyPartyIdChecker.HasEmptyPartyId(packet))
            {
                AbortLiveBattleStart(
                    battleId,
                    "host scene identity did not include the client ghost/main-party marker",
                    "[Live Battle] Cannot start co-op battle: client party was not attached to the host battle.");
                return;
            }

            // The packet is serialized once, and the same bytes are used for the broadcast or for
            // each peer's send.
            byte[] sceneIdentityBytes = PacketSerializer.SerializeSpNativeBattleSceneIdentity(packet);

            var readyPeerIds = CoopSession.Server?.ReadySpectatorPeerIds ?? Array.Empty<int>();
            // Both siege kinds switch the spectator delivery to the full-sync-then-ordered send
            // path below.
            bool requireSpectatorSetupAck =
                packet.MissionKind == (byte)SpNativeMissionKind.SiegeWithDeployment ||
                packet.MissionKind == (byte)SpNativeMissionKind.SiegeLordsHall;
            // The identity is stored before any branch runs, including the hideout branch that
            // sends nothing.
            _activeHostSceneIdentity = packet;
            // There are three cases: the policy allows a broadcast to everyone; a spectator-only
            // hideout sends nothing; any other spectator-only battle is sent peer by peer to the
            // ready spectators.
            if (ClientGhostPolicy.ShouldBroadcastSceneIdentity(clientParticipatesAsGameplayParty))
            {
                CoopSession.Server?.BroadcastRawReliable(sceneIdentityBytes);

                DiagnosticLog2.Debug($"[HOST SPNATIVE] Sent SceneIdentity battleId={battleId} scene={packet.SceneName}");
            }
            else if (isHideoutScene)
            {
                DiagnosticLog2.Debug(
                    $"[HOST SPNATIVE] Skipped spectator-only hideout SceneIdentity battleId={battleId} " +
                    $"scene={packet.SceneName}: hideout spectator flow is not implemented");
            }
            else
            {
                int sentCount = 0;
                if (CoopSession.Server != null)
                {
                    foreach (int peerId in readyPeerIds)
                    {
                        bool sent;
                        if (requireSpectatorSetupAck)
                        {
                            // For sieges, the peer gets a full siege sync first and then the
                            // identity through the ordered send, and both calls bypass the battle
                            // gate.
                            SiegeSyncBehavior.Instance?.SendFullSyncToPeerBypassBattleGate(
                                peerId,
                                "pre-spnative-siege-scene:" + battleId);
                            sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                                peerId,
                                sceneIdentityBytes);
                        }
                        else
                        {
                            sent = CoopSession.Server.SendToPeerReliable(
                                peerId,
                                sceneIdentityBytes);
                        }

                        // Only sends that report success are counted. For example, three ready
                        // peers with one failed send log spectators=2.
                        if (sent)
                        {
                            sentCount++;
                        }
                    }
                }

                DiagnosticLog2.Debug(
                    $"[HOST SPNATIVE] Sent spectator-only SceneIdentity battleId={battleId} " +
                    $"scene={packet.SceneName} spectators={sentCount} " +
                    $"readySpectatorTargets={FormatPeerIdsForLog(readyPeerIds)} " +
                    $"siegeOrdered={(requireSpectatorSetupAck ? 1 : 0)} " +
                    $"{BuildSceneIdentityCorrelationForLog(packet)}");
            }

            // These flags are set only after every abort check has passed and the identity has
            // been delivered, so none of the earlier exits needs to clear them.
            CoopSession.InSpNativeBattle = true;
            CoopSession.SpNativeBattleSpectatorOnly = !clientParticipatesAsGameplayParty;

            var enterFlowLogger = new EnterFlowLogger
            {
                GameplayClientParticipating = clientParticipatesAsGameplayParty,
                BattleId = battleId,
                Scene = packet
            };
            // SafeInvoke wraps the telemetry entry log.
            TelemetryLog.SafeInvoke(enterFlowLogger.LogEnter);
            SpNativeFormProbe.LogBattleState("host-start-live-battle");

            // Campaign time is stopped before the mission opens.
            if (Campaign.Current != null)
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;

            string mainHeroId = Hero.MainHero?.StringId ?? "";
            string ghostHeroId = CoopSession.GhostHeroStringId ?? "";
            DiagnosticLog2.Debug($"[HOST SPNATIVE] Hero identity: MainHero='{mainHeroId}' GhostHero='{ghostHeroId}'");
            // An empty hero id skips the check, so two empty ids do not warn. A match only logs,
            // and the start goes on.
            if (!string.IsNullOrEmpty(mainHeroId) && mainHeroId == ghostHeroId)
            {
                DiagnosticLog2.Debug(
                    $"[HOST SPNATIVE] WARNING: ambiguous Hero StringId — host MainHero and client ghost share '{mainHeroId}'. " +
                    "ControllingPlayerId routing will mis-assign client's hero as host-controlled.");
            }

            try
            {
                // If this fails, the identity has already gone out. So the failure path broadcasts
                // a battle abort to peers and calls RestoreCampaignState rather than
                // AbortLiveBattleStart.
                SceneIdentityBuilder.DispatchOpenMission(packet);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[HOST SPNATIVE] OpenMission failed: {ex}");
                InformationManager.DisplayMessage(new InformationMessage(
                    "[Live Battle] Failed to open mission: " + ex.Message,
                    new Color(1.0f, 0.0f, 0.0f, 1f)));
                BroadcastBattleAbort(battleId, "host OpenMission: " + ex.GetType().Name);
                RestoreCampaignState("host OpenMission failure");
                return;
            }

            // The message is chosen from three texts: a gameplay client, a host-only village
            // fight, or spectators.
            InformationManager.DisplayMessage(new InformationMessage(
                clientParticipatesAsGameplayParty
                    ? $"[Live Battle] Started ({battleId}). Client should be loading the same scene."
                    : (hostOnlyVillageWithoutClientBattle
                        ? $"[Live Battle] Started ({battleId})."
                        : $"[Live Battle] Started ({battleId}). Spectators should be loading the same scene."),
                new Color(0.4f, 1.0f, 0.4f)));
        }

        /// <summary>
        /// Builds a single log line used to match host and peer logs. Null arrays count as 0, and
        /// the byte fields are cast back to their enums so names are printed.
        /// </summary>
        internal static string BuildSceneIdentityCorrelationForLog(SceneIdentityPacket packet)
        {
            int attackerIds = packet.AttackerPartyStringIds?.Length ?? 0;
            int defenderIds = packet.DefenderPartyStringIds?.Length ?? 0;
            int attackerRefs = packet.AttackerPartyRefs?.Length ?? 0;
            int defenderRefs = packet.DefenderPartyRefs?.Length ?? 0;
            // clientMarker is 1 when any attacker or defender party string id is null or empty.
            // For example, attacker ids ["p1",""] give attackerIds=2 clientMarker=1.
            bool hasEmptyPartyId =
                packet.AttackerPartyStringIds?.Any(string.IsNullOrEmpty) == true ||
                packet.DefenderPartyStringIds?.Any(string.IsNullOrEmpty) == true;

            return
                $"battleMode={(SpNativeBattleMode)packet.BattleMode} " +
                $"missionKind={(SpNativeMissionKind)packet.MissionKind} " +
                $"sourceMapEventType={(MapEvent.BattleTypes)packet.SourceMapEventType} " +
                $"settlement={packet.SettlementId} " +
                $"hostIsAttacker={(packet.HostIsAttacker ? 1 : 0)} " +
                $"clientIsHostAlly={(packet.ClientIsHostAlly ? 1 : 0)} " +
                $"noDurableOutcome={(packet.NoDurableOutcome ? 1 : 0)} " +
                $"clientMarker={(hasEmptyPartyId ? 1 : 0)} " +
                $"attackerIds={attackerIds} defenderIds={defenderIds} " +
                $"attackerRefs={attackerRefs} defenderRefs={defenderRefs} " +
                $"mergedSiege={(packet.IsMergedSiegeInterruption ? 1 : 0)} " +
                $"mergedSettlement={packet.MergedSiegeInterruptionSettlementId ?? ""} " +
                $"mergedClientParticipates={(packet.MergedSiegeInterruptionClientParticipates ? 1 : 0)}";
        }

        private static string FormatPeerIdsForLog(int[] peerIds)
        {
            // A null or empty array logs "none" rather than an empty string.
            if (peerIds == null || peerIds.Length == 0)
            {
                return "none";
            }

            // Ids are sorted ascending before joining, so [7,3,5] prints "3,5,7" no matter what
            // order the server returned.
            return string.Join(",", peerIds.OrderBy(id => id));
        }

        /// <summary>
        /// Logs a blocked village admission once per distinct context while there is no
        /// PlayerEncounter.Battle, and returns silently for non-village menus and settlements.
        /// </summary>
        private void LogVillageAdmissionNoMapEventOnce()
        {
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "";
            // The settlement is looked up in this order: the encounter settlement, then the main
            // party's current settlement, then the global current settlement.
            Settlement settlement =
                PlayerEncounter.EncounterSettlement ??
                MobileParty.MainParty?.CurrentSettlement ??
                Settlement.CurrentSettlement;
            // The context counts as village-related if the settlement is a village, the menu is
            // one of the three named ids, or the menu id starts with "village_", compared
            // ordinally.
            bool villageRelated =
                settlement?.IsVillage == true ||
                string.Equals(menuId, "join_encounter", StringComparison.Ordinal) ||
                string.Equals(menuId, "raiding_village", StringComparison.Ordinal) ||
                string.Equals(menuId, "village_hostile_action", StringComparison.Ordinal) ||
                menuId.StartsWith("village_", StringComparison.Ordinal);
            if (!villageRelated)
            {
                return;
            }

            // In the concatenation, null pieces become empty text, so a missing MapEvent still
            // gives a stable key such as "join_encounter|v1|p2||".
            string key =
                menuId + "|" +
                settlement?.StringId + "|" +
                PlayerEncounter.EncounteredMobileParty?.StringId + "|" +
                MobileParty.MainParty?.MapEvent?.StringId + "|" +
                MapEvent.PlayerMapEvent?.StringId;
            // Only the last key is remembered, so contexts A, B, A log three times, while repeated
            // A in a row logs once.
            if (string.Equals(_lastVillageAdmissionNoMapEventLogKey, key, StringComparison.Ordinal))
            {
                return;
            }

            _lastVillageAdmissionNoMapEventLogKey = key;
            DiagnosticLog2.Debug(
                "[VILLAGE ADMISSION] blocked pre-map-event live battle " +
                $"menu={ValueOrNone(menuId)} settlement={settlement?.StringId ?? "none"} " +
                $"encountered={PlayerEncounter.EncounteredMobileParty?.StringId ?? "none"} " +
                $"encounterSettlement={PlayerEncounter.EncounterSettlement?.StringId ?? "none"} " +
                $"mainMapEvent={MobileParty.MainParty?.MapEvent?.StringId ?? "none"} " +
                $"playerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "none"} " +
                "reason=PlayerEncounter.Battle-null");
        }

        private static bool IsCurrentPlayerEncounterVillageOrRaidBattle()
        {
            // Evaluated against the encounter's current battle at call time.
            return IsVillageOrRaidBattle(PlayerEncounter.Battle);
        }

        private static bool IsVillageOrRaidBattle(MapEvent battle)
        {
            // A null battle counts as not a village or raid. A raid counts even if the settlement
            // is not a village.
            return battle != null &&
                   (battle.IsRaid || battle.MapEventSettlement?.IsVillage == true);
        }

        /// <summary>
        /// Whether the co-op gameplay client participates on either side of the
        /// active host battle.
        /// </summary>
        private static bool IsGameplayClientParticipatingInCurrentBattle()
        {
            // A missing behavior instance makes its own test false instead of throwing. The siege
            // check passes null as its argument.
            return BattleSyncBehavior.Instance?.IsMergedClientParticipating == true ||
                   BattleSyncBehavior.Instance?.HasPendingGhostMerge == true ||
                   SiegeSyncBehavior.Instance?.IsHostMergedSiegeActive(null) == true;
        }

        /// <summary>
        /// Every guard returns false with a reason and changes nothing. State changes start only
        /// inside the try block, and every failure there is unwound by the synthetic event cleanup
        /// and the campaign restore.
        /// </summary>
        public bool TryStartFriendlyPvpDuel(string duelId, out string reason)
        {
            reason = "";
            if (!CoopSession.IsHost || !CoopSession.IsActive || CoopSession.State != CoopSessionState.Ready)
            {
                reason = "co-op session is not host-ready";
                return false;
            }
            if (CoopSession.BattleLinkPending || CoopSession.InSpNativeBattle)
            {
                reason = "battle flow is already active";
                return false;
            }
            if (PlayerEncounter.Current != null ||
                PlayerEncounter.Battle != null ||
                MapEvent.PlayerMapEvent != null)
            {
                reason = "encounter or map event is active";
                return false;
            }
            if (Mission.Current != null)
            {
                reason = "mission is active";
                return false;
            }

            PartyBase hostParty = PartyBase.MainParty;
            // The ghost is resolved before the host null check, but its result is only used after
            // the host party is confirmed.
            MobileParty ghostParty = ResolveFriendlyPvpGhostParty();
            if (hostParty == null || MobileParty.MainParty == null)
            {
                reason = "host party is unavailable";
                return false;
            }
            if (ghostParty?.Party == null)
            {
                reason = "client ghost party is unavailable";
                return false;
            }
            // This rejects the case where the ghost id lookup returns the host's own party, which
            // would pit the host against itself.
            if (ghostParty.Party == hostParty)
            {
                reason = "client ghost party resolved to host party";
                return false;
            }

            // A blank or whitespace duel id is replaced with eight random hex characters.
            // Otherwise the caller's id is used as the battle id.
            string battleId = string.IsNullOrWhiteSpace(duelId)
                ? Guid.NewGuid().ToString("N").Substring(0, 8)
                : duelId;
            try
            {
                // The rosters are ensured and the snapshots and training rosters captured before
                // the session flags, the time stop and the synthetic MapEvent, so they record the
                // parties as they were before the duel.
                BattleSyncBehavior.Instance?.EnsureRemoteMainPartyRosterForSpNativeLiveBattle(
                    "FriendlyPvpDuel-before-open");
                CaptureFriendlyPvpPartySnapshots(
                    "host launch",
                    MobileParty.MainParty,
                    ghostParty);
                SpNativePvpXpRewards.CaptureTrainingRosters(
                    MobileParty.MainParty,
                    ghostParty,
                    "host launch");
                CoopSession.SpNativeBattleId = battleId;
                CoopSession.FriendlyPvpDuelId = battleId;
                CoopSession.InFriendlyPvpDuel = true;
                CoopSession.InSpNativeBattle = true;
                CoopSession.SpNativeBattleSpectatorOnly = false;
                ResetHostSpawnReplayCache(battleId);
                if (Campaign.Current != null)
                {
                    Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                }

                // The synthetic event is stored in the static field so that
                // CleanupFriendlyPvpSyntheticMapEvent can finalize it later on either the failure
                // path or a later cleanup.
                FieldBattleEventComponent component =
                    FieldBattleEventComponent.CreateFieldBattleEvent(hostParty, ghostParty.Party);
                MapEvent mapEvent = component.MapEvent;
                _friendlyPvpSyntheticMapEvent = mapEvent;
                AgentSpawnBinder.ClearEntitySnapshotsForNewBattle(battleId);
                DeploymentGate.ResetReadyGate(battleId, true);
                SceneIdentityPacket packet = SceneIdentityBuilder.BuildBattleSceneIdentity(
                    mapEvent,
                    battleId,
                    false,
                    SpNativeBattleMode.FriendlyPvpDuel,
                    true);
                // The packet has not been sent yet, so this path needs no abort broadcast. Cleanup
                // restores the snapshots and finalizes the synthetic event, and then campaign
                // state is restored.
                if (!EmptyPartyIdChecker.HasEmptyPartyId(packet))
                {
                    reason = "scene identity did not include the client main-party marker";
                    CleanupFriendlyPvpSyntheticMapEvent("scene-identity-rejected");
                    RestoreCampaignState("friendly PvP scene identity rejected");
                    return false;
                }

                byte[] sceneIdentityBytes = PacketSerializer.SerializeSpNativeBattleSceneIdentity(packet);
                _activeHostSceneIdentity = packet;
                // Unlike the spectator-only live path, the duel always broadcasts to all connected
                // peers.
                CoopSession.Server?.BroadcastRawReliable(sceneIdentityBytes);
                DiagnosticLog2.Debug(
                    $"[SPNATIVE PVP] Sent friendly PvP SceneIdentity duelId={battleId} " +
                    $"scene={packet.SceneName} hostIsAttacker={packet.HostIsAttacker} " +
                    $"clientIsHostAlly={packet.ClientIsHostAlly} noDurable={packet.NoDurableOutcome} " +
                    $"hostParty={MobileParty.MainParty.StringId ?? "(host)"} " +
                    $"ghostParty={ghostParty.StringId ?? "(ghost)"}");

                SceneIdentityBuilder.OpenFriendlyPvpMission(packet);
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT] Friendly PvP duel started ({battleId}).",
                    new Color(0.4f, 1.0f, 0.4f, 1f)));
                return true;
            }
            catch (Exception ex)
            {
                // This catch covers exceptions after the broadcast as well, which is why peers are
                // sent an abort before the synthetic event and the campaign state are unwound.
                DiagnosticLog2.Debug($"[SPNATIVE PVP] Friendly PvP launch failed duelId={battleId}: {ex}");
                reason = "failed to launch mission: " + ex.GetType().Name;
                BroadcastBattleAbort(battleId, "friendly PvP launch failed: " + ex.GetType().Name);
                CleanupFriendlyPvpSyntheticMapEvent("launch-failed");
                RestoreCampaignState("friendly PvP launch failure");
                return false;
            }
        }

        /// <summary>
        /// Ghost ids are checked in stored order, skipping blank ones. The first id with a live
        /// party in MobileParty.All wins, and null is returned when none matches.
        /// </summary>
        private static MobileParty ResolveFriendlyPvpGhostParty()
        {
            foreach (string partyId in CoopSession.GhostPartyIds)
            {
                if (string.IsNullOrWhiteSpace(partyId))
                {
                    continue;
                }

                MobileParty candidate = MobileParty.All.FirstOrDefault(party => party.StringId == partyId);
                if (candidate?.Party != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// The field is cleared before any work, so a second call finds nothing and only logs.
        /// Snapshots are restored even when no synthetic event is tracked.
        /// </summary>
        internal static void CleanupFriendlyPvpSyntheticMapEvent(string reason)
        {
            MapEvent mapEvent = _friendlyPvpSyntheticMapEvent;
            _friendlyPvpSyntheticMapEvent = null;
            RestoreFriendlyPvpSnapshots("synthetic cleanup: " + reason);
            if (mapEvent == null)
            {
                DiagnosticLog2.Debug($"[SPNATIVE PVP] Synthetic MapEvent cleanup skipped reason={reason}: no tracked synthetic event");
                return;
            }

            try
            {
                // An already finalized event is not finalized again. Finalize exceptions are
                // logged, not rethrown, so the callers' restore steps still run.
                if (!mapEvent.IsFinalized)
                {
                    mapEvent.FinalizeEvent();
                }
                DiagnosticLog2.Debug(
                    $"[SPNATIVE PVP] Synthetic MapEvent finalized reason={reason} id={mapEvent.StringId ?? "(none)"}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    $"[SPNATIVE PVP] Synthetic MapEvent finalize failed reason={reason}: {ex.Message}");
            }
        }

        /// <summary>
        /// Any earlier snapshots are dropped first. Null parties and parties without a Party are
        /// skipped. Duplicates are removed by StringId, falling back to the name and then to an
        /// empty string, so passing the same party twice gives count=1.
        /// </summary>
        internal static void CaptureFriendlyPvpPartySnapshots(
            string reason,
            params MobileParty[] parties)
        {
            _friendlyPvpSnapshots.Clear();
            HashSet<string> seenPartyIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (MobileParty party in parties)
            {
                if (party?.Party == null)
                {
                    continue;
                }

                string id = party.StringId ?? party.Name?.ToString() ?? "";
                if (!seenPartyIds.Add(id))
                {
                    continue;
                }

                _friendlyPvpSnapshots.Add(PartySnapshot.Capture(party));
            }

            DiagnosticLog2.Debug(
                $"[SPNATIVE PVP] Captured no-save party snapshots reason={reason} count={_friendlyPvpSnapshots.Count}");
        }

        /// <summary>
        /// Successful Restore calls are counted, and the list is cleared afterwards, so a second
        /// call returns at the empty check without restoring twice.
        /// </summary>
        internal static void RestoreFriendlyPvpSnapshots(string reason)
        {
            if (_friendlyPvpSnapshots.Count == 0)
            {
                return;
            }

            int restored = 0;
            foreach (PartySnapshot snapshot in _friendlyPvpSnapshots)
            {
                if (snapshot.Restore(reason))
                {
                    restored++;
                }
            }

            DiagnosticLog2.Debug(
                $"[SPNATIVE PVP] Restored no-save party snapshots reason={reason} restored={restored}/{_friendlyPvpSnapshots.Count}");
            _friendlyPvpSnapshots.Clear();
        }

        /// <summary>
        /// This undoes what StartLiveBattle sets up before sending: the battle id, the
        /// spectator-only flag, the captured rosters, the active identity, the wounded state, the
        /// entity snapshots, the ready gate and the village battle state. Every call in
        /// StartLiveBattle comes before the identity is sent, so no abort is broadcast here.
        /// </summary>
        private static void AbortLiveBattleStart(string battleId, string reason, string userMessage)
        {
            DiagnosticLog2.Debug($"[HOST SPNATIVE] StartLiveBattle aborted battleId={battleId}: {reason}");
            InformationManager.DisplayMessage(new InformationMessage(
                userMessage,
                new Color(1.0f, 0.0f, 0.0f, 1f)));
            CoopSession.SpNativeBattleId = null;
            CoopSession.SpNativeBattleSpectatorOnly = false;
            _preBattleRosters.Clear();
            _activeHostSceneIdentity = default;
            RestoreHostPreBattleWoundedState("abort:" + reason);
            AgentSpawnBinder.ClearEntitySnapshotsForBattleLifecycle();
            DeploymentGate.ClearReadyGate("abort:" + reason);
            CleanupHostVillageBattleAbort(reason);
        }
    }
}
