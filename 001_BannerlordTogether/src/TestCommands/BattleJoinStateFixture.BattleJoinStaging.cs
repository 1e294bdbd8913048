/*
 * Answers ghost-party and AI-party queries carried by test command packets, builds host/client
 * convergence and battle-join verdicts, and stages three battle-join fixtures on the host. Each
 * query evaluator switches on command.Key and hands back a status through its out parameter,
 * returning false for unsupported keys or lookups that fail. The staging methods check host-side
 * preconditions, move and pin the chosen parties, then store their ids and any battle id in the
 * class's fixture fields, which ProbeBattleJoinState and ResolveTakeoverResultStatus read later.
 * Each staging method ends by locking campaign time control: stopped for the direct battle,
 * running for the Ctrl+A variants.
 */
using System;
using System.Globalization;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.MountAndBlade;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Handles every ghost_* key against one ghost party looked up per call. A missing ghost
        /// party is not an error: it yields 0 or an empty string. The method returns false only for
        /// an unknown key or for an AuxValue that names no game object.
        /// </summary>
        private static bool EvaluateGhostQuery(BannerlordTogether.Testing.TestCommandPacket command, out OperationStatus result)
        {
            // When no campaign is loaded this is null, so every party-based key below falls
            // through its null chain to 0 or "".
            var mobileParties = Campaign.Current?.MobileParties;
            // The ghost party is the first mobile party whose StringId the server predicate
            // accepts. If that delegate is null, the ?? false makes no party match.
            var ghostParty = mobileParties?.FirstOrDefault(p =>
                GhostPartyController.IsGhostPartyIdServer?.Invoke(p.StringId) ?? false);

            // Both locals receive the same out string from the bottom-tracker check, which then
            // travels as the result's detail text.
            string marker;
            string unavailableReason;
            switch (command.Key)
            {
                // Reports 0 rather than failing when no ghost exists, so a test can poll for the
                // party to appear.
                case "ghost_exists":
                    result = BuildIntResult(ghostParty != null ? 1 : 0);
                    return true;
                case "ghost_party_id":
                    result = BuildStringResult(ghostParty?.StringId ?? "");
                    return true;
                // Counts every matching party, not just the first, so a value above 1 shows
                // duplicate ghost parties. With no campaign it falls back to 0.
                case "ghost_count":
                    result = BuildIntResult(mobileParties?.Count(p =>
                        GhostPartyController.IsGhostPartyIdServer?.Invoke(p.StringId) ?? false) ?? 0);
                    return true;
                case "ghost_leader_present":
                    // The second argument carries the leader's id as detail, or "" when there is
                    // no leader.
                    result = BuildIntResult(ghostParty?.LeaderHero != null ? 1 : 0, ghostParty?.LeaderHero?.StringId ?? "");
                    return true;
                case "ghost_actual_clan_present":
                    result = BuildIntResult(ghostParty?.ActualClan != null ? 1 : 0, ghostParty?.ActualClan?.StringId ?? "");
                    return true;
                case "ghost_map_faction_present":
                    result = BuildIntResult(ghostParty?.MapFaction != null ? 1 : 0, ghostParty?.MapFaction?.StringId ?? "");
                    return true;
                case "ghost_visual_tracked":
                    // This key and the next run the same tracker check, giving 1 or 0 plus
                    // whatever string the check wrote out.
                    result = BuildIntResult(GhostPartyController.TryReadSharedModeGhostBottomTrackerSignal(ghostParty, out marker) ? 1 : 0, marker);
                    return true;
                case "ghost_bottom_tracker_marker_present":
                    result = BuildIntResult(GhostPartyController.TryReadSharedModeGhostBottomTrackerSignal(ghostParty, out unavailableReason) ? 1 : 0, unavailableReason);
                    return true;
                case "ghost_siege_settlement_id":
                    // Follows the siege chain from the besieger camp to the settlement. It yields
                    // "" when the ghost is not besieging or does not exist.
                    result = BuildStringResult(ghostParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "");
                    return true;
                case "ghost_current_settlement_id":
                    result = BuildStringResult(ghostParty?.CurrentSettlement?.StringId ?? "");
                    return true;
                case "ghost_map_event_active":
                    result = BuildIntResult(ghostParty?.MapEvent != null ? 1 : 0);
                    return true;
                case "ghost_army_leader_id":
                    result = BuildStringResult(ghostParty?.Army?.LeaderParty?.StringId ?? "");
                    return true;
                case "ghost_army_member_count":
                    // Counts the parties in the ghost's army. A party outside any army gives 0.
                    result = BuildIntResult(ghostParty?.Army?.Parties.Count ?? 0);
                    return true;
                case "ghost_leader_skill":
                    {
                        // AuxValue holds the object id to look up. An unknown id fails with a
                        // reason, while a missing ghost or leader still succeeds with 0.
                        SkillObject skill = MBObjectManager.Instance.GetObject<SkillObject>(command.AuxValue);
                        if (skill == null)
                        {
                            result = BuildUnavailableResult($"skill '{command.AuxValue}' not found");
                            return false;
                        }

                        // The ?. chain ends at ghostParty, so a null ghost never reaches
                        // GetSkillValue and the ?? supplies 0.
                        result = BuildIntResult(ghostParty?.LeaderHero?.GetSkillValue(skill) ?? 0);
                        return true;
                    }
                case "ghost_attribute_value":
                    {
                        CharacterAttribute attribute = MBObjectManager.Instance.GetObject<CharacterAttribute>(command.AuxValue);
                        if (attribute == null)
                        {
                            result = BuildUnavailableResult($"attribute '{command.AuxValue}' not found");
                            return false;
                        }

                        result = BuildIntResult(ghostParty?.LeaderHero?.GetAttributeValue(attribute) ?? 0);
                        return true;
                    }
                case "ghost_perk_active":
                    {
                        PerkObject perk = MBObjectManager.Instance.GetObject<PerkObject>(command.AuxValue);
                        if (perk == null)
                        {
                            result = BuildUnavailableResult($"perk '{command.AuxValue}' not found");
                            return false;
                        }

                        // The perk flag becomes 1 or 0. Without a ghost or a leader, the ?? false
                        // counts it as inactive.
                        result = BuildIntResult((ghostParty?.LeaderHero?.GetPerkValue(perk) ?? false) ? 1 : 0);
                        return true;
                    }
                case "ghost_troop_count":
                    {
                        CharacterObject troop = MBObjectManager.Instance.GetObject<CharacterObject>(command.AuxValue);
                        if (troop == null)
                        {
                            result = BuildUnavailableResult($"troop '{command.AuxValue}' not found");
                            return false;
                        }

                        // MemberRoster has no ?., but ghostParty?. short-circuits the whole chain,
                        // so a missing ghost still gives 0.
                        result = BuildIntResult(ghostParty?.MemberRoster.GetTroopCount(troop) ?? 0);
                        return true;
                    }
                case "ghost_roster_observation":
                    {
                        // AuxValue is passed through to DescribePartyState, and the same text is
                        // both returned and logged under the capture tag. That lets the log and
                        // the test result be matched.
                        string reason = DescribePartyState(ghostParty, ghostParty?.LeaderHero, command.AuxValue);
                        result = BuildDiagnosticResult("observed", reason);
                        DiagnosticLog2.Info("[BT TEST CAPTURE OBSERVE] ghost_party " + reason);
                        return true;
                    }
                default:
                    result = BuildUnavailableResult($"unsupported ghost key '{command.Key}'");
                    return false;
            }
        }

        /// <summary>
        /// Handles the ai_* and army keys for one party resolved from TargetId and AuxValue. Apart
        /// from ai_party_exists, each key fails with "not found" when the party cannot be resolved,
        /// unlike the ghost queries, which default.
        /// </summary>
        private static bool EvaluateAiPartyQuery(BannerlordTogether.Testing.TestCommandPacket command, out OperationStatus result)
        {
            // Resolved once before the switch, so every key sees the same party instance.
            MobileParty aiParty = ResolveParty(command.TargetId, command.AuxValue);
            switch (command.Key)
            {
                // The only key here that treats an unresolved party as a valid answer of 0.
                case "ai_party_exists":
                    result = BuildIntResult(aiParty != null ? 1 : 0);
                    return true;
                case "ai_troop_total":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // TotalManCount is the full head count of the member roster.
                    result = BuildIntResult(aiParty.MemberRoster.TotalManCount);
                    return true;
                case "ai_party_x":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // Returns the float plus a detail string formatted "0.###" in invariant
                    // culture. For example, 12.34567 prints as "12.346" and 3 as "3", always with
                    // "." as the separator.
                    result = BuildFloatResult(aiParty.Position.X, $"party={aiParty.StringId};x={aiParty.Position.X.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                case "ai_party_y":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildFloatResult(aiParty.Position.Y, $"party={aiParty.StringId};y={aiParty.Position.Y.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                case "ai_party_current_settlement_id":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildStringResult(aiParty.CurrentSettlement?.StringId ?? "");
                    return true;
                case "ai_party_target_settlement_id":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // The long-term target settlement is preferred. Only when it is null is the
                    // short-term target used, and "" is returned when both are missing.
                    string targetSettlementId = aiParty.TargetSettlement?.StringId;
                    if (targetSettlementId == null)
                    {
                        targetSettlementId = aiParty.ShortTermTargetSettlement?.StringId ?? "";
                    }
                    result = BuildStringResult(targetSettlementId);
                    return true;
                case "ai_party_target_party_id":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // Same fallback as the settlement target: TargetParty first, then
                    // ShortTermTargetParty, then "".
                    string targetPartyId = aiParty.TargetParty?.StringId;
                    if (targetPartyId == null)
                    {
                        targetPartyId = aiParty.ShortTermTargetParty?.StringId ?? "";
                    }
                    result = BuildStringResult(targetPartyId);
                    return true;
                case "ai_party_map_event_active":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    bool mapEventActive = aiParty.MapEvent != null;
                    // The detail names the map event type, or "none" when the party is not in a
                    // map event.
                    string reason = aiParty.MapEvent?.EventType.ToString() ?? "none";
                    result = BuildIntResult(mapEventActive ? 1 : 0, reason);
                    return true;
                case "ai_party_map_event_side_active":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // Reads side membership through Party.MapEventSide, separately from
                    // MobileParty.MapEvent above. A null Party counts as 0.
                    result = BuildIntResult(aiParty.Party?.MapEventSide != null ? 1 : 0);
                    return true;
                case "ai_party_battle_tracked":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // The value comes from IsTrackedParty. The detail comes from a separate
                    // TryGetBattle lookup: the tracked battle id in invariant digits, or "none".
                    result = BuildIntResult(BattleMembership.IsTrackedParty(aiParty.StringId) ? 1 : 0, BattleMembership.TryGetBattle(aiParty.StringId, out uint trackedBattleId) ? trackedBattleId.ToString(CultureInfo.InvariantCulture) : "none");
                    return true;
                case "ai_party_frozen":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // This key reports 1 when BattleMembership lists the party as excluded.
                    result = BuildIntResult(BattleMembership.IsExcluded(aiParty.StringId) ? 1 : 0);
                    return true;
                case "ai_party_do_not_make_new_decisions":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // The == true turns a null Ai into 0 instead of a null comparison.
                    result = BuildIntResult(aiParty.Ai?.DoNotMakeNewDecisions == true ? 1 : 0);
                    return true;
                case "ai_party_move_target_x":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // The move-target and next-target keys use the same "0.###" invariant
                    // formatting as the position keys.
                    result = BuildFloatResult(aiParty.MoveTargetPoint.X, $"party={aiParty.StringId};moveTargetX={aiParty.MoveTargetPoint.X.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                case "ai_party_move_target_y":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildFloatResult(aiParty.MoveTargetPoint.Y, $"party={aiParty.StringId};moveTargetY={aiParty.MoveTargetPoint.Y.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                case "ai_party_next_target_x":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildFloatResult(aiParty.NextTargetPosition.X, $"party={aiParty.StringId};nextTargetX={aiParty.NextTargetPosition.X.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                case "ai_party_next_target_y":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildFloatResult(aiParty.NextTargetPosition.Y, $"party={aiParty.StringId};nextTargetY={aiParty.NextTargetPosition.Y.ToString("0.###", CultureInfo.InvariantCulture)}");
                    return true;
                case "ai_party_convergence_snapshot":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // The snapshot and verdict keys share one helper. Only the compareWithExpected
                    // flag decides whether a comparison happens.
                    result = BuildConvergenceResult(aiParty, command, compareWithExpected: false);
                    return true;
                case "ai_party_convergence_verdict":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildConvergenceResult(aiParty, command, compareWithExpected: true);
                    return true;
                case "army_member_count":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    // Same army count as the ghost variant, but only after the party has been
                    // resolved.
                    result = BuildIntResult(aiParty.Army?.Parties.Count ?? 0);
                    return true;
                case "party_army_leader_id":
                    if (aiParty == null)
                    {
                        result = BuildUnavailableResult($"AI party '{command.TargetId}' not found");
                        return false;
                    }
                    result = BuildStringResult(aiParty.Army?.LeaderParty?.StringId ?? "");
                    return true;
                default:
                    result = BuildUnavailableResult($"unsupported AI key '{command.Key}'");
                    return false;
            }
        }

        /// <summary>
        /// Captures a snapshot of the given party. When not comparing, it returns the serialized
        /// snapshot. When comparing, it parses ExpectedString as the client's snapshot and returns
        /// the verdict's FlagName. Both modes write convergence log lines.
        /// </summary>
        private static OperationStatus BuildConvergenceResult(
            MobileParty hostParty,
            BannerlordTogether.Testing.TestCommandPacket command,
            bool compareWithExpected)
        {
            PartySnapshot hostSnapshot = CaptureSnapshot(hostParty, command);
            if (!compareWithExpected)
            {
                // The null record marks a host-only capture. The returned string is the serialized
                // form that verdict mode later parses from ExpectedString.
                AppendConvergenceLog("host", hostSnapshot, null);
                return BuildStringResult(SerializeSnapshot(hostSnapshot));
            }

            // A null ExpectedString is parsed as an empty string, so ParseSnapshot always receives
            // a value.
            if (!ParseSnapshot(command.ExpectedString ?? "", out PartySnapshot clientSnapshot, out string parseReason))
            {
                // A parse failure becomes a synthetic record with every listed flag set and weight
                // -1. The parser's reason goes in FlagAlias, and the fixed name is what the caller
                // sees.
                var mismatch = new ConvergenceRecord
                {
                    FlagName = "mismatch:host-snapshot-parse",
                    FlagAlias = parseReason,
                    FlagWeight = -1f,
                    IsFlagA = true,
                    IsFlagC = true,
                    IsFlagD = true,
                    IsFlagE = true,
                    IsFlagF = true,
                    IsFlagG = true
                };
                // The host snapshot is logged under both labels, because no client snapshot could
                // be parsed.
                AppendConvergenceLog("client", hostSnapshot, mismatch);
                AppendConvergenceLog("diff", hostSnapshot, mismatch);
                return BuildStringResult(mismatch.FlagName);
            }

            // Tolerance is floored at 1. A requested 0.25 becomes 1, while 3.5 stays 3.5.
            ConvergenceRecord verdict = CompareSnapshots(
                clientSnapshot,
                hostSnapshot,
                Math.Max(command.Tolerance, 1f));
            AppendConvergenceLog("client", hostSnapshot, verdict);
            AppendConvergenceLog("diff", hostSnapshot, verdict);
            return BuildStringResult(verdict.FlagName);
        }

        /// <summary>
        /// Same shape as BuildConvergenceResult, but for battle-join agent snapshots. An inactive
        /// snapshot fails early, and a mismatch can be downgraded to "recorded".
        /// </summary>
        private static OperationStatus CompareBattleJoinSnapshot(BannerlordTogether.Testing.TestCommandPacket command, bool compareWithExpected)
        {
            AgentRecord snapshot = BuildSnapshot(command);
            // An inactive snapshot carries its failure text in Title, which becomes the
            // unavailable reason.
            if (!snapshot.IsActive)
            {
                return BuildUnavailableResult(snapshot.Title);
            }

            if (!compareWithExpected)
            {
                WriteDiagnosticLog("host", snapshot, default(BattleFlagsRecord?));
                return BuildStringResult(SerializeSnapshot(snapshot));
            }

            if (!ParseSnapshot(command.ExpectedString ?? "", out AgentRecord clientSnapshot, out string parseReason))
            {
                // Parse failures get a fixed name with every listed flag set. The parser's reason
                // is stored in BattleId.
                var mismatch = new BattleFlagsRecord
                {
                    BattleName = "mismatch:host-snapshot-parse",
                    BattleId = parseReason,
                    IsTracked = true,
                    IsActive = true,
                    IsResolved = true,
                    IsEnemySide = true,
                    IsSiegeFlag = true
                };
                WriteDiagnosticLog("client", snapshot, mismatch);
                WriteDiagnosticLog("diff", snapshot, mismatch);
                return BuildStringResult(mismatch.BattleName);
            }

            BattleFlagsRecord verdict = CompareSnapshots(clientSnapshot, snapshot);
            WriteDiagnosticLog("client", snapshot, verdict);
            WriteDiagnosticLog("diff", snapshot, verdict);
            // Both log lines are written before this check. When the command allows mismatch and
            // the verdict's IsPlayerSide flag is false, the caller gets "recorded" in place of the
            // verdict name.
            if (AllowsMismatch(command) && !verdict.IsPlayerSide)
            {
                return BuildStringResult("recorded");
            }
            return BuildStringResult(verdict.BattleName);
        }

        /// <summary>
        /// Finds a battle id from up to three sources in order, then asks BattleTakeoverManager
        /// whether a join-probe result was applied. The status is "applied" only when the lookup
        /// succeeds and the result was applied.
        /// </summary>
        private static OperationStatus ResolveTakeoverResultStatus(BannerlordTogether.Testing.TestCommandPacket command)
        {
            uint battleId = ResolveBattleId(command);
            // AuxValue is the evidence unless it is blank or whitespace. In that case
            // ExpectedString is used, with null read as "".
            string evidence = string.IsNullOrWhiteSpace(command.AuxValue) ? (command.ExpectedString ?? "") : command.AuxValue;
            // The snapshot is parsed only if ResolveBattleId gave 0, and the parsed Seed is taken
            // as the battle id.
            if (battleId == 0u && ParseSnapshot(evidence, out AgentRecord parsed, out string parseReason))
            {
                battleId = parsed.Seed;
            }
            // The last fallback is the id stored by StageBattleJoinFixture. The Ctrl+A fixtures
            // leave it at 0.
            if (battleId == 0u && activeBattleId != 0u)
            {
                battleId = activeBattleId;
            }
            if (battleId == 0u)
            {
                return BuildUnavailableResult("no battle id for takeover result status");
            }

            // A failed lookup and an unapplied result both become unavailable, each carrying the
            // manager's status text.
            if (!BattleTakeoverManager.TryGetJoinProbeResult(battleId, out bool resultApplied, out string resultStatus))
            {
                return BuildUnavailableResult(resultStatus);
            }

            if (!resultApplied)
            {
                return BuildUnavailableResult(resultStatus);
            }

            return BuildDiagnosticResult("applied", resultStatus);
        }

        /// <summary>
        /// Checks whether the fixture's army member joined the battle alongside its leader. It
        /// reports "included" only when the member is in the leader's army, both appear on the same
        /// side, and the member has a map-event side.
        /// </summary>
        private static OperationStatus ProbeBattleJoinState()
        {
            // Party ids come from the fixture fields. Only the AI-army fixture sets
            // fixtureMemberId, so the member lookup depends on that fixture.
            uint battleId = ResolveTrackedBattleId();
            MobileParty attacker = FindMobileParty(attackerPartyId);
            MobileParty member = FindMobileParty(fixtureMemberId);
            MobileParty defender = FindMobileParty(defenderPartyId);
            // A zero battle id is reported before any party check, with "battleId=0" as the
            // detail.
            if (battleId == 0u)
            {
                return BuildDiagnosticResult("missing", "battleId=0");
            }
            if (attacker == null || member == null || defender == null)
            {
                return BuildDiagnosticResult(
                    "missing",
                    "leader=" + (attacker?.StringId ?? "missing") +
                    ";member=" + (member?.StringId ?? "missing") +
                    ";defender=" + (defender?.StringId ?? "missing"));
            }

            // Requires a shared, non-null army led by the attacker. Being in some other army, or
            // in the same army under another leader, does not count.
            bool member_linked_to_leader_army = member.Army != null &&
                                                member.Army == attacker.Army &&
                                                member.Army.LeaderParty == attacker;
            // The attachment state appears only in the detail string and does not affect the
            // verdict.
            bool member_attached_to_leader = member.AttachedTo == attacker;
            string[] attackerSidePartyIds;
            string[] defenderSidePartyIds;
            string attackerSideSummary;
            string defenderSideSummary;
            int memberBattleJoinCount;
            // Supplies the party ids on each side of the tracked battle. Of these outputs, only
            // the two id arrays are used below.
            BannerlordTogether.BattleSyncBehavior.TryGetBattleJoinProbeSideSnapshot(
                battleId,
                out attackerSidePartyIds,
                out defenderSidePartyIds,
                out attackerSideSummary,
                out defenderSideSummary,
                out memberBattleJoinCount);
            // Ids are matched with ordinal comparison, so case or culture differences count as
            // different parties.
            bool leaderOnAttackerSide = attackerSidePartyIds.Contains(attacker.StringId, StringComparer.Ordinal);
            bool memberOnAttackerSide = attackerSidePartyIds.Contains(member.StringId, StringComparer.Ordinal);
            bool leaderOnDefenderSide = defenderSidePartyIds.Contains(attacker.StringId, StringComparer.Ordinal);
            bool memberOnDefenderSide = defenderSidePartyIds.Contains(member.StringId, StringComparer.Ordinal);
            // Both parties must be on the same side, whichever side that is. A leader on one side
            // and the member on the other gives false.
            bool sideIncluded = (leaderOnAttackerSide && memberOnAttackerSide) ||
                                (leaderOnDefenderSide && memberOnDefenderSide);
            bool memberMapEventSideActive = member.Party?.MapEventSide != null;
            bool linked = member_linked_to_leader_army &&
                          sideIncluded &&
                          memberMapEventSideActive;
            // The detail lists the ids, the three flags as 0 or 1 and both comma-joined side
            // lists, separated by ";".
            string detail =
                "battleId=" + battleId.ToString(CultureInfo.InvariantCulture) +
                ";leader=" + (attacker.StringId ?? "") +
                ";member=" + (member.StringId ?? "") +
                ";defender=" + (defender.StringId ?? "") +
                ";" +
                "armyLinked=" + (member_linked_to_leader_army ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                ";attached=" + (member_attached_to_leader ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                ";" +
                "memberMapEventSide=" + (memberMapEventSideActive ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                ";" +
                "attackers=" + string.Join(",", attackerSidePartyIds) +
                ";defenders=" + string.Join(",", defenderSidePartyIds);
            return BuildDiagnosticResult(linked ? "included" : "missing", detail);
        }

        /// <summary>
        /// Places two AI parties together, starts a battle through StartBattleAction, confirms that
        /// a MapEvent and a battle tracker entry exist, then records the battle and party ids and
        /// stops time. On any failure it returns false with reason set.
        /// </summary>
        private static bool StageBattleJoinFixture(bool lordAttacker, out OperationStatus result, out string reason)
        {
            // Both outs are set up front, so every early return leaves a defined result. Callers
            // read the reason instead.
            result = BuildUnavailableResult("");
            reason = "";
            if (!CoopSession.IsHost)
            {
                reason = "battle join state fixture must start on host";
                return false;
            }
            if (Campaign.Current == null)
            {
                reason = "campaign not loaded";
                return false;
            }
            // Refuses to start while the host has its own encounter, map event or mission, so the
            // fixture battle is not mixed with the player's state.
            if (PlayerEncounter.Current != null ||
                MapEvent.PlayerMapEvent != null ||
                Mission.Current != null)
            {
                reason = "refusing to start fixture while host player encounter, map event, or mission is active";
                return false;
            }

            // lordAttacker is passed on to the pair search, which supplies attacker, defender and
            // any failure reason.
            if (!TryFindAiPartyPair(
                lordAttacker,
                out MobileParty attacker,
                out MobileParty defender,
                out reason))
            {
                return false;
            }
            MapEvent mapEvent;
            uint battleId;
            try
            {
                // The defender is moved onto the attacker's position and both are set to hold, so
                // they stay together until the battle starts.
                Vec2 attackerPosition = attacker.Position.ToVec2();
                defender.Position = new CampaignVec2(attackerPosition, true);
                attacker.SetMoveModeHold();
                defender.SetMoveModeHold();
                if (lordAttacker)
                {
                    // Only the lord-attacker variant is reinforced before the battle starts.
                    ReinforceLordFixture(attacker, defender);
                }
                // Any exception from moving, reinforcing or starting the battle becomes a reason
                // built from the base exception's message.
                StartBattleAction.ApplyStartBattle(attacker, defender);
            }
            catch (Exception ex)
            {
                reason = "StartBattleAction failed: " + ex.GetBaseException().Message;
                return false;
            }

            // The MapEvent may be found on either party, so the attacker's is checked first and
            // then the defender's.
            mapEvent = attacker.MapEvent ?? defender.MapEvent;
            if (mapEvent == null)
            {
                reason = "normal StartBattleAction did not create a MapEvent attacker=" + attacker.StringId + " defender=" + defender.StringId;
                return false;
            }
            // The battle id is taken from the membership tracker, trying the attacker's id first,
            // then the defender's. If neither is registered, staging fails.
            if (!BattleMembership.TryGetBattle(attacker.StringId, out battleId) &&
                !BattleMembership.TryGetBattle(defender.StringId, out battleId))
            {
                reason = "battle tracker did not register fixture attacker=" + attacker.StringId + " defender=" + defender.StringId;
                return false;
            }

            // Overwrites the fixture fields read by the probe and takeover methods. The
            // extra-attacker and member ids are cleared because this fixture has no army member.
            activeBattleId = battleId;
            attackerPartyId = attacker.StringId;
            defenderPartyId = defender.StringId;
            extraAttackerPartyId = "";
            fixtureMemberId = "";

            // The lock is released, Stop is set, and the lock is reapplied, so the new battle
            // stays frozen as created.
            Campaign.Current.SetTimeControlModeLock(false);
            Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
            Campaign.Current.SetTimeControlModeLock(true);

            result = BuildStringResult("created");
            DiagnosticLog2.Info(
                "[BT TEST] BattleJoinState fixture created battleId=" + battleId.ToString(CultureInfo.InvariantCulture) + " " +
                "lordAttacker=" + (lordAttacker ? 1 : 0).ToString(CultureInfo.InvariantCulture) + " " +
                "attacker=" + attacker.StringId + " defender=" + defender.StringId +
                " mapEvent=" + mapEvent.StringId + " timeControl=Stop");
            return true;
        }

        /// <summary>
        /// Stages a lord-versus-bandit pair through the behavior's Ctrl+A hotkey path instead of
        /// starting a battle directly. The battle id is left at 0 because no battle exists yet.
        /// </summary>
        private static bool StageCtrlABattleJoinFixture(out OperationStatus result, out string reason)
        {
            result = BuildUnavailableResult("");
            reason = "";
            if (!CoopSession.IsHost)
            {
                reason = "Ctrl+A battle join fixture must start on host";
                return false;
            }
            if (Campaign.Current == null || MobileParty.MainParty == null)
            {
                reason = "campaign or main party not loaded";
                return false;
            }
            if (PlayerEncounter.Current != null ||
                MapEvent.PlayerMapEvent != null ||
                Mission.Current != null)
            {
                reason = "refusing Ctrl+A fixture while host player encounter, map event, or mission is active";
                return false;
            }

            // The staging path lives on the campaign behavior instance, so a missing instance
            // fails before any party is touched.
            BannerlordTogether.CoopCampaignBehavior behavior = BannerlordTogether.CoopCampaignBehavior.Instance;
            if (behavior == null)
            {
                reason = "Ctrl+A battle join fixture has no CoopCampaignBehavior instance";
                return false;
            }
            // The Color out is discarded. Staging also counts as failed if either returned party
            // lacks a Party object.
            if (!behavior.TryStageCtrlAHotkeyAiBattle(out reason, out global::TaleWorlds.Library.Color _, out MobileParty lord, out MobileParty bandit, true) ||
                lord?.Party == null || bandit?.Party == null)
            {
                return false;
            }

            // The battle id is zeroed here. ResolveTakeoverResultStatus therefore has to find the
            // id from the command or the parsed evidence.
            activeBattleId = 0u;
            attackerPartyId = lord.StringId;
            defenderPartyId = bandit.StringId;
            extraAttackerPartyId = "";
            fixtureMemberId = "";
            // Reinforcement happens after the fixture fields are set.
            ReinforceFixturePair(lord, bandit);

            // Time is locked running, fast forward when the session is in fast forward and normal
            // play otherwise, so the staged parties can move and meet.
            Campaign.Current.SetTimeControlModeLock(false);
            Campaign.Current.TimeControlMode = BannerlordTogether.CoopSession.IsFastForward
                ? CampaignTimeControlMode.UnstoppableFastForward
                : CampaignTimeControlMode.UnstoppablePlay;
            Campaign.Current.SetTimeControlModeLock(true);

            result = BuildStringResult("staged");
            DiagnosticLog2.Info(
                "[BT TEST] BattleJoinState Ctrl+A fixture staged through hotkey path lord=" + lord.StringId +
                " bandit=" + bandit.StringId +
                " " +
                $"lordPos=({lord.Position.X:F2},{lord.Position.Y:F2}) " +
                $"banditPos=({bandit.Position.X:F2},{bandit.Position.Y:F2}) " +
                $"timeControl={Campaign.Current.TimeControlMode}");
            return true;
        }

        /// <summary>
        /// Builds a patrolling army from two clean AI lords of one kingdom, places them and a
        /// bandit party beside the main party, and has the leader engage the bandit. The battle
        /// then starts through normal campaign movement.
        /// </summary>
        private static bool StageCtrlAAiArmyFixture(out OperationStatus result, out string reason)
        {
            result = BuildUnavailableResult("");
            reason = "";
            if (!CoopSession.IsHost)
            {
                reason = "Ctrl+A AI-army battle join fixture must start on host";
                return false;
            }
            if (Campaign.Current == null || MobileParty.MainParty == null)
            {
                reason = "campaign or main party not loaded";
                return false;
            }
            if (PlayerEncounter.Current != null ||
                MapEvent.PlayerMapEvent != null ||
                Mission.Current != null)
            {
                reason = "refusing Ctrl+A AI-army fixture while host player encounter, map event, or mission is active";
                return false;
            }
            // The helper supplies leader, member and bandit, or a reason for why no suitable trio
            // exists.
            if (!FindCleanAiLordPair(
                out MobileParty aiLeader,
                out MobileParty aiMember,
                out MobileParty bandit,
                out reason))
            {
                return false;
            }

            // A new Army needs a Kingdom, so a leader whose map faction is not a kingdom fails
            // here.
            Kingdom kingdom = aiLeader.MapFaction as Kingdom;
            if (kingdom == null)
            {
                reason = "AI-army leader '" + aiLeader.StringId + "' has no kingdom map faction";
                return false;
            }

            try
            {
                // All three spots are 4 units along X from the main party, at Y offsets 0, 0.3 and
                // 0.6. A main party at (100,50) gives (104,50), (104,50.3) and (104,50.6).
                Vec2 basePosition = MobileParty.MainParty.Position.ToVec2();
                Vec2 leaderPosition = new Vec2(basePosition.X + 4f, basePosition.Y);
                Vec2 banditPosition = new Vec2(basePosition.X + 4f, basePosition.Y + 0.3f);
                Vec2 memberPosition = new Vec2(basePosition.X + 4f, basePosition.Y + 0.6f);
                bandit.Position = new CampaignVec2(leaderPosition, true);
                aiLeader.Position = new CampaignVec2(banditPosition, true);
                aiMember.Position = new CampaignVec2(memberPosition, true);
                // All three are set to hold, so nothing moves until the engage order below.
                bandit.SetMoveModeHold();
                aiLeader.SetMoveModeHold();
                aiMember.SetMoveModeHold();

                // The army is created with its periodic ticks disabled before the member is added
                // with the debug tag.
                Army army = new Army(kingdom, aiLeader, Army.ArmyTypes.Patrolling);
                BannerlordTogether.ArmySyncBehavior.DisableArmyPeriodicTicks(army);
                BannerlordTogether.ArmySyncBehavior.AddPartyToArmyForDebug(army, aiMember, true, "e2e battle-join-ai-army-fixture");
                // Each party is reinforced to a healthy level: 140 for leader and bandit, 80 for
                // the member, each with its own log label.
                ReinforcePartyToHealthy(aiLeader, 140, "ctrl-a-ai-army-leader");
                ReinforcePartyToHealthy(aiMember, 80, "ctrl-a-ai-army-member");
                ReinforcePartyToHealthy(bandit, 140, "ctrl-a-ai-army-defender");

                // The leader is ordered to engage the bandit over every navigation type. The
                // visuals of all three moved parties are then marked dirty.
                aiLeader.SetMoveEngageParty(bandit, MobileParty.NavigationType.All);
                bandit.Party?.SetVisualAsDirty();
                aiLeader.Party?.SetVisualAsDirty();
                aiMember.Party?.SetVisualAsDirty();

                // The member id is written into both extraAttackerPartyId and fixtureMemberId. The
                // battle id stays 0 until a battle is registered.
                activeBattleId = 0u;
                attackerPartyId = aiLeader.StringId;
                defenderPartyId = bandit.StringId;
                extraAttackerPartyId = aiMember.StringId;
                fixtureMemberId = aiMember.StringId;

                // The army state is sent to clients before time resumes. Then time is locked
                // running, as in the Ctrl+A lord fixture.
                BannerlordTogether.ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e battle-join-ai-army-fixture create");
                Campaign.Current.SetTimeControlModeLock(false);
                Campaign.Current.TimeControlMode = BannerlordTogether.CoopSession.IsFastForward
                    ? CampaignTimeControlMode.UnstoppableFastForward
                    : CampaignTimeControlMode.UnstoppablePlay;
                Campaign.Current.SetTimeControlModeLock(true);

                result = BuildStringResult("staged");
                DiagnosticLog2.Info(
                    "[BT TEST] BattleJoinState Ctrl+A AI-army fixture staged through native engage path " +
                    "leader=" + aiLeader.StringId +
                    " member=" + aiMember.StringId +
                    " bandit=" + bandit.StringId +
                    " armyLeader=" + army.LeaderParty?.StringId +
                    " memberArmy=" + aiMember.Army?.LeaderParty?.StringId +
                    " " +
                    $"leaderPos=({aiLeader.Position.X:F2},{aiLeader.Position.Y:F2}) " +
                    $"memberPos=({aiMember.Position.X:F2},{aiMember.Position.Y:F2}) " +
                    $"banditPos=({bandit.Position.X:F2},{bandit.Position.Y:F2}) " +
                    $"timeControl={Campaign.Current.TimeControlMode}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during placement, army setup or reinforcement is reported using
                // the base exception's message.
                reason = "Ctrl+A AI-army fixture failed: " + ex.GetBaseException().Message;
                return false;
            }
        }
    }
}
