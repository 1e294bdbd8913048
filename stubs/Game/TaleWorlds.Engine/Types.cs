// Stand-in for the game's API: the types of TaleWorlds.Engine that the modules use (members still to fill).
namespace TaleWorlds.Engine
{
    public class AmbientInformation
    {
    }

    public class AreaInformation
    {
    }

    public enum BodyFlags
    {
        CommonCollisionExcludeFlags,
    }

    public class FogInformation
    {
    }

    public class GameEntity
    {
    }

    public class MissionObject
    {
    }

    public class NauticalInformation
    {
    }

    public class PostProcessInformation
    {
    }

    public class RainInformation
    {
    }

    public class Scene
    {
    }

    public class SiegeWeapon
    {
    }

    public class SkyInformation
    {
    }

    public class SnowInformation
    {
    }

    public class SoundEvent
    {
    }

    public class SunInformation
    {
    }

    public class TimeInformation
    {
    }

    public class WeakGameEntity
    {
    }

    public class WorldPosition
    {
    }
}
