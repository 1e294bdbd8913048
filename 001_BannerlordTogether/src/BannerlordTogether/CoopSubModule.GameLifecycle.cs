/*
 * Wires the co-op mod into the game's lifecycle, keeps its client battle presence and Discord
 * status current, and drives shared pause and speed. On campaign start it registers the sync
 * behaviors, reapplies any pending pause, doubles the speed-up multiplier for host and client, and
 * enables the battle link server on a non-test host. On game end it tears the session down unless
 * a transferred save is loading. Before each mission it injects role-specific battle behaviors or
 * the town-walk behavior. Presence packets, Discord line-three text, debug logging and pause
 * requests all share static timestamps, counters and the pause coordinator on this class.
 */
using System;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.ScreenSystem;
using Steamworks;
using Authority;
using Diagnostics;
using Spectating;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.BattleLink;

namespace BannerlordTogether
{
    public partial class CoopSubModule : MBSubModuleBase
    {
        /// <summary>
        /// Runs the base hook first, then does campaign-only work. The pause, speed and battle-link
        /// steps further down run for any game type, even when no behaviors were registered.
        /// </summary>
        protected override void OnGameStart(Game game, IGameStarter gameStarter)
        {
            base.OnGameStart(game, gameStarter);
            InformationManager.DisplayMessage(
                new InformationMessage("BannerlordTogether: OnGameStart fired!", Colors.Green));

            // Only a CampaignGameStarter accepts campaign behaviors. For any other starter the
            // whole registration block and its messages are skipped.
            if (gameStarter is CampaignGameStarter campaignStarter)
            {
                campaignStarter.AddBehavior(new CoopCampaignBehavior());
                campaignStarter.AddBehavior(new CoopClientCharacterRosterBehavior());
                campaignStarter.AddBehavior(new CoopClientHeroDataBehavior());
                campaignStarter.AddBehavior(new CoopClientPlayerStateBehavior());
                campaignStarter.AddBehavior(new CraftingUnlockPersistenceBehavior());
                campaignStarter.AddBehavior(new CraftedItemReplicationBehavior());
                campaignStarter.AddBehavior(new TownSyncBehavior());
                campaignStarter.AddBehavior(new PartyMapSyncRuntime());
                campaignStarter.AddBehavior(new AiSyncBehavior());
                campaignStarter.AddBehavior(new WorldPartySyncBehavior());
                campaignStarter.AddBehavior(new LordPartySyncBehavior());
                campaignStarter.AddBehavior(new ArmySyncBehavior());
                campaignStarter.AddBehavior(new BanditSyncBehavior());
                campaignStarter.AddBehavior(new BattleSyncBehavior());
                campaignStarter.AddBehavior(new WorkshopCaravanSyncBehavior());
                campaignStarter.AddBehavior(new ClientCaravanCreationBehavior());
                campaignStarter.AddBehavior(new ClientWarPartyCreationBehavior());
                campaignStarter.AddBehavior(new QuestSyncBehavior());
                campaignStarter.AddBehavior(new SiegeSyncBehavior());
                campaignStarter.AddBehavior(new RaidSyncBehavior());
                campaignStarter.AddBehavior(new KingdomSyncBehavior());
                campaignStarter.AddBehavior(new ClanModeSyncBehavior());
                campaignStarter.AddBehavior(new MarriageSyncBehavior());
                campaignStarter.AddBehavior(new PlayerTradeBehavior());
                campaignStarter.AddBehavior(new PlayerInteractionBehavior());
                campaignStarter.AddBehavior(new PvpDuelBehavior());
                campaignStarter.AddBehavior(new PlayerChatBehavior());
                campaignStarter.AddBehavior(new BannerlordTogether.BattleLink.BattleLinkBehavior());
                campaignStarter.AddBehavior(new BannerlordTogether.BattleLink.BattleLinkResultApplier());
                campaignStarter.AddBehavior(new BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior());
                // This is a static initializer call made among the registrations, not a behavior
                // added to the campaign starter.
                BannerlordTogether.SpNativeBattle.HideoutStageSyncBehavior.Initialize();
                campaignStarter.AddBehavior(new HideoutCoopMenuBehavior());
                campaignStarter.AddBehavior(new TownWalkaroundSyncBehavior());
                // Test behaviors exist only in test mode. A test-mode session that is neither host
                // nor client adds none, but still shows the yellow notice.
                if (CoopSession.IsTestMode)
                {
                    if (CoopSession.IsHost)
                        campaignStarter.AddBehavior(new BannerlordTogether.Testing.HostTestBehavior());
                    else if (CoopSession.IsClient)
                        campaignStarter.AddBehavior(new BannerlordTogether.Testing.ClientTestBehavior());
                    // The notice text depends on EnableDebugHotkeys, so the player learns whether
                    // the suite hotkey is live or needs the launch flag.
                    InformationManager.DisplayMessage(new InformationMessage(
                        CoopSession.EnableDebugHotkeys
                            ? "[BT] Test mode active — Ctrl+T on host to run suite"
                            : "[BT] Test mode active — launch with --coop-hotkeys to enable Ctrl+T",
                        Colors.Yellow));
                }
                InformationManager.DisplayMessage(
                    new InformationMessage("BannerlordTogether: Campaign behavior registered!", Colors.Green));
            }

            // A pause already held in the session is pushed onto the new game's clock, with
            // fast-forward forced off.
            if (CoopSession.IsPaused)
            {
                ApplyTimeState(paused: true, fastForward: false);
            }

            // Both roles get the same speed-up multiplier. The null check covers the case where no
            // campaign exists, because this runs outside the campaign-only branch.
            if (CoopSession.IsHost || CoopSession.IsClient)
            {
                if (Campaign.Current != null)
                {
                    Campaign.Current.SpeedUpMultiplier = 2.0f;
                }
            }

            // The battle link server is switched on only for a real host session. Test-mode hosts
            // and clients never enable it here.
            if (CoopSession.IsHost && !CoopSession.IsTestMode)
            {
                BannerlordTogether.BattleLink.BattleLinkServerManager.Instance.EnableForHostSession();
            }
        }

