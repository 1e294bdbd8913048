// Stand-in for the game's API: the weather and light of a scene, by parts.
using TaleWorlds.Engine;

namespace TaleWorlds.Library
{
    public struct AtmosphereInfo
    {
        public string AtmosphereName;
        public string InterpolatedAtmosphereName;
        public uint Seed;
        public SunInformation SunInfo;
        public RainInformation RainInfo;
        public SnowInformation SnowInfo;
        public AmbientInformation AmbientInfo;
        public FogInformation FogInfo;
        public SkyInformation SkyInfo;
        public NauticalInformation NauticalInfo;
        public TimeInformation TimeInfo;
        public AreaInformation AreaInfo;
        public PostProcessInformation PostProInfo;
    }
}
