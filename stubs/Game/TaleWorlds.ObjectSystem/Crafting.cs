// Stand-in for the game's API: weapon crafting: templates, pieces, designs and the items made from them.
using System;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.ObjectSystem
{
    public class ItemModifier : MBObjectBase
    {
        public TextObject Name { get; set; }
    }

    public class CraftingPiece : MBObjectBase
    {
        public enum PieceTypes
        {
            Invalid = -1,
            Blade = 0,
            Guard = 1,
            Handle = 2,
        }

        public CraftingPiece()
        {
        }

        public CraftingPiece(string stringId)
            : base(stringId)
        {
        }

        public PieceTypes PieceType { get; set; }
        public bool IsValid { get; set; } = true;
        public bool IsGivenByDefault { get; set; }

        /// <summary>The placeholder of an empty slot of the given type.</summary>
        internal static CraftingPiece GetInvalidCraftingPiece(PieceTypes pieceType)
        {
            return new CraftingPiece { PieceType = pieceType, IsValid = false };
        }
    }

    public class CraftingTemplate : MBObjectBase
    {
        public CraftingTemplate()
        {
        }

        public CraftingTemplate(string stringId)
            : base(stringId)
        {
        }

        /// <summary>Every template registered with the object manager.</summary>
        public static MBReadOnlyList<CraftingTemplate> All => MBObjectManager.Instance.GetObjectTypeList<CraftingTemplate>();

        /// <summary>The pieces a weapon of this template can be made of.</summary>
        public MBList<CraftingPiece> Pieces { get; } = new MBList<CraftingPiece>();

        /// <summary>The piece types the template is built from, in build order; none means all are used.</summary>
        public CraftingPiece.PieceTypes[] BuildOrders { get; set; }

        public bool IsPieceTypeUsable(CraftingPiece.PieceTypes pieceType)
        {
            return BuildOrders == null || BuildOrders.Length == 0 || Array.IndexOf(BuildOrders, pieceType) >= 0;
        }
    }

    public class WeaponDesignElement
    {
        private WeaponDesignElement(CraftingPiece craftingPiece, int scalePercentage)
        {
            CraftingPiece = craftingPiece;
            ScalePercentage = scalePercentage;
        }

        public CraftingPiece CraftingPiece { get; }
        public int ScalePercentage { get; }
        public bool IsValid => CraftingPiece != null && CraftingPiece.IsValid;

        public static WeaponDesignElement CreateUsablePiece(CraftingPiece craftingPiece, int scalePercentage = 100)
        {
            return new WeaponDesignElement(craftingPiece, scalePercentage);
        }

        public static WeaponDesignElement GetInvalidPieceForType(CraftingPiece.PieceTypes pieceType)
        {
            return new WeaponDesignElement(CraftingPiece.GetInvalidCraftingPiece(pieceType), 100);
        }
    }

    public class Crafting
    {
        private const int PieceTypeCount = 4;

        private readonly CraftingTemplate _craftingTemplate;
        private readonly TextObject _craftedWeaponName;

        public Crafting(CraftingTemplate craftingTemplate, BasicCultureObject culture, TextObject craftedWeaponName)
        {
            _craftingTemplate = craftingTemplate;
            _craftedWeaponName = craftedWeaponName;
        }

        public WeaponDesign CurrentWeaponDesign { get; private set; }

        /// <summary>Starts a design from the template's first piece of each type it uses.</summary>
        public void Init()
        {
            var pieces = new WeaponDesignElement[PieceTypeCount];
            for (int i = 0; i < PieceTypeCount; i++)
            {
                var pieceType = (CraftingPiece.PieceTypes)i;
                CraftingPiece piece = _craftingTemplate.IsPieceTypeUsable(pieceType)
                    ? _craftingTemplate.Pieces.Find(p => p.IsValid && p.PieceType == pieceType)
                    : null;
                pieces[i] = piece != null ? WeaponDesignElement.CreateUsablePiece(piece) : WeaponDesignElement.GetInvalidPieceForType(pieceType);
            }
            CurrentWeaponDesign = new WeaponDesign(_craftingTemplate, _craftedWeaponName, pieces, null);
        }

        /// <summary>Makes the item a design describes; it gets the custom id when one is given.</summary>
        public static void GenerateItem(WeaponDesign weaponDesign, TextObject name, BasicCultureObject culture, ItemModifierGroup itemModifierGroup, ref ItemObject itemObject, string customId = null)
        {
            string id = customId ?? weaponDesign.HashedCode;
            itemObject = new ItemObject(id)
            {
                Name = name,
                Culture = culture,
                WeaponDesign = weaponDesign,
            };
        }
    }

    /// <summary>The modifiers an item can be given.</summary>
    public class ItemModifierGroup : MBObjectBase
    {
    }
}
