/*
 * Sets settlement, village, town, garrison and notable volunteer values to the targets carried in
 * a test command packet, then reads the result back through the same per-kind resolvers that
 * queries use. ApplyMutation sends campaign packets to DispatchTestCommand and rejects every other
 * non-settlement kind. For a settlement it applies the change named by the key, pushes a town or
 * village snapshot to the peer when a client session exists, and finally calls ResolveByTargetKind
 * so that observed reflects the state after the write. Failures, including exceptions thrown by
 * game calls, come back as false with a message and an observed status built by Missing.
 */
using BannerlordTogether;
using BannerlordTogether.Testing;
using System;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Routes the packet by TargetKind to one of six resolvers, each of which fills observed
        /// and returns its own success; any other kind yields false with Missing("unsupported
        /// target kind").
        /// </summary>
        internal static bool ResolveByTargetKind(TestCommandPacket packet, out OperationStatus observed)
        {
            switch (packet.TargetKind)
            {
                case TestTargetKind.Settlement:
                    return TryResolve(packet, out observed);
                case TestTargetKind.Campaign:
                    return HandleCommand(packet, out observed);
                case TestTargetKind.GhostParty:
                    return EvaluateGhostQuery(packet, out observed);
                case TestTargetKind.AiParty:
                    return EvaluateAiPartyQuery(packet, out observed);
                case TestTargetKind.Kingdom:
                    return TryEvaluateKingdomWarCommand(packet, out observed);
                case TestTargetKind.Clan:
                    return TryResolveClanQuery(packet, out observed);
                default:
                    observed = Missing("unsupported target kind");
                    return false;
            }
        }

        /// <summary>
        /// Returns true only when the write went through and the follow-up resolve also succeeded;
        /// packet.Key selects the field, and ExpectedInt, ExpectedFloat or ExpectedString give the
        /// target value.
        /// </summary>
        internal static bool ApplyMutation(TestCommandPacket packet, out OperationStatus observed, out string error)
        {
            // Starts empty so that every return path leaves error assigned; if the write succeeds
            // but the final resolve returns false, error stays empty.
            error = "";
            if (packet.TargetKind == TestTargetKind.Campaign)
            {
                return DispatchTestCommand(packet, out observed, out error);
            }
            // Only settlements can be mutated directly here, so ghost parties, AI parties,
            // kingdoms and clans are refused before any lookup.
            if (packet.TargetKind != TestTargetKind.Settlement)
            {
                observed = Missing("");
                error = $"mutations are not supported for target '{packet.TargetKind}'";
                return false;
            }

            Settlement settlement = Settlement.Find(packet.TargetId);
            if (settlement == null)
            {
                observed = Missing("");
                error = $"settlement '{packet.TargetId}' not found";
                return false;
            }

            // Game calls below can throw; the catch turns any exception into a false return with
            // the exception message as the error.
            try
            {
                switch (packet.Key)
                {
                    case "item_count":
                        {
                            ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(packet.AuxValue);
                            if (item == null)
                            {
                                observed = Missing("");
                                error = $"item '{packet.AuxValue}' not found";
                                return false;
                            }
                            // Item counts are changed by a delta rather than set outright: with 3
                            // in the roster and ExpectedInt 10 the call adds 7, and with
                            // ExpectedInt 0 it adds -3, which empties that item.
                            int cur = settlement.ItemRoster.GetItemNumber(item);
                            settlement.ItemRoster.AddToCounts(item, packet.ExpectedInt - cur);
                            break;
                        }
                    case "hearth":
                        if (!settlement.IsVillage)
                        {
                            observed = Missing("");
                            error = "hearth mutation requires a village";
                            return false;
                        }
                        // Hearth, trade tax, security, loyalty, prosperity and food are assigned
                        // directly, with no clamping in this method.
                        settlement.Village.Hearth = packet.ExpectedFloat;
                        break;
                    case "trade_tax":
                        if (!settlement.IsVillage)
                        {
                            observed = Missing("");
                            error = "trade_tax mutation requires a village";
                            return false;
                        }
                        settlement.Village.TradeTaxAccumulated = packet.ExpectedInt;
                        break;
                    case "village_gold":
                        if (!settlement.IsVillage)
                        {
                            observed = Missing("");
                            error = "village_gold mutation requires a village";
                            return false;
                        }
                        // ChangeGold takes a difference, so the target is reached by subtracting
                        // the current gold: gold 500 with ExpectedInt 200 gives a change of -300.
                        settlement.Village.ChangeGold(packet.ExpectedInt - settlement.Village.Gold);
                        break;
                    case "village_militia":
                        if (!settlement.IsVillage)
                        {
                            observed = Missing("");
                            error = "village_militia mutation requires a village";
                            return false;
                        }
                        // Militia is not assigned directly; it goes through the shared
                        // mirrored-militia helper with a "village" label and the "TestProbeMutate"
                        // tag, and a false result from that helper aborts the mutation.
                        if (!TownSyncBehavior.TryApplyMirroredMilitiaTotal(
                                settlement, packet.ExpectedFloat, "village", "TestProbeMutate"))
                        {
                            observed = Missing("");
                            error = "mirrored militia apply failed";
                            return false;
                        }
                        break;
                    case "town_security":
                        // Castles pass this check as well as towns, because both are reached
                        // through settlement.Town; the error text says "town" for either.
                        if (!settlement.IsTown && !settlement.IsCastle)
                        {
                            observed = Missing("");
                            error = "town_security mutation requires a town";
                            return false;
                        }
                        settlement.Town.Security = packet.ExpectedFloat;
                        break;
                    case "town_loyalty":
                        if (!settlement.IsTown && !settlement.IsCastle)
                        {
                            observed = Missing("");
                            error = "town_loyalty mutation requires a town";
                            return false;
                        }
                        settlement.Town.Loyalty = packet.ExpectedFloat;
                        break;
                    case "town_prosperity":
                        if (!settlement.IsTown && !settlement.IsCastle)
                        {
                            observed = Missing("");
                            error = "town_prosperity mutation requires a town";
                            return false;
                        }
                        settlement.Town.Prosperity = packet.ExpectedFloat;
                        break;
                    case "town_gold":
                        if (!settlement.IsTown && !settlement.IsCastle)
                        {
                            observed = Missing("");
                            error = "town_gold mutation requires a town";
                            return false;
                        }
                        // Same delta approach as village gold, applied to the town's treasury.
                        settlement.Town.ChangeGold(packet.ExpectedInt - settlement.Town.Gold);
                        break;
                    case "town_food":
                        if (!settlement.IsTown && !settlement.IsCastle)
                        {
                            observed = Missing("");
                            error = "town_food mutation requires a town";
                            return false;
                        }
                        settlement.Town.FoodStocks = packet.ExpectedFloat;
                        break;
                    case "town_militia":
                        if (!settlement.IsTown && !settlement.IsCastle)
                        {
                            observed = Missing("");
                            error = "town_militia mutation requires a town";
                            return false;
                        }
                        // The label passed to the helper follows the settlement type, "castle" for
                        // castles and "town" otherwise.
                        if (!TownSyncBehavior.TryApplyMirroredMilitiaTotal(
                                settlement, packet.ExpectedFloat, settlement.IsCastle ? "castle" : "town", "TestProbeMutate"))
                        {
                            observed = Missing("");
                            error = "mirrored militia apply failed";
                            return false;
                        }
                        break;
                    case "garrison_count":
                        {
                            if (!settlement.IsTown && !settlement.IsCastle)
                            {
                                observed = Missing("");
                                error = "garrison_count mutation requires a town";
                                return false;
                            }
                            CharacterObject troop = MBObjectManager.Instance.GetObject<CharacterObject>(packet.AuxValue);
                            if (troop == null)
                            {
                                observed = Missing("");
                                error = $"troop '{packet.AuxValue}' not found";
                                return false;
                            }
                            // A town or castle may have no garrison yet, so one is created before
                            // troops are added; the party is read again afterwards and checked
                            // because creation is not assumed to succeed.
                            if (settlement.Town.GarrisonParty == null)
                            {
                                settlement.AddGarrisonParty();
                            }
                            MobileParty garrison = settlement.Town.GarrisonParty;
                            if (garrison == null)
                            {
                                observed = Missing("");
                                error = "garrison party is null";
                                return false;
                            }
                            int current = garrison.MemberRoster.GetTroopCount(troop);
                            // Delta again: a garrison holding 12 of the troop with ExpectedInt 20
                            // adds 8, while ExpectedInt 0 removes all 12.
                            garrison.MemberRoster.AddToCounts(troop, packet.ExpectedInt - current, false, 0, 0, true, -1);
                            break;
                        }
                    case "volunteer_type":
                        {
                            // AuxValue holds both the notable's StringId and the index of the
                            // volunteer slot, and ParseFactionIndexPair splits them apart; text
                            // that does not parse is rejected before any hero lookup.
                            if (!ParseFactionIndexPair(packet.AuxValue, out string notableId, out int slot))
                            {
                                observed = Missing("");
                                error = $"invalid volunteer key '{packet.AuxValue}'";
                                return false;
                            }
                            // The notable is found by StringId among all heroes, not only those at
                            // this settlement; the settlement found earlier is still used for the
                            // snapshot and the final resolve.
                            Hero notable = Hero.FindFirst(h => h.StringId == notableId);
                            if (notable?.VolunteerTypes == null)
                            {
                                observed = Missing("");
                                error = $"notable '{notableId}' not found";
                                return false;
                            }
                            // An empty or null ExpectedString clears the slot to null; any other
                            // value is looked up as a character id.
                            notable.VolunteerTypes[slot] = string.IsNullOrEmpty(packet.ExpectedString)
                                ? null
                                : MBObjectManager.Instance.GetObject<CharacterObject>(packet.ExpectedString);
                            break;
                        }
                    default:
                        observed = Missing("");
                        error = $"unsupported mutation key '{packet.Key}'";
                        return false;
                }

                // Push changed value to peer.
                if (settlement.IsTown || settlement.IsCastle)
                {
                    // The null-conditional skips the push when no client session exists, so the
                    // mutation still applies locally.
                    CoopSession.Client?.SendTownSnapshot(TownSyncBehavior.BuildTownSnapshot(settlement));
                }
                else if (settlement.IsVillage)
                {
                    CoopSession.Client?.SendVillageSnapshot(TownSyncBehavior.BuildVillageSnapshot(settlement));
                }

                // TargetKind is Settlement on this path, so the read-back goes to TryResolve, and
                // its result and observed status become the method's own.
                return ResolveByTargetKind(packet, out observed);
            }
            catch (Exception ex)
            {
                // An exception leaves observed as a Missing status and passes its message through
                // as the error, whatever the step that threw.
                observed = Missing("");
                error = ex.Message;
                return false;
            }
        }
    }
}
