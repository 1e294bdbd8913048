// Stand-in for the game's API: the types of TaleWorlds.ObjectSystem that the modules use (members still to fill).
namespace TaleWorlds.ObjectSystem
{
    public class ColumnFormation
    {
    }

    public class Crafting
    {
    }

    public class CraftingPiece
    {
    }

    public class CraftingTemplate
    {
    }

    public class ItemModifier
    {
    }

    public class MBAgentVisuals
    {
    }

    public class WeaponData
    {
    }

    public class WeaponDesignElement
    {
    }

    public class WeaponStatsData
    {
    }
}
