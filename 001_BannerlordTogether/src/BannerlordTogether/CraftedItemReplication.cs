/*
 * Moves player-crafted weapons between machines as plain data. TryExtract reduces an item to a
 * Definition holding its id, template id, name, culture and per-slot piece ids with scale
 * percentages. ReconstructAndRegister rebuilds the item through WeaponDesign and
 * Crafting.GenerateItem and registers it under the same id. Slots are positional: index 0 to 3 is
 * cast straight to CraftingPiece.PieceTypes, so piece order must survive the trip.
 * TryResolveDesignPiece checks each slot, accepting a blank slot only when the template does not
 * use that piece type.
 */
using System;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using CampaignCultureObject = TaleWorlds.CampaignSystem.CultureObject;
using CampaignDefaultItems = TaleWorlds.CampaignSystem.DefaultItems;

namespace BannerlordTogether
{
    /// <summary>
    /// Carries the design of player-crafted items so another machine can rebuild them.
    /// </summary>
    public static class CraftedItemReplication
    {
        /// <summary>
        /// True for a player-crafted item that carries a weapon design with a template.
        /// </summary>
        public static bool IsReplicableCraftedItem(ItemObject item)
        {
            return item != null
                && item.IsCraftedByPlayer
                && item.WeaponDesign != null
                && item.WeaponDesign.Template != null;
        }

        /// <summary>
        /// PieceIds and PieceScales are parallel arrays; TryExtract fills both to the same length.
        /// </summary>
        public struct Definition
        {
            public string ItemId;
            public string TemplateId;
            public string WeaponName;
            public string CultureId;
            public string[] PieceIds;
            public int[] PieceScales;
        }

        /// <summary>
        /// Extract the structural design of a host-crafted item into primitives.
        /// </summary>
        public static bool TryExtract(ItemObject item, out Definition def)
        {
            def = default(Definition);
            if (!IsReplicableCraftedItem(item))
            {
                return false;
            }

            WeaponDesign design = item.WeaponDesign;
            // A null UsedPieces gives empty arrays, which ReconstructAndRegister later rejects
            // because it needs one to four pieces.
            WeaponDesignElement[] used = design.UsedPieces ?? Array.Empty<WeaponDesignElement>();
            string[] pieceIds = new string[used.Length];
            int[] scales = new int[used.Length];
            for (int i = 0; i < used.Length; i++)
            {
                CraftingPiece p = used[i]?.CraftingPiece;
                // A missing or invalid piece is stored as an empty id so later slots keep their
                // positions.
                pieceIds[i] = p != null && p.IsValid ? (p.StringId ?? "") : "";
                // A null design element is recorded at the default scale of 100.
                scales[i] = used[i]?.ScalePercentage ?? 100;
            }

            def = default(Definition);
            def.ItemId = item.StringId;
            def.TemplateId = design.Template.StringId;
            // When the design has no weapon name, the item id is used instead.
            def.WeaponName = design.WeaponName?.ToString() ?? item.StringId;
            def.CultureId = item.Culture?.StringId ?? "";
            def.PieceIds = pieceIds;
            def.PieceScales = scales;
            return true;
        }

