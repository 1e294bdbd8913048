/*
 * Test helpers for a co-op campaign session that find, change and inspect workshop warehouse
 * rosters, sell workshops or hand them to notables, run a town's daily workshop tick, and build
 * string signatures of settlement, hero and companion state. Most entry points first resolve the
 * workshop fixture through GetWorkshopFixture and reach engine-private members through reflection.
 * They report through an OperationStatus built with Ok, Fail or Pass, and the summary string is
 * copied from its ObservedValue. Results go into static fields shared across the partial class,
 * such as tick values before and after, gold around a sale, and baselines, and ResetTestState
 * clears the tick fields after sales and transfers. Rosters and companion lists are sorted with
 * ordinal comparison so the same contents give the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.Testing;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Adds one item to the warehouse roster of the fixture workshop's settlement and checks
        /// that its count grew. The item id is taken from AuxValue, then TargetId, then "linen",
        /// and the quantity is ExpectedInt when it is positive, otherwise 1.
        /// </summary>
        private static bool ExecuteAddItemTest(
            BannerlordTogether.Testing.TestCommandPacket command,
            out string summary,
            out OperationStatus result)
        {
            summary = "";
            if (!GetWorkshopWarehouseRoster(out var roster, out result))
            {
                summary = result.ObservedValue;
                return false;
            }

            // Whitespace-only values count as missing, so an AuxValue of " " with a TargetId of
            // "iron" resolves to "iron".
            var itemId = !string.IsNullOrWhiteSpace(command.AuxValue)
                ? command.AuxValue
                : !string.IsNullOrWhiteSpace(command.TargetId)
                    ? command.TargetId
                    : "linen";
            var item = MBObjectManager.Instance.GetObject<ItemObject>(itemId);
            if (item == null)
            {
                result = Fail($"item '{itemId}' not found");
                summary = result.ObservedValue;
                return false;
            }

            // A zero or negative ExpectedInt becomes 1, so this step always adds at least one item
            // and never removes any.
            var expected = command.ExpectedInt > 0 ? command.ExpectedInt : 1;
            var before = roster.GetItemNumber(item);
            roster.AddToCounts(item, expected);
            var after = roster.GetItemNumber(item);
            // The check is "at least" rather than equality, so a roster that also gained stock
            // from elsewhere still passes. For example, a before count of 3 with an expected of 2
            // needs an after count of 5 or more.
            if (after < before + expected)
            {
                result = Fail($"warehouse roster add for '{itemId}' observed {before}->{after}, expected at least {before + expected}");
                summary = result.ObservedValue;
                return false;
            }

            // The sync notification is best effort. If the fixture lookup fails here, or no sync
            // behaviour instance exists, the add still counts as passed.
            if (GetWorkshopFixture(out var workshop, out _))
            {
                WorkshopCaravanSyncBehavior.Instance?.NotifyLocalWorkshopWarehouseRosterChanged(
                    workshop.Settlement, "e2e-add-item");
            }

            // The status value is the post-add count, and the observed text reads like
            // "linen:3->5;hash=...", carrying the signature of the whole roster.
            result = Ok(after,
                $"{item.StringId}:{before}->{after};hash={BuildRosterHash(roster)}");
            return true;
        }

        /// <summary>
        /// Does the same roster lookup as GetWorkshopWarehouseRoster, but for the first workshop in
        /// the main hero's OwnedWorkshops instead of the fixture, so that collection's order
        /// decides which settlement is used.
        /// </summary>
        private static bool GetMainHeroWarehouseRoster(
            out ItemRoster roster,
            out OperationStatus result)
        {
            roster = null;
            var workshop = Hero.MainHero?.OwnedWorkshops?.FirstOrDefault();
            if (workshop == null)
            {
                result = Fail("main hero owns no workshop");
                return false;
            }

            return FindSettlementWarehouseRoster(workshop.Settlement, out roster, out result);
        }

        /// <summary>
        /// When fixture resolution fails, the result it produced is passed through unchanged and
        /// the roster stays null.
        /// </summary>
        private static bool GetWorkshopWarehouseRoster(
            out ItemRoster roster,
            out OperationStatus result)
        {
            roster = null;
            if (!GetWorkshopFixture(out var workshop, out result))
                return false;

            return FindSettlementWarehouseRoster(workshop.Settlement, out roster, out result);
        }

        /// <summary>
        /// Reads WorkshopsCampaignBehavior's private per-settlement array through reflection and
        /// returns the roster paired with the given settlement. Each stage fails with its own
        /// message, so a test log shows which step broke.
        /// </summary>
        private static bool FindSettlementWarehouseRoster(
            Settlement settlement,
            out ItemRoster roster,
            out OperationStatus result)
        {
            roster = null;
            var behavior = TaleWorlds.CampaignSystem.Campaign.Current?
                .GetCampaignBehavior<WorkshopsCampaignBehavior>();
            if (behavior == null)
            {
                result = Fail("WorkshopsCampaignBehavior not active");
                return false;
            }

            // The field name must match the engine's private member exactly. If it does not,
            // GetField returns null and the lookup ends in the failure branch below.
            var field = typeof(WorkshopsCampaignBehavior)
                .GetField("_warehouseRosterPerSettlement", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                result = Fail("WorkshopsCampaignBehavior._warehouseRosterPerSettlement not found");
                return false;
            }

            // The "as" cast gives null when the stored value is not this exact array type, and
            // that case is handled the same way as a null value.
            var rosters = field.GetValue(behavior)
                as KeyValuePair<Settlement, ItemRoster>[];
            if (rosters == null)
            {
                result = Fail("warehouse roster storage unavailable");
                return false;
            }

            // Linear scan that compares Settlement references. The first pair with a matching key
            // and a non-null roster wins, and pairs with a null roster are skipped.
            foreach (var pair in rosters)
            {
                if (pair.Key != settlement || pair.Value == null)
                    continue;
                roster = pair.Value;
                result = Ok(1, $"stacks={roster.Count};hash={BuildRosterHash(roster)}");
                return true;
            }

            // A null settlement produces a message with an empty id.
            result = Fail($"no warehouse roster for settlement '{settlement?.StringId}'");
            return false;
        }

        /// <summary>
        /// Order-independent text signature of a roster: each stack becomes "id:amount", the list
        /// is sorted ordinally and joined with "|". For example, linen×5 and grain×2 give
        /// "grain:2|linen:5". Stacks without an item are dropped, and a roster with no stacks gives
        /// "empty".
        /// </summary>
        private static string BuildRosterHash(ItemRoster roster)
        {
            var elements = roster
                .Where(e => e.EquipmentElement.Item != null)
                .Select(e => $"{e.EquipmentElement.Item.StringId}:{e.Amount}")
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToArray();
            return elements.Length == 0 ? "empty" : string.Join("|", elements);
        }

        /// <summary>
        /// Sells the fixture workshop through the clan finance view model's private
        /// ExecuteSellWorkshop, the same path as the UI sale. It records gold before and after, and
        /// GetCostForNotable, into shared fields, then clears the fixture fields.
        /// </summary>
        private static bool ExecuteSellWorkshopTest(
            out string summary,
            out OperationStatus result)
        {
            summary = "";
            if (!GetWorkshopFixture(out var workshop, out result))
            {
                summary = result.ObservedValue;
                return false;
            }

            // The sale proceeds only when the fixture belongs to the main hero, because the
            // finance view model path acts on the player's own workshop.
            if (workshop.Owner != Hero.MainHero)
            {
                result = Fail($"workshop fixture owner is '{workshop.Owner?.StringId}', expected main hero");
                summary = result.ObservedValue;
                return false;
            }

            var sell = typeof(ClanFinanceWorkshopItemVM)
                .GetMethod("ExecuteSellWorkshop", BindingFlags.Instance | BindingFlags.NonPublic);
            if (sell == null)
            {
                result = Fail("ClanFinanceWorkshopItemVM.ExecuteSellWorkshop not found");
                summary = result.ObservedValue;
                return false;
            }

            // These values are read before Invoke, so they hold the pre-sale gold and the cost
            // while the workshop still has its current owner.
            goldBeforeSale = Hero.MainHero.Gold;
            queueLength = Campaign.Current.Models.WorkshopModel.GetCostForNotable(workshop);
            // All three callbacks are empty, so building the view model only prepares the sale
            // action and nothing else is notified.
            var viewModel = new ClanFinanceWorkshopItemVM(workshop,
                _ => { }, () => { }, _ => { });
            // Exceptions from Invoke are not caught here, so a TargetInvocationException reaches
            // the caller, unlike in RunDailyWorkshopTick.
            sell.Invoke(viewModel, Array.Empty<object>());
            goldAfterSale = Hero.MainHero.Gold;

            // After the sale the fixture no longer describes a player workshop, so its fields are
            // cleared and a later GetWorkshopFixture has to set it up again.
            workshopFixtureActive = false;
            fixtureWorkshop = null;
            fixtureWorkshopOwner = null;
            fixtureWorkshopType = null;
            fixtureWorkshopCapital = 0;
            ResetTestState();
            // The gold change is not in the status. Callers read goldBeforeSale and goldAfterSale
            // instead, and summary stays empty on success.
            result = Pass("sold");
            return true;
        }

        /// <summary>
        /// Hands the main hero's first owned workshop to a notable through
        /// TransferWorkshopToNotable instead of the sale path. Failure text from the transfer comes
        /// back through summary.
        /// </summary>
        private static bool SellFirstOwnedWorkshop(out string summary)
        {
            summary = "";
            var workshop = Hero.MainHero?.OwnedWorkshops?.FirstOrDefault();
            if (workshop == null)
            {
                summary = "main hero owns no workshop";
                return false;
            }

            if (!TransferWorkshopToNotable(workshop, out summary))
                return false;

            ResetTestState();
            return true;
        }

        /// <summary>
        /// Walks every settlement's town workshops and transfers each one owned by a human player
        /// character. It stops at the first failure, leaving earlier transfers in place, and
        /// transferredCount then tells how many succeeded. ResetTestState runs only when every
        /// transfer succeeds.
        /// </summary>
        private static bool TransferPlayerWorkshopsToNotables(out int transferredCount, out string summary)
        {
            transferredCount = 0;
            summary = "";
            foreach (var settlement in Settlement.All)
            {
                var workshops = settlement?.Town?.Workshops;
                if (workshops == null)
                    continue;

                // ToList takes a snapshot, so the loop does not run over the live collection while
                // owners are being changed.
                foreach (var workshop in workshops.ToList())
                {
                    // Comparing with "!= true" treats a null workshop or a null owner as not
                    // player-owned.
                    if (workshop?.Owner?.IsHumanPlayerCharacter != true)
                        continue;
                    if (!TransferWorkshopToNotable(workshop, out summary))
                        return false;
                    transferredCount++;
                }
            }

            ResetTestState();
            return true;
        }

        /// <summary>
        /// Picks the settlement's first notable who is not the current owner, changes ownership
        /// while keeping the workshop type, and raises OnWorkshopOwnerChanged with the previous
        /// owner. The capital is the larger of the workshop's initial capital and the model
        /// default, so 8000 against 10000 gives 10000.
        /// </summary>
        private static bool TransferWorkshopToNotable(Workshop workshop, out string summary)
        {
            summary = "";
            var settlement = workshop.Settlement;
            var target = settlement?.Notables?.FirstOrDefault(h => h != workshop.Owner);
            if (target == null)
            {
                summary = $"no notable owner available for workshop settlement '{workshop.Settlement?.StringId}'";
                return false;
            }

            if (workshop.WorkshopType == null)
            {
                summary = "workshop type not available";
                return false;
            }

            // The previous owner must be read before ChangeOwnerOfWorkshop, because afterwards
            // workshop.Owner returns the new notable.
            var previous = workshop.Owner;
            var capital = Math.Max(
                workshop.InitialCapital,
                Campaign.Current.Models.WorkshopModel.InitialCapital);
            workshop.ChangeOwnerOfWorkshop(target, workshop.WorkshopType, capital);
            CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(
                workshop, previous);
            return true;
        }

        /// <summary>
        /// Empties the owned-workshop arrays in the client player state and writes the state back.
        /// rejectedCount is the number of settlement ids listed beforehand. A missing player state
        /// counts as success with a count of 0, while a missing behaviour fails.
        /// </summary>
        private static bool ClearCoopPlayerWorkshops(out int rejectedCount, out string summary)
        {
            rejectedCount = 0;
            summary = "";
            var behavior = TaleWorlds.CampaignSystem.Campaign.Current?
                .GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            if (behavior == null)
            {
                summary = "client player state behavior not active";
                return false;
            }
            if (!behavior.TryGetPlayerState(out var state))
                return true;

            rejectedCount = state.OwnedWorkshopSettlementIds?.Length ?? 0;
            // The four arrays describe the same workshops position by position, so all of them are
            // cleared together to keep their lengths equal.
            state.OwnedWorkshopSettlementIds = Array.Empty<string>();
            state.OwnedWorkshopIndexes = Array.Empty<int>();
            state.OwnedWorkshopTypeIds = Array.Empty<string>();
            state.OwnedWorkshopCapitals = Array.Empty<int>();
            behavior.SetPlayerState(state);
            return true;
        }

        /// <summary>
        /// Runs the warehouse behaviour's private DailyTickTown for the fixture's town through
        /// reflection. It records the workshop's capital and the owner's income before and after
        /// into shared fields, and builds tickSummary from them.
        /// </summary>
        private static bool RunDailyWorkshopTick(
            out string summary,
            out OperationStatus result)
        {
            summary = "";
            if (!GetWorkshopFixture(out var workshop, out result))
            {
                summary = result.ObservedValue;
                return false;
            }

            var town = workshop.Settlement?.Town;
            if (town == null)
            {
                result = Fail("workshop town not available");
                summary = result.ObservedValue;
                return false;
            }

            var campaign = Campaign.Current;
            if (campaign == null)
            {
                result = Fail("campaign not active");
                summary = result.ObservedValue;
                return false;
            }

            // The lookup is by interface, and the method is then resolved on the runtime type of
            // whichever behaviour implements it.
            var behavior = campaign.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            if (behavior == null)
            {
                result = Fail("workshop warehouse behavior not active");
                summary = result.ObservedValue;
                return false;
            }

            var behaviorType = behavior.GetType();
            var method = behaviorType.GetMethod(
                "DailyTickTown",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null)
            {
                result = Fail($"DailyTickTown not found on {behaviorType.FullName}");
                summary = result.ObservedValue;
                return false;
            }

            // These are the pre-tick readings, and the matching post-tick readings are taken once
            // Invoke returns.
            capacity = workshop.Capital;
            dayCounter = campaign.Models.ClanFinanceModel.CalculateOwnerIncomeFromWorkshop(workshop);
            try
            {
                method.Invoke(behavior, new object[] { town });
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Reflection wraps engine errors in TargetInvocationException, so the innermost
                // base exception is unwrapped to report the engine's own message instead of the
                // wrapper's generic text.
                result = Fail(tie.InnerException?.GetBaseException().Message
                               ?? tie.GetBaseException().Message);
                summary = result.ObservedValue;
                return false;
            }
            catch (Exception ex)
            {
                result = Fail(ex.GetBaseException().Message);
                summary = result.ObservedValue;
                return false;
            }

            capitalAfter = workshop.Capital;
            incomeAfter = campaign.Models.ClanFinanceModel.CalculateOwnerIncomeFromWorkshop(workshop);
            // hasBuyer becomes true only after a tick that did not throw, and ResetTestState sets
            // it back to false.
            hasBuyer = true;
            // Produces text such as "capital=10000->10250;income=120->135;profit=...;expense=...",
            // using the workshop's current ProfitMade and Expense.
            tickSummary =
                $"capital={capacity}->{capitalAfter};" +
                $"income={dayCounter}->{incomeAfter};" +
                $"profit={workshop.ProfitMade};expense={workshop.Expense}";
            result = Pass("ticked");
            // ObservedValue is replaced so the status carries the numbers, while summary stays
            // empty on success.
            result.ObservedValue = tickSummary;
            return true;
        }

        /// <summary>
        /// Clears only the tick fields, leaving fixture fields and baselines unchanged.
        /// </summary>
        private static void ResetTestState()
        {
            hasBuyer = false;
            capacity = 0;
            capitalAfter = 0;
            dayCounter = 0;
            incomeAfter = 0;
            tickSummary = "";
        }

        /// <summary>
        /// Builds a key of the form "settlementId:workshop:index". A negative index means the
        /// workshop is looked up in its town's array. If it is still not found, or there is no
        /// town, the index is left out. For example, index -1 for the third workshop in the array
        /// gives "town_x:workshop:2".
        /// </summary>
        private static string BuildWorkshopKey(Workshop workshop, int index)
        {
            var settlementId = workshop.Settlement?.StringId ?? "";
            var town = workshop.Settlement?.Town;
            var resolvedIndex = index;
            if (resolvedIndex < 0)
            {
                resolvedIndex = town?.Workshops != null
                    ? Array.IndexOf(town.Workshops, workshop)
                    : index;
            }
            return resolvedIndex < 0
                ? $"{settlementId}:workshop"
                : $"{settlementId}:workshop:{resolvedIndex}";
        }

        private static string BuildFiefKey(Settlement settlement)
        {
            // A null settlement gives ":fief".
            return $"{settlement?.StringId}:fief";
        }

        /// <summary>
        /// True only when the clan's fiefs hold the town, its settlements hold the settlement, and
        /// every bound village appears in both the clan's villages and its settlements. A
        /// settlement without a town always fails.
        /// </summary>
        private static bool IsFiefConsistent(Clan clan, Settlement settlement)
        {
            if (settlement?.Town == null)
                return false;
            if (!clan.Fiefs.Contains(settlement.Town))
                return false;
            if (!clan.Settlements.Contains(settlement))
                return false;
            foreach (var village in settlement.BoundVillages)
            {
                if (!clan.Villages.Contains(village))
                    return false;
                if (!clan.Settlements.Contains(village.Settlement))
                    return false;
            }
            return true;
        }

        private static string DescribeSettlementState(
            Settlement settlement,
            Clan owner,
            Clan other,
            Hero expectedGovernor)
        {
            var governorId = settlement?.Town?.Governor?.StringId ?? "";
            var townOwner = settlement?.OwnerClan?.StringId ?? "";
            var mapFaction = settlement?.MapFaction?.StringId ?? "";
            var governorBaseline = expectedGovernor?.StringId ?? "";

            // Returns "settlement=none" whenever there is no town, even if the settlement itself
            // exists. The ids above default to "" for missing values.
            if (settlement?.Town == null)
                return "settlement=none";

            return $"settlement={settlement.StringId};owner={townOwner};mapFaction={mapFaction};" +
                   $"governor={governorId};governorBaseline={governorBaseline};boundVillages={settlement.BoundVillages.Count};" +
                   $"{DescribeFief("owner", owner, settlement)};" +
                   $"{DescribeFief("other", other, settlement)}";
        }

        /// <summary>
        /// Prefers the live ghost hero reference from CoopCampaignBehavior. Otherwise it takes the
        /// resolved id and searches living heroes, then dead or disabled ones, then every Hero
        /// object registered with the object manager.
        /// </summary>
        private static Hero ResolveGhostHero()
        {
            var remote = CoopCampaignBehavior.Instance?.RemoteGhostHero;
            if (remote != null)
                return remote;

            var expected = ResolveGhostHeroId();
            if (string.IsNullOrWhiteSpace(expected))
                return null;

            return Hero.AllAliveHeroes
                       .Concat(Hero.DeadOrDisabledHeroes)
                       .FirstOrDefault(h => h != null && h.StringId == expected)
                   ?? MBObjectManager.Instance.GetObjectTypeList<Hero>()
                       .FirstOrDefault(h => h != null && h.StringId == expected);
        }

        /// <summary>
        /// Uses the session's ghost hero id when set. Otherwise it takes the leader of the first
        /// mobile party whose id starts with "bt_ghost_" or is listed in GhostPartyIds, and returns
        /// "" when there is none.
        /// </summary>
        private static string ResolveGhostHeroId()
        {
            if (!string.IsNullOrWhiteSpace(BannerlordTogether.CoopSession.GhostHeroStringId))
                return BannerlordTogether.CoopSession.GhostHeroStringId;

            var ghostParty = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties.FirstOrDefault(p =>
                p?.StringId?.StartsWith("bt_ghost_", StringComparison.Ordinal) == true
                || BannerlordTogether.CoopSession.GhostPartyIds.Contains(p?.StringId ?? ""));
            return ghostParty?.LeaderHero?.StringId ?? "";
        }

        /// <summary>
        /// Returns only active heroes, and a clan or hero list that is null gives an empty
        /// sequence.
        /// </summary>
        private static IEnumerable<Hero> GetLivingClanHeroes(Clan clan)
        {
            IEnumerable<Hero> heroes = clan?.Heroes;
            return (heroes ?? Enumerable.Empty<Hero>())
                .Where(h => h != null && h.IsActive);
        }

        /// <summary>
        /// Union merges heroes and companions without duplicates. The list keeps only valid
        /// encyclopedia entries when an encyclopedia page exists, and drops the clan leader.
        /// </summary>
        private static IEnumerable<Hero> GetClanHeroesWithCompanions(Clan clan)
        {
            if (clan == null)
                return Enumerable.Empty<Hero>();

            var encyclopediaPage = TaleWorlds.CampaignSystem.Campaign.Current?
                .EncyclopediaManager?.GetPageOf(typeof(Hero));

            return clan.Heroes
                .Union(clan.Companions)
                .Where(h => h != null)
                .Where(h => encyclopediaPage == null || encyclopediaPage.IsValidEncyclopediaItem(h))
                .Where(h => h != clan.Leader);
        }

        /// <summary>
        /// Counts heroes whose id equals the expected id, and lists them comma-joined in observed.
        /// A hero appearing twice in the input gives 2 and "lord_1,lord_1". A blank id gives 0 and
        /// "hero=none", while no match gives 0 and "".
        /// </summary>
        private static int CountHeroesMatchingId(IEnumerable<Hero> heroes, string expected, out string observed)
        {
            if (string.IsNullOrWhiteSpace(expected))
            {
                observed = "hero=none";
                return 0;
            }

            var stableIds = (heroes ?? Enumerable.Empty<Hero>())
                .Where(h => h != null && h.StringId == expected)
                .Select(h => h.StringId ?? "")
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();

            observed = string.Join(",", stableIds);
            return stableIds.Count;
        }

        /// <summary>
        /// Uses the same ghost-party test as ResolveGhostHeroId: membership in GhostPartyIds or the
        /// "bt_ghost_" prefix.
        /// </summary>
        private static bool IsGhostParty(MobileParty party)
        {
            return party != null
                   && (BannerlordTogether.CoopSession.GhostPartyIds.Contains(party.StringId)
                       || party.StringId?.StartsWith("bt_ghost_", StringComparison.Ordinal) == true);
        }

        /// <summary>
        /// Makes one DescribeHeroState record per player-clan companion, sorted ordinally and
        /// joined with commas. With includeCompanions false, the party fields are blank, so the
        /// signature ignores where each companion is placed.
        /// </summary>
        private static string GetPlayerCompanionNames(bool includeCompanions = true)
        {
            var companions = TaleWorlds.CampaignSystem.Clan.PlayerClan?.Companions;
            return string.Join(",", (companions ?? Enumerable.Empty<Hero>())
                .Where(h => h != null)
                .Select(h => DescribeHeroState(h, includeCompanions))
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        private static string DescribeHeroState(Hero h, bool includeCompanions)
        {
            var battleEquipCode = h.BattleEquipment?.CalculateEquipmentCode() ?? "";
            var civilianEquipCode = h.CivilianEquipment?.CalculateEquipmentCode() ?? "";
            // When party data is off, both party fields become empty strings but are still
            // emitted, so every record has the same number of fields.
            var hasPartySnapshot = includeCompanions;
            var partyProof = hasPartySnapshot ? h.PartyBelongedTo?.StringId ?? "" : "";
            // The prisoner location is the holding mobile party's id, else the holding
            // settlement's id, else empty.
            var prisonerPartyProof = hasPartySnapshot
                ? h.PartyBelongedToAsPrisoner?.MobileParty?.StringId
                  ?? h.PartyBelongedToAsPrisoner?.Settlement?.StringId
                  ?? ""
                : "";

            return string.Join("|",
                EscapeField(h.StringId ?? ""),
                EscapeField(h.Name?.ToString() ?? ""),
                EscapeField(h.Clan?.StringId ?? ""),
                EscapeField(h.CompanionOf?.StringId ?? ""),
                EscapeField(h.HeroState.ToString()),
                h.IsPrisoner ? "prisoner" : "free",
                h.IsFugitive ? "fugitive" : "settled",
                EscapeField(partyProof),
                EscapeField(prisonerPartyProof),
                EscapeField(battleEquipCode),
                EscapeField(civilianEquipCode));
        }

        private static string EscapeField(string value)
        {
            // Backslash is escaped first so the escapes added by the later replacements are not
            // doubled. For example, "a|b,c\" becomes "a\pb\cc\\", and a separator inside a name
            // cannot split a record.
            return (value ?? "")
                .Replace("\\", "\\\\")
                .Replace("|", "\\p")
                .Replace(",", "\\c");
        }

        private static string NormalizeOrDefault(string requested)
        {
            // Blank input becomes "default" and anything else is trimmed, so "  x  " becomes "x".
            return string.IsNullOrWhiteSpace(requested) ? "default" : requested.Trim();
        }

        /// <summary>
        /// Records the companion roster (with and without party data) that the baseline checks
        /// compare against: under the label when one is given, else as the unlabelled baseline.
        /// </summary>
        private static string RecordCompanionRosterBaseline(string label)
        {
            string roster = GetPlayerCompanionNames(true);
            string status = GetPlayerCompanionNames(false);
            if (string.IsNullOrWhiteSpace(label))
            {
                _localCompanionRosterBaselineSignature = roster;
                _localCompanionRosterStatusBaselineSignature = status;
                // canBuild is set only for the unlabelled baseline, and labelled baselines go into
                // the override dictionaries instead.
                canBuild = true;
            }
            else
            {
                // Here the label is used exactly as given and not normalized, unlike the gold
                // baseline. Recording the same label again overwrites the earlier values.
                _localCompanionRosterBaselineOverrides[label] = roster;
                _localCompanionRosterStatusBaselineOverrides[label] = status;
            }
            return roster;
        }

        /// <summary>
        /// Records the main hero's gold for the gold delta check, the same way.
        /// </summary>
        private static string RecordMainHeroGoldBaseline(string label)
        {
            // With no main hero, a gold value of 0 is recorded.
            int gold = Hero.MainHero?.Gold ?? 0;
            if (string.IsNullOrWhiteSpace(label))
            {
                // The unlabelled gold baseline is stored in maxLevel, and canSell marks that it
                // has been recorded.
                maxLevel = gold;
                canSell = true;
            }
            else
            {
                // Labels are normalized, so " a " and "a" share one entry.
                _localMainHeroGoldBaselineOverrides[NormalizeOrDefault(label)] = gold;
            }
            // A blank label returns "default=<gold>" even though the value went into the
            // unlabelled field.
            return NormalizeOrDefault(label) + "=" + gold;
        }

        /// <summary>
        /// Raises the main hero's gold to at least the target and never lowers it. A negative
        /// target is clamped to 0. With 300 gold and a target of 1000, a transfer of 700 is
        /// requested with a null giver.
        /// </summary>
        private static bool EnsureMinimumGold(int targetGold, out string summary, out string detail)
        {
            summary = "";
            detail = "";

            var mainHero = TaleWorlds.CampaignSystem.Hero.MainHero;
            if (mainHero == null)
            {
                detail = "missing main hero";
                return false;
            }

            var clampedTarget = Math.Max(0, targetGold);
            var beforeGold = mainHero.Gold;

            if (beforeGold < clampedTarget)
            {
                TaleWorlds.CampaignSystem.Actions.GiveGoldAction.ApplyBetweenCharacters(
                    (TaleWorlds.CampaignSystem.Hero)null,
                    mainHero,
                    clampedTarget - beforeGold,
                    true);
            }

            var afterGold = mainHero.Gold;
            summary = $"gold={beforeGold}->{afterGold};minimum={clampedTarget}";
            // Gold is read again after the action instead of assuming the full amount arrived.
            // When it is still short, detail repeats the summary and the method returns false.
            if (afterGold < clampedTarget)
            {
                detail = summary;
                return false;
            }

            return true;
        }
    }
}
