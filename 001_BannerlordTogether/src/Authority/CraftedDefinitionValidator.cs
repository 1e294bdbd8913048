using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether;
using BannerlordTogether.Packets;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace Authority
{
    /// <summary>
    /// Crafted items travel with trades as definitions, because the receiving machine cannot
    /// resolve a player-crafted item id it has never seen.
    /// </summary>
    internal static class CraftedDefinitionValidator
    {
        /// <summary>
        /// Definitions of every crafted item in the offers, one per item id; items that are not
        /// crafted, or whose definition is unknown, are left out.
        /// </summary>
        internal static CraftedItemReplication.Definition[] CollectDefinitions(IEnumerable<TradeItemStack[]> offers)
        {
            var definitions = new Dictionary<string, CraftedItemReplication.Definition>(StringComparer.Ordinal);
            foreach (TradeItemStack stack in (offers ?? Enumerable.Empty<TradeItemStack[]>())
                         .Where(offer => offer != null)
                         .SelectMany(offer => offer))
            {
                string itemId = stack.ItemId ?? "";
                if (itemId.Length == 0 || definitions.ContainsKey(itemId))
                {
                    continue;
                }

                if (CraftedItemReplication.TryExtract(MBObjectManager.Instance.GetObject<ItemObject>(itemId), out var definition) ||
                    CraftedItemReplicationBehavior.Instance?.TryGetLocalOrKnownDefinition(itemId, out definition) == true)
                {
                    definitions[itemId] = definition;
                }
            }

            return definitions.Values.ToArray();
        }

        /// <summary>
        /// Registers every definition whose item this machine does not know yet. The first item
        /// that cannot be rebuilt fails the whole list with its id in the error.
        /// </summary>
        internal static bool TryApplyForTrade(CraftedItemReplication.Definition[] definitions, string source, out string error)
        {
            error = "";
            foreach (CraftedItemReplication.Definition definition in definitions ?? Array.Empty<CraftedItemReplication.Definition>())
            {
                if (!CraftedItemReplication.ReconstructAndRegister(definition))
                {
                    error = "crafted-definition-unresolved:" + (definition.ItemId ?? "") + " source=" + (source ?? "");
                    return false;
                }

                CraftedItemReplicationBehavior.Instance?.RememberDefinition(definition);
            }

            return true;
        }

        /// <summary>Every stack must name an item this machine can resolve.</summary>
        internal static bool ValidateItemStacks(IEnumerable<TradeItemStack> stacks, out string error)
        {
            error = "";
            foreach (TradeItemStack stack in stacks ?? Enumerable.Empty<TradeItemStack>())
            {
                if (MBObjectManager.Instance.GetObject<ItemObject>(stack.ItemId ?? "") == null)
                {
                    error = $"Unknown item {stack.ItemId}.";
                    return false;
                }
            }

            return true;
        }
    }
}
