/*
 * Works out the items, troops and gold that change hands in a trade, checking them both against
 * live game rosters and against the arrays in a client state packet. Inputs go through
 * MergeItemStacks, which drops blank or non-positive entries, sums duplicates and sorts by key, so
 * later checks and removals see one entry per key. Items are keyed by item id plus modifier id
 * through BuildModifiedItemKey. Troops are keyed by troop id and count only unwounded, non-hero
 * soldiers as available. On the live side, ApplyTrade runs ValidateTradeOffer before it changes
 * rosters and gold, while ValidateClientState plays the same exchange on packet arrays and hands
 * back the rewritten state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Packets;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.ObjectSystem;

namespace Authority
{
    internal static class TradeStackHelpers
    {
        /// <summary>
        /// Collapses item stacks into one stack per item-and-modifier key. For example,
        /// (sword,"",2), (sword,"",3), (axe,fine,1) become [(axe,fine,1), (sword,"",5)], because
        /// "axe|fine" sorts ordinally before "sword|". A null input gives an empty array.
        /// </summary>
        internal static TradeItemStack[] MergeItemStacks(IEnumerable<TradeItemStack> stacks)
        {
            if (stacks == null)
                return Array.Empty<TradeItemStack>();

            // counts holds the running total per key, and stacksByKey holds the output stack built
            // for that key, which is filled in with its total once the loop ends.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var stacksByKey = new Dictionary<string, TradeItemStack>(StringComparer.Ordinal);

            foreach (var stack in stacks)
            {
                // A null item or modifier id is normalized to "", so a missing modifier and an
                // empty modifier share one key. Stacks with a blank id or a count of zero or less
                // are dropped.
                string itemId     = stack.ItemId ?? "";
                if (string.IsNullOrWhiteSpace(itemId) || stack.Count <= 0)
                    continue;

                string modifierId = stack.ModifierId ?? "";
                string key        = BuildModifiedItemKey(itemId, modifierId);

                counts[key]   = counts.TryGetValue(key, out int cur) ? cur + stack.Count : stack.Count;
                // The output stack is created with Count 0 on first sight of a key. Its real total
                // is only assigned in the projection below.
                if (!stacksByKey.ContainsKey(key))
                    stacksByKey[key] = new TradeItemStack { ItemId = itemId, ModifierId = modifierId, Count = 0 };
            }

            return counts
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p =>
                {
                    var stack = stacksByKey[p.Key];
                    stack.Count = p.Value;
                    return stack;
                })
                .ToArray();
        }
        
        /// <summary>
        /// Troop version of the merge: it sums counts per troop id, skips blank ids and
        /// non-positive counts, and returns new stacks ordered ordinally by id.
        /// </summary>
        internal static TradeTroopStack[] MergeItemStacks(IEnumerable<TradeTroopStack> stacks)
        {
            if (stacks == null)
                return Array.Empty<TradeTroopStack>();

            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var stack in stacks)
            {
                string troopId = stack.TroopId ?? "";
                if (string.IsNullOrWhiteSpace(troopId) || stack.Count <= 0)
                    continue;
                counts[troopId] = counts.TryGetValue(troopId, out int cur) ? cur + stack.Count : stack.Count;
            }

            // The ordinal ordering gives both overloads a stable output order, which the packet
            // arrays written in ValidateClientState depend on.
            return counts
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new TradeTroopStack { TroopId = p.Key, Count = p.Value })
                .ToArray();
        }

        /// <summary>
        /// Returns true only when, for every merged needed key, the merged available count is at
        /// least the needed count. An empty or null needed list returns true. Nothing is modified.
        /// </summary>
        internal static bool ConcatTroopStacks(IEnumerable<TradeItemStack> available, IEnumerable<TradeItemStack> needed)
        {
            var availableMap = MapItemStacks(available);
            foreach (var stack in MergeItemStacks(needed))
            {
                string key = BuildModifiedItemKey(stack.ItemId, stack.ModifierId);
                if (!availableMap.TryGetValue(key, out int count) || count < stack.Count)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds two item lists into one merged list, so a key present on both sides has its counts
        /// summed.
        /// </summary>
        internal static TradeItemStack[] ConcatItemStacks(IEnumerable<TradeItemStack> left, IEnumerable<TradeItemStack> right)
            => MergeItemStacks(MergeItemStacks(left).Concat(MergeItemStacks(right)));

        /// <summary>
        /// Troop counterpart of the item concat: counts for a troop id on both sides are summed.
        /// </summary>
        internal static TradeTroopStack[] ConcatTroopStacks(IEnumerable<TradeTroopStack> left, IEnumerable<TradeTroopStack> right)
            => MergeItemStacks(MergeItemStacks(left).Concat(MergeItemStacks(right)));

        /// <summary>
        /// Subtracts needed item stacks from available ones. On success, result holds what is left,
        /// with emptied keys removed and the rest sorted by key. On any shortfall, result is the
        /// merged available list, left unchanged, and false is returned.
        /// </summary>
        internal static bool TryRemoveItemStacks(IEnumerable<TradeItemStack> available, IEnumerable<TradeItemStack> needed, out TradeItemStack[] result)
        {
            var remaining = MergeItemStacks(available)
                .ToDictionary(
                    s => BuildModifiedItemKey(s.ItemId, s.ModifierId),
                    s => s,
                    StringComparer.Ordinal);

            foreach (var stack in MergeItemStacks(needed))
            {
                string key = BuildModifiedItemKey(stack.ItemId, stack.ModifierId);
                // A key that is missing, or a count that is too small, fails the whole call.
                // Example: available sword 3, needed sword 5 fails, while needed sword 3 succeeds
                // and removes the sword key.
                if (!remaining.TryGetValue(key, out var current) || current.Count < stack.Count)
                {
                    result = MergeItemStacks(available);
                    return false;
                }

                // The reduced stack is written back, or its key removed, so a later needed stack
                // with the same key would see the lowered count. Needed stacks are merged, so in
                // practice each key appears once.
                current.Count -= stack.Count;
                if (current.Count <= 0)
                    remaining.Remove(key);
                else
                    remaining[key] = current;
            }

            result = remaining.Values.Where(s => s.Count > 0)
                              .OrderBy(s => BuildModifiedItemKey(s.ItemId, s.ModifierId), StringComparer.Ordinal)
                              .ToArray();
            return true;
        }

        /// <summary>
        /// Troop version of TryRemoveItemStacks, keyed by troop id, with the same rules for success
        /// and failure.
        /// </summary>
        internal static bool TryRemoveTroopStacks(IEnumerable<TradeTroopStack> available, IEnumerable<TradeTroopStack> needed, out TradeTroopStack[] result)
        {
            var remaining = MergeItemStacks(available).ToDictionary(s => s.TroopId, s => s, StringComparer.Ordinal);
            foreach (var stack in MergeItemStacks(needed))
            {
                if (!remaining.TryGetValue(stack.TroopId, out var current) || current.Count < stack.Count)
                {
                    result = MergeItemStacks(available);
                    return false;
                }

                current.Count -= stack.Count;
                if (current.Count <= 0)
                    remaining.Remove(stack.TroopId);
                else
                    remaining[stack.TroopId] = current;
            }

            result = remaining.Values.Where(s => s.Count > 0)
                              .OrderBy(s => s.TroopId, StringComparer.Ordinal)
                              .ToArray();
            return true;
        }

        /// <summary>
        /// Turns a live item roster into merged stacks, recording an empty modifier id for
        /// unmodified items. Entries with no amount or no item object are skipped.
        /// </summary>
        internal static TradeItemStack[] ToItemStacks(ItemRoster itemRoster)
        {
            if (itemRoster == null)
                return Array.Empty<TradeItemStack>();

            var stacks = new List<TradeItemStack>();
            foreach (var element in itemRoster)
            {
                if (element.Amount <= 0 || element.EquipmentElement.Item == null)
                    continue;

                stacks.Add(new TradeItemStack
                {
                    ItemId     = element.EquipmentElement.Item.StringId,
                    ModifierId = element.EquipmentElement.ItemModifier?.StringId ?? "",
                    Count      = element.Amount
                });
            }

            // Merging joins roster entries that share an item and modifier into a single stack.
            return MergeItemStacks(stacks);
        }

        /// <summary>
        /// Rebuilds item stacks from the packet's three parallel arrays, read only up to the
        /// shortest array. A null array counts as length 0, so no items are read.
        /// </summary>
        internal static TradeItemStack[] PartyItemsFromPacket(ClientPlayerStateDataPacket state)
        {
            var stacks = new List<TradeItemStack>();
            int itemCount = Math.Min(state.PartyItemIds?.Length ?? 0,
                               Math.Min(state.PartyItemCounts?.Length ?? 0,
                                        state.PartyItemModifierIds?.Length ?? 0));

            for (int i = 0; i < itemCount; i++)
            {
                // A non-positive count or a blank id skips that index. A null modifier id becomes
                // "".
                if (state.PartyItemCounts[i] <= 0 || string.IsNullOrWhiteSpace(state.PartyItemIds[i]))
                    continue;

                stacks.Add(new TradeItemStack
                {
                    ItemId     = state.PartyItemIds[i],
                    ModifierId = state.PartyItemModifierIds[i] ?? "",
                    Count      = state.PartyItemCounts[i]
                });
            }

            return MergeItemStacks(stacks);
        }

        /// <summary>
        /// Counts tradeable troops in a live roster: heroes are left out, and only unwounded
        /// soldiers count. Example: 10 soldiers with 4 wounded give a stack of 6. A roster that is
        /// all wounded contributes nothing.
        /// </summary>
        internal static TradeTroopStack[] ToTroopStacks(TroopRoster memberRoster)
        {
            if (memberRoster == null)
                return Array.Empty<TradeTroopStack>();

            var stacks = new List<TradeTroopStack>();
            foreach (var element in memberRoster.GetTroopRoster())
            {
                if (element.Character == null || element.Character.IsHero || element.Number <= 0)
                    continue;

                int available = Math.Max(0, element.Number - element.WoundedNumber);
                if (available <= 0)
                    continue;

                stacks.Add(new TradeTroopStack { TroopId = element.Character.StringId, Count = available });
            }

            return MergeItemStacks(stacks);
        }

        /// <summary>
        /// Packet counterpart of ToTroopStacks. It pairs ids, totals and wounded counts by index up
        /// to the shortest of the three arrays and keeps only the unwounded count per entry.
        /// </summary>
        internal static TradeTroopStack[] PartyTroopsFromPacket(ClientPlayerStateDataPacket state)
        {
            var stacks = new List<TradeTroopStack>();
            int troopCount = Math.Min(state.PartyMemberTroopIds?.Length ?? 0,
                               Math.Min(state.PartyMemberCounts?.Length ?? 0,
                                        state.PartyMemberWounded?.Length ?? 0));

            for (int i = 0; i < troopCount; i++)
            {
                string troopId = state.PartyMemberTroopIds[i] ?? "";
                if (string.IsNullOrWhiteSpace(troopId))
                    continue;

                // Clamped at zero, so a wounded count above the total cannot give a negative
                // stack.
                int available = Math.Max(0, state.PartyMemberCounts[i] - state.PartyMemberWounded[i]);
                if (available <= 0)
                    continue;

                stacks.Add(new TradeTroopStack { TroopId = troopId, Count = available });
            }

            return MergeItemStacks(stacks);
        }

        /// <summary>
        /// Checks a client's reported state against a trade and, on success, writes the post-trade
        /// gold, troops and items into updatedState. The checks run in order: not captive,
        /// non-negative gold amounts, enough gold, offered items held, then troops. The first
        /// failure sets error and returns false.
        /// </summary>
        internal static bool ValidateClientState(
            ClientPlayerStateDataPacket state,
            int goldGiven,
            int goldReceived,
            TradeItemStack[] offeredItems,
            TradeItemStack[] requestItems,
            TradeTroopStack[] offeredTroops,
            TradeTroopStack[] requestTroops,
            out ClientPlayerStateDataPacket updatedState,
            out string error)
        {
            updatedState = state;
            error = "";

            // A captive client's state is rejected before any of its arrays are read.
            if (state.UnsupportedDueToCaptivity)
            {
                error = "Client player-state is unavailable because the client is captive.";
                return false;
            }

            if (goldGiven < 0 || goldReceived < 0)
            {
                error = "Trade gold values must be non-negative.";
                return false;
            }

            if (state.HeroGold < goldGiven)
            {
                error = "Client no longer has enough gold for that trade.";
                return false;
            }

            // The item check runs before the removal, so a shortfall gets the "no longer has"
            // message. The removal error below is only reached if the two disagree.
            var clientItems = PartyItemsFromPacket(state);
            if (!ConcatTroopStacks(clientItems, offeredItems))
            {
                error = "Client no longer has the offered item stack(s).";
                return false;
            }

            if (!TryRemoveItemStacks(clientItems, offeredItems, out var afterOfferedItems))
            {
                error = "Client item removal failed during validation.";
                return false;
            }

            // Requested items are added only after the offered ones are removed, so an item the
            // client both gives and receives ends at held − offered + requested.
            var updatedItemStacks = ConcatItemStacks(afterOfferedItems, requestItems);
            // Troop changes are worked out into fresh arrays. On failure, error is passed through
            // from TryApplyClientTroopChanges.
            if (!TryApplyClientTroopChanges(state, offeredTroops, requestTroops, out string[] memberIds, out int[] memberCounts, out int[] memberWounded, out error))
                return false;

            // Net gold is clamped at zero. Example: 100 held, 30 given and 50 received gives 120.
            updatedState.HeroGold = Math.Max(0, state.HeroGold - goldGiven + goldReceived);
            updatedState.PartyMemberTroopIds = memberIds;
            updatedState.PartyMemberCounts = memberCounts;
            updatedState.PartyMemberWounded = memberWounded;
            // The three item arrays come from one sorted sequence, so index i lines up across ids,
            // counts and modifiers.
            updatedState.PartyItemIds = updatedItemStacks.Select(s => s.ItemId).ToArray();
            updatedState.PartyItemCounts = updatedItemStacks.Select(s => s.Count).ToArray();
            updatedState.PartyItemModifierIds = updatedItemStacks.Select(s => s.ModifierId ?? "").ToArray();
            return true;
        }

        /// <summary>
        /// Checks that the live hero and party can cover what they offer: enough gold, the offered
        /// item stacks by item and modifier, and enough unwounded non-hero troops. It only reads
        /// state.
        /// </summary>
        internal static bool ValidateTradeOffer(
            Hero hero,
            MobileParty party,
            int goldGiven,
            TradeItemStack[] offeredItems,
            TradeTroopStack[] offeredTroops,
            out string error)
        {
            error = "";
            if (hero == null || party == null)
            {
                error = "Main party is not available.";
                return false;
            }

            if (goldGiven < 0)
            {
                error = "Trade gold cannot be negative.";
                return false;
            }

            if (hero.Gold < goldGiven)
            {
                error = "You do not have enough gold for that trade.";
                return false;
            }

            // The items overload of ConcatTroopStacks is the containment check here, run against
            // the roster turned into merged stacks.
            if (!ConcatTroopStacks(ToItemStacks(party.ItemRoster), offeredItems))
            {
                error = "You no longer have the offered item stack(s).";
                return false;
            }

            // The troops overload of ConcatItemStacks is the containment check for troops, run
            // against unwounded counts only.
            if (!ConcatItemStacks(ToTroopStacks(party.MemberRoster), offeredTroops))
            {
                error = "You no longer have the offered troop stack(s).";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Carries out a trade on the live party and hero. The rewardItems argument is what leaves
        /// the party, and requestItems is what comes in. The offer is validated first, and
        /// requested items are checked with ValidateItemStacksToAdd before any roster changes.
        /// </summary>
        internal static bool ApplyTrade(
            Hero hero,
            MobileParty party,
            int goldGiven,
            int goldReceived,
            TradeItemStack[] rewardItems,
            TradeItemStack[] requestItems,
            TradeTroopStack[] offeredTroops,
            TradeTroopStack[] requestTroops,
            out string error)
        {
            error = "";
            if (!ValidateTradeOffer(hero, party, goldGiven, rewardItems, offeredTroops, out error))
            {
                return false;
            }

            if (!ValidateItemStacksToAdd(requestItems, out error))
                return false;
            // Outgoing items and troops are removed before incoming ones are added. Otherwise the
            // roster could cover an offer with the items or troops it is receiving.
            if (!TryRemoveItems(party.ItemRoster, rewardItems, out error))
                return false;
            if (!TryRemoveTroops(party.MemberRoster, offeredTroops, out error))
                return false;
            if (!TryAddItems(party.ItemRoster, requestItems, out error))
                return false;

            // Troops are added without a validation step. Ids that cannot be resolved, and heroes,
            // are skipped inside AddTroops.
            AddTroops(party.MemberRoster, requestTroops);
            // Clears roster entries whose counts dropped to zero during the removals.
            party.MemberRoster.RemoveZeroCounts();

            // Same net-gold rule as the client path, clamped at zero.
            hero.Gold = Math.Max(0, hero.Gold - goldGiven + goldReceived);
            
            return true;
        }

        /// <summary>
        /// Removes merged stacks from a live item roster by matching item id and modifier id. One
        /// stack may be taken from several roster entries until its count is met. If any stack
        /// cannot be fully met, it returns false with an error.
        /// </summary>
        internal static bool TryRemoveItems(ItemRoster itemRoster, IEnumerable<TradeItemStack> stacksToRemove, out string error)
        {
            error = "";
            foreach (var stack in MergeItemStacks(stacksToRemove))
            {
                int remaining = stack.Count;
                // Walking from the last index down means that an entry dropped when its amount
                // reaches zero does not shift the indices still to be visited.
                for (int i = itemRoster.Count - 1; i >= 0 && remaining > 0; i--)
                {
                    var element = itemRoster[i];
                    var item    = element.EquipmentElement.Item;
                    if (item == null || !string.Equals(item.StringId, stack.ItemId, StringComparison.Ordinal))
                        continue;
                    string modId = element.EquipmentElement.ItemModifier?.StringId ?? "";
                    if (!string.Equals(modId, stack.ModifierId ?? "", StringComparison.Ordinal))
                        continue;
                    // Takes as much as this entry holds, up to what is still owed. Example: owing
                    // 5 from entries of 3 and 4 removes 3, then 2.
                    int removed = Math.Min(element.Amount, remaining);
                    if (removed <= 0)
                        continue;
                    itemRoster.AddToCounts(element.EquipmentElement, -removed);
                    remaining -= removed;
                }

                // Stacks that were already removed stay removed when a later stack falls short.
                if (remaining > 0)
                {
                    error = $"Failed to remove {stack.Count} of {stack.ItemId}.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hands the requested item stacks to CraftedDefinitionValidator and returns its result and
        /// error unchanged.
        /// </summary>
        internal static bool ValidateItemStacksToAdd(IEnumerable<TradeItemStack> stacksToAdd, out string error)
        {
            return CraftedDefinitionValidator.ValidateItemStacks(stacksToAdd, out error);
        }

        /// <summary>
        /// Validates first, so no item is added when any stack fails that check.
        /// </summary>
        internal static bool TryAddItems(ItemRoster itemRoster, IEnumerable<TradeItemStack> stacksToAdd, out string error)
        {
            error = "";
            if (!ValidateItemStacksToAdd(stacksToAdd, out error))
                return false;

            AddItems(itemRoster, stacksToAdd);
            return true;
        }

        /// <summary>
        /// Adds merged stacks to a live item roster. Items that cannot be resolved are skipped
        /// without error.
        /// </summary>
        internal static void AddItems(ItemRoster itemRoster, IEnumerable<TradeItemStack> stacksToAdd)
        {
            foreach (var stack in MergeItemStacks(stacksToAdd))
            {
                var item = MBObjectManager.Instance.GetObject<ItemObject>(stack.ItemId);
                if (item == null)
                    continue;

                // The modifier is looked up only for a non-blank id. A blank id stays null, which
                // gives the plain, unmodified item.
                ItemModifier modifier = null;
                if (!string.IsNullOrWhiteSpace(stack.ModifierId))
                    modifier = MBObjectManager.Instance.GetObject<ItemModifier>(stack.ModifierId);

                var element = new EquipmentElement(item, modifier);
                itemRoster.AddToCounts(element, stack.Count);
            }
        }

        /// <summary>
        /// Troops overload: true only when each merged needed troop id has at least that count in
        /// the merged available stacks. An empty needed list returns true.
        /// </summary>
        internal static bool ConcatItemStacks(IEnumerable<TradeTroopStack> available, IEnumerable<TradeTroopStack> needed)
        {
            var availableMap = MergeItemStacks(available).ToDictionary(s => s.TroopId, s => s.Count, StringComparer.Ordinal);
            foreach (var stack in MergeItemStacks(needed))
            {
                if (!availableMap.TryGetValue(stack.TroopId, out int count) || count < stack.Count)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Removes merged troop stacks from a live roster. Each troop id must resolve to a non-hero
        /// character with enough unwounded soldiers before its count is lowered.
        /// </summary>
        internal static bool TryRemoveTroops(TroopRoster memberRoster, IEnumerable<TradeTroopStack> stacksToRemove, out string error)
        {
            error = "";
            foreach (var stack in MergeItemStacks(stacksToRemove))
            {
                var character = CharacterObject.Find(stack.TroopId);
                if (character == null)
                {
                    error = $"Troop '{stack.TroopId}' could not be resolved.";
                    return false;
                }

                if (character.IsHero)
                {
                    error = "Hero troops cannot be traded.";
                    return false;
                }

                // Only unwounded soldiers count here, matching the counts used by
                // ValidateTradeOffer.
                if (GetAvailableTroopCount(memberRoster, character) < stack.Count)
                {
                    error = $"Failed to remove {stack.Count} of {stack.TroopId}.";
                    return false;
                }

                // A negative AddToCounts lowers the roster count. Entries left at zero are cleared
                // later by RemoveZeroCounts in ApplyTrade.
                memberRoster.AddToCounts(character, -stack.Count);
            }

            return true;
        }

        /// <summary>
        /// Adds merged troop stacks as new soldiers. Unknown ids and heroes are skipped, so this
        /// never fails.
        /// </summary>
        internal static void AddTroops(TroopRoster memberRoster, IEnumerable<TradeTroopStack> stacksToAdd)
        {
            foreach (var stack in MergeItemStacks(stacksToAdd))
            {
                var character = CharacterObject.Find(stack.TroopId);
                if (character == null || character.IsHero) 
                    continue;
                
                memberRoster.AddToCounts(character, stack.Count);
            }
        }

        /// <summary>
        /// Returns the unwounded count of the first roster element whose character is the same
        /// object as the one given, or 0 when none matches.
        /// </summary>
        private static int GetAvailableTroopCount(TroopRoster memberRoster, CharacterObject character)
        {
            foreach (var element in memberRoster.GetTroopRoster())
            {
                if (ReferenceEquals(element.Character, character))
                    return Math.Max(0, element.Number - element.WoundedNumber);
            }

            return 0;
        }

        /// <summary>
        /// Builds the composite key used for item matching, e.g. ("sword", "") → "sword|" and
        /// ("axe", "fine") → "axe|fine".
        /// </summary>
        internal static string BuildModifiedItemKey(string itemId, string modifierId)
            => itemId + "|" + modifierId;

        /// <summary>
        /// Merged available items as a key → count lookup, for the containment check.
        /// </summary>
        private static Dictionary<string, int> MapItemStacks(IEnumerable<TradeItemStack> stacks)
        {
            return MergeItemStacks(stacks).ToDictionary(
                s => BuildModifiedItemKey(s.ItemId, s.ModifierId),
                s => s.Count,
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Plays the troop side of a trade on the packet's parallel arrays. It checks the offered
        /// troops, removes them, adds the requested ones, and returns new arrays sorted by troop
        /// id. On failure, error is set, and the out arrays are either the packet's own arrays or
        /// empty.
        /// </summary>
        private static bool TryApplyClientTroopChanges(
            ClientPlayerStateDataPacket state,
            TradeTroopStack[] offeredTroops,
            TradeTroopStack[] requestTroops,
            out string[] troopIds,
            out int[] troopCounts,
            out int[] troopWounded,
            out string error)
        {
            error = "";
            if (!ConcatItemStacks(PartyTroopsFromPacket(state), offeredTroops))
            {
                troopIds = state.PartyMemberTroopIds ?? Array.Empty<string>();
                troopCounts = state.PartyMemberCounts ?? Array.Empty<int>();
                troopWounded = state.PartyMemberWounded ?? Array.Empty<int>();
                error = "Client no longer has the offered troop stack(s).";
                return false;
            }

            // Totals and wounded counts are summed per troop id from the parallel arrays, read up
            // to the shortest array, so duplicate ids in the packet fold into one entry.
            var troopMap = new Dictionary<string, (int Total, int Wounded)>(StringComparer.Ordinal);
            int troopLength = Math.Min(state.PartyMemberTroopIds?.Length ?? 0,
                                Math.Min(state.PartyMemberCounts?.Length ?? 0,
                                         state.PartyMemberWounded?.Length ?? 0));
            for (int i = 0; i < troopLength; i++)
            {
                string troopId = state.PartyMemberTroopIds[i] ?? "";
                if (string.IsNullOrWhiteSpace(troopId))
                    continue;

                int total = state.PartyMemberCounts[i];
                int wounded = state.PartyMemberWounded[i];
                // Entries with a non-positive total are skipped, along with their wounded counts.
                if (total <= 0)
                    continue;

                if (troopMap.TryGetValue(troopId, out var existing))
                    troopMap[troopId] = (existing.Total + total, existing.Wounded + wounded);
                else
                    troopMap[troopId] = (total, wounded);
            }

            foreach (var stack in MergeItemStacks(offeredTroops))
            {
                if (!troopMap.TryGetValue(stack.TroopId, out var current))
                {
                    troopIds = Array.Empty<string>();
                    troopCounts = Array.Empty<int>();
                    troopWounded = Array.Empty<int>();
                    error = "Client troop removal failed during validation.";
                    return false;
                }

                // Only unwounded soldiers can be offered. Example: total 10, wounded 4, offer 6
                // leaves total 4, while an offer of 7 fails.
                int available = Math.Max(0, current.Total - current.Wounded);
                if (available < stack.Count)
                {
                    troopIds = Array.Empty<string>();
                    troopCounts = Array.Empty<int>();
                    troopWounded = Array.Empty<int>();
                    error = "Client troop removal failed during validation.";
                    return false;
                }

                // The offer is taken off the total. An entry whose total reaches zero or below is
                // removed.
                current.Total -= stack.Count;
                if (current.Total <= 0)
                    troopMap.Remove(stack.TroopId);
                else
                    troopMap[stack.TroopId] = current;
            }

            // Requested troops arrive unwounded: they raise the total and leave the wounded count
            // as it was, or start at 0 wounded for a new id.
            foreach (var stack in MergeItemStacks(requestTroops))
            {
                if (troopMap.TryGetValue(stack.TroopId, out var current))
                    troopMap[stack.TroopId] = (current.Total + stack.Count, current.Wounded);
                else
                    troopMap[stack.TroopId] = (stack.Count, 0);
            }

            // Ordinal ordering by troop id keeps index i aligned across the three output arrays.
            var ordered = troopMap
                .Where(kvp => kvp.Value.Total > 0)
                .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                .ToArray();

            troopIds = ordered.Select(kvp => kvp.Key).ToArray();
            troopCounts = ordered.Select(kvp => kvp.Value.Total).ToArray();
            troopWounded = ordered.Select(kvp => kvp.Value.Wounded).ToArray();
            return true;
        }
    }
}
