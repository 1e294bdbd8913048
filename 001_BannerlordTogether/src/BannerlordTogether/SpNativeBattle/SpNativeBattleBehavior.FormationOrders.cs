/*
 * Applies battle commands from a remote player to the host's running mission: formation membership
 * changes, formation orders, and an abort that ends the battle. Each command is checked against
 * the host behavior's per-agent owner table before anything changes. ClassifyFormationOwnership
 * sums up who owns a formation's units, and CanIssuerClaimFormation and
 * IsIssuerAllowedForFormation turn that result, together with the issuer id (0 or 1), into a yes
 * or no. Orders are issued through the team's PlayerOrderController after its owner and selection
 * are swapped for the client's; both are put back in a finally block. In deployment mode,
 * ForceRemoteDeploymentFormationPlacement can then re-place the affected formations and refresh
 * their units, depending on the order type.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BannerlordTogether.Network;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ScreenSystem;
using SandBox;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Moves each listed agent into the formation whose index matches the entry's class, then
        /// lets the client's controlled agent claim formations it may own. Each entry is checked in
        /// a fixed order, and the first check it fails only bumps that check's counter: owner
        /// table, live agent with a team, not the controlled agent, command-side team, formation
        /// found, approval. So an entry is never counted twice, and one bad entry does not stop the
        /// rest.
        /// </summary>
        private static void ApplyClientFormationMembership(BattleFormationMembershipPacket packet)
        {
            var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
            // With no host mission behavior there is no owner table to check against, so the whole
            // packet is dropped.
            if (hostBeh == null)
            {
                DiagnosticLog2.WriteLine(
                    "[HOST SPNATIVE FORM-MEMBER] skipped: no host mission behavior");
                return;
            }

            var mission = Mission.Current;
            if (mission == null) return;

            // A packet with null entries is treated as empty: nothing moves, and it is logged only
            // in verbose mode.
            var entries = packet.Entries ?? Array.Empty<BattleFormationMembershipEntry>();
            // Only issuer 1 has a controlled agent; for any other issuer this stays null, which
            // turns off both the controlled-agent skip and the claim step below.
            var controlledAgent = packet.IssuerPlayerId == 1
                ? hostBeh.ClientControlledAgent
                : null;
            // An explicit command role in the packet wins; a role of 0 falls back to the code
            // TeamRouter derives from the issuer id.
            var issuerRole = packet.CommandTeamRole != 0
                ? packet.CommandTeamRole
                : TeamRouter.ToSideRelationCode(packet.IssuerPlayerId);
            int moved = 0;
            int claimed = 0;
            int missingAgents = 0;
            int wrongOwner = 0;
            int wrongTeam = 0;
            int badFormation = 0;
            int controlledSkipped = 0;
            int notApproved = 0;
            // Holds each formation whose members or owner changed, without duplicates, so the
            // deployment refresh and probe log run once per formation rather than once per agent.
            var touched = new List<Formation>();

            foreach (var entry in entries)
            {
                // The agent must be in the owner table and owned by the issuer itself. An index
                // missing from the table is rejected the same way as one owned by someone else.
                if (!hostBeh.AgentOwnerByIndex.TryGetValue(
                        entry.HostAgentIndex,
                        out byte entryOwner) ||
                    entryOwner != packet.IssuerPlayerId)
                {
                    wrongOwner++;
                    continue;
                }

                var agent = mission.FindAgentWithIndex((int)entry.HostAgentIndex);
                if (agent == null || !agent.IsActive() || agent.Team == null)
                {
                    missingAgents++;
                    continue;
                }

                // The agent the client steers itself is never reassigned by a membership packet.
                if (ReferenceEquals(agent, controlledAgent))
                {
                    controlledSkipped++;
                    continue;
                }

                // A team passes if TeamRouter places it on the issuer's command side, or through
                // the issuer-1, role-2 fallback that accepts any team on the packet's battle side.
                if (!TeamRouter.IsTeamOnCommandSide(
                        mission,
                        agent.Team,
                        issuerRole,
                        packet.Side) &&
                    !IsOwnerDerivedGameplayClientCommandTeam(
                        packet.IssuerPlayerId,
                        issuerRole,
                        packet.Side,
                        agent.Team))
                {
                    wrongTeam++;
                    if (CoopSession.EnableVerboseLogging)
                    {
                        DiagnosticLog2.WriteLine($"[HOST SPNATIVE FORM-MEMBER] skipped wrong command team seq={packet.SequenceNumber} " +
                            $"hostIdx={entry.HostAgentIndex} issuer={packet.IssuerPlayerId} role={(SpNativeCommandTeamRole)issuerRole} " +
                            $"agentTeam={TeamRouter.DescribeTeamRouting(mission, agent.Team)}");
                    }
                    continue;
                }

                var formation = ResolveFormationByClass(
                    agent.Team,
                    entry.FormationClass);
                if (formation == null)
                {
                    badFormation++;
                    continue;
                }

                // Issuer 1 must pass the claim rule for the target formation even to move agents
                // into it. Issuer 0 skips this check here.
                if (packet.IssuerPlayerId == 1 &&
                    !CanIssuerClaimFormation(
                        packet.IssuerPlayerId,
                        formation,
                        hostBeh))
                {
                    notApproved++;
                    continue;
                }

                var oldFormation = agent.Formation;
                // Reassigning to the formation the agent is already in is skipped, so only real
                // changes are counted as moved and logged.
                if (!ReferenceEquals(oldFormation, formation))
                {
                    SpNativeFormProbe.LogAgentEvent(
                        "host-form-member-before",
                        agent,
                        entry.HostAgentIndex,
                        $"seq={packet.SequenceNumber} issuer={packet.IssuerPlayerId} " +
                        $"from={(oldFormation != null ? $"{oldFormation.Index}/{oldFormation.FormationIndex}" : "null")} " +
                        $"to={formation.Index}/{formation.FormationIndex}");

                    agent.Formation = formation;
                    moved++;
                    if (oldFormation != null &&
                        !touched.Contains(oldFormation))
                        touched.Add(oldFormation);
                    if (!touched.Contains(formation))
                        touched.Add(formation);

                    // Both the old and the new formation are notified, so each team's listeners
                    // see one formation shrink and the other grow. A null old formation is ignored
                    // inside the notifier.
                    NotifyFormationMembershipChanged(oldFormation);
                    NotifyFormationMembershipChanged(formation);

                    SpNativeFormProbe.LogAgentEvent(
                        "host-form-member-after",
                        agent,
                        entry.HostAgentIndex,
                        $"seq={packet.SequenceNumber} issuer={packet.IssuerPlayerId} " +
                        $"from={(oldFormation != null ? $"{oldFormation.Index}/{oldFormation.FormationIndex}" : "null")} " +
                        $"to={formation.Index}/{formation.FormationIndex}");
                }

                // Claiming runs even when the agent did not move, so a packet can hand an existing
                // formation to the controlled agent without changing its members.
                if (controlledAgent != null &&
                    !ReferenceEquals(formation.PlayerOwner, controlledAgent) &&
                    CanIssuerClaimFormation(
                        packet.IssuerPlayerId,
                        formation,
                        hostBeh))
                {
                    formation.PlayerOwner = controlledAgent;
                    claimed++;
                    if (!touched.Contains(formation))
                        touched.Add(formation);
                }
            }

            if (touched.Count > 0)
            {
                // The order controller may be null when there is no controlled agent.
                // ForceRemoteDeploymentFormationPlacement then skips its controller checks.
                var orderController = controlledAgent?.Team?.PlayerOrderController;
                // AIControlOff is listed only in ShouldForceDeploymentUnitUpdate, so the touched
                // formations get their units refreshed but are not re-positioned. Passing false
                // lets the refresh run instead of being treated as a duplicate.
                ForceRemoteDeploymentFormationPlacement(
                    mission,
                    OrderType.AIControlOff,
                    touched,
                    orderController,
                    "host",
                    packet.IssuerPlayerId,
                    nativeDeploymentOrderAlreadyApplied: false);

                SpNativeFormProbe.LogFormations(
                    "host-form-member-touched-after",
                    touched,
                    $"seq={packet.SequenceNumber} issuer={packet.IssuerPlayerId} " +
                    $"moved={moved} claimed={claimed} entries={entries.Length}");
            }

            // A summary is written whenever any counter is nonzero. A packet with no entries is
            // therefore silent unless verbose logging is on.
            if (CoopSession.EnableVerboseLogging || moved > 0 || claimed > 0 ||
                touched.Count > 0 || missingAgents > 0 || wrongOwner > 0 ||
                wrongTeam > 0 || badFormation > 0 || controlledSkipped > 0 ||
                notApproved > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE FORM-MEMBER] applied seq={packet.SequenceNumber} " +
                    $"entries={entries.Length} " +
                    $"role={(SpNativeCommandTeamRole)issuerRole} " +
                    $"moved={moved} claimed={claimed} touched={touched.Count} " +
                    $"missing={missingAgents} " +
                    $"wrongOwner={wrongOwner} wrongTeam={wrongTeam} " +
                    $"badFormation={badFormation} " +
                    $"controlledAgent={controlledSkipped} notApproved={notApproved} " +
                    $"context=0x{packet.ContextFlags:X2}");
            }
        }

        /// <summary>
        /// Raises the team's formations-changed event for one formation. Exceptions are logged and
        /// swallowed so a failing listener cannot abort the membership loop that called it.
        /// </summary>
        private static void NotifyFormationMembershipChanged(Formation formation)
        {
            if (formation?.Team == null) return;
            try
            {
                formation.Team.TriggerOnFormationsChanged(formation);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    "[HOST SPNATIVE FORM-MEMBER] TriggerOnFormationsChanged failed " +
                    $"team={formation.Team?.TeamIndex ?? -1} formation={(int)formation.FormationIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Issues a client's order on the host. First it builds a per-team list of formations on
        /// the packet's side that the mask selects and the issuer may command. Then it replays the
        /// order through each team's PlayerOrderController, using the variant to choose the
        /// SetOrder overload. Teams with no allowed formation get no order.
        /// </summary>
        private static void ApplyClientOrder(BattleOrderPacket packet)
        {
            var hostBeh = SpNativeBattleHostMissionBehavior.Instance;
            if (hostBeh == null)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE] Order apply skipped: no host mission behavior");
                return;
            }

            var mission = Mission.Current;
            if (mission == null) return;

            // A side value of 1 means Defender; every other value, including 0, means Attacker.
            var expectedSide = packet.Side == 1
                ? BattleSideEnum.Defender
                : BattleSideEnum.Attacker;

            var resolvedTeams = new Dictionary<Team, List<Formation>>();
            // With no command role in the packet, every team on the expected side is used without
            // routing checks.
            bool useCommandTeamRouting = packet.CommandTeamRole != 0;

            // Resolve the target team + per-team formation lists once.
            foreach (var team in mission.Teams)
            {
                if (team == null || team.Side != expectedSide) continue;
                if (useCommandTeamRouting &&
                    !TeamRouter.IsTeamOnCommandSide(
                        mission,
                        team,
                        packet.CommandTeamRole,
                        packet.Side) &&
                    !IsOwnerDerivedGameplayClientCommandTeam(
                        packet.IssuerPlayerId,
                        packet.CommandTeamRole,
                        packet.Side,
                        team))
                {
                    if (CoopSession.EnableVerboseLogging)
                    {
                        DiagnosticLog2.WriteLine(
                            $"[HOST SPNATIVE TEAM-ROUTE] client order skip team={team.TeamIndex} " +
                            $"role={(SpNativeCommandTeamRole)packet.CommandTeamRole} reason=team-role-mismatch " +
                            $"teamRoute={TeamRouter.DescribeTeamRouting(mission, team)}");
                    }
                    continue;
                }
                foreach (var f in team.FormationsIncludingEmpty)
                {
                    if (f == null) continue;
                    int idx = (int)f.FormationIndex;
                    // The mask has 16 bits, so formation indices outside 0 to 15 can never be
                    // selected. For example, mask 0x0005 selects indices 0 and 2.
                    if (idx < 0 || idx >= 16) continue;
                    if ((packet.FormationMask & (1 << idx)) == 0) continue;
                    // Classification is computed per formation and also written to the skip log,
                    // so a rejected formation shows why it was refused.
                    var classification = ClassifyFormationOwnership(f, hostBeh.AgentOwnerByIndex);
                    if (!IsIssuerAllowedForFormation(packet, f, classification, hostBeh))
                    {
                        DiagnosticLog2.WriteLine(
                            $"[HOST SPNATIVE] Order skip team={team.TeamIndex} formation idx={(int)f.FormationIndex} " +
                            $"reason={classification} (issuer={packet.IssuerPlayerId})");
                        continue;
                    }
                    if (!resolvedTeams.TryGetValue(team, out var list))
                    {
                        list = new List<Formation>();
                        resolvedTeams[team] = list;
                    }
                    list.Add(f);
                }
            }

            // Nothing is issued when every formation was filtered out, whether by side, role, mask
            // or permission.
            if (resolvedTeams.Count == 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE] Order ignored: no owned formations for issuer={packet.IssuerPlayerId}");
                return;
            }

            foreach (var kvp in resolvedTeams)
            {
                var team = kvp.Key;
                var formations = kvp.Value;
                var oc = team.PlayerOrderController;
                // Teams without a player order controller are skipped silently, even though their
                // formations passed the checks.
                if (oc == null) continue;

                // Snapshot then substitute owner so the order is issued on behalf
                // of the client's agent.
                var savedOwner = oc.Owner;
                var previousSelection = new List<Formation>(oc.SelectedFormations);
                // The owner is swapped only for issuer 1, whose controlled agent is known. For
                // issuer 0 the order is issued under the controller's current owner.
                var clientControlled = packet.IssuerPlayerId == 1
                    ? hostBeh.ClientControlledAgent
                    : null;
                if (clientControlled != null)
                    oc.Owner = clientControlled;

                // Formation claims made here are not rolled back in the finally block; only the
                // selection and controller owner are restored.
                if (clientControlled != null)
                {
                    foreach (var f in formations)
                    {
                        if (f != null &&
                            !ReferenceEquals(f.PlayerOwner, clientControlled) &&
                            CanIssuerClaimFormation(packet.IssuerPlayerId, f, hostBeh))
                            f.PlayerOwner = clientControlled;
                    }
                }

                // Replace the host's current command selection with the client's.
                // The original selection is restored below to avoid mutating
                // host-side command state.
                oc.ClearSelectedFormations();
                foreach (var f in formations)
                {
                    // The order applies only to the selected formations, so the selection must
                    // hold exactly the resolved list before any SetOrder call.
                    oc.SelectFormation(f);
                }

                try
                {
                    // The packet's order type is cast straight to OrderType; values outside the
                    // enum are passed on as they are.
                    OrderType ot = (OrderType)packet.OrderType;
                    var orderTrace = $"seq={packet.SequenceNumber} team={team.TeamIndex} type={ot} " +
                              $"variant={(BattleOrderVariant)packet.Variant} side={packet.Side} " +
                              $"mask=0x{packet.FormationMask:X4} issuer={packet.IssuerPlayerId}";
                    SpNativeFormProbe.LogFormations("host-client-order-before", formations, orderTrace);
                    // Set only by variant 5, so that the formation named as target is refreshed
                    // along with the ordered ones.
                    Formation singleFormationTarget = null;
                    switch (packet.Variant)
                    {
                        case 0:
                            oc.SetOrder(ot);
                            break;
                        case 1:
                        {
                            // Variant 1 builds one world position from the first coordinate
                            // triple. Variant 2 also uses the second triple, as the two ends
                            // passed to SetOrderWithTwoPositions.
                            var wp = new WorldPosition(mission.Scene, UIntPtr.Zero,
                                new Vec3(packet.PosX1, packet.PosY1, packet.PosZ1, -1f), false);
                            oc.SetOrderWithPosition(ot, wp);
                            break;
                        }
                        case 2:
                        {
                            var wp1 = new WorldPosition(mission.Scene, UIntPtr.Zero,
                                new Vec3(packet.PosX1, packet.PosY1, packet.PosZ1, -1f), false);
                            var wp2 = new WorldPosition(mission.Scene, UIntPtr.Zero,
                                new Vec3(packet.PosX2, packet.PosY2, packet.PosZ2, -1f), false);
                            oc.SetOrderWithTwoPositions(ot, wp1, wp2);
                            break;
                        }
                        case 3:
                        {
                            // The target formation is looked up in the ordering team itself, by
                            // class; if it is missing the order is logged and not issued.
                            var target = ResolveFormationByClass(team, packet.TargetFormationClass);
                            if (target != null)
                                oc.SetOrderWithFormation(ot, target);
                            else
                                DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Order WithFormation: target formation class {packet.TargetFormationClass} not found in team={team.TeamIndex}");
                            break;
                        }
                        case 5:
                        {
                            var target = ResolveFormationByClass(team, packet.TargetFormationClass);
                            if (target != null)
                            {
                                // Variant 5 assigns units to the target formation, so issuer 1
                                // must be allowed to claim that target as well as command the
                                // selected formations.
                                if (packet.IssuerPlayerId == 1 &&
                                    !CanIssuerClaimFormation(
                                        packet.IssuerPlayerId,
                                        target,
                                        hostBeh))
                                {
                                    DiagnosticLog2.WriteLine(
                                        $"[HOST SPNATIVE] Order WithFormationAndNumber skipped target formation class {packet.TargetFormationClass} " +
                                        $"team={team.TeamIndex}: client not approved for command assignment");
                                    break;
                                }
                                if (clientControlled != null &&
                                    !ReferenceEquals(target.PlayerOwner, clientControlled) &&
                                    CanIssuerClaimFormation(
                                        packet.IssuerPlayerId,
                                        target,
                                        hostBeh))
                                    target.PlayerOwner = clientControlled;
                                oc.SetOrderWithFormationAndNumber(ot, target, (int)packet.TargetNumber);
                                singleFormationTarget = target;
                            }
                            else
                                DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Order WithFormationAndNumber: target formation class {packet.TargetFormationClass} not found in team={team.TeamIndex}");
                            break;
                        }
                        case 4:
                        {
                            // The target agent is looked up by host index in the whole mission,
                            // not limited to this team.
                            var agent = mission.FindAgentWithIndex((int)packet.TargetHostAgentIndex);
                            if (agent != null)
                            {
                                oc.SetOrderWithAgent(ot, agent);
                                DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Order WithAgent resolved hostIdx={packet.TargetHostAgentIndex} char={agent.Character?.StringId ?? "?"}");
                            }
                            else
                                DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Order WithAgent: target agent idx={packet.TargetHostAgentIndex} not found");
                            break;
                        }
                        default:
                            DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Order apply: unknown variant {packet.Variant}");
                            break;
                    }
                    // Here oc is never null and the flag is true, so in deployment mode with
                    // post-order updates enabled this call stops at the duplicate-refresh check
                    // and only logs in verbose mode.
                    ForceRemoteDeploymentFormationPlacement(
                        mission,
                        ot,
                        BuildRefreshFormations(formations, singleFormationTarget),
                        oc,
                        "host",
                        packet.IssuerPlayerId,
                        nativeDeploymentOrderAlreadyApplied: true);
                    SpNativeFormProbe.LogFormations("host-client-order-after", BuildRefreshFormations(formations, singleFormationTarget), orderTrace);
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE] Order applied team={team.TeamIndex} type={ot} formations={formations.Count} " +
                        $"variant={(BattleOrderVariant)packet.Variant} issuer={packet.IssuerPlayerId}");
                }
                finally
                {
                    // Always runs, even if an order call throws, so the host's own selection is
                    // rebuilt in its saved order. The controller owner is written back only when a
                    // non-null owner was saved; a null saved owner leaves the client's agent in
                    // place.
                    oc.ClearSelectedFormations();
                    foreach (var f in previousSelection)
                    {
                        if (f != null) oc.SelectFormation(f);
                    }
                    if (savedOwner != null)
                        oc.Owner = savedOwner;
                }
            }
        }

        /// <summary>
        /// Fallback routing check: true only for issuer 1 with command role 2 and a valid team on
        /// the packet's side. For example, issuer 1, role 2, side 0 accepts any Attacker team.
        /// </summary>
        private static bool IsOwnerDerivedGameplayClientCommandTeam(
            byte issuerPlayerId,
            byte commandTeamRole,
            byte side,
            Team team)
        {
            if (issuerPlayerId != 1) return false;
            if (commandTeamRole != 2) return false;
            if (team == null || team == Team.Invalid) return false;
            var expectedSide = side == 1
                ? BattleSideEnum.Defender
                : BattleSideEnum.Attacker;
            return team.Side == expectedSide;
        }

        /// <summary>
        /// Returns the list to refresh after an order. With no extra formation the input list
        /// itself is returned unchanged; otherwise a deduplicated copy is made with the extra
        /// appended. For example, [A, B] with extra C gives [A, B, C], and with extra A gives [A,
        /// B].
        /// </summary>
        private static IReadOnlyList<Formation> BuildRefreshFormations(
            IReadOnlyList<Formation> formations,
            Formation extraFormation)
        {
            if (extraFormation == null) return formations;
            var result = new List<Formation>();
            if (formations != null)
            {
                foreach (var f in formations)
                {
                    if (f != null && !result.Contains(f))
                        result.Add(f);
                }
            }
            if (!result.Contains(extraFormation))
                result.Add(extraFormation);
            return result;
        }

        /// <summary>
        /// Decides whether the issuer may take ownership of a formation. For issuer 1, the host's
        /// explicit approval wins. Otherwise the formation's classification decides: issuer 0 needs
        /// Starting, issuer 1 needs Waiting or Finished, and any other issuer is refused.
        /// </summary>
        private static bool CanIssuerClaimFormation(
            byte issuerPlayerId,
            Formation formation,
            SpNativeBattleHostMissionBehavior hostBeh)
        {
            if (formation == null || hostBeh == null)
                return false;

            if (issuerPlayerId == 1 &&
                hostBeh.IsClientFormationCommandApproved(formation))
                return true;

            var classification = ClassifyFormationOwnership(
                formation,
                hostBeh.AgentOwnerByIndex);

            // Unlike IsIssuerAllowedForFormation, a Finished formation can be claimed by issuer 1
            // without checking the command role.
            return (issuerPlayerId == 0 &&
                    classification == BattleFlowPhase.Starting) ||
                   (issuerPlayerId == 1 &&
                    (classification == BattleFlowPhase.Waiting ||
                     classification == BattleFlowPhase.Finished));
        }

        /// <summary>
        /// In deployment mode, re-places formations after a remote order and refreshes each unit so
        /// agents jump to their new slots. Every guard returns before any unit is touched: no
        /// mission, no formations, not deploying, post-order updates disabled on the controller, or
        /// the native order already applied with a controller present.
        /// </summary>
        private static void ForceRemoteDeploymentFormationPlacement(
            Mission mission,
            OrderType orderType,
            IReadOnlyList<Formation> formations,
            OrderController orderController,
            string receiverRole,
            byte issuerPlayerId,
            bool nativeDeploymentOrderAlreadyApplied)
        {
            var refresher = new AgentFormationRefresher();
            if (mission == null) return;
            if (formations == null || formations.Count == 0) return;
            if (!DeploymentGate.IsDeploymentMode()) return;
            if (orderController != null &&
                !orderController.FormationUpdateEnabledAfterSetOrder)
                return;

            if (nativeDeploymentOrderAlreadyApplied &&
                orderController != null)
            {
                if (CoopSession.EnableVerboseLogging)
                {
                    DiagnosticLog2.WriteLine(
                        $"[{receiverRole.ToUpperInvariant()} SPNATIVE DEPLOY] " +
                        $"skipped duplicate remote deployment refresh orderType={orderType} issuer={issuerPlayerId} " +
                        $"formations={formations.Count}");
                }
                return;
            }

            // Movement-type orders move the formation and refresh its units; arrangement and
            // similar orders only refresh units; other order types do nothing. For example, Move
            // forces both, ArrangementLine only the unit refresh.
            var forcePositioning = ShouldForceDeploymentPositioning(orderType);
            var forceUnitUpdate = forcePositioning ||
                ShouldForceDeploymentUnitUpdate(orderType);
            if (!forceUnitUpdate) return;

            // The mission's teleporting flag is forced on while units are refreshed and restored
            // in finally to its earlier value, even if a refresh throws.
            bool wasTeleporting = mission.IsTeleportingAgents;
            refresher.RefreshedCount = 0;
            int forcedFormations = 0;
            try
            {
                mission.IsTeleportingAgents = true;
                foreach (var formation in formations)
                {
                    if (formation == null) continue;
                    // Empty formations are skipped and not counted in the log.
                    if (formation.CountOfUnits <= 0) continue;

                    if (forcePositioning)
                    {
                        // The new position comes from the formation's current movement order and
                        // facing order, so this re-applies the order already stored on the
                        // formation.
                        var facing = formation.FacingOrder.GetDirection(formation, null);
                        WorldPosition? position;
                        {
                            var moveOrder = formation.GetReadonlyMovementOrderReference();
                            position = moveOrder.CreateNewOrderWorldPositionMT(
                                formation,
                                WorldPosition.WorldPositionEnforcedCache.None);
                            formation.SetPositioning(position, facing);
                        }
                    }

                    // The refresh delegate is built once per refresher and reused for every
                    // formation, and the refresher keeps counting the units it handles for the log
                    // line.
                    formation.ApplyActionOnEachUnit(
                        refresher.Refresh ??
                        (refresher.Refresh =
                            new Action<Agent>(refresher.RefreshAgent)),
                        null);
                    // Clears the pending flag after the units have been moved, so the formation
                    // does not place them a second time.
                    formation.SetHasPendingUnitPositions(false);
                    forcedFormations++;
                }
            }
            finally
            {
                mission.IsTeleportingAgents = wasTeleporting;
            }

            if (forcedFormations > 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[{receiverRole.ToUpperInvariant()} SPNATIVE DEPLOY] forced remote deployment placement " +
                    $"orderType={orderType} issuer={issuerPlayerId} formations={forcedFormations} units={refresher.RefreshedCount}");
            }
        }

        private static bool ShouldForceDeploymentPositioning(OrderType orderType)
        {
            switch (orderType)
            {
                case OrderType.Move:
                case OrderType.MoveToLineSegment:
                case OrderType.MoveToLineSegmentWithHorizontalLayout:
                case OrderType.Charge:
                case OrderType.ChargeWithTarget:
                case OrderType.StandYourGround:
                case OrderType.FollowMe:
                case OrderType.FollowEntity:
                case OrderType.GuardMe:
                case OrderType.FallBackTenPaces:
                case OrderType.Advance:
                case OrderType.FallBack:
                case OrderType.LookAtEnemy:
                case OrderType.Dismount:
                case OrderType.AIControlOn:
                    return true;
                default:
                    return false;
            }
        }

        private static bool ShouldForceDeploymentUnitUpdate(OrderType orderType)
        {
            switch (orderType)
            {
                case OrderType.LookAtDirection:
                case OrderType.ArrangementLine:
                case OrderType.ArrangementCloseOrder:
                case OrderType.ArrangementLoose:
                case OrderType.ArrangementCircular:
                case OrderType.ArrangementSchiltron:
                case OrderType.ArrangementVee:
                case OrderType.ArrangementColumn:
                case OrderType.ArrangementScatter:
                case OrderType.FormCustom:
                case OrderType.FormDeep:
                case OrderType.FormWide:
                case OrderType.RideFree:
                case OrderType.Mount:
                case OrderType.AIControlOff:
                case OrderType.Transfer:
                case OrderType.Use:
                    return true;
                default:
                    return false;
            }
        }

        // Fine-grained permission gate based on formation ownership classification.
        private static bool IsIssuerAllowedForFormation(
            BattleOrderPacket packet, Formation formation,
            BattleFlowPhase classification, SpNativeBattleHostMissionBehavior hostBeh)
        {
            if (packet.IssuerPlayerId == 0)
            {
                return classification == BattleFlowPhase.Starting;
            }
            if (packet.IssuerPlayerId == 1)
            {
                if (classification == BattleFlowPhase.Waiting ||
                    hostBeh.IsClientFormationCommandApproved(formation))
                    return true;
                if (classification == BattleFlowPhase.Finished &&
                    packet.CommandTeamRole == 2)
                {
                    if (CoopSession.EnableVerboseLogging)
                    {
                        DiagnosticLog2.WriteLine(
                            "[HOST SPNATIVE TEAM-ROUTE] accepting client+AI mixed formation " +
                            $"team={formation?.Team?.TeamIndex ?? -1} formation={(formation != null ? (int)formation.FormationIndex : -1)} " +
                            $"issuer={packet.IssuerPlayerId} role={(SpNativeCommandTeamRole)packet.CommandTeamRole}; " +
                            "remote command team is still polluted with AI allies");
                    }
                    return true;
                }
                return false;
            }
            return false;
        }

        // Single-pass classifier: walks all agents in the formation once and
        // accumulates host, client, AI and "not in table" membership.
        private static BattleFlowPhase ClassifyFormationOwnership(
            Formation f, IReadOnlyDictionary<ushort, byte> ownership)
        {
            // The lookup table is attached before the null check; a null formation returns Idle
            // before any tally runs.
            var tally = new AgentSideTally();
            tally.SideByIndex = ownership;
            if (f == null) return BattleFlowPhase.Idle;
            tally.HasSideZero = false;
            tally.HasSideOne = false;
            tally.Total = 0;
            tally.UnknownCount = 0;
            tally.OtherCount = 0;
            // Each unit is passed to the tally, which fills the side flags and the total, AI and
            // not-in-table counters that the checks below read.
            f.ApplyActionOnEachUnit(new Action<Agent>(tally.Tally), null);
            if (CoopSession.EnableVerboseLogging)
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE] Classify formation idx={(int)f.FormationIndex} " +
                    $"countOfUnits={f.CountOfUnits} sawIterated={tally.Total} " +
                    $"sawHost={tally.HasSideZero} sawClient={tally.HasSideOne} sawAi={tally.OtherCount} notInTable={tally.UnknownCount}");
            // The order of these checks decides ties. For example, a formation with one issuer-1
            // agent and two agents not in the table gives Finished; one issuer-0 and one issuer-1
            // agent give Failed whatever else is present.
            bool anyUnowned = tally.OtherCount > 0 || tally.UnknownCount > 0;
            if (tally.Total == 0) return BattleFlowPhase.Idle;
            if (tally.HasSideZero && tally.HasSideOne) return BattleFlowPhase.Failed;
            if (tally.HasSideZero && anyUnowned) return BattleFlowPhase.Ending;
            if (tally.HasSideOne && anyUnowned) return BattleFlowPhase.Finished;
            if (tally.HasSideZero) return BattleFlowPhase.Starting;
            if (tally.HasSideOne) return BattleFlowPhase.Waiting;
            if (anyUnowned) return BattleFlowPhase.Active;
            return BattleFlowPhase.Cancelled;
        }

        // Resolve the host-local Formation object whose FormationClass matches
        // the client's reported class. Team membership lives on the host; the
        // client refers by class because there is no shared pointer.
        private static Formation ResolveFormationByClass(Team team, byte formationClass)
        {
            if (team == null) return null;
            foreach (var f in team.FormationsIncludingEmpty)
            {
                if (f == null) continue;
                if ((byte)f.FormationIndex == formationClass) return f;
            }
            return null;
        }

        /// <summary>
        /// Ends the local mission after a remote abort and restores campaign state. A friendly PvP
        /// duel is ended and restored in one step. Otherwise the outcome depends on whether a
        /// mission was running and whether EndMission returned normally.
        /// </summary>
        public void HandleAbort(BattleAbortPacket packet)
        {
            SpNativeEndWaitGate.LogTerminalPacket(PacketType.SpNativeBattleAbort, packet.BattleId);
            DiagnosticLog2.WriteLine($"[SPNATIVE] HandleAbort battleId={packet.BattleId ?? "(none)"} reason={packet.Reason ?? "(none)"}");

            if (CoopSession.InFriendlyPvpDuel && Mission.Current != null)
            {
                // For spectators, native teardown is bracketed by Begin and End calls, and the End
                // call sits in finally so it runs even when EndMission throws.
                if (CoopSession.IsSpectator) { SpNativeEndWaitGate.BeginNativeTeardown("friendly PvP abort"); }
                try
                {
                    Mission.Current.EndMission();
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.WriteLine($"[SPNATIVE PVP] HandleAbort: EndMission failed: {ex.Message}");
                }
                finally
                {
                    if (CoopSession.IsSpectator) { SpNativeEndWaitGate.EndNativeTeardown("friendly PvP abort"); }
                }

                // In a duel, campaign state is restored whether or not EndMission succeeded.
                RestoreCampaignState("remote abort: " + packet.Reason);
                return;
            }

            bool missionWasActive = false;
            bool endMissionThrew = false;

            try
            {
                if (Mission.Current != null)
                {
                    if (CoopSession.IsSpectator) { SpNativeEndWaitGate.BeginNativeTeardown("remote abort"); }
                    Mission.Current.EndMission();
                    // Set only after EndMission returns, so a throw leaves this false.
                    missionWasActive = true;
                }
            }
            catch (Exception ex)
            {
                endMissionThrew = true;
                DiagnosticLog2.WriteLine($"[SPNATIVE] HandleAbort: EndMission failed: {ex.Message}");
            }
            finally
            {
                if (CoopSession.IsSpectator) { SpNativeEndWaitGate.EndNativeTeardown("remote abort"); }
            }

            // If the mission was already gone locally, EndMission did not run the
            // native teardown.
            if (!missionWasActive)
            {
                ClientSiegeSync.CleanupLocalSiege(
                    "remote abort: " + packet.Reason, true, true);
                RestoreCampaignState("remote abort: " + packet.Reason);
                return;
            }

            if (endMissionThrew)
            {
                // EndMission can throw before or after it has reached native teardown.
                RestoreCampaignState("remote abort after EndMission failure: " + packet.Reason);
            }
        }
    }
}
