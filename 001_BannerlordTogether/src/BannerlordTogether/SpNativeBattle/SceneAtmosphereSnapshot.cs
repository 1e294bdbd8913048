namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// The host scene's atmosphere flattened for the scene identity packet, so a joining peer
    /// shows the same sky, weather, light and season.
    /// </summary>
    public struct SceneAtmosphereSnapshot
    {
        public uint Seed;
        public string AtmosphereName;
        public string InterpolatedAtmosphereName;
        public float SunAltitude;
        public float SunAngle;
        public float SunColorX;
        public float SunColorY;
        public float SunColorZ;
        public float SunBrightness;
        public float SunMaxBrightness;
        public float SunSize;
        public float SunRayStrength;
        public float RainDensity;
        public float SnowDensity;
        public float AmbientEnvironmentMultiplier;
        public float AmbientColorX;
        public float AmbientColorY;
        public float AmbientColorZ;
        public float AmbientMieScatterStrength;
        public float AmbientRayleighConstant;
        public float FogDensity;
        public float FogColorX;
        public float FogColorY;
        public float FogColorZ;
        public float FogFalloff;
        public float SkyBrightness;
        public float NauticalWaveStrength;
        public float NauticalWindVectorX;
        public float NauticalWindVectorY;
        public int NauticalCanUseLowAltitudeAtmosphere;
        public int NauticalUseSceneWindDirection;
        public int NauticalIsRiverBattle;
        public int NauticalIsInsideStorm;
        public float TimeOfDay;
        public float NightTimeFactor;
        public float DrynessFactor;
        public float WinterTimeFactor;
        public int Season;
        public float AreaTemperature;
        public float AreaHumidity;
        public float PostProcessMinExposure;
        public float PostProcessMaxExposure;
        public float PostProcessBrightpassThreshold;
        public float PostProcessMiddleGray;
    }
}
