/*
 * Builds the diagnostic and test-reporting helpers and the mission start-up for the client side of
 * a single-player-native co-op battle. The two companion snapshot builders collect active agents,
 * one from the client-owned list and one by filtering the mission's agents. Both count distinct
 * heroes, duplicate characters and names that still look like raw object ids, then pack the counts
 * and a per-agent trace into a CompanionIdentitySnapshot. OnBehaviorInitialize resets per-mission
 * state, arms the owned-roster baseline, drains commands and spawns buffered by
 * SpNativeBattleBehavior, and applies a siege-machine use guard. TickSiegeMachinePlayerUseGuard
 * keeps retrying that guard until it finds machines. Test-suite names select which end-to-end
 * prefix, if any, is active.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using BannerlordTogether;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using TestCommands;
using HarmonyLib;
using Helpers;
using LiteNetLib;
using LiteNetLib.Utils;
using SandBox.BoardGames.MissionLogics;
using SandBox.View;
using SandBox.View.Map;
using SandBox.View.Missions;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.Agents;
using TaleWorlds.MountAndBlade.ViewModelCollection.Multiplayer.FormationTroopCarousel;
using TaleWorlds.MountAndBlade.View.Missions;
using TaleWorlds.MountAndBlade.View.MissionViews;
using TaleWorlds.MountAndBlade.ViewModelCollection;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;
using TaleWorlds.GauntletUI.BaseTypes;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.MountAndBlade.ViewModelCollection.EscapeMenu;
using TaleWorlds.MountAndBlade.ViewModelCollection.TeamSelection;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Summarises the companions this client controls. It counts the active agents in
        /// _clientOwnedAgents other than the player's main agent and measures how many resolve to
        /// distinct heroes, repeated characters or unresolved names. The result goes into a
        /// snapshot whose Note carries both the counts and a readable per-agent trace.
        /// </summary>
        private CompanionIdentitySnapshot BuildClientOwnedCompanionIdentitySnapshot()
        {
            // LastSequence is set before the mission check, so even the "mission=0" early return
            // carries the player clan's companion count. It falls back to 0 when the clan or its
            // companion list is null.
            var identitySnapshot = new CompanionIdentitySnapshot
            {
                LastSequence = Clan.PlayerClan?.Companions?.Count ?? 0
            };

            // Without a running mission there are no agents to inspect. The snapshot then holds
            // only the companion count and the note.
            var mission = Mission.Current;
            if (mission == null)
            {
                identitySnapshot.Note = "mission=0";
                return identitySnapshot;
            }

            var playerMainAgent = mission.MainAgent;
            // Null and inactive agents are dropped, and so is the player's own main agent, so only
            // companions are counted. ToList materialises the filter once, because the result is
            // enumerated several times below.
            var agents = _clientOwnedAgents
                .Where(delegate (Agent a)
                {
                    if (a == null || !a.IsActive())
                        return false;

                    return a != playerMainAgent;
                })
                .ToList();

            // ReinforcementAttempts holds the raw agent count, and the Note later prints it as
            // agentCount.
            identitySnapshot.ReinforcementAttempts = agents.Count;
            // Counts distinct hero ids, compared ordinally. Agents whose character is not a hero,
            // or has a blank id, add nothing, so this can be lower than the agent count.
            identitySnapshot.ReinforcementBound = agents
                .Select(delegate (Agent a) { return (a?.Character as CharacterObject)?.HeroObject?.StringId; })
                .Where(delegate (string id) { return !string.IsNullOrWhiteSpace(id); })
                .Distinct(StringComparer.Ordinal)
                .Count();
            var distinctCharacters = agents
                .Select(delegate (Agent a) { return (a?.Character as CharacterObject)?.StringId; })
                .Where(delegate (string id) { return !string.IsNullOrWhiteSpace(id); })
                .Distinct(StringComparer.Ordinal)
                .Count();
            // Counts the agents that share a character id with another agent. For example, 4
            // agents over 3 distinct character ids give 1. Agents with blank character ids also
            // raise this, because they count toward agents.Count but not toward the distinct ids.
            // Math.Max keeps the result at 0 or above.
            identitySnapshot.ReplayBound = Math.Max(0, agents.Count - distinctCharacters);
            // Counts agents whose hero name, first name or character name begins with the raw
            // "CharacterObject_" id form.
            identitySnapshot.ReplayAttempts = agents.Count(HasRawHeroDisplayName);
            // One entry per agent, joined with "|". Each entry is a comma-separated list of
            // key=value pairs.
            var entries = string.Join(
                "|",
                agents.Select(delegate (Agent a)
                {
                    var characterObject = a?.Character as CharacterObject;
                    var heroObject = characterObject?.HeroObject;
                    // The hero's own CharacterObject is logged as origin. This lets the trace show
                    // whether the agent's character differs from the character the hero points
                    // back to. Only this client-side snapshot records it.
                    CharacterObject origin = heroObject?.CharacterObject;
                    string originStringId = origin?.StringId ?? "";

                    // Each id is printed twice, once through the concrete type and once through
                    // the MBObjectBase cast. Null parts print as empty text through string.Concat.
                    return string.Concat(
                        "agent=",
                        a?.Index,
                        ",character=",
                        characterObject?.StringId,
                        "/",
                        ((characterObject as MBObjectBase))?.StringId,
                        ",hero=",
                        heroObject?.StringId,
                        "/",
                        ((heroObject as MBObjectBase))?.StringId,
                        ",heroName=",
                        heroObject?.Name?.ToString() ?? heroObject?.FirstName?.ToString() ?? "",
                        ",charName=",
                        ((characterObject as BasicCharacterObject))?.Name?.ToString() ?? "",
                        ",origin=",
                        originStringId,
                        ",rawName=",
                        HasRawHeroDisplayName(a));
                }));

            // The Note uses the same key layout as the host-owned snapshot, so the two can be
            // compared side by side.
            identitySnapshot.Note =
                $"agentCount={identitySnapshot.ReinforcementAttempts};distinctHeroes={identitySnapshot.ReinforcementBound};" +
                $"rawNames={identitySnapshot.ReplayAttempts};duplicateChars={identitySnapshot.ReplayBound};" +
                $"clanCompanions={identitySnapshot.LastSequence};entries=[{entries}]";
            return identitySnapshot;
        }

        /// <summary>
        /// The host-side counterpart of the client snapshot. Agents come from the whole mission and
        /// are kept when they are active and IsHostOwnedCompanionAgent accepts them. The main agent
        /// is not excluded here. The counts and trace are built the same way, except that each
        /// entry has no origin field.
        /// </summary>
        private CompanionIdentitySnapshot BuildHostOwnedCompanionIdentitySnapshot()
        {
            // As in the client snapshot, the clan companion count is filled in before any early
            // return.
            var identitySnapshot = new CompanionIdentitySnapshot
            {
                LastSequence = Clan.PlayerClan?.Companions?.Count ?? 0
            };

            var mission = Mission.Current;
            if (mission == null)
            {
                identitySnapshot.Note = "mission=0";
                return identitySnapshot;
            }

            // Mission.Agents is filtered and copied into a list once, so every count below sees
            // the same set of agents.
            var agents = mission.Agents
                .Where(delegate (Agent a) { return a != null && a.IsActive() && IsHostOwnedCompanionAgent(a); })
                .ToList();

            identitySnapshot.ReinforcementAttempts = agents.Count;
            // Counts distinct hero ids; agents without a hero or with a blank id are left out.
            identitySnapshot.ReinforcementBound = agents
                .Select(delegate (Agent a) { return (a?.Character as CharacterObject)?.HeroObject?.StringId; })
                .Where(delegate (string id) { return !string.IsNullOrWhiteSpace(id); })
                .Distinct(StringComparer.Ordinal)
                .Count();
            var distinctCharacters = agents
                .Select(delegate (Agent a) { return (a?.Character as CharacterObject)?.StringId; })
                .Where(delegate (string id) { return !string.IsNullOrWhiteSpace(id); })
                .Distinct(StringComparer.Ordinal)
                .Count();
            // The number of agents beyond the distinct character ids. For example, 5 agents with 2
            // distinct character ids give 3. Blank ids also raise this value.
            identitySnapshot.ReplayBound = Math.Max(0, agents.Count - distinctCharacters);
            identitySnapshot.ReplayAttempts = agents.Count(HasRawHeroDisplayName);
            // The trace here omits origin. That is the only difference in entry layout from the
            // client-side builder.
            var entries = string.Join(
                "|",
                agents.Select(delegate (Agent a)
                {
                    var characterObject = a?.Character as CharacterObject;
                    var heroObject = characterObject?.HeroObject;

                    return string.Concat(
                        "agent=",
                        a?.Index,
                        ",character=",
                        characterObject?.StringId,
                        "/",
                        ((characterObject as MBObjectBase))?.StringId,
                        ",hero=",
                        heroObject?.StringId,
                        "/",
                        ((heroObject as MBObjectBase))?.StringId,
                        ",heroName=",
                        heroObject?.Name?.ToString() ?? heroObject?.FirstName?.ToString() ?? "",
                        ",charName=",
                        ((characterObject as BasicCharacterObject))?.Name?.ToString() ?? "",
                        ",rawName=",
                        HasRawHeroDisplayName(a));
                }));

            // The Note layout matches the client-side snapshot key for key.
            identitySnapshot.Note =
                $"agentCount={identitySnapshot.ReinforcementAttempts};distinctHeroes={identitySnapshot.ReinforcementBound};" +
                $"rawNames={identitySnapshot.ReplayAttempts};duplicateChars={identitySnapshot.ReplayBound};" +
                $"clanCompanions={identitySnapshot.LastSequence};entries=[{entries}]";
            return identitySnapshot;
        }

        /// <summary>
        /// Reports whether any of three displayed names for the agent still has the raw object-id
        /// form. It checks the hero name, the hero first name and the character name. A null agent,
        /// character or hero yields empty strings, and those never match.
        /// </summary>
        private static bool HasRawHeroDisplayName(Agent agent)
        {
            var characterObject = agent?.Character as CharacterObject;
            var heroObject = characterObject?.HeroObject;
            var values = new[]
            {
                heroObject?.Name?.ToString() ?? "",
                heroObject?.FirstName?.ToString() ?? "",
                (characterObject as BasicCharacterObject)?.Name?.ToString() ?? ""
            };

            return values.Any(LooksLikeRawHeroObjectId);
        }

        /// <summary>
        /// Returns true only for non-blank text that begins with "CharacterObject_", compared
        /// without regard to case.
        /// </summary>
        private static bool LooksLikeRawHeroObjectId(string value)
        {
            // Null, empty and whitespace-only values are rejected before the prefix test.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.StartsWith(
                "CharacterObject_",
                StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(
                    "characterobject_",
                    StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Sends one end-to-end test result through the co-op client. It does nothing when no
        /// client exists. Any exception is logged and swallowed, so reporting cannot break the
        /// mission.
        /// </summary>
        private static void SendE2EReport(
            string testId,
            bool passed,
            string observed,
            string phase,
            string expected = "1")
        {
            try
            {
                var client = CoopSession.Client;
                if (client == null)
                    return;

                // A null expected value falls back to "1" and a null observed value falls back to
                // an empty string. On failure the observed value is also sent as the fail reason;
                // on success the reason is empty.
                client.SendTestReport(new BannerlordTogether.Testing.TestReportPacket
                {
                    TestId = testId,
                    Passed = passed,
                    Phase = phase,
                    ExpectedValue = expected ?? "1",
                    ObservedValue = observed ?? "",
                    FailReason = passed ? "" : (observed ?? "")
                });
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug("[CLIENT SPNATIVE E2E] report failed testId=" + testId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the active test suite name, ignoring case, to a composition prefix and to the
        /// companion and regular-troop counts that suite expects per side. It returns false, with
        /// an empty prefix and all counts 0, for any other suite.
        /// </summary>
        private static bool TryGetE2ECompositionPrefix(
            out string prefix,
            out int hostCompanions,
            out int clientCompanions,
            out int hostRegularTroops,
            out int clientRegularTroops)
        {
            // The out values are reset first, so callers get defined zeros on every path,
            // including the false return.
            prefix = "";
            hostCompanions = 0;
            clientCompanions = 0;
            hostRegularTroops = 0;
            clientRegularTroops = 0;

            var suite = CoopSession.TestSuiteName ?? "";
            // Two suite names share the H2C0 setup, in which the host has 2 companions and the
            // client none.
            if (string.Equals(
                suite,
                "spnative-live-merged-battle-composition-smoke",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    suite,
                    "spnative-live-merged-battle-composition-h2c0-smoke",
                    StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveComposition_H2C0";
                hostCompanions = 2;
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-merged-battle-composition-h0c0-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveComposition_H0C0";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-merged-battle-composition-h0c2-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveComposition_H0C2";
                clientCompanions = 2;
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-merged-battle-composition-h2c2-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveComposition_H2C2";
                hostCompanions = 2;
                clientCompanions = 2;
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-merged-battle-composition-h2c2-troops-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                // The troops suite is the only one that expects regular troops. It sets 2
                // companions and 3 regular troops on each side.
                prefix = "SpNativeLiveComposition_H2C2T3_3";
                hostCompanions = 2;
                clientCompanions = 2;
                hostRegularTroops = 3;
                clientRegularTroops = 3;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Maps siege-related test suite names, ignoring case, to their report prefix. Any other
        /// suite returns false with an empty prefix.
        /// </summary>
        private static bool TryGetE2ELiveSiegeDeploymentPrefix(out string prefix)
        {
            prefix = "";

            // A null suite name becomes an empty string, which matches no case and so returns
            // false.
            var suite = CoopSession.TestSuiteName ?? "";
            if (string.Equals(
                suite,
                "spnative-live-siege-attacker-deployment-red-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeAttackerDeploymentRed";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-defender-deployment-red-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeDefenderDeploymentRed";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-empty-keep-terminal-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeEmptyKeepTerminal";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-keep-continuation-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeKeepContinuation";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-keep-preflight-cleanup-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeKeepPreflightCleanup";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-keep-victory-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeKeepVictory";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-keep-victory-large-roster-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeKeepVictoryLargeRoster";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-wall-retreat-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeWallRetreat";
                return true;
            }

            if (string.Equals(
                suite,
                "spnative-live-siege-keep-retreat-smoke",
                StringComparison.OrdinalIgnoreCase))
            {
                prefix = "SpNativeLiveSiegeKeepRetreat";
                return true;
            }

            return false;
        }


        /// <summary>
        /// Runs once when the mission attaches this behavior. It records this instance and clears
        /// the result, end-of-mission and scoreboard flags. It then arms the roster baseline,
        /// resets command-assignment and selection-visual state, and finally drains the work that
        /// was buffered before the behavior existed.
        /// </summary>
        public override void OnBehaviorInitialize()
        {
            base.OnBehaviorInitialize();

            _instance = this;
            // Whether this client presents as a spectator is captured from the session once, at
            // initialisation.
            _isSpectatorPresentation = CoopSession.IsSpectator;
            _pendingResult = null;
            _resultApplied = false;
            _missionEndRequested = false;
            _shadowEncounterPreEndFinalized = false;
            _scoreboardReleaseLogged = false;
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE] Mission behavior initialized " +
                $"spectatorPresentation={IsSpectatorPresentation} " +
                $"sessionSpectator={CoopSession.IsSpectator} " +
                $"requestedRole={CoopSession.RequestedSessionRole} " +
                $"acceptedRole={CoopSession.AcceptedSessionRole}");
            // Weather received before the mission started is applied here, and the deployment gate
            // is told that the scene has opened.
            AtmosphereSync.ApplyPendingWeather("client-init");
            DeploymentGate.ReportSceneOpened("client-mission-initialized");
            // A baseline stashed before the mission opened takes priority. Otherwise the main
            // party's current roster is snapshotted now. The pending value is cleared right after,
            // so a later mission cannot reuse it.
            _ownedRosterBaseline = _pendingOwnedRosterBaseline ?? RosterSnapshot.FromRoster(MobileParty.MainParty?.MemberRoster);
            _pendingOwnedRosterBaseline = null;
            DiagnosticLog2.Debug(
                $"[CLIENT SPNATIVE END] owned roster baseline armed " +
                $"types={_ownedRosterBaseline.TroopTypeCount} total={_ownedRosterBaseline.TotalNumber} " +
                $"wounded={_ownedRosterBaseline.TotalWounded}");
            // Clears any host command assignment from an earlier mission. Command rights start
            // empty until the host sends a new assignment.
            _hasHostCommandAssignment = false;
            _hostCommandAssignmentArmyMode = false;
            _hostApprovedCommandMask = 0;
            _hostCommandAssignmentPlayerGeneral = false;
            _hostCommandAssignmentPlayerSergeant = false;
            _hostCommandAssignmentSide = 0;
            _hostCommandAssignmentRole = 0;
            // DateTime.MinValue and -1 mark the throttles as never fired, so the first log, replay
            // request or refresh is not delayed.
            _nextCommandAssignmentAckLogUtc = DateTime.MinValue;
            _nextCommandAssignmentReplayRequestUtc = DateTime.MinValue;
            _lastEarlyRemoteHostRelocationSec = -1f;
            _earlyRemoteHostRelocationTotal = 0;
            _earlyRemoteHostRelocationProofLogs = 0;
            _lastSelectionVisualRefreshMask = 0;
            _lastSelectionVisualRefreshSec = -1f;
            _selectionVisualRefreshProofLogs = 0;
            _selectionVisualRefreshFailureLogs = 0;
            _clientSelectionContourAgents.Clear();
            _lastSelectionContourMask = 0;
            _lastSelectionContourRefreshSec = -1f;
            _selectionContourProofLogs = 0;
            _selectionContourFailureLogs = 0;
            // Resetting the applied flag and the retry timer lets the siege guard run again for
            // this mission. Both guard methods return immediately once the flag is set.
            _siegeMachinePlayerUseGuardApplied = false;
            _siegeMachinePlayerUseGuardRetryElapsed = 0f;

            // In test mode the active composition prefix is logged, or "none" when the suite is
            // not a composition suite. The expected counts are discarded here.
            if (CoopSession.IsTestMode)
            {
                var hasPrefix = TryGetE2ECompositionPrefix(
                    out var prefix,
                    out _,
                    out _,
                    out _,
                    out _);
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE E2E] initialized testMode=1 suite=" +
                    CoopSession.TestSuiteName + " prefix=" + (hasPrefix ? prefix : "none"));
            }
            LogCrashDebugGates();
            // The shared SpNativeBattleBehavior may have held a command assignment and spawns that
            // arrived before this behavior existed. They are handed over now, the command
            // assignment first. Nothing is drained when that instance is null.
            SpNativeBattleBehavior.Instance?.DrainBufferedCommandAssignment(this);
            SpNativeBattleBehavior.Instance?.DrainBufferedSpawns(this);
            // The first attempt at the siege guard. If no machines exist yet,
            // TickSiegeMachinePlayerUseGuard retries it.
            ApplySiegeMachinePlayerUseGuard("initialize");
            SubscribeOrderEventIfClient();
        }

        /// <summary>
        /// Retries the siege-machine guard at most once per
        /// SiegeMachinePlayerUseGuardRetryIntervalSec of accumulated frame time. It stops for good
        /// once the guard has been applied.
        /// </summary>
        private void TickSiegeMachinePlayerUseGuard(float dt)
        {
            if (_siegeMachinePlayerUseGuardApplied)
                return;

            _siegeMachinePlayerUseGuardRetryElapsed += dt;
            if (_siegeMachinePlayerUseGuardRetryElapsed < SiegeMachinePlayerUseGuardRetryIntervalSec)
                return;

            // The timer resets before each attempt, so a failed attempt waits a full interval
            // before the next one.
            _siegeMachinePlayerUseGuardRetryElapsed = 0f;
            ApplySiegeMachinePlayerUseGuard("tick");
        }

        /// <summary>
        /// Stops the local player from using battering rams, siege towers and ranged siege weapons.
        /// It does this by disabling player use on each of their standing points. The guard runs
        /// only on a client or spectator in a single-player-native battle on a siege map.
        /// </summary>
        private void ApplySiegeMachinePlayerUseGuard(string source)
        {
            if (_siegeMachinePlayerUseGuardApplied)
                return;

            if (!CoopSession.InSpNativeBattle ||
                (!CoopSession.IsClient && !CoopSession.IsSpectator))
            {
                return;
            }

            var mission = Mission.Current;
            if (mission == null)
                return;

            // A map counts as a siege map when either the siege-engines logic or the siege
            // deployment controller is present.
            var isSiegeMap =
                mission.GetMissionBehavior<MissionSiegeEnginesLogic>() != null ||
                mission.GetMissionBehavior<SiegeDeploymentMissionController>() != null;
            if (!isSiegeMap)
                return;

            var missionObjects = mission.MissionObjects;
            if (missionObjects == null)
                return;

            var machineCount = 0;
            var standingPointCount = 0;
            // Iterates over a copied list rather than the live MissionObjects collection.
            foreach (var missionObject in missionObjects.ToList())
            {
                if (!(missionObject is SiegeWeapon weapon))
                    continue;

                if (!IsGuardedSiegeUseWeapon(weapon))
                    continue;

                // Guarded machines are counted even when their standing points are already
                // disabled. Standing points, by contrast, are counted only when this pass disables
                // them.
                machineCount++;
                var standingPoints = weapon.StandingPoints;
                if (standingPoints == null)
                    continue;

                for (var index = 0; index < standingPoints.Count; index++)
                {
                    var standingPoint = standingPoints[index];
                    if (standingPoint == null || standingPoint.IsDisabledForPlayers)
                        continue;

                    standingPoint.IsDisabledForPlayers = true;
                    standingPointCount++;
                }
            }

            // When no guarded machine exists yet, the flag stays false, so the tick keeps retrying
            // until machines appear. Once at least one machine is found the guard counts as
            // applied, even if no standing point needed changing.
            if (machineCount <= 0)
                return;

            _siegeMachinePlayerUseGuardApplied = true;
            var role = CoopSession.IsSpectator ? "SPECTATOR" : "CLIENT";
            DiagnosticLog2.Debug(
                "[" + role + " SPNATIVE SIEGE USE] " +
                $"disabled player use on siege-machine standing points source={source} " +
                $"machines={machineCount} standingPoints={standingPointCount}");
        }

        private static bool IsGuardedSiegeUseWeapon(SiegeWeapon weapon)
        {
            return weapon is BatteringRam ||
                   weapon is SiegeTower ||
                   weapon is RangedSiegeWeapon;
        }

        /// <summary>
        /// Logs every crash-debug gate in one line. The line is written only when at least one
        /// Enable gate is true or at least one Disable gate is true. When all gates are in their
        /// default state, nothing is logged.
        /// </summary>
        private static void LogCrashDebugGates()
        {
            if (!CoopSession.EnableSpNativeCrashBreadcrumbs &&
                !CoopSession.DisableSpNativeClientMissileSpawn &&
                !CoopSession.DisableSpNativeWieldApply &&
                !CoopSession.DisableSpNativeWieldSetIndexAsClient &&
                !CoopSession.DisableSpNativeWieldUpdateAgentStats &&
                !CoopSession.DisableSpNativeWieldTryWield &&
                !CoopSession.DisableSpNativeWieldSheath &&
                !CoopSession.DisableSpNativeWieldVisualRefresh &&
                !CoopSession.EnableSpNativeWieldVisualSuccessLogging &&
                !CoopSession.DisableSpNativeEmergencyTeleport &&
                !CoopSession.DisableSpNativeTargetAuthorityApply &&
                !CoopSession.DisableSpNativeDeadAgentQuarantine &&
                !CoopSession.DisableSpNativeEndBattleMissileSuppress &&
                !CoopSession.DisableSpNativeStateMovementApply &&
                !CoopSession.DisableSpNativeFootCatchup &&
                !CoopSession.DisableSpNativeClientMainAgentFallback &&
                !CoopSession.DisableSpNativeHostOwnedFallback &&
                !CoopSession.DisableSpNativeClientOwnedFallback &&
                !CoopSession.EnableSpNativeSpawnGuardDetailLogging &&
                !CoopSession.DisableSpNativeClientMissionEndSuppression &&
                !CoopSession.DisableSpNativeScoreboardSuppression)
            {
                return;
            }

            DiagnosticLog2.Debug(
                "[CLIENT SPNATIVE DEBUG-GATE] " +
                $"crashBreadcrumbs={CoopSession.EnableSpNativeCrashBreadcrumbs} " +
                $"disableMissiles={CoopSession.DisableSpNativeClientMissileSpawn} " +
                $"disableWieldApply={CoopSession.DisableSpNativeWieldApply} " +
                $"disableWieldSetIndex={CoopSession.DisableSpNativeWieldSetIndexAsClient} " +
                $"disableWieldUpdateStats={CoopSession.DisableSpNativeWieldUpdateAgentStats} " +
                $"disableWieldTryWield={CoopSession.DisableSpNativeWieldTryWield} " +
                $"disableWieldSheath={CoopSession.DisableSpNativeWieldSheath} " +
                $"disableWieldVisuals={CoopSession.DisableSpNativeWieldVisualRefresh} " +
                $"logWieldVisualSuccess={CoopSession.EnableSpNativeWieldVisualSuccessLogging} " +
                $"disableEmergencyTeleport={CoopSession.DisableSpNativeEmergencyTeleport} " +
                $"disableTargetAuthority={CoopSession.DisableSpNativeTargetAuthorityApply} " +
                $"disableDeadQuarantine={CoopSession.DisableSpNativeDeadAgentQuarantine} " +
                $"disableEndBattleMissileSuppress={CoopSession.DisableSpNativeEndBattleMissileSuppress} " +
                $"disableStateMovement={CoopSession.DisableSpNativeStateMovementApply} " +
                $"disableFootCatchup={CoopSession.DisableSpNativeFootCatchup} " +
                $"disableClientMainFallback={CoopSession.DisableSpNativeClientMainAgentFallback} " +
                $"disableHostOwnedFallback={CoopSession.DisableSpNativeHostOwnedFallback} " +
                $"disableClientOwnedFallback={CoopSession.DisableSpNativeClientOwnedFallback} " +
                $"logSpawnGuardDetail={CoopSession.EnableSpNativeSpawnGuardDetailLogging} " +
                $"disableClientMissionEndSuppression={CoopSession.DisableSpNativeClientMissionEndSuppression} " +
                $"disableScoreboardSuppression={CoopSession.DisableSpNativeScoreboardSuppression}");
        }

        /// <summary>
        /// The base handler runs first. Then the hit is passed on, with the same arguments, to the
        /// client's local damage handling.
        /// </summary>
        public override void OnAgentHit(
            Agent affectedAgent,
            Agent affectorAgent,
            in MissionWeapon affectorWeapon,
            in Blow blow,
            in AttackCollisionData attackCollisionData)
        {
            base.OnAgentHit(
                affectedAgent,
                affectorAgent,
                in affectorWeapon,
                in blow,
                in attackCollisionData);

            HandleClientLocalDamageAfterHit(
                affectedAgent,
                affectorAgent,
                in affectorWeapon,
                in blow,
                in attackCollisionData);
        }
    }
}
