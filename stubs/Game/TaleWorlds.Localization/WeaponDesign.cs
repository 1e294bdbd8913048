// Stand-in for the game's API: a crafted weapon's design: its template, name and pieces.
using System.Text;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Localization
{
    public class WeaponDesign
    {
        public WeaponDesign(CraftingTemplate template, TextObject weaponName, WeaponDesignElement[] usedPieces, string hashedCode)
        {
            Template = template;
            WeaponName = weaponName;
            UsedPieces = usedPieces;
            HashedCode = hashedCode ?? BuildCode(template, usedPieces);
        }

        public CraftingTemplate Template { get; }
        public TextObject WeaponName { get; }
        public WeaponDesignElement[] UsedPieces { get; }

        /// <summary>An id naming the design: its template and pieces.</summary>
        internal string HashedCode { get; }

        private static string BuildCode(CraftingTemplate template, WeaponDesignElement[] usedPieces)
        {
            var builder = new StringBuilder(template?.StringId ?? "");
            foreach (WeaponDesignElement element in usedPieces ?? new WeaponDesignElement[0])
            {
                builder.Append('_').Append(element?.IsValid == true ? element.CraftingPiece.StringId : "");
            }
            return builder.ToString();
        }
    }
}
