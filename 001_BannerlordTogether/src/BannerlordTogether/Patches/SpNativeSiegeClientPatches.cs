/*
 * Harmony patches that keep a co-op client or spectator campaign from running logic that the
 * session leaves to the host, and that guard native siege code against bad formation state. In
 * siege missions on a client or spectator, formation-leave calls on UsableMachine are checked
 * first: agents of the leaving formation whose state is inconsistent are stopped, and an
 * IndexOutOfRangeException thrown by that call is swallowed. A depth counter, raised around
 * MapEventSide.MakeReadyForMission, makes WoundedHitPointLimit report 0 for the main hero, the
 * remote player's hero and companions while the battle roster is prepared. The remaining prefixes
 * skip campaign behaviour registration, daily ticks or army joins by returning false, based on
 * CoopSession's role flags or on SiegeSyncBehavior's verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Diagnostics;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// The attribute names no target, so Harmony takes the patched methods from TargetMethods. The
    /// prefix repairs machine membership before the native call, and the finalizer absorbs one
    /// exception type after it. Both act only in a scoped siege client mission.
    /// </summary>
    [HarmonyPatch]
    internal static class SpNativeClientUsableMachineFormationLeaveGuardPatch
    {
        /// <summary>
        /// Budget for Log messages across the whole process; the counters are static and nothing
        /// shown resets them.
        /// </summary>
        private const int LogCap = 40;
        /// <summary>
        /// Separate budget for the diagnostic-only "nothing to clear" messages, which can fire on
        /// every formation leave.
        /// </summary>
        private const int DiagnosticLogCap = 80;
        private static int _logCount;
        private static int _diagnosticLogCount;
        /// <summary>
        /// Reflected handle to LineFormation's private unit grid. If the field is not found this is
        /// null, and the grid checks and the grid part of formation descriptions are then skipped.
        /// </summary>
        private static readonly FieldInfo LineUnits2DField =
            AccessTools.Field(typeof(LineFormation), "_units2D");

        /// <summary>
        /// EndsWith also matches explicitly implemented interface methods, whose metadata names
        /// carry the interface prefix. Requiring exactly one Formation parameter excludes other
        /// overloads. Only methods declared on UsableMachine itself are returned, not overrides in
        /// subclasses.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
            => AccessTools.GetDeclaredMethods(typeof(UsableMachine))
                .Where(method =>
                    method.Name.EndsWith("OnFormationLeave", StringComparison.Ordinal) &&
                    method.GetParameters().Length == 1 &&
                    method.GetParameters()[0].ParameterType == typeof(Formation));

        /// <summary>
        /// A void prefix, so the native method always runs afterwards. Any exception from the scan
        /// is caught and logged, so a failed check never blocks the native formation leave.
        /// </summary>
        private static void Prefix(UsableMachine __instance, Formation formation)
        {
            if (!IsScopedSiegeClientMission(out var mission))
                return;
            try
            {
                // False means no agent was cleared, either because nothing was unsafe or because
                // the machine had no standing points. That case is written only to the gated
                // diagnostic log.
                if (!TryClearUnsafeFormationLeaveAgents(
                        __instance, formation, mission,
                        out var standingPointCount,
                        out var usersSeen,
                        out var movingSeen,
                        out var defendersSeen,
                        out var usersCleared,
                        out var movingCleared,
                        out var defendersCleared,
                        out var firstReason))
                {
                    LogFormationLeaveDiagnostic(
                        "checked UsableMachine formation leave without unsafe membership " +
                        $"machine={DescribeMachine(__instance)} " +
                        $"formation={DescribeFormation(formation)} " +
                        $"standingPoints={standingPointCount} usersSeen={usersSeen} movingSeen={movingSeen} defendersSeen={defendersSeen}");
                    return;
                }
                // Reached only when at least one agent was stopped. The seen/cleared counts show
                // how much of the machine's membership the scan had to undo.
                Log(
                    "cleared unsafe machine membership before UsableMachine formation leave " +
                    $"machine={DescribeMachine(__instance)} " +
                    $"formation={DescribeFormation(formation)} usersCleared={usersCleared} movingCleared={movingCleared} defendersCleared={defendersCleared} " +
                    $"standingPoints={standingPointCount} usersSeen={usersSeen} movingSeen={movingSeen} defendersSeen={defendersSeen} " +
                    $"firstReason={firstReason}");
            }
            catch (Exception ex)
            {
                Log(
                    "precondition scan failed before UsableMachine formation leave; native flow will continue " +
                    $"machine={DescribeMachine(__instance)} formation={DescribeFormation(formation)} error={ex.GetType().Name}:{ex.Message}");
            }
        }

        /// <summary>
        /// Harmony hands any exception from the original method to this finalizer. Returning null
        /// swallows it, and returning it rethrows it unchanged. Only an IndexOutOfRangeException
        /// inside a scoped siege client mission is swallowed; every other exception, and every
        /// exception in other contexts, propagates.
        /// </summary>
        private static Exception Finalizer(
            UsableMachine __instance,
            Formation formation,
            Exception __exception)
        {
            if (__exception == null)
                return null;
            if (!(__exception is IndexOutOfRangeException))
                return __exception;
            // The scope is read again here, after the failure, from Mission.Current and the
            // session flags at that moment.
            if (!IsScopedSiegeClientMission(out _))
                return __exception;
            Log(
                "suppressed UsableMachine formation leave IndexOutOfRangeException " +
                $"machine={DescribeMachine(__instance)} formation={DescribeFormation(formation)} " +
                $"error={__exception.GetType().Name}:{__exception.Message}");
            return null;
        }

        /// <summary>
        /// All four conditions must hold: a current mission, an SP-native battle in the session, a
        /// local role of client or spectator, and a MissionSiegeEnginesLogic behaviour on the
        /// mission. Host-side missions and missions without siege engine logic are left to native
        /// code.
        /// </summary>
        private static bool IsScopedSiegeClientMission(out Mission mission)
        {
            mission = Mission.Current;
            return mission != null &&
                   CoopSession.InSpNativeBattle &&
                   (CoopSession.IsClient || CoopSession.IsSpectator) &&
                   mission.GetMissionBehavior<MissionSiegeEnginesLogic>() != null;
        }

        /// <summary>
        /// Walks the standing points from last to first and looks at three slots on each: the user
        /// (only if AI-controlled), the moving agent, and each defending agent. A slot counts only
        /// when its agent belongs to the leaving formation. Each unsafe agent is stopped, and only
        /// the first reason found is kept. Example: with 4 points, an AI user on point 3 whose grid
        /// cell holds another unit gives usersSeen=1, usersCleared=1, firstReason
        /// "line-index-mismatch:...:slot=user:sp=3:...", and returns true.
        /// </summary>
        private static bool TryClearUnsafeFormationLeaveAgents(
            UsableMachine machine,
            Formation formation,
            Mission mission,
            out int standingPointCount,
            out int usersSeen,
            out int movingSeen,
            out int defendersSeen,
            out int usersCleared,
            out int movingCleared,
            out int defendersCleared,
            out string firstReason)
        {
            standingPointCount = 0;
            usersSeen = 0;
            movingSeen = 0;
            defendersSeen = 0;
            usersCleared = 0;
            movingCleared = 0;
            defendersCleared = 0;
            firstReason = "none";
            // A null machine, a null standing-point list or a null formation ends the scan with
            // all counts at zero and firstReason "none".
            var standingPoints = machine?.StandingPoints;
            if (standingPoints == null || formation == null)
                return false;
            standingPointCount = standingPoints.Count;
            for (var standingPointIndex = standingPoints.Count - 1; standingPointIndex >= 0; standingPointIndex--)
            {
                var standingPoint = standingPoints[standingPointIndex];
                if (standingPoint == null)
                    continue;
                var userAgent = standingPoint.UserAgent;
                // Player-controlled users are never stopped here, but moving and defending agents
                // have no controller filter.
                if (userAgent != null && userAgent.IsAIControlled && userAgent.Formation == formation)
                {
                    usersSeen++;
                    if (TryGetUnsafeFormationLeaveReason(userAgent, formation, mission, out var userReason))
                    {
                        StopUnsafeUserAgent(userAgent);
                        usersCleared++;
                        // "none" is the sentinel for "no reason yet", so later unsafe agents still
                        // get cleared without overwriting the first reason.
                        if (firstReason == "none")
                            firstReason = FormatReason(userReason, "user", standingPointIndex, userAgent, formation);
                    }
                }
                var movingAgent = standingPoint.MovingAgent;
                if (movingAgent != null && movingAgent.Formation == formation)
                {
                    movingSeen++;
                    if (TryGetUnsafeFormationLeaveReason(movingAgent, formation, mission, out var movingReason))
                    {
                        StopUnsafeMovingAgent(standingPoint, movingAgent);
                        movingCleared++;
                        if (firstReason == "none")
                            firstReason = FormatReason(movingReason, "moving", standingPointIndex, movingAgent, formation);
                    }
                }
                if (standingPoint.DefendingAgents != null)
                {
                    // Iterating backwards means that if OnAIDefendEnd removes the current defender
                    // from this list, the next one to visit is not skipped.
                    for (var i = standingPoint.DefendingAgents.Count - 1; i >= 0; i--)
                    {
                        var defender = standingPoint.DefendingAgents[i];
                        if (defender == null || defender.Formation != formation)
                            continue;
                        defendersSeen++;
                        if (!TryGetUnsafeFormationLeaveReason(defender, formation, mission, out var defenderReason))
                            continue;
                        StopUnsafeDefendingAgent(standingPoint, defender);
                        defendersCleared++;
                        if (firstReason == "none")
                            firstReason = FormatReason(defenderReason, "defender", standingPointIndex, defender, formation);
                    }
                }
            }
            return usersCleared > 0 || movingCleared > 0 || defendersCleared > 0;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one names the reason: null agent,
        /// agent in another mission, inactive agent, formation mismatch, formation without a team,
        /// player-controlled agent inside an AI formation it does not own, then the line-grid
        /// check. Returning false leaves the agent to native code.
        /// </summary>
        private static bool TryGetUnsafeFormationLeaveReason(
            Agent agent,
            Formation formation,
            Mission mission,
            out string reason)
        {
            reason = string.Empty;
            if (agent == null)
            {
                reason = "agent-null";
                return true;
            }
            if (agent.Mission != mission)
            {
                reason = "mission-mismatch";
                return true;
            }
            if (!agent.IsActive())
            {
                reason = "inactive";
                return true;
            }
            if (formation == null || agent.Formation != formation)
            {
                reason = "formation-mismatch";
                return true;
            }
            if (formation.Team == null)
            {
                reason = "team-null";
                return true;
            }
            // A player-controlled agent is fine in a formation it owns, or in one not under AI
            // control. Otherwise it is flagged.
            if (agent.Controller == AgentControllerType.Player &&
                formation.IsAIControlled &&
                formation.PlayerOwner != agent)
            {
                reason = "player-agent-in-ai-formation";
                return true;
            }
            if (TryGetUnsafeLineFormationReason(agent, formation, out var lineReason))
            {
                reason = lineReason;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only LineFormation arrangements are inspected. Any other arrangement, a missing
        /// reflected field or a null grid counts as safe. Negative file or rank indices mean the
        /// unit holds no grid cell and is also safe. Example: file 5, rank 0 in a 4x2 grid gives
        /// "line-index-out-of-range:5,0/4,2". A cell that holds a different unit gives
        /// "line-index-mismatch".
        /// </summary>
        private static bool TryGetUnsafeLineFormationReason(Agent agent, Formation formation, out string reason)
        {
            reason = string.Empty;
            if (!(formation.Arrangement is LineFormation lineFormation))
                return false;
            if (LineUnits2DField == null)
                return false;
            var units2D = LineUnits2DField.GetValue(lineFormation) as MBList2D<IFormationUnit>;
            if (units2D == null)
                return false;
            // File and rank are read through the IFormationUnit interface, so this works whether
            // Agent implements those members explicitly or implicitly.
            IFormationUnit formationUnit = agent;
            var fileIndex = formationUnit.FormationFileIndex;
            var rankIndex = formationUnit.FormationRankIndex;
            if (fileIndex < 0 || rankIndex < 0)
                return false;
            if (fileIndex >= units2D.Count1 || rankIndex >= units2D.Count2)
            {
                reason = $"line-index-out-of-range:{fileIndex},{rankIndex}/{units2D.Count1},{units2D.Count2}";
                return true;
            }
            // ReferenceEquals compares identity, not equality. An occupant that is null or not an
            // Agent is reported as "none".
            var occupant = units2D[fileIndex, rankIndex];
            if (!ReferenceEquals(occupant, formationUnit))
            {
                var occupantAgent = occupant as Agent;
                reason = $"line-index-mismatch:{fileIndex},{rankIndex}:occupant={(occupantAgent != null ? occupantAgent.Index.ToString() : "none")}";
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is the stop step shared by all three slot kinds, and a null agent is ignored.
        /// </summary>
        private static void StopUnsafeUserAgent(Agent agent)
        {
            if (agent == null)
                return;
            agent.StopUsingGameObjectMT(false, Agent.StopUsingGameObjectFlags.None);
        }

        /// <summary>
        /// Stopping comes first. OnMoveToStopped then runs only if the point still records this
        /// agent as its mover, so the slot is released at most once.
        /// </summary>
        private static void StopUnsafeMovingAgent(StandingPoint standingPoint, Agent agent)
        {
            StopUnsafeUserAgent(agent);
            if (standingPoint?.MovingAgent == agent)
                standingPoint.OnMoveToStopped(agent);
        }

        /// <summary>
        /// After stopping, OnAIDefendEnd is called only while the point still lists the agent as a
        /// defender.
        /// </summary>
        private static void StopUnsafeDefendingAgent(StandingPoint standingPoint, Agent agent)
        {
            StopUnsafeUserAgent(agent);
            if (standingPoint?.DefendingAgents != null && standingPoint.DefendingAgents.Contains(agent))
                standingPoint.OnAIDefendEnd(agent);
        }

        /// <summary>
        /// Builds a colon-separated token for the log, for example
        /// "inactive:slot=defender:sp=2:agent=17:state=...:file=1:rank=0:formation=...:char=...".
        /// Here sp is the standing-point index in the machine's list.
        /// </summary>
        private static string FormatReason(string reason, string slotKind, int standingPointIndex, Agent agent, Formation formation)
        {
            if (agent == null)
                return $"{reason}:slot={slotKind}:sp={standingPointIndex}:agent=null";
            IFormationUnit formationUnit = agent;
            var characterId = agent.Character?.StringId ?? "(none)";
            return $"{reason}:slot={slotKind}:sp={standingPointIndex}:agent={agent.Index}:state={agent.State}:controller={agent.Controller}:" +
                   $"file={formationUnit.FormationFileIndex}:rank={formationUnit.FormationRankIndex}:formation={DescribeFormation(formation)}:char={characterId}";
        }

        /// <summary>
        /// Owner is -1 when no player owns the formation. The grid suffix appears only for line
        /// formations whose grid could be read, for example
        /// "idx=0:team=Attacker:count=12:ai=True:owner=-1:arr=LineFormation:grid=6x2".
        /// </summary>
        private static string DescribeFormation(Formation formation)
        {
            if (formation == null)
                return "null";
            var team = formation.Team?.Side.ToString() ?? "none";
            var owner = formation.PlayerOwner?.Index ?? -1;
            var arrangement = formation.Arrangement?.GetType().Name ?? "null";
            var grid = "";
            if (formation.Arrangement is LineFormation lineFormation &&
                LineUnits2DField?.GetValue(lineFormation) is MBList2D<IFormationUnit> units2D)
            {
                grid = $":grid={units2D.Count1}x{units2D.Count2}";
            }
            return $"idx={formation.Index}:team={team}:count={formation.CountOfUnits}:ai={formation.IsAIControlled}:owner={owner}:arr={arrangement}{grid}";
        }

        private static string DescribeMachine(UsableMachine machine)
        {
            if (machine == null)
                return "null";
            // Combines the concrete machine type, its mission object id with the runtime-created
            // flag, and the scene entity's name and guid, so a log line can be matched to a scene
            // object.
            return $"{machine.GetType().Name}:id={machine.Id.Id}:createdAtRuntime={machine.Id.CreatedAtRuntime}:name={GetEntityName(machine)}:guid={GetEntityGuid(machine)}";
        }

        /// <summary>
        /// Logging must not throw. An invalid entity yields an empty name, and an exception yields
        /// "name-error:" followed by the exception type.
        /// </summary>
        private static string GetEntityName(SynchedMissionObject missionObject)
        {
            try
            {
                return missionObject.GameEntity.IsValid ? missionObject.GameEntity.Name ?? "" : "";
            }
            catch (Exception ex)
            {
                return $"name-error:{ex.GetType().Name}";
            }
        }

        /// <summary>
        /// Same pattern as GetEntityName, for the entity guid.
        /// </summary>
        private static string GetEntityGuid(SynchedMissionObject missionObject)
        {
            try
            {
                return missionObject.GameEntity.IsValid ? missionObject.GameEntity.GetGuid() ?? "" : "";
            }
            catch (Exception ex)
            {
                return $"guid-error:{ex.GetType().Name}";
            }
        }

        /// <summary>
        /// Not gated by the diagnostic-logging switch. Once 40 messages have been written, later
        /// ones are dropped silently. The tag marks a spectator, and any other caller reaching here
        /// is tagged CLIENT.
        /// </summary>
        private static void Log(string message)
        {
            if (_logCount >= LogCap)
                return;
            _logCount++;
            var role = CoopSession.IsSpectator ? "SPECTATOR" : "CLIENT";
            DiagnosticLog2.Log($"[{role} SPNATIVE SIEGE DETACH] {message}");
        }

        /// <summary>
        /// The counter rises only when a line is actually written, so time spent with diagnostic
        /// logging disabled does not use up the 80-line budget.
        /// </summary>
        private static void LogFormationLeaveDiagnostic(string message)
        {
            if (!DiagnosticLog2.IsDiagnosticLoggingEnabled() ||
                _diagnosticLogCount >= DiagnosticLogCap)
                return;
            _diagnosticLogCount++;
            var role = CoopSession.IsSpectator ? "SPECTATOR" : "CLIENT";
            DiagnosticLog2.WriteDiagnostic($"[{role} SPNATIVE SIEGE DETACH] {message}");
        }
    }

    /// <summary>
    /// Tracks, through a nesting depth, whether code is running inside
    /// MapEventSide.MakeReadyForMission during an SP-native battle. WoundedHitPointLimit is
    /// overridden only inside that window.
    /// </summary>
    internal static class SpNativeWoundedBattleSpawnPolicy
    {
        private static int _makeReadyDepth;
        private static int _logCount;
        private const int LogCap = 20;

        /// <summary>
        /// The depth is raised only in an SP-native battle. Outside one the window stays closed,
        /// and the matching End call is kept harmless by its zero floor.
        /// </summary>
        public static void BeginMissionReadyRoster()
        {
            if (!CoopSession.InSpNativeBattle)
                return;
            _makeReadyDepth++;
        }

        /// <summary>
        /// This runs unconditionally from the finalizer. The floor at 0 stops an End that had no
        /// counted Begin from driving the depth negative.
        /// </summary>
        public static void EndMissionReadyRoster()
        {
            if (_makeReadyDepth > 0)
                _makeReadyDepth--;
        }

        /// <summary>
        /// True only inside the window, still in an SP-native battle, and for a non-null hero that
        /// is the main hero, the remote player's hero or any companion.
        /// </summary>
        public static bool ShouldUseLowWoundedLimit(Hero hero)
        {
            if (_makeReadyDepth <= 0 || !CoopSession.InSpNativeBattle || hero == null)
                return false;
            return IsCoopPlayerOrCompanion(hero);
        }

        /// <summary>
        /// Writes at most 20 lines. The hero is classified in priority order: main, then remote
        /// player (matched by string id), then companion, then unknown.
        /// </summary>
        public static void LogLowLimit(Hero hero, int result)
        {
            if (_logCount >= LogCap || hero == null)
                return;
            _logCount++;
            var kind = hero == Hero.MainHero
                ? "main"
                : string.Equals(hero.StringId ?? "", CoopSession.GhostHeroStringId ?? "", StringComparison.Ordinal)
                    ? "remote-player"
                    : hero.CompanionOf != null
                        ? "companion"
                        : "unknown";
            DiagnosticLog2.Log(
                "[SPNATIVE WOUNDED SPAWN] low wounded limit applied " +
                $"hero={hero.StringId ?? "unknown"} kind={kind} hp={hero.HitPoints}/{hero.MaxHitPoints} " +
                $"limit={result}");
        }

        /// <summary>
        /// The emptiness guard on the ghost id stops a hero with a null or empty StringId,
        /// coalesced to "", from matching an unset ghost id.
        /// </summary>
        private static bool IsCoopPlayerOrCompanion(Hero hero)
        {
            if (hero == Hero.MainHero)
                return true;
            if (!string.IsNullOrEmpty(CoopSession.GhostHeroStringId) &&
                string.Equals(hero.StringId ?? "", CoopSession.GhostHeroStringId, StringComparison.Ordinal))
                return true;
            return hero.CompanionOf != null;
        }
    }

    /// <summary>
    /// The prefix opens the window and the finalizer closes it. The finalizer also runs when
    /// MakeReadyForMission throws, so an exception cannot leave the depth raised, and returning
    /// __exception rethrows it unchanged.
    /// </summary>
    [HarmonyPatch(typeof(MapEventSide), "MakeReadyForMission")]
    internal static class SpNativeMapEventSideMakeReadyForMissionPatch
    {
        private static void Prefix() => SpNativeWoundedBattleSpawnPolicy.BeginMissionReadyRoster();

        private static Exception Finalizer(Exception __exception)
        {
            SpNativeWoundedBattleSpawnPolicy.EndMissionReadyRoster();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.GameComponents.DefaultCharacterStatsModel),
        nameof(TaleWorlds.CampaignSystem.GameComponents.DefaultCharacterStatsModel.WoundedHitPointLimit))]
    internal static class SpNativeWoundedHitPointLimitPatch
    {
        /// <summary>
        /// Returning false skips the native stats model and reports a wounded limit of 0 for heroes
        /// the policy selects. Every other call gets the native result.
        /// </summary>
        private static bool Prefix(Hero hero, ref int __result)
        {
            if (!SpNativeWoundedBattleSpawnPolicy.ShouldUseLowWoundedLimit(hero))
                return true;
            __result = 0;
            SpNativeWoundedBattleSpawnPolicy.LogLowLimit(hero, __result);
            return false;
        }
    }

    /// <summary>
    /// On a client, RegisterEvents is skipped, so this behaviour never subscribes to campaign
    /// events there. The host and spectators register normally.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.AiBehaviors.AiArmyMemberBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.AiBehaviors.AiArmyMemberBehavior.RegisterEvents))]
    internal static class SuppressClientAiArmyMemberBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(Army), "OnAddPartyInternal")]
    internal static class BlockGhostPartyFromArmyPatch
    {
        /// <summary>
        /// Applies only on the host, and only to parties listed as ghost party ids. When
        /// ArmySyncBehavior currently allows a controlled insertion, the native add runs. Otherwise
        /// the ghost's army reference is cleared and the native add is skipped. Non-ghost parties
        /// and non-host roles always run the native code.
        /// </summary>
        private static bool Prefix(MobileParty mobileParty)
        {
            if (CoopSession.IsHost && CoopSession.GhostPartyIds.Contains(mobileParty.StringId))
            {
                if (ArmySyncBehavior.IsHostGhostArmyInsertionAllowed)
                {
                    DiagnosticLog2.LogInfo($"[HOST] Allowed controlled ghost {mobileParty.StringId} army insertion");
                    return true;
                }
                ArmySyncBehavior.ClearBlockedGhostArmyReference(mobileParty, "uncontrolled-native-army-add");
                DiagnosticLog2.LogInfo($"[HOST] Blocked ghost {mobileParty.StringId} from joining army");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.InfluenceGainCampaignBehavior), "OnPrisonerDonatedToSettlement")]
    internal static class SuppressClientInfluenceGainOnPrisonerDonatedPatch
    {
        /// <summary>
        /// On clients, only donations by parties whose actual clan is the player clan run the
        /// native influence gain. Every other donation is skipped and logged as diagnostic. The
        /// host and spectators are unaffected.
        /// </summary>
        private static bool Prefix(
            MobileParty donatingParty,
            FlattenedTroopRoster donatedPrisoners,
            Settlement donatedSettlement)
        {
            if (!CoopSession.IsClient)
                return true;
            if (donatingParty?.ActualClan == Clan.PlayerClan)
                return true;
            DiagnosticLog2.LogDiagnostic(
                $"[KINGDOM][INFLUENCE] SuppressMirroredPrisonerDonation " +
                $"donorParty={donatingParty?.StringId ?? "null"} donorClan={donatingParty?.ActualClan?.StringId ?? "null"} " +
                $"settlement={donatedSettlement?.StringId ?? "null"} ownerClan={donatedSettlement?.OwnerClan?.StringId ?? "null"}");
            return false;
        }
    }

    /// <summary>
    /// The prefixes from here through the garrison owner-changed patch skip their militia or
    /// garrison handler whenever the local role is client.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.MilitiasCampaignBehavior), "OnNewGameCreatedPartialFollowUp")]
    internal static class SuppressClientMilitiasNewGamePatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.MilitiasCampaignBehavior), "OnAfterSiegeCompleted")]
    internal static class SuppressClientMilitiasAfterSiegePatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.GarrisonTroopsCampaignBehavior), "OnSettlementEntered")]
    internal static class SuppressClientGarrisonSettlementEnteredPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.GarrisonTroopsCampaignBehavior), "OnNewGameCreatedPartialFollowUpEvent")]
    internal static class SuppressClientGarrisonNewGamePatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.GarrisonTroopsCampaignBehavior), "OnSettlementOwnerChanged")]
    internal static class SuppressClientGarrisonOwnerChangedPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    /// <summary>
    /// The registration patches from here through the village heal patch work like the AI army one:
    /// each behaviour is never wired to campaign events on a client.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.RebellionsCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.RebellionsCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientRebellionsBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.FactionDiscontinuationCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.FactionDiscontinuationCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientFactionDiscontinuationBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.LordDefectionCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.LordDefectionCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientLordDefectionBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.BarterBehaviors.DiplomaticBartersBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.BarterBehaviors.DiplomaticBartersBehavior.RegisterEvents))]
    internal static class SuppressClientDiplomaticBartersBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.KingdomDecisionProposalBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.KingdomDecisionProposalBehavior.RegisterEvents))]
    internal static class SuppressClientKingdomDecisionProposalBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.AllianceCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.AllianceCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientAllianceBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.GarrisonRecruitmentCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.GarrisonRecruitmentCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientGarrisonRecruitmentBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.VillageGoodProductionCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.VillageGoodProductionCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientVillageGoodProductionBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.VillageHealCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.VillageHealCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientVillageHealBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.PartyHealCampaignBehavior), "TryHealOrWoundParty")]
    internal static class SuppressClientMergedSiegeDefenderPartyHealingPatch
    {
        /// <summary>
        /// A null party runs the native heal. If SiegeSyncBehavior.Instance is null, the comparison
        /// with true fails and the native heal also runs. Only a positive verdict skips it, logged
        /// with the party id falling back to the settlement id, and the settlement falling back to
        /// the party's current settlement.
        /// </summary>
        private static bool Prefix(PartyBase partyBase)
        {
            if (partyBase == null)
                return true;
            if (SiegeSyncBehavior.Instance?.ShouldSuppressClientMergedAttackerDefenderHealing(
                    partyBase.MobileParty,
                    partyBase.Settlement,
                    "PartyHealCampaignBehavior.TryHealOrWoundParty",
                    out var reason) == true)
            {
                SuppressClientMergedSiegeDefenderDriftLog.Log(
                    "PartyHealCampaignBehavior.TryHealOrWoundParty",
                    partyBase.MobileParty?.StringId ?? partyBase.Settlement?.StringId ?? "unknown",
                    partyBase.Settlement?.StringId ?? partyBase.MobileParty?.CurrentSettlement?.StringId ?? "none",
                    reason);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Campaign), "DailyTickSettlement")]
    internal static class SuppressClientMergedSiegeSettlementDailyTickPatch
    {
        /// <summary>
        /// Same verdict as the heal patch, but with no party. A positive verdict skips the whole
        /// native daily settlement tick for that settlement.
        /// </summary>
        private static bool Prefix(Settlement settlement)
        {
            if (settlement == null)
                return true;
            if (SiegeSyncBehavior.Instance?.ShouldSuppressClientMergedAttackerDefenderHealing(
                    null,
                    settlement,
                    "Campaign.DailyTickSettlement",
                    out var reason) == true)
            {
                SuppressClientMergedSiegeDefenderDriftLog.Log(
                    "Campaign.DailyTickSettlement",
                    settlement.StringId ?? "unknown",
                    settlement.StringId ?? "none",
                    reason);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.CraftingCampaignBehavior), "DailyTick")]
    internal static class SuppressClientCraftingDailyTickPatch
    {
        /// <summary>
        /// Only the first suppression in the process is logged. Every later client call is still
        /// suppressed, just silently.
        /// </summary>
        private static bool _loggedSuppression;

        private static bool Prefix()
        {
            if (!CoopSession.IsClient)
                return true;
            if (!_loggedSuppression)
            {
                _loggedSuppression = true;
                DiagnosticLog2.LogDiagnostic("[CRAFTING][CLIENT] SuppressDailyOrderMaintenance hook=DailyTick");
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.CraftingCampaignBehavior), "DailyTickSettlement")]
    internal static class SuppressClientCraftingDailyTickSettlementPatch
    {
        /// <summary>
        /// Kept separate from the DailyTick flag, so each crafting hook logs its own first
        /// suppression once.
        /// </summary>
        private static bool _loggedSuppression;

        private static bool Prefix(Settlement settlement)
        {
            if (!CoopSession.IsClient)
                return true;
            if (!_loggedSuppression)
            {
                _loggedSuppression = true;
                DiagnosticLog2.LogDiagnostic($"[CRAFTING][CLIENT] SuppressDailyOrderMaintenance hook=DailyTickSettlement settlement={settlement?.StringId ?? "null"}");
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.BuildingsCampaignBehavior), "DailyTickSettlement")]
    internal static class SuppressClientBuildingsDailyTickPatch
    {
        /// <summary>
        /// On clients the native daily building tick is skipped for every settlement.
        /// </summary>
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.TownSecurityCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.TownSecurityCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientTownSecurityBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.PregnancyCampaignBehavior), nameof(TaleWorlds.CampaignSystem.CampaignBehaviors.PregnancyCampaignBehavior.RegisterEvents))]
    internal static class SuppressClientPregnancyBehaviorPatch
    {
        private static bool Prefix() => !CoopSession.IsClient;
    }

    /// <summary>
    /// On clients only the main party runs the native daily upgrade, and AI parties are skipped. On
    /// the host and on spectators every party runs it.
    /// </summary>
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.PartyUpgraderCampaignBehavior), "DailyTickParty")]
    internal static class SuppressClientAiPartyUpgradePatch
    {
        private static bool Prefix(MobileParty party)
        {
            if (!CoopSession.IsClient)
                return true;
            return party.IsMainParty;
        }
    }
}