        /// <summary>
        /// Ends the co-op session when a game closes. The early return keeps the session alive
        /// while a transferred save is loading, so the reload does not drop the connection.
        /// </summary>
        public override void OnGameEnd(Game game)
        {
            base.OnGameEnd(game);
            if (SaveTransferCoordinator.IsLoadInProgress())
            {
                DiagnosticLog2.Notice("[BT] Preserving co-op session during transferred save load.");
                return;
            }

            // Network stats are reset before lobbies are left, and lobbies are touched only if
            // Steam was initialized. The session reset runs last.
            NetworkStatsLogger.ResetStats();
            if (_steamInitialized)
            {
                SteamLobbyManager.LeaveLobbies();
            }
            ResetMainMenuSessionState(nameof(ResetMainMenuSessionState));
        }

        /// <summary>
        /// Injects co-op mission behaviors before the mission initializes them. A spectator inside
        /// an SP-native battle passes the gate even when the session is not marked ready; everyone
        /// else needs a ready session.
        /// </summary>
        public override void OnBeforeMissionBehaviorInitialize(Mission mission)
        {
            base.OnBeforeMissionBehaviorInitialize(mission);
            if (!CoopSession.IsSessionReady && !(CoopSession.IsSpectator && CoopSession.InSpNativeBattle)) return;
            if (mission == null) return;

            // SP-native battles get one role behavior. Spectator is tested first, so a spectator
            // gets the client presentation behavior whatever other role flags it has. Every add is
            // guarded by HasMissionBehavior so repeated hook calls do not stack duplicates.
            if (CoopSession.InSpNativeBattle)
            {
                if (CoopSession.IsSpectator)
                {
                    if (!mission.HasMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior>())
                        mission.AddMissionBehavior(new BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior());
                    // This log line is written even when the spectator behavior was already
                    // present and nothing was added.
                    DiagnosticLog2.Info("[BT SPECTATOR] Spectator client-presentation mission behavior injected (mission=" + (mission.SceneName ?? "?") + ")");
                }
                else if (CoopSession.IsHost && !mission.HasMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeBattleHostMissionBehavior>())
                {
                    mission.AddMissionBehavior(new BannerlordTogether.SpNativeBattle.SpNativeBattleHostMissionBehavior());
                    DiagnosticLog2.Info("[HOST SPNATIVE] Host mission behavior injected (mission=" + (mission.SceneName ?? "?") + ")");
                }
                else if (CoopSession.IsClient && !mission.HasMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior>())
                {
                    mission.AddMissionBehavior(new BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior());
                    DiagnosticLog2.Info("[CLIENT SPNATIVE] Client mission behavior injected (mission=" + (mission.SceneName ?? "?") + ")");
                }

                // The ladder and siege-object sync behaviors are added for every role in an
                // SP-native battle, each at most once.
                if (!mission.HasMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeSiegeLadderSyncBehavior>())
                {
                    mission.AddMissionBehavior(new BannerlordTogether.SpNativeBattle.SpNativeSiegeLadderSyncBehavior());
                    DiagnosticLog2.Info("[SPNATIVE SIEGE LADDER] Ladder sync behavior injected (mission=" + (mission.SceneName ?? "?") + ")");
                }
                if (!mission.HasMissionBehavior<BannerlordTogether.SpNativeBattle.SpNativeSiegeObjectSyncBehavior>())
                {
                    mission.AddMissionBehavior(new BannerlordTogether.SpNativeBattle.SpNativeSiegeObjectSyncBehavior());
                    DiagnosticLog2.Info("[SPNATIVE SIEGE OBJECT] Object sync behavior injected (mission=" + (mission.SceneName ?? "?") + ")");
                }

                // The probe decides for itself whether to attach. It runs for every SP-native
                // mission that reaches this point.
                BannerlordTogether.SpNativeBattle.Tier2.SpNativeBattleRecorderProbeBehavior.TryInject(mission);
            }

            // Control falls through from the SP-native branch to the town-walk check, so both sets
            // of behaviors can be evaluated for one mission. An existing town-walk behavior ends
            // the hook and prevents a second copy.
            if (mission.HasMissionBehavior<TownWalkaroundMissionBehavior>())
            {
                return;
            }

            // Town-walk injection needs the active state to be a MissionState. The pattern also
            // binds missionState for the resolver.
            if (!(GameStateManager.Current?.ActiveState is MissionState missionState))
            {
                return;
            }

            var settlement = Settlement.CurrentSettlement;
            // The "null" text and the empty location exist only so the log and resolver always get
            // a string. The resolver receives the real settlement object, which may be null.
            var settlementId = settlement?.StringId ?? "null";
            var encounterLocation = CampaignMission.Current?.Location?.StringId ?? string.Empty;
            // The resolver alone decides whether this mission qualifies. On false, only the reason
            // and context are logged and no behavior is added.
            if (!MissionContextResolver.TryResolveContext(
                mission,
                missionState,
                settlement,
                encounterLocation,
                out var settingsDecision,
                out var skipReason))
            {
                DiagnosticLog2.Info(
                    $"[TOWN-WALK] Mission init skip reason={skipReason} missionName={missionState.MissionName ?? "null"} " +
                    $"settlement={settlementId} location={encounterLocation} scene={mission.SceneName ?? "null"}");
                return;
            }

            DiagnosticLog2.Info(
                $"[TOWN-WALK] Mission init hook missionName={settingsDecision.MissionName()} settlement={settingsDecision.SettlementId()} " +
                $"kind={settingsDecision.Kind()} location={settingsDecision.LocationId()} scene={settingsDecision.SceneName()} " +
                $"rule={settingsDecision.RuleId()}");
            mission.AddMissionBehavior(new TownWalkaroundMissionBehavior());
            DiagnosticLog2.Info("[TOWN-WALK] Mission behavior injected");
        }

