/*
 * Test fixtures and probes that put chosen campaign parties into artificial battle, map-event and
 * hidden-map states, or check that a native settlement entry gets blocked, so recovery code
 * elsewhere can be exercised end to end. Each fixture first resolves its party through
 * ResolveParty and refuses the main party and ghost parties. With apply set it seeds the state;
 * without it, it undoes that state. The shared BattleMembership registry holds the seeded
 * tracking. The mapEventSideOpponents map links a stale-MapEventSide target to its opponent
 * between the apply and clear calls, so clear must follow apply to tear both down. Small parsers
 * read the pipe-separated descriptors that packets carry, and agent helpers list hero agents in
 * the current mission.
 */
namespace TestCommands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;
    using Authority;
    using BannerlordTogether;
    using Diagnostics;
    using TaleWorlds.CampaignSystem;
    using TaleWorlds.CampaignSystem.Actions;
    using TaleWorlds.CampaignSystem.Encounters;
    using TaleWorlds.CampaignSystem.Party;
    using TaleWorlds.CampaignSystem.Settlements;
    using TaleWorlds.Library;
    using TaleWorlds.MountAndBlade;

    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Tries three lookups in order: an exact party id, then the leader id from the fallback
        /// descriptor, then a villager party tied to the descriptor's settlement id. With no
        /// running campaign it returns null. For example, a descriptor "lord_1|town_a;x" gives
        /// leader "lord_1" and settlement "town_a", and the settlement lookup runs only when no
        /// party matches the leader.
        /// </summary>
        private static MobileParty ResolveParty(string partyId, string fallbackDescriptor)
        {
            var matcher = new PartyIdentityMatcher();
            matcher.partyId = partyId;
            var parties = Campaign.Current?.MobileParties;
            if (parties == null) return null;

            MobileParty resolved = parties.FirstOrDefault(matcher.IsPartyWithId);
            if (resolved != null) return resolved;

            // The split writes straight into the matcher's fields, so the IsLeaderWithId and
            // IsVillagerPartyInSettlement predicates see the parsed values without any further
            // wiring.
            SplitTargetPair(fallbackDescriptor, out matcher.leaderId, out matcher.villageSettlementId);
            if (!string.IsNullOrEmpty(matcher.leaderId))
            {
                resolved = parties.FirstOrDefault(matcher.IsLeaderWithId);
                if (resolved != null) return resolved;
            }

            if (!string.IsNullOrEmpty(matcher.villageSettlementId))
            {
                resolved = parties.FirstOrDefault(matcher.IsVillagerPartyInSettlement);
            }

            return resolved;
        }

        /// <summary>
        /// With apply set, it registers the party in battle HashMaskA and marks it excluded, which
        /// leaves it guarded by a battle that nothing is running. Clear removes the party from
        /// every battle and drops a dangling MapEventSide. It returns false with a reason in detail
        /// on every refusal.
        /// </summary>
        private static bool ApplyStaleGuardFixture(
            BannerlordTogether.Testing.TestCommandPacket packet,
            bool apply,
            out OperationStatus opponentSummary,
            out string detail)
        {
            // Starting as a failure means every early return reports failure without setting the
            // summary again.
            opponentSummary = Fail("");
            detail = "";

            MobileParty target = ResolveParty(packet.TargetId, packet.AuxValue);
            if (target == null)
            {
                detail = "AI party '" + packet.TargetId + "' not found";
                return false;
            }
            // The protection check runs before the apply/clear branch, so protected parties can be
            // neither seeded nor cleared.
            if (target == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(target.StringId))
            {
                detail = "refusing stale guard fixture for protected party '" + target.StringId + "'";
                return false;
            }

            if (apply)
            {
                // A party that is already tracked or excluded is refused, because clear removes
                // the party from every battle and would wipe tracking this fixture never created.
                bool alreadyTracked = BattleMembership.IsTrackedParty(target.StringId);
                bool alreadyFrozen = BattleMembership.IsExcluded(target.StringId);
                if (alreadyTracked || alreadyFrozen)
                {
                    detail = string.Format(
                        "refusing stale guard fixture for already tracked party '{0}' tracked={1} frozen={2}",
                        target.StringId,
                        alreadyTracked,
                        alreadyFrozen);
                    return false;
                }

                // The battle entry must exist before AddParty can attach the party to it.
                BattleMembership.EnsureBattle(HashMaskA);
                BattleMembership.AddParty(HashMaskA, target);
                BattleMembership.Exclude(target.StringId);
                opponentSummary = Pass("marked");
                DiagnosticLog2.Write(
                    $"[BT TEST] PartySyncStaleGuard marked party={target.StringId} battleId={HashMaskA}");
                return true;
            }

            // Clear does not check that apply ran earlier, so calling it on an untouched party
            // only removes whatever membership the party has.
            BattleMembership.RemovePartyEverywhere(target.StringId);
            // The side is nulled only when the party has no MapEvent, so a party in a live battle
            // keeps its side.
            if (target.MapEvent == null)
            {
                if (target.Party?.MapEventSide != null)
                {
                    try { target.Party.MapEventSide = null; } catch { }
                }
            }
            try { target.Party?.SetVisualAsDirty(); } catch { }
            opponentSummary = Pass("cleared");
            DiagnosticLog2.Write(
                $"[BT TEST] PartySyncStaleGuard cleared party={target.StringId}");
            return true;
        }

        /// <summary>
        /// On a client, it starts a real local battle between the target and a chosen opponent,
        /// then asks BattleSyncBehavior to finalize the target's side as stale. Success needs that
        /// cleanup to be deferred ("queued"). A terminal result still sets the Pass summary and
        /// records the opponent, but it returns false. Clear tears down both the target and the
        /// recorded opponent.
        /// </summary>
        private static bool ApplyStaleMapEventSideFixture(
            BannerlordTogether.Testing.TestCommandPacket packet,
            bool apply,
            out OperationStatus opponentSummary,
            out string detail)
        {
            opponentSummary = Fail("");
            detail = "";

            MobileParty target = ResolveParty(packet.TargetId, packet.AuxValue);
            if (target == null)
            {
                detail = "AI party '" + packet.TargetId + "' not found";
                return false;
            }
            if (target == MobileParty.MainParty ||
                target.IsMainParty ||
                CoopSession.GhostPartyIds.Contains(target.StringId))
            {
                detail = "refusing stale MapEventSide fixture for protected party '" + target.StringId + "'";
                return false;
            }

            if (!apply)
            {
                // The opponent is found again by its stored id, because only ids are kept between
                // calls. The target is cleaned even when no opponent was recorded.
                if (mapEventSideOpponents.TryGetValue(target.StringId, out string staleOpponentId))
                {
                    MobileParty staleOpponent = Campaign.Current?.MobileParties?.FirstOrDefault(p => p.StringId == staleOpponentId);
                    CleanUpMapEventSide(staleOpponent);
                    mapEventSideOpponents.Remove(target.StringId);
                }
                CleanUpMapEventSide(target);

                opponentSummary = Pass("cleared");
                DiagnosticLog2.Write(
                    $"[BT TEST] PartySyncStaleMapEventSide cleared party={target.StringId}");
                return true;
            }

            if (!CoopSession.IsClient)
            {
                detail = "stale MapEventSide fixture must run on client";
                return false;
            }
            // Seeding is refused while the local player has an encounter, mission or map event of
            // their own.
            if (PlayerEncounter.Current != null ||
                Mission.Current != null ||
                TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent != null)
            {
                detail = "refusing stale MapEventSide fixture while player encounter, mission, or player map event is active";
                return false;
            }
            if (BattleMembership.IsTrackedParty(target.StringId) ||
                BattleMembership.IsExcluded(target.StringId))
            {
                detail = "refusing stale MapEventSide fixture for already tracked party '" + target.StringId + "'";
                return false;
            }
            // The target must have no MapEvent and no side, so any side present after the battle
            // starts belongs to this fixture.
            if (target.MapEvent != null || target.Party?.MapEventSide != null)
            {
                detail = "refusing stale MapEventSide fixture for party already in MapEvent '" + target.StringId + "'";
                return false;
            }

            MobileParty opponent = FindCleanOpponent(target);
            if (opponent?.Party == null)
            {
                detail = "no clean opponent found for stale MapEventSide fixture party='" + target.StringId + "'";
                return false;
            }

            try
            {
                // The opponent is moved onto the target and both are held, so the battle starts at
                // one spot and neither party walks away first.
                opponent.Position = target.Position;
                opponent.SetMoveModeHold();
                target.SetMoveModeHold();
                StartBattleAction.ApplyStartBattle(opponent, target);
            }
            catch (Exception ex)
            {
                // A throw may leave a half-built battle, so both parties are cleaned before the
                // failure is reported.
                CleanUpMapEventSide(target);
                CleanUpMapEventSide(opponent);
                detail = "StartBattleAction failed: " + ex.GetBaseException().Message;
                return false;
            }

            // A battle start that does not attach the target to a MapEvent and a side counts as
            // failure, and both parties are cleaned.
            if (target.MapEvent == null || target.Party?.MapEventSide == null)
            {
                CleanUpMapEventSide(target);
                CleanUpMapEventSide(opponent);
                detail = "local battle did not create MapEventSide party='" + target.StringId +
                         "' opponent='" + opponent.StringId + "'";
                return false;
            }

            string cleanupDetail = "";
            var behavior = BannerlordTogether.BattleSyncBehavior.Instance;
            // With no behavior instance, the ?? false path fails. Detail then becomes the empty
            // cleanupDetail set just above.
            if (!(behavior?.RequestStaleMapEventSideFinalizeForE2E(
                    target,
                    out cleanupDetail) ?? false))
            {
                CleanUpMapEventSide(target);
                CleanUpMapEventSide(opponent);
                detail = cleanupDetail;
                return false;
            }

            // Whether cleanup was queued decides the outcome: queued means success, and anything
            // else is reported as terminal.
            bool cleanupQueued =
                behavior.HasDeferredMapEventSideCleanupForE2E(target.StringId);

            opponentSummary = Pass(cleanupQueued ? "queued" : "terminal");
            DiagnosticLog2.Write(
                $"[BT TEST] PartySyncStaleMapEventSide requested party={target.StringId} opponent={opponent.StringId} " +
                $"cleanupQueued={cleanupQueued} detail={cleanupDetail}");
            // The pair is recorded before the terminal check, so a later clear also reaches the
            // opponent of a terminal run.
            mapEventSideOpponents[target.StringId] = opponent.StringId;

            if (!cleanupQueued)
            {
                detail = "terminal DropMapEventSideClear for party '" + target.StringId + "'";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Seeds a party that sits in battle BadStateBattleId, is excluded, is told to stop making
        /// new AI decisions, and is hidden on the map. The seeded log line names PartyMapSyncBatch
        /// as the expected recovery. Clear removes all membership and makes the party visible
        /// again.
        /// </summary>
        private static bool ApplyBadStateFixture(
            BannerlordTogether.Testing.TestCommandPacket packet,
            bool apply,
            out OperationStatus opponentSummary,
            out string detail)
        {
            opponentSummary = Fail("");
            detail = "";

            MobileParty target = ResolveParty(packet.TargetId, packet.AuxValue);
            if (target == null)
            {
                detail = "party map bad-state fixture party '" + packet.TargetId + "' not found";
                return false;
            }
            if (target == MobileParty.MainParty ||
                target.IsMainParty ||
                CoopSession.GhostPartyIds.Contains(target.StringId))
            {
                detail = "refusing bad-state fixture for protected party '" + target.StringId + "'";
                return false;
            }

            if (!apply)
            {
                // Each clear step has its own try, so a failed visibility reset is logged and the
                // visual refresh still runs. The result is Pass either way.
                BattleMembership.RemovePartyEverywhere(target.StringId);
                try
                {
                    target.IsVisible = true;
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Write(
                        $"[BT TEST] PartyMapBadStateFixture clear-visible failed party={target.StringId}: {ex.GetBaseException().Message}");
                }
                try { target.Party?.SetVisualAsDirty(); } catch (Exception ex)
                {
                    DiagnosticLog2.Write(
                        $"[BT TEST] PartyMapBadStateFixture clear-visual failed party={target.StringId}: {ex.GetBaseException().Message}");
                }

                opponentSummary = Pass("cleared");
                DiagnosticLog2.Write(
                    $"[BT TEST] PartyMapBadStateFixture cleared party={target.StringId}");
                return true;
            }

            if (!CoopSession.IsClient)
            {
                detail = "party map bad-state fixture must run on client";
                return false;
            }
            // One check covers both the party's own battle state and any active player encounter,
            // mission or map event.
            if (target.MapEvent != null ||
                target.Party?.MapEventSide != null ||
                PlayerEncounter.Current != null ||
                Mission.Current != null ||
                TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent != null)
            {
                detail = "refusing bad-state fixture for unsafe party='" + target.StringId + "'";
                return false;
            }
            if (BattleMembership.IsTrackedParty(target.StringId) ||
                BattleMembership.IsExcluded(target.StringId))
            {
                detail = "refusing bad-state fixture for already tracked party='" + target.StringId + "'";
                return false;
            }

            // Same order as the stale guard fixture: the battle must exist, then the party is
            // added, then it is excluded.
            BattleMembership.EnsureBattle(BadStateBattleId);
            BattleMembership.AddParty(BadStateBattleId, target);
            BattleMembership.Exclude(target.StringId);
            // Each seeding step is in its own try, so a failure is logged and the later steps
            // still run. The fixture reports "seeded" even if some steps threw.
            try { target.Ai?.SetDoNotMakeNewDecisions(true); }
            catch (Exception ex)
            {
                DiagnosticLog2.Write(
                    $"[BT TEST] PartyMapBadStateFixture seed-decisions failed party={target.StringId}: {ex.GetBaseException().Message}");
            }
            try { target.IsVisible = false; }
            catch (Exception ex)
            {
                DiagnosticLog2.Write(
                    $"[BT TEST] PartyMapBadStateFixture seed-visible failed party={target.StringId}: {ex.GetBaseException().Message}");
            }
            try { target.Party?.SetVisualAsDirty(); }
            catch (Exception ex)
            {
                DiagnosticLog2.Write(
                    $"[BT TEST] PartyMapBadStateFixture seed-visual failed party={target.StringId}: {ex.GetBaseException().Message}");
            }

            opponentSummary = Pass("seeded");
            DiagnosticLog2.Write(
                $"[BT TEST] PartyMapBadStateFixture seeded party={target.StringId} " +
                $"battleId={BadStateBattleId} fixtureOnly=1 " +
                "recoveryExpected=PartyMapSyncBatch");
            return true;
        }

        /// <summary>
        /// Calls the native EnterSettlementAction for a clean party and the nearest settlement. It
        /// passes only if SettlementAuthority's blocked counter rises and the party's current
        /// settlement is unchanged. A throw, a missing block, or an actual entry all count as
        /// failure.
        /// </summary>
        private static bool RunNativeSettlementGuardProbe(
            BannerlordTogether.Testing.TestCommandPacket packet,
            out OperationStatus resultSummary,
            out string detail)
        {
            resultSummary = Fail("");
            detail = "";

            if (!CoopSession.IsClient)
            {
                detail = "client native settlement authority guard probe must run on client";
                return false;
            }

            MobileParty party = ResolveParty(packet.TargetId, packet.AuxValue);
            // If the requested party is not usable, it takes the first clean party ordered by key
            // with ordinal comparison, so the same campaign state always yields the same choice.
            // No campaign gives null.
            if (!IsCleanNonMainParty(party))
            {
                party = Campaign.Current?.MobileParties
                    .Where(IsCleanNonMainParty)
                    .OrderBy(DelegateCache.Instance.PartyIdKeyJ, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            if (party == null)
            {
                detail = "no clean non-main party available for client native settlement authority guard probe";
                return false;
            }

            var gateDistance = new SettlementGateDistanceSelector();
            gateDistance.referenceParty = party;
            // Only settlements passing HasValidGate are considered, ranked by squared distance
            // from their gate to the chosen party.
            Settlement target = Settlement.All
                .Where(DelegateCache.Instance.HasValidGate)
                .OrderBy(gateDistance.DistanceSquaredToGate)
                .FirstOrDefault();
            if (target == null)
            {
                detail = "no settlement available for client native settlement authority guard probe";
                return false;
            }

            string beforeSettlementId = party.CurrentSettlement?.StringId ?? "";
            // A before/after snapshot of the total blocked count shows whether this call was
            // blocked. Any block counted during the call raises it.
            long attemptBefore = SettlementAuthority.TotalBlockedCount();
            try
            {
                EnterSettlementAction.ApplyForParty(party, target);
            }
            catch (Exception ex)
            {
                // The guard is expected to block quietly, so an exception from the native action
                // counts as failure.
                detail = "native enter threw instead of guard-blocking party=" +
                         party.StringId + " settlement=" + target.StringId +
                         " ex=" + ex.GetBaseException().Message;
                return false;
            }

            string afterSettlementId = party.CurrentSettlement?.StringId ?? "";
            bool blocked = SettlementAuthority.TotalBlockedCount() > attemptBefore;
            bool unchanged = string.Equals(beforeSettlementId, afterSettlementId, StringComparison.Ordinal);
            if (!blocked || !unchanged)
            {
                // Only an actual entry needs undoing. The party leaves inside a
                // SettlementAuthority scope, then its current settlement is forced to null as a
                // backstop, with every error swallowed.
                if (!unchanged)
                {
                    try
                    {
                        using (SettlementAuthority.BeginSettlementScope("TestProbe.CleanupFailedNativeSettlementAuthorityGuardProbe"))
                        {
                            LeaveSettlementAction.ApplyForParty(party);
                        }
                    }
                    catch
                    {
                    }

                    try { party.CurrentSettlement = null; } catch { }
                    try { party.Party?.SetVisualAsDirty(); } catch { }
                }

                detail = "native settlement guard failed party=" + party.StringId +
                         " settlement=" + target.StringId + " " +
                          $"blocked={blocked} unchanged={unchanged} before={beforeSettlementId} after={afterSettlementId} " +
                         "stats=" + SettlementAuthority.DescribeCounters();
                return false;
            }

            string probeDetail =
                $"party={party.StringId};settlement={target.StringId};before={beforeSettlementId};after={afterSettlementId};" +
                SettlementAuthority.DescribeCounters();
            DiagnosticLog2.Write("[BT TEST] ClientNativeSettlementAuthorityGuardProbe blocked " + probeDetail);
            resultSummary = PassWithDetail("blocked", probeDetail);
            return true;
        }

        /// <summary>
        /// Clean means the party is active, not the main or a ghost party, not in a settlement,
        /// battle, army, attachment or siege. It also requires that no player encounter, player map
        /// event or mission is active, so during any of those every party fails.
        /// </summary>
        private static bool IsCleanNonMainParty(MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId)) return false;
            if (party == MobileParty.MainParty || party.IsMainParty) return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId)) return false;
            if (party.Party == null || !party.IsActive || !party.Party.IsActive) return false;
            if (party.CurrentSettlement != null) return false;
            if (party.MapEvent != null || party.Party.MapEventSide != null) return false;
            if (PlayerEncounter.Current != null || TaleWorlds.CampaignSystem.MapEvents.MapEvent.PlayerMapEvent != null || Mission.Current != null) return false;
            if (party.Army != null || party.AttachedTo != null || party.BesiegerCamp != null || party.BesiegedSettlement != null) return false;
            return true;
        }

        /// <summary>
        /// Candidates pass IsUnattachedAvailableParty and are sorted by NonBanditWeight, then by
        /// squared distance from the target. The first one at war with the target wins, else the
        /// first bandit, else the first candidate. The sorted query is deferred, so each
        /// FirstOrDefault filters and sorts the parties again.
        /// </summary>
        private static MobileParty FindCleanOpponent(MobileParty target)
        {
            var search = new OpponentSearchState();
            search.referenceParty = target;
            var parties = Campaign.Current?.MobileParties;
            if (parties == null || search.referenceParty == null) return null;

            search.origin = search.referenceParty.Position.ToVec2();
            var ordered = parties
                .Where(search.IsUnattachedAvailableParty)
                .OrderBy(DelegateCache.Instance.NonBanditWeight)
                .ThenBy(search.DistanceSquaredFromOrigin);
            MobileParty opponent = ordered.FirstOrDefault(search.IsAtWarWithReference);
            if (opponent == null)
            {
                opponent = ordered.FirstOrDefault(DelegateCache.Instance.IsBanditParty22)
                           ?? ordered.FirstOrDefault();
            }
            return opponent;
        }

        /// <summary>
        /// Removes the party from all battle tracking and drops battle HashMaskB, which happens on
        /// every call whatever the party. It then finalizes an unfinished MapEvent before nulling
        /// the side. Both steps swallow errors, so cleanup never throws.
        /// </summary>
        private static void CleanUpMapEventSide(MobileParty party)
        {
            if (party == null) return;

            // A null StringId becomes "" so the registry call always gets a string.
            BattleMembership.RemovePartyEverywhere(party.StringId ?? "");
            BattleMembership.RemoveBattle(HashMaskB);

            try
            {
                var mapEvent = party.MapEvent;
                if (mapEvent != null && !mapEvent.IsFinalized)
                    mapEvent.FinalizeEvent();
            }
            catch
            {
            }

            try
            {
                if (party.Party?.MapEventSide != null)
                    party.Party.MapEventSide = null;
                party.Party?.SetVisualAsDirty();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Text from the first ';' on is dropped, and the rest is split at the first '|' only. For
        /// example, "hero_a|town_b;x" gives "hero_a" and "town_b", while "hero_a" gives "hero_a"
        /// and "". An empty or null descriptor yields two empty strings.
        /// </summary>
        private static void SplitTargetPair(
            string descriptor,
            out string leaderHeroId,
            out string agentName)
        {
            leaderHeroId = "";
            agentName = "";
            if (string.IsNullOrEmpty(descriptor)) return;

            int semicolon = descriptor.IndexOf(';');
            var parts = (semicolon >= 0 ? descriptor.Substring(0, semicolon) : descriptor)
                .Split(new[] { '|' }, 2);
            leaderHeroId = parts.Length > 0 ? parts[0] : "";
            agentName = parts.Length > 1 ? parts[1] : "";
        }

        /// <summary>
        /// Expects "subjectId|otherId" and looks each id up in Kingdom.All by exact StringId. A
        /// null or pipe-less descriptor is invalid. Because the split stops after the first '|',
        /// "a|b|c" searches for "b|c" as the second id.
        /// </summary>
        private static bool ResolveKingdomPair(
            string factionDescriptor,
            out IFaction subject,
            out IFaction other,
            out string detail)
        {
            subject = null;
            other = null;
            detail = "";

            string[] parts = (factionDescriptor ?? "").Split(new[] { '|' }, 2);
            if (parts.Length != 2)
            {
                detail = "invalid kingdom pair '" + factionDescriptor + "'";
                return false;
            }

            subject = Kingdom.All.FirstOrDefault(k => k.StringId == parts[0]);
            other = Kingdom.All.FirstOrDefault(k => k.StringId == parts[1]);
            if (subject == null || other == null)
            {
                detail = "kingdom pair not found '" + factionDescriptor + "'";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects "name|index" and returns true only for an index from 0 to 5. For example,
        /// "empire|3" is true. "empire|6" parses, so value is 6 and name is "empire", but it
        /// returns false. A text that does not parse leaves name empty.
        /// </summary>
        private static bool ParseFactionIndexPair(string factionDescriptor, out string name, out int value)
        {
            name = "";
            value = 0;
            if (string.IsNullOrEmpty(factionDescriptor)) return false;
            var parts = factionDescriptor.Split(new[] { '|' }, 2);
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return false;
            name = parts[0];
            return value >= 0 && value < 6;
        }

        /// <summary>
        /// Null reads as "" and fails, and "0" or any negative number returns false even though it
        /// parses.
        /// </summary>
        private static bool TryParsePositiveInt(string text, out int value)
        {
            return int.TryParse(text ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                   value > 0;
        }

        /// <summary>
        /// Defaults are 1 and 0, and each part replaces its default only when it parses as a
        /// positive number. For example, "3|2" gives 3 and 2, "0|5" gives 1 and 5, and "abc" gives
        /// 1 and 0. Parts after the second are ignored.
        /// </summary>
        private static void ParseIntPair(string summary, out int companionCount, out int roleCount)
        {
            companionCount = 1;
            roleCount = 0;
            if (string.IsNullOrWhiteSpace(summary)) return;

            var parts = summary.Split(new[] { '|' });
            if (TryParsePositiveInt(parts[0], out int parsedCompanions))
                companionCount = parsedCompanions;
            if (parts.Length > 1 && TryParsePositiveInt(parts[1], out int parsedRoles))
                roleCount = parsedRoles;
        }

        /// <summary>
        /// Zero is rejected along with unparseable text, so a true result always carries a nonzero
        /// id.
        /// </summary>
        private static bool TryParseNonZeroULong(string text, out ulong battleId)
        {
            return ulong.TryParse(text ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out battleId) &&
                   battleId != 0;
        }

        /// <summary>
        /// Without a mission or the SpNativeBattle client behavior, it returns an empty list and a
        /// summary of 1/0 flags, such as "mission=1;behavior=0". Otherwise it keeps the agents the
        /// filter accepts, leaving out the main agent, and joins their descriptions with '|'.
        /// </summary>
        private static List<Agent> GetClientOwnedCompanions(out string summary)
        {
            var filter = new ClientHeroAgentFilter();
            Mission mission = Mission.Current;
            filter.clientBehavior = BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior.Instance;
            if (mission == null || filter.clientBehavior == null)
            {
                summary = $"mission={(mission != null ? 1 : 0)};behavior={(filter.clientBehavior != null ? 1 : 0)}";
                return new List<Agent>();
            }

            filter.excludedAgent = mission.MainAgent;
            var clientAgents = mission.Agents
                .Where(filter.IsClientOwnedHeroAgent)
                .ToList();

            summary = string.Join(
                "|",
                clientAgents.Select(DelegateCache.Instance.AgentDescription));
            // An empty join is replaced by an explicit marker, so the summary is never blank.
            if (string.IsNullOrWhiteSpace(summary))
                summary = "clientOwnedCompanionAgents=none";
            return clientAgents;
        }

        /// <summary>
        /// Same structure as the client-owned scan, using the same SpNativeBattle client behavior
        /// instance but the IsHostOwnedHeroAgent predicate and a separate description delegate.
        /// </summary>
        private static List<Agent> GetHostOwnedCompanions(out string summary)
        {
            var scan = new HostCompanionScanState();
            Mission mission = Mission.Current;
            scan.hostBehavior = BannerlordTogether.SpNativeBattle.SpNativeBattleClientMissionBehavior.Instance;
            if (mission == null || scan.hostBehavior == null)
            {
                summary = $"mission={(mission != null ? 1 : 0)};behavior={(scan.hostBehavior != null ? 1 : 0)}";
                return new List<Agent>();
            }

            var hostOwnedAgents = mission.Agents
                .Where(scan.IsHostOwnedHeroAgent)
                .ToList();

            summary = string.Join(
                "|",
                hostOwnedAgents.Select(DelegateCache.Instance.AgentDescriptionB));
            if (string.IsNullOrWhiteSpace(summary))
                summary = "hostOwnedCompanionAgents=none";
            return hostOwnedAgents;
        }

        /// <summary>
        /// True only for agents whose character is a CharacterObject and whose hero full name, hero
        /// first name or character name begins with "CharacterObject_", ignoring case. A missing
        /// hero or name falls back to "", which never matches.
        /// </summary>
        private static bool IsCharacterObjectAgent(Agent agent)
        {
            if (!(agent?.Character is CharacterObject characterObject))
                return false;

            Hero hero = characterObject.HeroObject;
            return IsCharacterObjectName(hero?.Name?.ToString() ?? "") ||
                   IsCharacterObjectName(hero?.FirstName?.ToString() ?? "") ||
                   IsCharacterObjectName(characterObject.Name?.ToString() ?? "");
        }

        private static bool IsCharacterObjectName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return text.StartsWith("CharacterObject_", StringComparison.OrdinalIgnoreCase) ||
                   text.StartsWith("characterobject_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a PartyInfo from fixed literals. The party id is the host or client e2e id
        /// depending on whether the sender is LayerKind.Value1. sourceId fills three slots and also
        /// forms the "_informal" value, and packetId is passed twice.
        /// </summary>
        private static PartyInfo CreateE2EParty(
            LayerKind sender,
            string packetId,
            string sourceId,
            string heroId,
            bool clientDead)
        {
            return new PartyInfo(
                sender,
                packetId,
                sender == LayerKind.Value1 ? "e2e_host_main_party" : "e2e_client_main_party",
                sourceId,
                sourceId,
                sourceId,
                "11.22.33",
                2,
                100f,
                0f,
                heroId,
                "empire",
                "Campaign",
                "SandBoxGameManager",
                sourceId + "_informal",
                packetId,
                1u,
                2u,
                "33.44.55",
                clientDead,
                500f);
        }
    }
}
