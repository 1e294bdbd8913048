// Stand-in for the game's API: items and what they are made of.
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public class ItemObject : MBObjectBase
    {
        public ItemObject()
        {
        }

        public ItemObject(string stringId)
            : base(stringId)
        {
        }

        public TextObject Name { get; set; }
        public BasicCultureObject Culture { get; set; }
        public WeaponDesign WeaponDesign { get; set; }
        public bool IsCraftedByPlayer { get; set; }
        public bool IsReady { get; set; }
        public bool NotMerchandise { get; set; }
        public bool IsBannerItem { get; set; }

        /// <summary>Set on mounts only.</summary>
        public HorseComponent HorseComponent { get; set; }

        /// <summary>Marks a freshly generated item as crafted by the player.</summary>
        public static void InitAsPlayerCraftedItem(ref ItemObject itemObject)
        {
            itemObject.IsCraftedByPlayer = true;
        }
    }

    /// <summary>What makes an item a mount.</summary>
    public class HorseComponent
    {
    }

    public enum WeaponClass
    {
        Undefined,
    }

    public class WeaponComponentData
    {
        public WeaponClass WeaponClass { get; set; }
        public WeaponClass AmmoClass { get; set; }
        public bool IsRangedWeapon { get; set; }
        public bool IsConsumable { get; set; }
    }

    public class SkillObject : TaleWorlds.CampaignSystem.Barterables.PropertyObject
    {
        public SkillObject()
        {
        }

        public SkillObject(string stringId)
            : base(stringId)
        {
        }

        public TextObject Name { get; set; }
    }

    public class CharacterAttribute : TaleWorlds.CampaignSystem.Barterables.PropertyObject
    {
        public TextObject Name { get; set; }
    }
}