        /// <summary>
        /// Reports the client's battle state to the host only when something is worth sending. It
        /// sends on any change of in-battle flag or battle id, sends a heartbeat while in battle,
        /// and sends a short burst of repeats after leaving a battle.
        /// </summary>
        private static void SendClientBattlePresenceIfNeeded()
        {
            if (!CoopSession.IsClient || CoopSession.Client == null)
            {
                return;
            }
            if (!CoopSession.IsSessionReady) return;

            bool isInBattle = IsLocalPlayerBattleContextActive(out string battleContext);
            // The battle id is 0 whenever the player is not in battle, and also when no tracked id
            // could be found.
            uint battleId = isInBattle ? GetLocalPlayerTrackedBattleId() : 0U;
            DateTime now = DateTime.UtcNow;
            // The very first call always counts as a change because nothing has been sent yet.
            bool presenceChanged = !_clientBattlePresenceHasSent ||
                                   isInBattle != _lastClientBattlePresenceSentIsInBattle ||
                                   battleId != _lastClientBattlePresenceSentBattleId;

            bool shouldSend = presenceChanged;
            // Leaving a battle arms exactly four not-in-battle sends. The change send uses one,
            // leaving 3, and three more follow, one per retry interval, until the count reaches 0.
            if (presenceChanged && !isInBattle && _lastClientBattlePresenceSentIsInBattle)
            {
                _clientBattlePresenceInactiveSendsRemaining = 4;
            }
            // While in battle with no change, a heartbeat goes out once the next-send time has
            // passed.
            if (!shouldSend && isInBattle && now >= _nextClientBattlePresenceSendUtc)
            {
                shouldSend = true;
            }
            // While out of battle, repeats go out only while the armed counter is above 0 and the
            // retry time has passed. After that the client stays silent until the state changes
            // again.
            if (!shouldSend && !isInBattle && _clientBattlePresenceInactiveSendsRemaining > 0 && now >= _nextClientBattlePresenceSendUtc)
            {
                shouldSend = true;
            }

            if (!shouldSend)
            {
                return;
            }

            // The sequence number is pre-incremented, so each packet carries a value one higher
            // than the last. ActiveState falls back to the text "null" when no state is active.
            ClientBattlePresencePacket packet = new ClientBattlePresencePacket
            {
                IsInBattle = isInBattle,
                BattleId = battleId,
                ActiveState = GameStateManager.Current?.ActiveState?.GetType().Name ?? "null",
                BattleContext = battleContext,
                SequenceNumber = ++_clientBattlePresenceSequence
            };
            CoopSession.Client.SendRaw(PacketSerializer.SerializeClientBattlePresence(packet));
            // The last-sent fields are updated only after SendRaw returns. They are what the next
            // call compares against to detect a change.
            _clientBattlePresenceHasSent = true;
            _lastClientBattlePresenceSentIsInBattle = isInBattle;
            _lastClientBattlePresenceSentBattleId = battleId;
            // Heartbeats use the heartbeat interval and out-of-battle repeats use the retry
            // interval. Each send consumes one armed repeat while the counter is above 0.
            if (isInBattle)
            {
                _nextClientBattlePresenceSendUtc = now.Add(ClientBattlePresenceHeartbeatInterval);
            }
            else
            {
                if (_clientBattlePresenceInactiveSendsRemaining > 0)
                {
                    _clientBattlePresenceInactiveSendsRemaining--;
                }
                _nextClientBattlePresenceSendUtc = now.Add(ClientBattlePresenceInactiveRetryInterval);
            }
        }

