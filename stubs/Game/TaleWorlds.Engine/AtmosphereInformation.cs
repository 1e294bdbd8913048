// Stand-in for the game's API: the parts of a scene's atmosphere.
using TaleWorlds.Library;

namespace TaleWorlds.Engine
{
    public struct SunInformation
    {
        public float Altitude;
        public float Angle;
        public Vec3 Color;
        public float Brightness;
        public float MaxBrightness;
        public float Size;
        public float RayStrength;
    }

    public struct RainInformation
    {
        public float Density;
    }

    public struct SnowInformation
    {
        public float Density;
    }

    public struct AmbientInformation
    {
        public float EnvironmentMultiplier;
        public Vec3 AmbientColor;
        public float MieScatterStrength;
        public float RayleighConstant;
    }

    public struct FogInformation
    {
        public float Density;
        public Vec3 Color;
        public float Falloff;
    }

    public struct SkyInformation
    {
        public float Brightness;
    }

    public struct NauticalInformation
    {
        public float WaveStrength;
        public Vec2 WindVector;
        public int CanUseLowAltitudeAtmosphere;
        public int UseSceneWindDirection;
        public int IsRiverBattle;
        public int IsInsideStorm;
    }

    public struct TimeInformation
    {
        public float TimeOfDay;
        public float NightTimeFactor;
        public float DrynessFactor;
        public float WinterTimeFactor;
        public int Season;
    }

    public struct AreaInformation
    {
        public float Temperature;
        public float Humidity;
    }

    public struct PostProcessInformation
    {
        public float MinExposure;
        public float MaxExposure;
        public float BrightpassThreshold;
        public float MiddleGray;
    }
}
