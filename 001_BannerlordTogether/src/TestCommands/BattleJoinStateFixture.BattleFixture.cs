/*
 * Test-fixture helpers for a battle-join scenario in a co-op campaign: they push a client's joined
 * battle toward a quick result, advance past the post-battle scoreboard or result menu, tear down
 * the fixture battle and restore campaign time, and pick AI party pairs for new fixtures. Shared
 * static state (activeBattleId, attackerPartyId, defenderPartyId, extraAttackerPartyId,
 * fixtureMemberId) links them. CaptureBattleFixture records the battle id and freezes time, and
 * TryClearBattleJoinFixture reads that state, releases the parties and resets it. The scoreboard
 * path finds a scoreboard view model by reflection over mission behaviors and screen objects and
 * calls its ExecuteQuitAction once IsOver is set. The two client-side operations refuse to run off
 * the client, and the Try methods report failure through out values rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.TournamentGames;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Engine;
using TaleWorlds.DotNet;
using TaleWorlds.ScreenSystem;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;
using BannerlordTogether;
using BannerlordTogether.Testing;
using Diagnostics;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        private static bool TryApplyFastOutcomeBias(out OperationStatus code, out string message)
        {
            // Starts as a failure status so every early return reports failure; only the final
            // success path replaces it.
            code = Fail("");
            message = "";
            if (!CoopSession.IsClient)
            {
                message = "battle join state fast outcome bias must run on client";
                return false;
            }

            // The first non-null source wins, in this order: the encounter's battle, the
            // encountered battle, then the main party's map event.
            MapEvent battle = PlayerEncounter.Battle ?? PlayerEncounter.EncounteredBattle ?? MobileParty.MainParty?.MapEvent;
            if (battle == null)
            {
                message = "client has no joined battle to bias";
                return false;
            }

            // Prefers the live encounter's view of the player's side and falls back to the map
            // event's own PlayerSide.
            BattleSideEnum playerSide = PlayerEncounter.Current?.PlayerSide ?? battle.PlayerSide;
            MapEventSide opponentSide = battle.GetMapEventSide(playerSide.GetOppositeSide());
            MapEventSide allySide = battle.GetMapEventSide(playerSide);
            if (opponentSide == null || allySide == null)
            {
                message = "battle side lookup failed playerSide=" + playerSide;
                return false;
            }

            int weakenedOpponentParties = 0;
            int strengthenedAllyPartyTroops = 0;
            // Iterates a copy of the party list, so the loop is not enumerating the side's live
            // collection while rosters are edited.
            foreach (MapEventParty eventParty in opponentSide.Parties.ToList())
            {
                MobileParty party = eventParty?.Party?.MobileParty;
                // The player's own main party is left untouched on both sides.
                if (party == null || party == MobileParty.MainParty)
                {
                    continue;
                }
                // keep = 1 leaves each opponent with one healthy troop. Parties already at one or
                // fewer fail here and are not counted.
                if (!WeakenOpponentParty(party, 1, out int before, out int after))
                {
                    continue;
                }
                weakenedOpponentParties++;
                DiagnosticLog2.Write("[BT TEST] BattleJoinState fast outcome weakened opponent " +
                    $"party={party.StringId} healthy={before}->{after}");
            }

            foreach (MapEventParty eventParty in allySide.Parties.ToList())
            {
                MobileParty party = eventParty?.Party?.MobileParty;
                if (party == null || party == MobileParty.MainParty)
                {
                    continue;
                }
                int before = party.MemberRoster?.TotalHealthyCount ?? 0;
                // Target is at least 40 healthy, or the current count if that is larger. Example:
                // 25 healthy gives a target of 40, while 60 healthy gives a target of 60 and
                // likely no gain.
                ReinforcePartyToHealthy(party, Math.Max(40, before), "client-fast-outcome-ally");
                // Counts parties whose healthy count actually rose, not the number of troops
                // added.
                if ((party.MemberRoster?.TotalHealthyCount ?? 0) > before)
                {
                    strengthenedAllyPartyTroops++;
                }
            }

            // Success needs at least one weakened opponent; ally reinforcement alone does not
            // count.
            if (weakenedOpponentParties <= 0)
            {
                message = "no opponent parties could be weakened for fast outcome";
                return false;
            }

            // Side member totals are recomputed after the direct roster edits so the map event's
            // counts match the changed rosters.
            battle.GetMapEventSide(playerSide)?.RecalculateMemberCountOfSide();
            battle.GetMapEventSide(playerSide.GetOppositeSide())?.RecalculateMemberCountOfSide();
            DiagnosticLog2.Write("[BT TEST] BattleJoinState fast outcome bias applied " +
                $"playerSide={playerSide} weakened={weakenedOpponentParties} strengthened={strengthenedAllyPartyTroops}");
            code = Ok("biased");
            return true;
        }

        /// <summary>
        /// Removes healthy troops until only `keep` remain, taking from the largest healthy stacks
        /// first. Example: stacks of 20 and 10 healthy with keep 1 give a budget of 29, so 20 come
        /// off the first stack and 9 off the second, leaving 1. Returns true only when the healthy
        /// count dropped; before and after report that count.
        /// </summary>
        private static bool WeakenOpponentParty(MobileParty party, int keep, out int before, out int after)
        {
            before = party?.MemberRoster?.TotalHealthyCount ?? 0;
            after = before;
            // A missing roster, or a party already at or below keep, returns false with after
            // equal to before.
            if (party?.MemberRoster == null || before <= keep)
            {
                return false;
            }

            int removalBudget = before - keep;
            // Healthy per stack is Number minus WoundedNumber. The list is materialized because
            // removeDepleted can drop emptied stacks from the roster during the loop.
            foreach (TroopRosterElement element in party.MemberRoster.GetTroopRoster()
                .Where(e => e.Character != null && e.Number - e.WoundedNumber > 0)
                .OrderByDescending(e => e.Number - e.WoundedNumber)
                .ToList())
            {
                if (removalBudget <= 0)
                {
                    break;
                }
                // Never takes more than a stack's healthy count, so wounded troops in that stack
                // stay.
                int removeFromRoster = Math.Min(element.Number - element.WoundedNumber, removalBudget);
                if (removeFromRoster <= 0)
                {
                    continue;
                }
                // A negative count with woundedCount 0 lowers only the healthy part;
                // removeDepleted drops a stack that reaches zero.
                party.MemberRoster.AddToCounts(
                    element.Character,
                    -removeFromRoster,
                    insertAtFront: false,
                    woundedCount: 0,
                    xpChange: 0,
                    removeDepleted: true,
                    index: -1);
                removalBudget -= removeFromRoster;
            }

            // The roster was changed directly, so the troop cache repair and visual refresh run
            // before the final count is read.
            BannerlordTogether.BattleSyncBehavior.RepairTroopRosterCacheIfNeeded(party, "battle-join-state-client-fast-outcome");
            party.Party?.SetVisualAsDirty();
            after = party.MemberRoster.TotalHealthyCount;
            return after < before;
        }

        /// <summary>
        /// First tries to quit a finished scoreboard; success there returns at once without
        /// checking the encounter state. Otherwise it tries result-menu options, then requires that
        /// both the encounter and the main party's map event are gone.
        /// </summary>
        private static bool TryContinueResultMenu(TestCommandPacket cmd, out OperationStatus code, out string message)
        {
            code = Fail("");
            message = "";
            if (!CoopSession.IsClient)
            {
                message = "battle join state result continue must run on client";
                return false;
            }

            string beforeMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            string invoked = "";
            // Returns false with an empty message when there is no finished scoreboard, and sets a
            // message only on a reflection failure. Only that failure stops the fallback to the
            // menu options.
            if (TryQuitVisibleScoreboard(out invoked, out message))
            {
                DiagnosticLog2.Write("[BT TEST] BattleJoinState result scoreboard continued beforeMenu=" + beforeMenu +
                    " invoked=" + invoked);
                code = Ok("continued");
                return true;
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Tried in this order, and the first option reported as invoked ends the loop. If none
            // is accepted, invoked stays empty and the encounter check below still decides. An
            // exception from any option aborts the whole call.
            foreach (string candidate in new[] { "capture_the_enemy", "leave", "taken_prisoner_continue", "mno_sneak_caught_surrender", "cheat_continue" })
            {
                try
                {
                    if (BannerlordTogether.SpNativeBattle.SpNativeBattleBehavior.TryInvokeCurrentMenuOptionById(candidate, out string result))
                    {
                        invoked = candidate + ":" + result;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    message = candidate + " invoke failed: " + ex.GetBaseException().Message;
                    return false;
                }
            }

            string afterMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            bool encounterActive = PlayerEncounter.Current != null;
            bool battleActive = MobileParty.MainParty?.MapEvent != null;
            // Success is judged by state, not by which option ran: no player encounter and no map
            // event on the main party.
            if (encounterActive || battleActive)
            {
                message = "result menu continue did not clear encounter beforeMenu=" + beforeMenu +
                    " afterMenu=" + afterMenu +
                    " " + $"encounter={(encounterActive ? 1 : 0)} mainMapEvent={(battleActive ? 1 : 0)} invoked={invoked}";
                return false;
            }

            DiagnosticLog2.Write("[BT TEST] BattleJoinState result menu continued beforeMenu=" + beforeMenu +
                " afterMenu=" + afterMenu + " invoked=" + invoked);
            code = Ok("continued");
            return true;
        }

        /// <summary>
        /// Searches mission behaviors, then the top screen, then every object reachable from the
        /// top screen. It stops at the first scoreboard it quits or the first error. A non-empty
        /// error means a scoreboard was found but could not be quit.
        /// </summary>
        private static bool TryQuitVisibleScoreboard(out string invoked, out string error)
        {
            invoked = "";
            error = "";
            // No mission means no scoreboard. Returning false with an empty error lets the caller
            // fall back to the menu options.
            Mission mission = Mission.Current;
            if (mission == null)
            {
                return false;
            }

            foreach (MissionBehavior behavior in mission.MissionBehaviors)
            {
                if (behavior == null)
                {
                    continue;
                }

                if (TryQuitScoreboardDataSource(behavior, "mission-behavior", out invoked, out error))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return false;
                }
            }

            ScreenBase topScreen = ScreenManager.TopScreen;
            if (topScreen != null)
            {
                if (TryQuitScoreboardDataSource(topScreen, "top-screen", out invoked, out error))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return false;
                }

                // The walk yields topScreen itself first, so the top screen is checked once more
                // here before its members.
                foreach (object child in EnumerateViewChildren(topScreen))
                {
                    if (TryQuitScoreboardDataSource(child, "mission-screen-view", out invoked, out error))
                    {
                        return true;
                    }
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        return false;
                    }
                }
            }

            // Reaching this point replaces any scoreboard-not-over text left by an earlier
            // candidate.
            invoked = "scoreboard-not-present";
            return false;
        }

        private static IEnumerable<object> EnumerateViewChildren(object root)
        {
            return EnumerateObjectGraph(root, 0, new HashSet<object>());
        }

        /// <summary>
        /// A lazy, depth-first walk over an object and the values of its instance properties and
        /// fields. Depths 0 through 7 are yielded. The shared visited set stops cycles and repeats;
        /// it uses each object's own equality, so objects that compare equal are visited once.
        /// </summary>
        private static IEnumerable<object> EnumerateObjectGraph(
            object root,
            int depth,
            HashSet<object> visited)
        {
            // Depth above 7 ends the branch, and visited.Add returns false for an object already
            // seen.
            if (root == null || depth > 7 || !visited.Add(root))
            {
                yield break;
            }

            yield return root;
            Type type = root.GetType();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue without index arguments cannot read them.
                // The filter checks the declared member type, so a member declared as object is
                // always followed.
                if (!property.CanRead || property.GetIndexParameters().Length != 0 || !ShouldTraverseMember(property.PropertyType))
                {
                    continue;
                }

                object value;
                // A getter that throws is skipped so one bad property does not end the walk.
                try { value = property.GetValue(root); }
                catch { continue; }
                foreach (object nested in EnumerateCandidateValue(value, depth, visited))
                {
                    yield return nested;
                }
            }

            // Walks each base type explicitly because an instance GetFields call on the derived
            // type does not return private fields declared in base classes.
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!ShouldTraverseMember(field.FieldType))
                    {
                        continue;
                    }

                    object value;
                    try { value = field.GetValue(root); }
                    catch { continue; }
                    foreach (object nested in EnumerateCandidateValue(value, depth, visited))
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>
        /// Collections other than strings are flattened at the same depth, and each item goes back
        /// through this method, so nested collections add no depth. Any other value continues the
        /// walk one level deeper. Null yields nothing.
        /// </summary>
        private static IEnumerable<object> EnumerateCandidateValue(
            object value,
            int depth,
            HashSet<object> visited)
        {
            if (value == null)
            {
                yield break;
            }

            if (value is IEnumerable enumerable && !(value is string))
            {
                int count = 0;
                foreach (object item in enumerable)
                {
                    // Only the first 128 items of a collection are considered; the 129th ends that
                    // collection.
                    if (++count > 128)
                    {
                        yield break;
                    }
                    foreach (object nested in EnumerateCandidateValue(item, depth, visited))
                    {
                        yield return nested;
                    }
                }
                yield break;
            }

            foreach (object nested in EnumerateObjectGraph(value, depth + 1, visited))
            {
                yield return nested;
            }
        }

        /// <summary>
        /// Excludes primitives, enums, strings and a few value or handle types. In the final
        /// expression &amp;&amp; binds tighter than ||, so a type passes if it is outside the
        /// System.Windows, System.Drawing and TaleWorlds namespaces, or its name contains one of
        /// the listed words. Example: a TaleWorlds type named ScoreboardVM passes through
        /// "Scoreboard", while TaleWorlds.Core.ItemObject does not.
        /// </summary>
        private static bool ShouldTraverseMember(Type type)
        {
            if (type == null || type.IsPrimitive || type.IsEnum || type == typeof(string) ||
                type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) ||
                type.FullName == "System.UIntPtr" || type.FullName == "System.RuntimeMethodHandle" ||
                type.FullName == "System.RuntimeTypeHandle")
            {
                return false;
            }
            string name = type.FullName ?? type.Name;
            return !name.StartsWith("System.Windows.", StringComparison.Ordinal) &&
                   !name.StartsWith("System.Drawing.", StringComparison.Ordinal) &&
                   !name.StartsWith("TaleWorlds.", StringComparison.Ordinal) ||
                   name.Contains("ViewModel") ||
                   name.Contains("DataSource") ||
                   name.Contains("Scoreboard") ||
                   name.Contains("Result") ||
                   name.Contains("Behavior");
        }

        /// <summary>
        /// Reads a DataSource property, then a _dataSource field, from the candidate's runtime
        /// type. It acts only when that object is a scoreboard view model whose IsOver is true.
        /// Returns false with an empty error for anything else, so the search goes on.
        /// </summary>
        private static bool TryQuitScoreboardDataSource(
            object candidate,
            string source,
            out string invoked,
            out string error)
        {
            invoked = "";
            error = "";
            // Callers pass only non-null objects, and the graph walk never yields null.
            Type candidateType = candidate.GetType();
            object dataSource = candidateType
                .GetProperty("DataSource", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(candidate);
            if (dataSource == null)
            {
                dataSource = candidateType
                    .GetField("_dataSource", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(candidate);
            }
            if (dataSource == null)
            {
                return false;
            }

            Type dataSourceType = dataSource.GetType();
            if (!IsScoreboardType(dataSourceType))
            {
                return false;
            }

            bool over = IsBoolPropertyTrue(dataSource, "IsOver");
            bool show = IsBoolPropertyTrue(dataSource, "ShowScoreboard");
            // A scoreboard that is not over is reported through invoked but is neither quit nor
            // treated as an error.
            if (!over)
            {
                invoked = "scoreboard-not-over source=" + source +
                    " owner=" + candidateType.FullName + " " +
                    $"dataSource={dataSourceType.FullName} show={(show ? 1 : 0)}";
                return false;
            }

            try
            {
                // Looked up by name on the view model's runtime type and called with no arguments.
                // Both a missing method and a thrown exception become an error that stops the
                // search.
                MethodInfo quitAction = dataSourceType.GetMethod(
                    "ExecuteQuitAction",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (quitAction == null)
                {
                    error = "scoreboard ExecuteQuitAction missing type=" + dataSourceType.FullName;
                    return false;
                }
                quitAction.Invoke(dataSource, Array.Empty<object>());
                invoked = "scoreboard-done source=" + source +
                    " owner=" + candidateType.FullName + " " +
                    $"dataSource={dataSourceType.FullName} show={(show ? 1 : 0)}";
                return true;
            }
            catch (Exception ex)
            {
                error = "scoreboard ExecuteQuitAction failed: " + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Walks the base-type chain comparing full names with the two scoreboard view model names,
        /// so subclasses of either also match.
        /// </summary>
        private static bool IsScoreboardType(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                string name = current.FullName ?? current.Name;
                if (string.Equals(name, "TaleWorlds.MountAndBlade.ViewModelCollection.Scoreboard.ScoreboardBaseVM", StringComparison.Ordinal) ||
                    string.Equals(name, "SandBox.ViewModelCollection.SPScoreboardVM", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsBoolPropertyTrue(object source, string propertyName)
        {
            object value = source.GetType()
                .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(source);
            // A missing property, a null value or a non-bool value all count as false.
            return value is bool flag && flag;
        }

        /// <summary>
        /// Tears down a fixture battle and always returns success. Targets default to the stored
        /// fixture state, and the command's AuxValue, or ExpectedString when AuxValue is blank, can
        /// override them when ParseSnapshot accepts it. The stored state is cleared only when the
        /// cleared battle is the active one or none was active.
        /// </summary>
        private static bool TryClearBattleJoinFixture(TestCommandPacket cmd, out OperationStatus code, out string message)
        {
            code = Fail("");
            message = "";
            uint requestedBattleId = activeBattleId;
            string requestedAttackerId = attackerPartyId;
            string requestedDefenderId = defenderPartyId;
            if (!string.IsNullOrWhiteSpace(extraAttackerPartyId))
            {
                // Adds the extra attacker to the attacker list. Example: "a1,a2" plus "a3" becomes
                // "a1,a2,a3".
                requestedAttackerId = string.Join(",", SplitCommaList(requestedAttackerId).Append(extraAttackerPartyId));
            }
            string requestedPartyIds = cmd.AuxValue;
            if (string.IsNullOrWhiteSpace(requestedPartyIds))
            {
                requestedPartyIds = cmd.ExpectedString ?? "";
            }
            if (ParseSnapshot(requestedPartyIds, out AgentRecord fixtureRequest, out string _))
            {
                // A non-zero Seed replaces the battle id. Non-blank Group and Source replace the
                // attacker and defender lists.
                requestedBattleId = fixtureRequest.Seed != 0 ? fixtureRequest.Seed : requestedBattleId;
                requestedAttackerId = string.IsNullOrWhiteSpace(fixtureRequest.Group) ? requestedAttackerId : fixtureRequest.Group;
                requestedDefenderId = string.IsNullOrWhiteSpace(fixtureRequest.Source) ? requestedDefenderId : fixtureRequest.Source;
            }

            CleanupPlayerMapEvent();
            // Distinct keeps a party listed on both sides, or twice, from being released more than
            // once.
            foreach (string partyId in SplitCommaList(requestedAttackerId).Concat(SplitCommaList(requestedDefenderId)).Distinct(StringComparer.Ordinal))
            {
                ReleaseMapEvent(FindMobileParty(partyId), requestedBattleId);
            }
            if (requestedBattleId != 0)
            {
                // Zero means no battle is known, so membership removal is skipped.
                BattleMembership.RemoveBattle(requestedBattleId);
            }
            // CleanupAiArmies reads the stored fixtureMemberId and attackerPartyId, so it must run
            // before the reset below clears them.
            CleanupAiArmies();
            if (Campaign.Current != null)
            {
                // Releases the lock set by CaptureBattleFixture before choosing unstoppable
                // fast-forward or play to match the session.
                Campaign.Current.SetTimeControlModeLock(false);
                Campaign.Current.TimeControlMode = CoopSession.IsFastForward
                    ? CampaignTimeControlMode.UnstoppableFastForward
                    : CampaignTimeControlMode.UnstoppablePlay;
            }

            // A request for some other battle leaves the current fixture's state in place.
            if (requestedBattleId == activeBattleId || activeBattleId == 0)
            {
                activeBattleId = 0;
                attackerPartyId = "";
                defenderPartyId = "";
                extraAttackerPartyId = "";
                fixtureMemberId = "";
            }
            DiagnosticLog2.Write($"[BT TEST] BattleJoinState fixture cleared battleId={requestedBattleId}");
            code = Ok("cleared");
            return true;
        }

        /// <summary>
        /// Does nothing unless a fixture member was recorded. Otherwise it detaches the member from
        /// its army, disbands the leader's army and sends a full army sync. Any exception is logged
        /// instead of thrown.
        /// </summary>
        private static void CleanupAiArmies()
        {
            if (string.IsNullOrWhiteSpace(fixtureMemberId))
            {
                return;
            }

            MobileParty leaderParty = FindMobileParty(attackerPartyId);
            MobileParty memberParty = FindMobileParty(fixtureMemberId);
            try
            {
                if (memberParty?.Army != null)
                {
                    BannerlordTogether.ArmySyncBehavior.DetachPartyFromArmyIfPresent(memberParty, "e2e battle-join-ai-army cleanup");
                }
                if (leaderParty?.Army != null)
                {
                    DisbandArmyAction.ApplyByUnknownReason(leaderParty.Army);
                }
                BannerlordTogether.ArmySyncBehavior.Instance?.SendFullSyncForTest("e2e battle-join-ai-army cleanup");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteError("E2E battle-join AI-army cleanup failed leader=" +
                    (leaderParty?.StringId ?? attackerPartyId) +
                    " member=" + (memberParty?.StringId ?? fixtureMemberId) + ": " +
                    ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Finds two hostile clean AI parties. With aiArmySameSide it only tries lord parties with
        /// a leader hero, largest first, each paired with the largest, then nearest, hostile bandit
        /// party. Otherwise it tries bandits largest first against their nearest hostile party with
        /// no size check. Failing that, it takes each party by id against its nearest hostile
        /// party, which must pass AreSimilarSizeParties.
        /// </summary>
        private static bool TryFindAiPartyPair(
            bool aiArmySameSide,
            out MobileParty attackerParty,
            out MobileParty defenderParty,
            out string error)
        {
            attackerParty = null;
            defenderParty = null;
            error = "";

            // The cast gives null when there is no campaign or the collection is not enumerable as
            // MobileParty.
            var parties = Campaign.Current?.MobileParties as IEnumerable<MobileParty>;
            if (parties == null)
            {
                error = "campaign parties unavailable";
                return false;
            }

            List<MobileParty> candidates = parties
                .Where(IsCleanAiParty)
                .ToList();
            if (candidates.Count < 2)
            {
                error = "fewer than two clean AI parties available";
                return false;
            }

            if (aiArmySameSide)
            {
                // Ties in size are broken by ordinal StringId, so the same campaign state gives
                // the same choice.
                foreach (MobileParty lordCandidate in candidates
                    .Where(p => p.IsLordParty && p.LeaderHero != null)
                    .OrderByDescending(p => p.MemberRoster.TotalManCount)
                    .ThenBy(p => p.StringId, StringComparer.Ordinal)
                    .ToList())
                {
                    MobileParty partnerCandidate = candidates
                        .Where(p => p != lordCandidate &&
                                    p.IsBandit &&
                                    p.MapFaction != null &&
                                    p.MapFaction.IsAtWarWith(lordCandidate.MapFaction))
                        .OrderByDescending(p => p.MemberRoster.TotalManCount)
                        .ThenBy(p => (p.Position2D - lordCandidate.Position2D).LengthSquared)
                        .ThenBy(p => p.StringId, StringComparer.Ordinal)
                        .FirstOrDefault();
                    if (partnerCandidate != null)
                    {
                        attackerParty = lordCandidate;
                        defenderParty = partnerCandidate;
                        return true;
                    }
                }
                error = "no clean hostile lord-vs-bandit AI party pair found";
                return false;
            }

            foreach (MobileParty banditCandidate in candidates
                .Where(p => p.IsBandit)
                .OrderByDescending(p => p.MemberRoster.TotalManCount)
                .ThenBy(p => p.StringId, StringComparer.Ordinal)
                .ToList())
            {
                // Only the nearest hostile party is considered for each bandit; its size is not
                // checked.
                MobileParty nearbyAttacker = candidates
                    .Where(p => p != banditCandidate &&
                                p.MapFaction != null &&
                                p.MapFaction.IsAtWarWith(banditCandidate.MapFaction))
                    .OrderBy(p => (p.Position2D - banditCandidate.Position2D).LengthSquared)
                    .FirstOrDefault();
                if (nearbyAttacker != null)
                {
                    attackerParty = nearbyAttacker;
                    defenderParty = banditCandidate;
                    return true;
                }
            }

            foreach (MobileParty attackerCandidate in candidates.OrderBy(p => p.StringId, StringComparer.Ordinal))
            {
                MobileParty nearbyDefender = candidates
                    .Where(p => p != attackerCandidate &&
                                p.MapFaction != null &&
                                p.MapFaction.IsAtWarWith(attackerCandidate.MapFaction))
                    .OrderBy(p => (p.Position2D - attackerCandidate.Position2D).LengthSquared)
                    .FirstOrDefault();
                // If the nearest hostile party fails the size check, this candidate is dropped
                // rather than trying the next nearest.
                if (nearbyDefender != null && AreSimilarSizeParties(attackerCandidate, nearbyDefender))
                {
                    attackerParty = attackerCandidate;
                    defenderParty = nearbyDefender;
                    return true;
                }
            }

            error = "no clean hostile AI party pair found";
            return false;
        }

        /// <summary>
        /// Picks a party hostile to the target, preferring the source's own faction (true sorts
        /// first), then the one nearest the source, then ordinal id. The candidates are not
        /// filtered through IsCleanAiParty.
        /// </summary>
        private static MobileParty FindPartnerParty(MobileParty sourceParty, MobileParty targetParty)
        {
            var parties = Campaign.Current?.MobileParties as IEnumerable<MobileParty>;
            if (parties == null || sourceParty == null || targetParty == null)
            {
                return null;
            }

            return parties
                .Where(p => p != sourceParty &&
                            p != targetParty &&
                            p.MapFaction != null &&
                            p.MapFaction.IsAtWarWith(targetParty.MapFaction))
                .OrderByDescending(p => p.MapFaction == sourceParty.MapFaction)
                .ThenBy(p => (p.Position2D - sourceParty.Position2D).LengthSquared)
                .ThenBy(p => p.StringId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Similar means the larger is at most twice the smaller plus 4. Example: 10 and 24 pass
        /// (24 ≤ 24), while 10 and 25 fail. An empty side never passes.
        /// </summary>
        private static bool AreSimilarSizeParties(MobileParty attackerParty, MobileParty defenderParty)
        {
            int attackerMembers = attackerParty?.MemberRoster?.TotalManCount ?? 0;
            int defenderMembers = defenderParty?.MemberRoster?.TotalManCount ?? 0;
            if (attackerMembers <= 0 || defenderMembers <= 0)
            {
                return false;
            }
            int larger = Math.Max(attackerMembers, defenderMembers);
            int smaller = Math.Max(1, Math.Min(attackerMembers, defenderMembers));
            return larger <= smaller * 2 + 4;
        }

        /// <summary>
        /// A one-way bound: the host may have up to 12 times the client's members plus 24, so a
        /// client of 5 allows a host of up to 84. A small host always passes, and an empty party
        /// fails.
        /// </summary>
        private static bool IsWithinSizeRatio(MobileParty hostParty, MobileParty clientParty)
        {
            int hostMembers = hostParty?.MemberRoster?.TotalManCount ?? 0;
            int clientMembers = clientParty?.MemberRoster?.TotalManCount ?? 0;
            if (hostMembers <= 0 || clientMembers <= 0)
            {
                return false;
            }
            return hostMembers <= clientMembers * 12 + 24;
        }

        /// <summary>
        /// A usable party is active and not the main party. It is not in a settlement, battle,
        /// army, attachment or siege, has members, and is not tracked, excluded or a ghost party.
        /// </summary>
        private static bool IsCleanAiParty(MobileParty party)
        {
            if (party == null || party == MobileParty.MainParty || party.IsMainParty)
            {
                return false;
            }
            if (party.Party == null || party.Party.IsActive == false || party.IsActive == false)
            {
                return false;
            }
            if (party.CurrentSettlement != null || party.MapEvent != null || party.Party.MapEventSide != null)
            {
                return false;
            }
            if (party.Army != null || party.AttachedTo != null ||
                (party.AttachedParties?.Count ?? 0) > 0 ||
                party.BesiegedSettlement != null || party.BesiegerCamp != null)
            {
                return false;
            }
            if (!(party.MemberRoster?.TotalManCount > 0))
            {
                return false;
            }
            if (BattleMembership.IsTrackedParty(party.StringId ?? "") ||
                BattleMembership.IsExcluded(party.StringId ?? ""))
            {
                return false;
            }
            return !CoopSession.GhostPartyIds.Contains(party.StringId ?? "");
        }

        /// <summary>
        /// Forces the party's map event to finish and detaches the party. The event is taken out of
        /// the client-frozen set and allowed to finalize; if unfinished, the attacker is set as
        /// winner and the event finalized. The finally block withdraws permission and removes the
        /// event again whether or not finalizing threw. battleId is used only in the log text.
        /// </summary>
        private static void ReleaseMapEvent(MobileParty party, uint battleId)
        {
            if (party == null)
            {
                return;
            }
            MapEvent mapEvent = party.MapEvent ?? party.Party?.MapEventSide?.MapEvent;
            if (mapEvent != null)
            {
                try
                {
                    BannerlordTogether.Patches.FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Remove(mapEvent);
                    BannerlordTogether.Patches.FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(mapEvent, true);
                    if (!mapEvent.IsFinalized)
                    {
                        // A failed winner override is only logged, and finalizing is still
                        // attempted.
                        try { mapEvent.SetOverrideWinner(BattleSideEnum.Attacker); }
                        catch (Exception ex) { DiagnosticLog2.Write("[BT TEST] BattleJoinState cleanup SetOverrideWinner failed: " + ex.GetBaseException().Message); }
                        mapEvent.FinalizeEvent();
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Write("[BT TEST] BattleJoinState cleanup FinalizeEvent failed " +
                        $"party={party.StringId} battleId={battleId}: {ex.GetBaseException().Message}");
                }
                finally
                {
                    BannerlordTogether.Patches.FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(mapEvent, false);
                    BannerlordTogether.Patches.FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Remove(mapEvent);
                }
            }
            try
            {
                // Clears the side link only if one remains, then refreshes the party's visual.
                if (party.Party?.MapEventSide != null) party.Party.MapEventSide = null;
                party.Party?.SetVisualAsDirty();
            }
            catch (Exception ex) { DiagnosticLog2.Write("[BT TEST] BattleJoinState cleanup MapEventSide detach failed party=" + party.StringId + ": " + ex.GetBaseException().Message); }
            // A party without a StringId cannot be removed from battle membership.
            if (!string.IsNullOrEmpty(party.StringId))
            {
                BattleMembership.RemovePartyEverywhere(party.StringId);
            }
        }

        /// <summary>
        /// Returns null when the list has no non-blank items.
        /// </summary>
        private static string FirstListItem(string partyList)
        {
            return SplitCommaList(partyList).FirstOrDefault();
        }

        /// <summary>
        /// Null becomes empty, items are trimmed and blanks dropped. Example: " a, ,b" yields "a"
        /// and "b".
        /// </summary>
        private static IEnumerable<string> SplitCommaList(string partyList)
        {
            return (partyList ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p));
        }

        /// <summary>
        /// A battle already captured wins. Otherwise the attacker's then the defender's tracked
        /// battle is captured. Returns 0 when neither party is tracked.
        /// </summary>
        private static uint ResolveTrackedBattleId()
        {
            if (activeBattleId != 0)
            {
                return activeBattleId;
            }

            uint battleId = 0;
            if (!string.IsNullOrWhiteSpace(attackerPartyId) &&
                BattleMembership.TryGetBattle(attackerPartyId, out battleId))
            {
                return CaptureBattleFixture(battleId, "attacker-tracker");
            }
            if (!string.IsNullOrWhiteSpace(defenderPartyId) &&
                BattleMembership.TryGetBattle(defenderPartyId, out battleId))
            {
                return CaptureBattleFixture(battleId, "defender-tracker");
            }
            return 0;
        }

        /// <summary>
        /// Zero is ignored. Otherwise it records the battle and locks campaign time at Stop;
        /// TryClearBattleJoinFixture releases that lock.
        /// </summary>
        private static uint CaptureBattleFixture(uint battleId, string source)
        {
            if (battleId == 0)
            {
                return 0;
            }
            activeBattleId = battleId;
            if (Campaign.Current != null)
            {
                // Unlocks first so the mode change to Stop is applied, then locks again to hold
                // it.
                Campaign.Current.SetTimeControlModeLock(false);
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
                Campaign.Current.SetTimeControlModeLock(true);
            }
            DiagnosticLog2.Write(
                $"[BT TEST] BattleJoinState Ctrl+A fixture captured battleId={battleId} " +
                $"source={source} attacker={attackerPartyId} defender={defenderPartyId} timeControl=Stop");
            return battleId;
        }
    }
}