        /// <summary>
        /// Decides whether the local player is in a battle by probing sources in a fixed order:
        /// state gate, battle simulation, player map event, main party map event, settlement
        /// encounter. The first source that gives an answer wins. Every engine read is wrapped so
        /// that an exception returns false, with battleContext naming the source that failed.
        /// </summary>
        private static bool IsLocalPlayerBattleContextActive(out string battleContext)
        {
            battleContext = string.Empty;
            // Outside a loaded campaign with a map state, no battle is reported. The gate reason
            // is carried into battleContext.
            if (!IsDiscordPresenceStateSafe("battle-context", out var stateGateReason))
            {
                battleContext = "StateGate:" + stateGateReason;
                LogDiscordPresenceDebug("[PresenceContext] state gate blocked context=" + battleContext);
                return false;
            }

            object currentBattleSimulation = null;
            try
            {
                currentBattleSimulation = PlayerEncounter.CurrentBattleSimulation;
            }
            catch (Exception ex)
            {
                battleContext = "CurrentBattleSimulation:access-error";
                LogDiscordPresenceDebug("[PresenceContext] PlayerEncounter.CurrentBattleSimulation failed " +
                                         string.Format("error={0}: {1}", ex.GetType().Name, ex));
                return false;
            }

            // An active battle simulation counts as battle at once, before any map event is
            // examined.
            if (currentBattleSimulation != null)
            {
                battleContext = "PlayerEncounterBattleSimulation";
                LogDiscordPresenceDebug("[PresenceContext] active source=PlayerEncounterBattleSimulation");
                return true;
            }

            MapEvent playerMapEvent;
            try
            {
                playerMapEvent = MapEvent.PlayerMapEvent;
            }
            catch (Exception ex)
            {
                battleContext = "PlayerMapEvent:access-error";
                LogDiscordPresenceDebug("[PresenceContext] MapEvent.PlayerMapEvent failed " +
                                         string.Format("error={0}: {1}", ex.GetType().Name, ex));
                return false;
            }
            // For the player's map event, the only varying input to the merge-surface rule is the
            // raid flag. A false result is reported as an inactive raid context instead of a
            // battle.
            bool playerMapEventIsRaid = playerMapEvent?.IsRaid ?? false;
            if (playerMapEvent != null)
            {
                bool playerMapEventCounts;
                try
                {
                    playerMapEventCounts = MergeSurfaceRules.IsMergeSurface(
                        false,
                        true,
                        playerMapEventIsRaid,
                        false,
                        false);
                }
                catch (Exception ex)
                {
                    battleContext = "PlayerMapEvent:presence-policy-error";
                    LogDiscordPresenceDebug("[PresenceContext] BattlePresencePolicy.IsBattleContextActive(playerMapEvent) failed " +
                                             string.Format("error={0}: {1}", ex.GetType().Name, ex));
                    return false;
                }

                if (!playerMapEventCounts)
                {
                    battleContext = "PlayerMapEventRaid:" + (playerMapEvent.StringId ?? "none");
                    LogDiscordPresenceDebug("[PresenceContext] inactive source=PlayerMapEventRaid not active context=" + battleContext);
                    return false;
                }

                // A missing StringId is shown as "none", so the context string is always well
                // formed.
                battleContext = "PlayerMapEvent:" + (playerMapEvent.StringId ?? "none");
                LogDiscordPresenceDebug("[PresenceContext] active source=PlayerMapEvent context=" + battleContext);
                return true;
            }

            MobileParty mainParty = null;
            try
            {
                mainParty = MobileParty.MainParty;
            }
            catch (Exception ex)
            {
                battleContext = "MainParty:access-error";
                LogDiscordPresenceDebug("[PresenceContext] MobileParty.MainParty failed " +
                                         string.Format("error={0}: {1}", ex.GetType().Name, ex));
                return false;
            }

            // If MainParty is null, the null-conditional leaves mainPartyMapEvent null and the
            // search moves on to the encounter checks.
            MapEvent mainPartyMapEvent = null;
            try
            {
                mainPartyMapEvent = mainParty?.MapEvent;
            }
            catch (Exception ex)
            {
                battleContext = "MainPartyMapEvent:access-error";
                LogDiscordPresenceDebug("[PresenceContext] mainParty.MapEvent failed " +
                                         string.Format("error={0}: {1}", ex.GetType().Name, ex));
                return false;
            }
            bool mainPartyMapEventIsRaid = mainPartyMapEvent?.IsRaid ?? false;
            if (mainPartyMapEvent != null)
            {
                bool mainPartyCounts;
                try
                {
                    // Same rule as above, but for the main party's event. The raid flag is passed
                    // in a different argument position with its own fixed flags.
                    mainPartyCounts = MergeSurfaceRules.IsMergeSurface(
                        false,
                        false,
                        false,
                        true,
                        mainPartyMapEventIsRaid);
                }
                catch (Exception ex)
                {
                    battleContext = "MainPartyMapEvent:presence-policy-error";
                    LogDiscordPresenceDebug("[PresenceContext] BattlePresencePolicy.IsBattleContextActive(mainPartyMapEvent) failed " +
                                             string.Format("error={0}: {1}", ex.GetType().Name, ex));
                    return false;
                }

                if (!mainPartyCounts)
                {
                    battleContext = "MainPartyMapEventRaid:" + (mainPartyMapEvent.StringId ?? "none");
                    LogDiscordPresenceDebug("[PresenceContext] inactive source=MainPartyMapEventRaid not active context=" + battleContext);
                    return false;
                }

                battleContext = "MainPartyMapEvent:" + (mainPartyMapEvent.StringId ?? "none");
                LogDiscordPresenceDebug("[PresenceContext] active source=MainPartyMapEvent context=" + battleContext);
                return true;
            }

            // PlayerEncounter.Current is read alone first so that a failure there gets its own
            // context tag, separate from an EncounterSettlement failure.
            try
            {
                _ = PlayerEncounter.Current;
            }
            catch (Exception ex)
            {
                battleContext = "PlayerEncounter.Current:access-error";
                LogDiscordPresenceDebug("[PresenceContext] PlayerEncounter.Current failed " +
                                         string.Format("error={0}: {1}", ex.GetType().Name, ex));
                return false;
            }

            try
            {
                if (PlayerEncounter.Current != null && PlayerEncounter.EncounterSettlement != null)
                {
                    // Settlement encounters are not treated as battle presence.
                    battleContext = "SettlementEncounter:" + (PlayerEncounter.EncounterSettlement.StringId ?? "none");
                    LogDiscordPresenceDebug("[PresenceContext] inactive source=SettlementEncounter context=" + battleContext);
                    return false;
                }
            }
            catch (Exception ex)
            {
                battleContext = "PlayerEncounter.EncounterSettlement:access-error";
                LogDiscordPresenceDebug("[PresenceContext] PlayerEncounter.EncounterSettlement failed " +
                                         string.Format("error={0}: {1}", ex.GetType().Name, ex));
                return false;
            }

            // When no source matched, the context is empty and the player is treated as not in
            // battle.
            battleContext = string.Empty;
            LogDiscordPresenceDebug("[PresenceContext] inactive source=none");
            return false;
        }

