// Stand-in for the game's API: a character's equipment: twelve slots of items.
using System.Text;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public enum EquipmentIndex
    {
        None = -1,
        WeaponItemBeginSlot = 0,
        Weapon0 = 0,
        Weapon1 = 1,
        Weapon2 = 2,
        Weapon3 = 3,
        Weapon4 = 4,
        ExtraWeaponSlot = 4,
        NumAllWeaponSlots = 5,
        ArmorItemBeginSlot = 5,
        Head = 5,
        Body = 6,
        Horse = 10,
        HorseHarness = 11,
        NumEquipmentSetSlots = 12,
    }

    public struct EquipmentElement
    {
        public static readonly EquipmentElement Invalid = default(EquipmentElement);

        public EquipmentElement(ItemObject item, ItemModifier itemModifier = null, bool isQuestItem = false)
        {
            Item = item;
            ItemModifier = itemModifier;
            IsQuestItem = isQuestItem;
        }

        public ItemObject Item { get; }
        public ItemModifier ItemModifier { get; }
        public bool IsQuestItem { get; }
        public bool IsEmpty => Item == null;
    }

    public class Equipment
    {
        public const int SlotCount = 12;

        public enum EquipmentType
        {
            Battle,
            Civilian,
        }

        public enum InitialWeaponEquipPreference
        {
            Any,
        }

        private readonly EquipmentElement[] _slots = new EquipmentElement[SlotCount];

        public Equipment()
            : this(EquipmentType.Battle)
        {
        }

        public Equipment(EquipmentType equipmentType)
        {
            Type = equipmentType;
        }

        public EquipmentType Type { get; }

        public EquipmentElement this[int index]
        {
            get => _slots[index];
            set => _slots[index] = value;
        }

        public EquipmentElement this[EquipmentIndex index]
        {
            get => _slots[(int)index];
            set => _slots[(int)index] = value;
        }

        /// <summary>A copy of every slot; with cloneWithoutWeapons the weapon slots stay empty.</summary>
        public Equipment Clone(bool cloneWithoutWeapons = false)
        {
            var clone = new Equipment(Type);
            clone.FillFrom(this);
            if (cloneWithoutWeapons)
            {
                for (int i = (int)EquipmentIndex.WeaponItemBeginSlot; i < (int)EquipmentIndex.NumAllWeaponSlots; i++)
                {
                    clone._slots[i] = default;
                }
            }
            return clone;
        }

        /// <summary>Copies every slot of the source into this equipment.</summary>
        public void FillFrom(Equipment sourceEquipment, bool cloneItems = true, bool checkValidAndEquip = false)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                _slots[i] = sourceEquipment._slots[i];
            }
        }

        /// <summary>The slots as text: one entry a slot, joined by ';', each the item's id with "@" and the
        /// modifier's id when it has one, empty for an empty slot. CreateFromEquipmentCode reads it back.</summary>
        public string CalculateEquipmentCode()
        {
            var builder = new StringBuilder();
            for (int i = 0; i < SlotCount; i++)
            {
                if (i > 0)
                {
                    builder.Append(';');
                }
                EquipmentElement element = _slots[i];
                if (element.Item != null)
                {
                    builder.Append(element.Item.StringId);
                    if (element.ItemModifier != null)
                    {
                        builder.Append('@').Append(element.ItemModifier.StringId);
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>Equipment from a code CalculateEquipmentCode wrote; items and modifiers are found by id
        /// in the object manager, and slots whose item is not found stay empty.</summary>
        public static Equipment CreateFromEquipmentCode(string code)
        {
            var equipment = new Equipment();
            string[] slots = (code ?? "").Split(';');
            for (int i = 0; i < slots.Length && i < SlotCount; i++)
            {
                if (slots[i].Length == 0)
                {
                    continue;
                }
                string[] parts = slots[i].Split('@');
                ItemObject item = MBObjectManager.Instance?.GetObject<ItemObject>(parts[0]);
                if (item == null)
                {
                    continue;
                }
                ItemModifier modifier = parts.Length > 1 ? MBObjectManager.Instance.GetObject<ItemModifier>(parts[1]) : null;
                equipment._slots[i] = new EquipmentElement(item, modifier);
            }
            return equipment;
        }
    }

    public struct ItemRosterElement
    {
        public ItemRosterElement(EquipmentElement equipmentElement, int amount)
        {
            EquipmentElement = equipmentElement;
            Amount = amount;
        }

        public ItemRosterElement(ItemObject item, int amount, ItemModifier itemModifier = null)
            : this(new EquipmentElement(item, itemModifier), amount)
        {
        }

        public EquipmentElement EquipmentElement { get; }
        public int Amount { get; }
        public bool IsEmpty => EquipmentElement.IsEmpty;
    }
}