        /// <summary>
        /// Rebuilds a definition's item through the native crafting pipeline (WeaponDesign +
        /// Crafting.GenerateItem), marks it player-crafted and registers it with the object manager.
        /// Returns true if the item resolves afterwards.
        /// </summary>
        public static bool ReconstructAndRegister(Definition def)
        {
            try
            {
                if (string.IsNullOrEmpty(def.ItemId) || string.IsNullOrEmpty(def.TemplateId))
                {
                    return false;
                }

                // An id that already resolves counts as success without rebuilding. Repeated calls
                // are therefore harmless, and an existing item is never replaced.
                if (MBObjectManager.Instance.GetObject<ItemObject>(def.ItemId) != null)
                {
                    return true;
                }

                CraftingTemplate template = MBObjectManager.Instance.GetObject<CraftingTemplate>(def.TemplateId);
                if (template == null)
                {
                    DiagnosticLog2.WriteLine("[CRAFTED-REPL] template missing id=" + def.TemplateId + " for item=" + def.ItemId);
                    return false;
                }

                int n = def.PieceIds?.Length ?? 0;
                int maxSlots = 4;
                // Zero pieces or more than four is rejected. Fewer than four is padded below with
                // blank ids, for example two ids give slots 2 and 3 blank.
                if (n == 0 || n > maxSlots)
                {
                    DiagnosticLog2.WriteLine("[CRAFTED-REPL] invalid design piece count=" + n + " for item=" + def.ItemId);
                    return false;
                }

                WeaponDesignElement[] pieces = new WeaponDesignElement[maxSlots];
                for (int i = 0; i < maxSlots; i++)
                {
                    string pieceId = i < n ? (def.PieceIds[i] ?? "") : "";
                    // Missing scale entries default to 100.
                    int scale = def.PieceScales != null && i < def.PieceScales.Length ? def.PieceScales[i] : 100;
                    // One unresolvable slot aborts the whole rebuild, and that slot's failure
                    // reason is logged.
                    if (!TryResolveDesignPiece(template, i, pieceId, scale, out WeaponDesignElement element, out string failure))
                    {
                        DiagnosticLog2.WriteLine("[CRAFTED-REPL] piece missing id=" + pieceId + " slot=" + i + " reason=" + failure + " for item=" + def.ItemId);
                        return false;
                    }
                    pieces[i] = element;
                }

                TextObject name = new TextObject(string.IsNullOrEmpty(def.WeaponName) ? def.ItemId : def.WeaponName);
                CampaignCultureObject culture = string.IsNullOrEmpty(def.CultureId)
                    ? null
                    : MBObjectManager.Instance.GetObject<CampaignCultureObject>(def.CultureId);

                WeaponDesign design = new WeaponDesign(template, name, pieces, def.ItemId);
                ItemObject crafted = null;
                Crafting.GenerateItem(design, name, culture, null, ref crafted, def.ItemId);
                // GenerateItem's Trash item is treated the same as no result.
                if (crafted == null || crafted == CampaignDefaultItems.Trash)
                {
                    DiagnosticLog2.WriteLine("[CRAFTED-REPL] GenerateItem produced trash/null for item=" + def.ItemId);
                    return false;
                }

                // The item is marked player-crafted and ready before it is registered.
                ItemObject.InitAsPlayerCraftedItem(ref crafted);
                crafted.IsReady = true;
                // Registers only if the id still does not resolve, so the object is not registered
                // twice.
                if (MBObjectManager.Instance.GetObject<ItemObject>(def.ItemId) == null)
                {
                    MBObjectManager.Instance.RegisterObject(crafted);
                }

                // Success means the id resolves in the object manager afterwards, not merely that
                // an item was generated.
                bool resolved = MBObjectManager.Instance.GetObject<ItemObject>(def.ItemId) != null;
                DiagnosticLog2.WriteLine("[CRAFTED-REPL] reconstructed item=" + def.ItemId + " template=" + def.TemplateId
                    + " pieces=" + n + " resolved=" + resolved);
                return resolved;
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as false rather than thrown.
                DiagnosticLog2.WriteLine("[CRAFTED-REPL] ReconstructAndRegister error item=" + def.ItemId + ": " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks run in this order: slot range, blank handling, piece exists, piece valid, piece
        /// type matches the slot, template uses that type. failure names the first check that
        /// fails.
        /// </summary>
        private static bool TryResolveDesignPiece(CraftingTemplate template, int slot, string pieceId, int scale, out WeaponDesignElement element, out string failure)
        {
            element = null;
            failure = "";
            if (!IsValidPieceSlot(slot))
            {
                failure = "piece-index-out-of-range";
                return false;
            }

            CraftingPiece.PieceTypes pieceType = (CraftingPiece.PieceTypes)slot;
            if (IsEmptyOrIndexRef(pieceId))
            {
                // A blank id is accepted only where the template does not use the slot; a blank in
                // a required slot fails.
                if (!IsPieceSlotUnusable(template, slot))
                {
                    failure = "required-piece-blank:" + pieceType;
                    return false;
                }

                // A blank slot becomes the invalid placeholder element for that slot's piece type.
                element = WeaponDesignElement.GetInvalidPieceForType(pieceType);
                return true;
            }

            CraftingPiece piece = MBObjectManager.Instance.GetObject<CraftingPiece>(pieceId.Trim());
            if (piece == null)
            {
                failure = "object-not-found";
                return false;
            }
            if (!piece.IsValid)
            {
                failure = "piece-invalid";
                return false;
            }
            if (piece.PieceType != pieceType)
            {
                failure = "piece-type-mismatch:" + piece.PieceType + "!=" + pieceType;
                return false;
            }
            if (!template.IsPieceTypeUsable(pieceType))
            {
                failure = "template-does-not-use-piece:" + pieceType;
                return false;
            }

            // The scale from the definition is passed through unchanged.
            element = WeaponDesignElement.CreateUsablePiece(piece, scale);
            return true;
        }

        // Design pieces are positional: a blank id keeps its slot.
        internal static bool IsEmptyOrIndexRef(string pieceId)
        {
            if (string.IsNullOrWhiteSpace(pieceId))
            {
                return true;
            }

            // Treats a colon followed by an integer as blank: ":2" is blank, ":" alone (length 1)
            // and ":a" are not.
            string text = pieceId.Trim();
            return text.Length > 1
                && text[0] == ':'
                && int.TryParse(text.Substring(1), out _);
        }

        internal static bool IsPieceSlotUnusable(CraftingTemplate template, int index)
        {
            // A null template or an out-of-range index returns false, so TryResolveDesignPiece
            // then refuses a blank there.
            if (template == null || !IsValidPieceSlot(index))
            {
                return false;
            }

            CraftingPiece.PieceTypes pieceType = (CraftingPiece.PieceTypes)index;
            // The Blade slot never counts as unusable. A template with no build orders makes every
            // slot required.
            if (pieceType == CraftingPiece.PieceTypes.Blade || template.BuildOrders == null || template.BuildOrders.Length == 0)
            {
                return false;
            }

            // A slot the template does not use may stay blank.
            return !template.IsPieceTypeUsable(pieceType);
        }

        private static bool IsValidPieceSlot(int index)
        {
            // Bounds the four positional design slots, 0 to 3.
            return index >= 0 && index < 4;
        }
    }
}
