/*
 * Keeps a fixed set of six character slots for a client, each holding Base64-encoded hero creation
 * data and player state, and tracks which slot is active. The constructor runs every input through
 * NormalizeSlots, so the list always holds exactly one slot per index from 0 to 5, in index order.
 * Mutators look a slot up by its ordinal SlotId and then write hero data, player state or a
 * pending-creation flag into it. ListSummaries copies each slot into a SlotSummary, adding lock
 * information and the "Create new character" placeholder name. FromLegacy builds a roster from the
 * older single-character fields by filling slot 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerlordTogether.Packets;

namespace Authority
{
    // Mutable roster slot model.
    internal sealed class RosterSlot
    {
        public const int SlotCount = 6;
        public string SlotId { get; set; } = "";
        public int Index { get; set; }
        public string DisplayName { get; set; } = "";
        public int Gold { get; set; }
        public int ClanTier { get; set; }
        public string HeroData { get; set; } = "";
        public string PlayerState { get; set; } = "";
        public string UnsafePlayerState { get; set; } = "";
        public bool RestoreSuppressed { get; set; }
        public bool IsRequested { get; set; }
        public bool HasHeroData() => !string.IsNullOrWhiteSpace(HeroData);
        public bool HasPlayerState => !string.IsNullOrWhiteSpace(PlayerState);
        /// <summary>
        /// A pending creation request alone makes a slot occupied, even with no hero data or player
        /// state yet.
        /// </summary>
        public bool IsOccupied => HasHeroData() || HasPlayerState || IsRequested;

        /// <summary>
        /// Copies member by member; every member is a string, int or bool, so later assignments to
        /// either slot do not affect the other.
        /// </summary>
        public RosterSlot Clone()
        {
            var h = new RosterSlot();
            h.SlotId = SlotId;
            h.Index = Index;
            h.DisplayName = DisplayName;
            h.Gold = Gold;
            h.ClanTier = ClanTier;
            h.HeroData = HeroData;
            h.PlayerState = PlayerState;
            h.UnsafePlayerState = UnsafePlayerState;
            h.RestoreSuppressed = RestoreSuppressed;
            h.IsRequested = IsRequested;
            return h;
        }
    }

    // Immutable view of a roster slot.
    internal readonly struct SlotSummary
    {
        /// <summary>
        /// Values are fixed at construction and read through the methods below, so a summary cannot
        /// drift from the roster after ListSummaries builds it.
        /// </summary>
        private readonly string slotId;
        private readonly int index;
        private readonly string displayName;
        private readonly int gold;
        private readonly int clanTier;
        private readonly bool isOccupied;
        private readonly bool isRequested;
        private readonly bool restoreSuppressed;
        private readonly bool hasUnsafePlayerState;
        private readonly bool isLocked;
        private readonly int lockedBy;
        /// <summary>
        /// Arguments are stored by position, in the order ListSummaries passes them.
        /// </summary>
        public SlotSummary(string id, int slot, string name, int gold, int clanTier, bool occupied,
                  bool requested, bool restoreSuppressed, bool hasUnsafePlayerState, bool locked, int lockedBy)
        {
            // Null strings become "", so callers of SlotId and DisplayName never see null.
            slotId = id ?? "";
            index = slot;
            displayName = name ?? "";
            this.gold = gold;
            this.clanTier = clanTier;
            isOccupied = occupied;
            isRequested = requested;
            this.restoreSuppressed = restoreSuppressed;
            this.hasUnsafePlayerState = hasUnsafePlayerState;
            isLocked = locked;
            this.lockedBy = lockedBy;
        }

        public string SlotId() => slotId;
        public int Index() => index;
        public string DisplayName() => displayName;
        public int Gold() => gold;
        public int ClanTier() => clanTier;
        public bool IsOccupied() => isOccupied;
        public bool IsRequested => isRequested;
        public bool RestoreSuppressed() => restoreSuppressed;
        public bool HasUnsafePlayerState() => hasUnsafePlayerState;
        public bool IsLocked() => isLocked;
        public int LockedBy() => lockedBy;
    }

    /// <summary>
    /// Holds the mutable slot list and the active slot ID; all lookups compare SlotId with ordinal,
    /// case-sensitive matching.
    /// </summary>
    internal sealed class ClientRoster
    {
        private const string SlotIdPrefix = "slot-";
        private readonly List<RosterSlot> slots;
        public ClientRoster(IEnumerable<RosterSlot> slots = null, string selectedSlotId = "")
        {
            // The input is cloned inside NormalizeSlots, so later changes to the caller's
            // RosterSlot objects do not reach this roster.
            this.slots = NormalizeSlots(slots);
            // A selectedSlotId that matches no normalized slot leaves ActiveSlotId empty, and
            // TryGetActiveSlot then returns false.
            ActiveSlotId = this.slots.Any(slot => string.Equals(slot.SlotId, selectedSlotId, StringComparison.Ordinal)) ? selectedSlotId : "";
        }
        public string ActiveSlotId { get; private set; }
        public IReadOnlyList<RosterSlot> Slots => slots;
        /// <summary>
        /// Gives six blank slots with IDs "slot-0" through "slot-5" and no active slot.
        /// </summary>
        public static ClientRoster EmptyState() { return new ClientRoster(); }

        public static ClientRoster FromLegacy(string serializedHero, string playerName, string clanName, bool isCustom)
        {
            var roster = EmptyState();
            // With no legacy data at all, the roster stays fully empty and has no active slot.
            if (string.IsNullOrWhiteSpace(serializedHero) &&
                string.IsNullOrWhiteSpace(playerName) &&
                string.IsNullOrWhiteSpace(clanName) &&
                !isCustom)
                return roster;

            var slot = roster.slots[0];
            slot.HeroData = serializedHero ?? "";
            slot.PlayerState = playerName ?? "";
            slot.UnsafePlayerState = clanName ?? "";
            slot.RestoreSuppressed = isCustom;
            // Must run after HeroData is set, because the name is decoded from it.
            slot.DisplayName = ResolveDisplayName(slot);
            // PlayerState holds the encoded player state. If it does not decode, Gold and ClanTier
            // stay 0.
            slot.Gold = TryDecodePlayerState(slot.PlayerState, out var data) ? data.HeroGold : 0;
            // Decodes PlayerState a second time so that ClanTier reads from a fresh copy of the
            // packet.
            slot.ClanTier = TryDecodePlayerState(slot.PlayerState, out data) ? data.PlayerClanTier : 0;
            // Slot 0 becomes active whenever any legacy field was present, even if the hero data
            // is blank.
            roster.ActiveSlotId = slot.SlotId;
            return roster;
        }
        /// <summary>
        /// Fails with "slot-not-found" for an unknown ID, or with "slot-locked" when another
        /// requester holds the lock. A null lock map skips the lock check, and a lock held by
        /// requesterId itself does not block the selection.
        /// </summary>
        public bool TrySelectActiveSlot(string slotId,
                      IReadOnlyDictionary<string, int> locksBySlotId,
                      int requesterId,
                      out string error)
        {
            error = "";
            if (!TryGetSlot(slotId, out var slot))
            {
                error = "slot-not-found";
                return false;
            }

            if (locksBySlotId != null &&
                locksBySlotId.TryGetValue(slotId, out var ownerId) &&
                ownerId != requesterId)
            {
                error = "slot-locked";
                return false;
            }

            ActiveSlotId = slotId;
            return true;
        }
        public bool TryGetActiveSlot(out RosterSlot slot) { return TryGetSlot(ActiveSlotId, out slot); }
        public bool TryGetSlot(string slotId, out RosterSlot slot)
        {
            // FirstOrDefault returns null when nothing matches, so the bool result and slot both
            // show a missing ID.
            slot = slots.FirstOrDefault(candidate => string.Equals(candidate.SlotId, slotId, StringComparison.Ordinal));
            return slot != null;
        }

        // Stores the serialized hero creation data and clears the pending request.
        public bool TrySetHeroData(string slotId, HeroCreationDataPacket creation)
        {
            if (!TryGetSlot(slotId, out var slot))
                return false;

            // Stored as Base64 of the serialized packet, the same form TryDecodeHeroCreation
            // reverses.
            slot.HeroData = System.Convert.ToBase64String(BannerlordTogether.Network.PacketSerializer
                .SerializeHeroCreationData(creation));
            // The name is taken from FullName, then ShortName, and otherwise the slot keeps its
            // current name.
            slot.DisplayName = ResolveDisplayName(slot, creation);
            // Clearing the request here means a slot with hero data stays occupied through
            // HeroData rather than through the request flag.
            slot.IsRequested = false;
            return true;
        }

        // Stores the client's player state snapshot in the slot.
        public bool TrySetPlayerState(string slotId, ClientPlayerStateDataPacket state)
        {
            if (!TryGetSlot(slotId, out var slot))
                return false;

            var name = slot.PlayerState;
            var culture = slot.UnsafePlayerState;
            var banner = slot.RestoreSuppressed;
            // The slot's three stored values are passed by reference and the results are written
            // back. Gold and ClanTier then come straight from the packet rather than from decoding
            // the stored string.
            PlayerStateRestorer.StoreSerializedState(state, ref name, ref culture, ref banner);
            slot.PlayerState = name;
            slot.UnsafePlayerState = culture;
            slot.RestoreSuppressed = banner;
            slot.Gold = state.HeroGold;
            slot.ClanTier = state.PlayerClanTier;
            return true;
        }

        public bool TryMarkPendingCreation(string slotId)
        {
            if (!TryGetSlot(slotId, out var slot))
                return false;

            // Setting IsRequested makes the slot count as occupied right away.
            slot.IsRequested = true;
            // The placeholder is only written into an unnamed slot, so a named slot keeps its
            // name.
            if (string.IsNullOrWhiteSpace(slot.DisplayName))
                slot.DisplayName = "Create new character";
            return true;
        }

        public bool TryClearPendingCreation(string slotId)
        {
            // Returns false both for an unknown slot and for a slot with no request pending.
            if (!TryGetSlot(slotId, out var slot) || !slot.IsRequested)
                return false;

            slot.IsRequested = false;
            // The placeholder name is removed only when nothing else occupies the slot and the
            // name is exactly the placeholder. A real name, or a slot that still has data, is left
            // alone.
            if (!slot.IsOccupied &&
                string.Equals(slot.DisplayName, "Create new character", StringComparison.Ordinal))
                slot.DisplayName = "";
            return true;
        }

        public SlotSummary[] ListSummaries(IReadOnlyDictionary<string, int> locksBySlotId = null)
        {
            return slots.OrderBy(slot => slot.Index)
                .Select(slot =>
                {
                    // TryGetValue overwrites this with 0 when the slot has no lock, so the final
                    // argument checks hasLock again to report -1.
                    var lockHeroId = -1;
                    var hasLock = locksBySlotId != null &&
                        locksBySlotId.TryGetValue(slot.SlotId, out lockHeroId);
                    // An unnamed, unoccupied slot is shown as "Create new character". An occupied
                    // slot with a blank name keeps the blank name.
                    return new SlotSummary(slot.SlotId, slot.Index, string.IsNullOrWhiteSpace(slot.DisplayName) && !slot.IsOccupied
                            ? "Create new character"
                            : slot.DisplayName, slot.Gold, slot.ClanTier, slot.IsOccupied, slot.IsRequested, slot.RestoreSuppressed,
                        !string.IsNullOrWhiteSpace(slot.UnsafePlayerState), hasLock,
                        hasLock ? lockHeroId : -1);
                }).ToArray();
        }

        /// <summary>
        /// Builds exactly SlotCount slots. Inputs are keyed by Index, null entries and indices
        /// outside 0 to 5 are dropped, and a duplicate index keeps the last one. For example,
        /// inputs with Index 2, 2 and 9 yield the second index-2 slot at position 2, and the other
        /// five positions get new blank slots.
        /// </summary>
        private static List<RosterSlot> NormalizeSlots(IEnumerable<RosterSlot> slots)
        {
            var slotMap = new Dictionary<int, RosterSlot>();
            if (slots != null)
            {
                foreach (var slot in slots.Where(slot => slot != null))
                {
                    var id = slot.Index;
                    if (id >= 0 && id < RosterSlot.SlotCount)
                        slotMap[id] = slot.Clone();
                }
            }

            var result = new List<RosterSlot>(RosterSlot.SlotCount);
            for (var i = 0; i < RosterSlot.SlotCount; i++)
            {
                if (!slotMap.TryGetValue(i, out var slot))
                    slot = new RosterSlot();
                // Sets the index from the list position, so Index always equals the slot's place
                // in the list.
                slot.Index = i;
                // A blank or whitespace ID is replaced by the prefix plus the index, for example
                // "slot-4".
                if (string.IsNullOrWhiteSpace(slot.SlotId))
                    slot.SlotId = SlotIdPrefix + i;
                result.Add(slot);
            }

            return result;
        }

        /// <summary>
        /// Falls back to the slot's existing name when HeroData is empty or does not decode.
        /// </summary>
        private static string ResolveDisplayName(RosterSlot slot)
        {
            if (TryDecodeHeroCreation(slot.HeroData, out var data))
                return ResolveDisplayName(slot, data);
            return slot.DisplayName ?? "";
        }

        private static string ResolveDisplayName(RosterSlot slot, HeroCreationDataPacket creation)
        {
            if (!string.IsNullOrWhiteSpace(creation.FullName))
                return creation.FullName;
            if (!string.IsNullOrWhiteSpace(creation.ShortName))
                return creation.ShortName;
            return slot.DisplayName ?? "";
        }

        /// <summary>
        /// Returns false, with a default packet, for blank input, for bad Base64 or when the
        /// deserializer throws; the catch swallows every exception.
        /// </summary>
        private static bool TryDecodeHeroCreation(string encoded, out HeroCreationDataPacket creation)
        {
            creation = default(HeroCreationDataPacket);
            if (string.IsNullOrWhiteSpace(encoded))
                return false;
            try
            {
                creation = BannerlordTogether.Network.PacketSerializer
                    .DeserializeHeroCreationData(System.Convert.FromBase64String(encoded));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors TryDecodeHeroCreation for player state; any decoding failure gives false and a
        /// default packet.
        /// </summary>
        private static bool TryDecodePlayerState(string encoded, out ClientPlayerStateDataPacket state)
        {
            state = default(ClientPlayerStateDataPacket);
            if (string.IsNullOrWhiteSpace(encoded))
                return false;
            try
            {
                state = BannerlordTogether.Network.PacketSerializer
                    .DeserializeClientPlayerStateData(System.Convert.FromBase64String(encoded));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