        /// <summary>
        /// Finds the battle id the sync system tracks for the player's current battle. It tries the
        /// battle simulation's map event, then PlayerEncounter.Battle, then the player map event,
        /// then the main party's map event, moving to the next source after a null or a caught
        /// exception.
        /// </summary>
        private static uint GetLocalPlayerTrackedBattleId()
        {
            MapEvent mapEvent = null;
            try
            {
                mapEvent = PlayerEncounter.CurrentBattleSimulation?.MapEvent;
            }
            catch (Exception ex)
            {
                LogDiscordPresenceDebug("[PresenceBattleId] CurrentBattleSimulation.MapEvent failed error=" + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                if (mapEvent == null)
                {
                    mapEvent = PlayerEncounter.Battle;
                }
            }
            catch (Exception ex)
            {
                LogDiscordPresenceDebug("[PresenceBattleId] PlayerEncounter.Battle failed error=" + ex.GetType().Name + ": " + ex.Message);
            }

            if (mapEvent == null)
            {
                try
                {
                    mapEvent = MapEvent.PlayerMapEvent;
                }
                catch (Exception ex)
                {
                    LogDiscordPresenceDebug("[PresenceBattleId] MapEvent.PlayerMapEvent failed error=" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            if (mapEvent == null)
            {
                try
                {
                    mapEvent = MobileParty.MainParty?.MapEvent;
                }
                catch (Exception ex)
                {
                    LogDiscordPresenceDebug("[PresenceBattleId] MobileParty.MainParty.MapEvent failed error=" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // A map event the main party is not part of yields 0, so a battle the player is not in
            // is never reported.
            if (!IsMainPartyParticipantInMapEvent(mapEvent))
            {
                return 0U;
            }

            uint trackedBattleId = 0U;
            // A missing BattleSyncBehavior instance makes the comparison null, which is not true,
            // so the result falls back to 0 just like an untracked battle.
            return BattleSyncBehavior.Instance?.TryGetTrackedBattleId(mapEvent, out trackedBattleId) == true
                ? trackedBattleId
                : 0U;
        }

        /// <summary>
        /// Tests by reference whether the main party's PartyBase is among the event's involved
        /// parties. A null event, a missing main party or any exception gives false.
        /// </summary>
        private static bool IsMainPartyParticipantInMapEvent(MapEvent mapEvent)
        {
            if (mapEvent == null)
            {
                return false;
            }

            try
            {
                MobileParty mainParty = MobileParty.MainParty;
                PartyBase mainPartyBase = mainParty?.Party;
                if (mainParty == null || mainPartyBase == null)
                {
                    return false;
                }

                return mapEvent.InvolvedParties.Any(party => party == mainPartyBase);
            }
            catch (Exception ex)
            {
                LogDiscordPresenceDebug("[PresenceBattleId] main-party participant check failed error=" + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Chooses the third Discord presence line. Battle text is used when the player is in a
        /// merged battle, exploring text when the session is ready, and the default text otherwise,
        /// including inactive sessions, a failed state gate and exceptions. Each branch logs only
        /// when the debug interval has elapsed or the chosen text differs from the last one logged.
        /// </summary>
        private static string GetDiscordPresenceTextLine3()
        {
            if (!CoopSession.IsActive)
            {
                if (DateTime.UtcNow >= _nextDiscordPresenceLine3LogUtc ||
                    _lastPresenceTextLine3 != DiscordPresenceLine3Default)
                {
                    // The timestamp and last text are updated before logging. The logger has its
                    // own separate throttle, so this line can still be dropped even when the text
                    // changed.
                    _nextDiscordPresenceLine3LogUtc = DateTime.UtcNow.Add(DiscordPresenceDebugLogInterval);
                    _lastPresenceTextLine3 = DiscordPresenceLine3Default;
                    LogDiscordPresenceDebug("[PresenceLine3] isActive false => 'Bannerlord With Friends!'");
                }

                return DiscordPresenceLine3Default;
            }

            try
            {
                if (!IsDiscordPresenceStateSafe("presence-line3", out var stateGateReason))
                {
                    if (DateTime.UtcNow >= _nextDiscordPresenceLine3LogUtc ||
                        _lastPresenceTextLine3 != DiscordPresenceLine3Default)
                    {
                        _nextDiscordPresenceLine3LogUtc = DateTime.UtcNow.Add(DiscordPresenceDebugLogInterval);
                        _lastPresenceTextLine3 = DiscordPresenceLine3Default;
                        LogDiscordPresenceDebug("[PresenceLine3] resolved='Bannerlord With Friends!' source=state-gate " +
                                                 string.Format("reason={0} state={1} session={2}",
                                                     stateGateReason,
                                                     GetActiveStateName(GameStateManager.Current),
                                                     CoopSession.State));
                    }
                    return DiscordPresenceLine3Default;
                }

                // The merged-battle check comes before the session-ready check. A ready session in
                // a merged battle therefore shows the battle text.
                if (IsPlayerInMergedBattleStateForPresence())
                {
                    if (DateTime.UtcNow >= _nextDiscordPresenceLine3LogUtc ||
                        _lastPresenceTextLine3 != DiscordPresenceLine3Battle)
                    {
                        _nextDiscordPresenceLine3LogUtc = DateTime.UtcNow.Add(DiscordPresenceDebugLogInterval);
                        _lastPresenceTextLine3 = DiscordPresenceLine3Battle;
                        LogDiscordPresenceDebug("[PresenceLine3] resolved='In Co-op Battle' source=merged");
                    }
                    return DiscordPresenceLine3Battle;
                }

                if (CoopSession.IsSessionReady)
                {
                    if (DateTime.UtcNow >= _nextDiscordPresenceLine3LogUtc ||
                        _lastPresenceTextLine3 != DiscordPresenceLine3Exploring)
                    {
                        _nextDiscordPresenceLine3LogUtc = DateTime.UtcNow.Add(DiscordPresenceDebugLogInterval);
                        _lastPresenceTextLine3 = DiscordPresenceLine3Exploring;
                        LogDiscordPresenceDebug("[PresenceLine3] resolved='Exploring Calradia Together' source=session-ready");
                    }

                    return DiscordPresenceLine3Exploring;
                }

                // This is the fallback for an active but not ready session. It only logs and then
                // falls through to the default return below.
                if (DateTime.UtcNow >= _nextDiscordPresenceLine3LogUtc ||
                    _lastPresenceTextLine3 != DiscordPresenceLine3Default)
                {
                    _nextDiscordPresenceLine3LogUtc = DateTime.UtcNow.Add(DiscordPresenceDebugLogInterval);
                    _lastPresenceTextLine3 = DiscordPresenceLine3Default;
                    LogDiscordPresenceDebug($"[PresenceLine3] resolved='{DiscordPresenceLine3Default}' source=fallback sessionReady={CoopSession.IsSessionReady}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("[DISCORD-RPC] ResolvePresenceLine3Failed error=" + ex.GetType().Name + ": " + ex);
            }

            return DiscordPresenceLine3Default;
        }

        /// <summary>
        /// Decides whether the player counts as in a shared battle for presence. Any SP-native
        /// battle counts at once. Otherwise the local player must be in battle, and then a host
        /// also needs a participating merged client or fresh remote presence, while a client counts
        /// unconditionally.
        /// </summary>
        private static bool IsPlayerInMergedBattleStateForPresence()
        {
            if (CoopSession.InSpNativeBattle)
            {
                LogDiscordPresenceDebug("[PresenceMerged] reason=sp-native-battle");
                return true;
            }

            bool localInBattle = false;
            string localBattleContext = string.Empty;
            try
            {
                // An exception here leaves localInBattle false, so the method reports no merged
                // battle instead of failing the caller.
                localInBattle = IsLocalPlayerBattleContextActive(out localBattleContext);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Info("[DISCORD-RPC] ResolveLocalBattleStateFailed error=" + ex.GetType().Name + ": " + ex);
                LogDiscordPresenceDebug("[PresenceMerged] local battle context evaluation failed");
            }

            LogDiscordPresenceDebug($"[PresenceMerged] localInBattle={localInBattle} localContext='{localBattleContext}'");
            if (!localInBattle)
            {
                return false;
            }

            if (CoopSession.IsHost)
            {
                // Either signal is enough for the host. The sync behavior's merge flag or a recent
                // client presence report each make the result true.
                bool hostSideMergeActive = BattleSyncBehavior.Instance?.IsMergedClientParticipating == true;
                bool remotePresenceFresh = IsRemoteClientBattlePresenceFresh();
                bool mergedPresence = hostSideMergeActive || remotePresenceFresh;
                LogDiscordPresenceDebug($"[PresenceMerged] role=Host mergedClientParticipating={hostSideMergeActive} " +
                                         $"remotePresenceFresh={remotePresenceFresh} result={mergedPresence}");
                return mergedPresence;
            }

            if (CoopSession.IsClient)
            {
                LogDiscordPresenceDebug("[PresenceMerged] role=Client => true");
                return true;
            }

            // A session that is neither host nor client never reports a merged battle.
            LogDiscordPresenceDebug("[PresenceMerged] role=Unknown => false");
            return false;
        }

        /// <summary>
        /// One global throttle for all presence debug messages. A message arriving before the next
        /// allowed time is dropped, not queued, and each logged message pushes that time forward by
        /// the full interval.
        /// </summary>
        private static void LogDiscordPresenceDebug(string message)
        {
            if (DateTime.UtcNow < _nextDiscordPresenceDebugLogUtc)
            {
                return;
            }

            _nextDiscordPresenceDebugLogUtc = DateTime.UtcNow.Add(DiscordPresenceDebugLogInterval);
            DiagnosticLog2.Debug("[DISCORD-RPC] " + message);
        }

        /// <summary>
        /// Allows presence work only in a loaded campaign with a map available. The checks run in
        /// order: state manager, active state, not loading, campaign present, then map state active
        /// or somewhere in the state stack. The reason string is the caller's tag plus the first
        /// failing check, or ":Ready".
        /// </summary>
        private static bool IsDiscordPresenceStateSafe(string contextTag, out string reason)
        {
            GameStateManager manager = GameStateManager.Current;
            if (manager == null)
            {
                reason = contextTag + ":GameStateManagerMissing";
                return false;
            }

            GameState activeState = manager.ActiveState;
            if (activeState == null)
            {
                reason = contextTag + ":ActiveStateNull";
                return false;
            }

            if (IsLoadingState(activeState))
            {
                reason = contextTag + ":LoadingState:" + activeState.GetType().Name;
                return false;
            }

            if (Campaign.Current == null)
            {
                reason = contextTag + ":CampaignNull";
                return false;
            }

            // A mission or menu stacked on top of the map still passes, as long as
            // HasMapInStateStack finds the map underneath.
            if (!(activeState is MapState) && !HasMapInStateStack(activeState))
            {
                reason = contextTag + ":NoMapState:" + activeState.GetType().Name;
                return false;
            }

            reason = contextTag + ":Ready";
            return true;
        }

        /// <summary>
        /// Reads the time hotkeys each frame: Ctrl+P and Space (or the controller button) request
        /// pause, and 1 requests normal speed. Clients send command 0 or 1 to the host, and the
        /// host applies them locally. Every path except the host's battle pause first goes through
        /// TryBeginTimeControlInput.
        /// </summary>
        private void HandlePauseToggleHotkey()
        {
            if (Input.IsKeyDown(InputKey.LeftControl) && Input.IsKeyPressed(InputKey.P))
            {
                // During a battle, a host's Ctrl+P toggles its own manual pause without
                // broadcasting and skips the general time-control gate.
                if (CoopSession.IsHost && TryBeginHostBattlePauseInput(out _))
                {
                    ToggleHostManualPause("Host", forcePause: true, broadcast: false);
                    return;
                }

                if (!TryBeginTimeControlInput("pause-hotkey"))
                {
                    return;
                }

                if (CoopSession.IsClient)
                {
                    TrySendClientTimeControlCommand(0, "Client", userAction: true,
                        broadcast: false, pause: true);
                }
                else
                {
                    ToggleHostManualPause("Host", forcePause: true, broadcast: true);
                }
                // Returning here means a Ctrl+P frame never reaches the speed or Space checks.
                return;
            }
            if (Input.IsKeyPressed(InputKey.D1))
            {
                if (!TryBeginTimeControlInput("normal-speed-hotkey"))
                {
                    return;
                }

                // The client returns after sending speed command 1. The host applies command 1 and
                // does not return, so Space pressed on the same frame is still handled below.
                if (CoopSession.IsClient)
                {
                    TrySendClientTimeControlCommand(1, "Client", userAction: true,
                        broadcast: false, pause: false);
                    return;
                }

                TryApplyHostTimeControlCommand(1, "Host", true, false, true);
            }
            if (Input.IsKeyPressed(InputKey.Space) || Input.IsKeyPressed(InputKey.ControllerRLeft))
            {
                if (!TryBeginTimeControlInput("space-pause-hotkey"))
                {
                    return;
                }

                if (CoopSession.IsClient)
                {
                    TrySendClientTimeControlCommand(0, "Client", userAction: true,
                        broadcast: false, pause: true);
                }
                else
                {
                    ToggleHostManualPause("Host", forcePause: true, broadcast: true);
                }
            }
        }

        /// <summary>
        /// Sets or clears one pause reason and recomputes the effective pause from every reason the
        /// coordinator holds. Example: with Battle and Loot both set, SetPaused(false, "Battle",
        /// ...) clears Battle, but Loot remains, so the game stays paused.
        /// </summary>
        public static void SetPaused(bool paused, string initiator, bool broadcast)
        {
            PauseReason reason = MapPauseReason(initiator);
            bool wasPaused = CoopSession.IsPaused;
            bool wasFastForward = CoopSession.IsFastForward;
            bool hostRequestedPause = _pauseCoordinator.SetFlag(reason, paused);
            bool effectivePaused = _pauseCoordinator.HasFlags;
            CoopSession.IsPaused = effectivePaused;
            // Pausing always turns fast-forward off. Unpausing keeps whatever fast-forward value
            // the session already had.
            if (effectivePaused)
            {
                CoopSession.IsFastForward = false;
            }
            ApplyTimeState(effectivePaused, CoopSession.IsFastForward);
            // A null initiator is logged and broadcast as "Host", while its pause reason still
            // comes from the mapping as ServerForced.
            LogPauseReasonUpdate(paused, initiator ?? "Host", reason, hostRequestedPause,
                wasPaused, wasFastForward, broadcast);
            if (!broadcast)
            {
                return;
            }

            BroadcastPauseState(initiator ?? "Host", true);
        }

        /// <summary>
        /// The test harness's form: apply sets the pause as SetPaused does, broadcast included.
        /// </summary>
        public static void SetPaused(bool isPaused, string initiator, bool apply, bool broadcast = true)
        {
            // When apply is false nothing changes: no flag is set, the clock is not touched and
            // nothing is broadcast, whatever broadcast says.
            if (apply)
            {
                SetPaused(isPaused, initiator, broadcast);
            }
        }

        /// <summary>
        /// Maps an initiator to its pause reason by exact, case-sensitive comparison. Any other
        /// value, including "Host", "Client", null or "battle" in lower case, becomes ServerForced,
        /// so all such callers share one pause flag.
        /// </summary>
        private static PauseReason MapPauseReason(string initiator)
        {
            if (string.Equals(initiator, "SaveSync", StringComparison.Ordinal))
                return PauseReason.ManualSaveSync;
            if (string.Equals(initiator, "HeroCreation", StringComparison.Ordinal))
                return PauseReason.HeroCreation;
            if (string.Equals(initiator, "Battle", StringComparison.Ordinal))
                return PauseReason.Battle;
            if (string.Equals(initiator, "TownWalk", StringComparison.Ordinal))
                return PauseReason.TownWalk;
            if (string.Equals(initiator, "BothPlayersBattle", StringComparison.Ordinal))
                return PauseReason.BothPlayersBattle;
            if (string.Equals(initiator, "Loot", StringComparison.Ordinal))
                return PauseReason.Loot;
            return PauseReason.ServerForced;
        }
    }
}
