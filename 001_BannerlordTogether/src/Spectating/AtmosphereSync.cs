/*
 * Turns a scene identity packet into mission setup data and live scene weather, and converts the
 * campaign atmosphere to and from a flat snapshot. CreateInitializerRecord fills the initializer
 * before a mission opens. ApplySceneWeather writes time of day, rain, snow and, with a full
 * snapshot, a named atmosphere onto a scene. When no scene exists yet, the packet is parked in
 * static fields. A later ApplyPendingWeather call, once Mission.Current has a scene, only logs a
 * wanted-versus-actual comparison and clears that state. ToSnapshot and FromSnapshot mirror each
 * other field by field, except that FromSnapshot clamps time and densities.
 */
using System;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace Spectating;

internal static class AtmosphereSync
{
	/// <summary>
	/// Packet queued when no scene was available; null means nothing is waiting. Only one is held,
	/// so a newer queue replaces an older one.
	/// </summary>
	private static SceneIdentityPacket? pendingPacket;

	/// <summary>
	/// Keeps the "waiting for scene" message to one line per queued packet; reset on both queue and
	/// clear.
	/// </summary>
	private static bool waitingLogged;

	/// <summary>
	/// Context label of the queued packet, joined with the consumer name in the final comparison
	/// log.
	/// </summary>
	private static string pendingContext = "";

	/// <summary>
	/// Atmosphere is picked in this order: a full snapshot is rebuilt through FromSnapshot;
	/// otherwise the campaign weather model at the main party position is used, with time, rain and
	/// snow overwritten when a partial snapshot exists; with no campaign or main party,
	/// AtmosphereOnCampaign is left as the record's default. Failures are logged and the record is
	/// still returned.
	/// </summary>
	public static MissionInitializerRecord CreateInitializerRecord(SceneIdentityPacket d)
	{
		MissionInitializerRecord val = new MissionInitializerRecord(d.SceneName ?? "battle_terrain_007");
		val.TerrainType = d.TerrainType;
		val.NeedsRandomTerrain = false;
		val.PlayingInCampaignMode = true;
		val.RandomTerrainSeed = d.RandomTerrainSeed;
		val.SceneHasMapPatch = true;
		val.DecalAtlasGroup = 2;
		val.PatchCoordinates = new Vec2(d.PatchPosX, d.PatchPosY);
		float patchEncounterDir = d.PatchEncounterDir;
		// The packet stores the direction as an angle in radians and the record wants a unit
		// vector, so 0 gives (1, 0) and π/2 gives about (0, 1).
		val.PatchEncounterDir = new Vec2((float)Math.Cos(patchEncounterDir), (float)Math.Sin(patchEncounterDir));
		try
		{
			float num;
			// One multiplier feeds both damage fields; a null anywhere in the chain falls back to
			// 1.
			val.DamageToFriendsMultiplier = (num = Campaign.Current?.Models?.DifficultyModel?.GetPlayerTroopsReceivedDamageMultiplier() ?? 1f);
			val.DamageFromPlayerToFriendsMultiplier = num;
		}
		catch (Exception ex)
		{
			DiagnosticLog2.WriteLine("[SPNATIVE] Difficulty model lookup failed, using 1.0: " + ex.Message);
			val.DamageToFriendsMultiplier = 1f;
			val.DamageFromPlayerToFriendsMultiplier = 1f;
		}
		try
		{
			// A full snapshot wins even when a campaign is running, so the local model is not
			// consulted at all.
			if (d.HasFullAtmosphereSnapshot)
			{
				AtmosphereInfo atmosphereOnCampaign = FromSnapshot(d.AtmosphereSnapshot);
				val.AtmosphereOnCampaign = atmosphereOnCampaign;
				DiagnosticLog2.WriteLine("[SPNATIVE WEATHER] Applied full initializer atmosphere battleId=" + d.BattleId + " scene=" + d.SceneName + $" tod={d.TimeOfDay:0.00} rain={d.RainDensity:0.00} snow={d.SnowDensity:0.00} " + $"fog={d.AtmosphereSnapshot.FogDensity:0.00} season={d.AtmosphereSnapshot.Season} " + "atmo=" + d.AtmosphereSnapshot.AtmosphereName + " interp=" + d.AtmosphereSnapshot.InterpolatedAtmosphereName);
			}
			else if (Campaign.Current != null && MobileParty.MainParty != null)
			{
				AtmosphereInfo atmosphereModel = Campaign.Current.Models.MapWeatherModel.GetAtmosphereModel(MobileParty.MainParty.Position);
				// The full-snapshot case was handled above, so OverrideAtmosphere only takes its
				// partial branch here.
				if (d.HasAtmosphereSnapshot)
				{
					OverrideAtmosphere(ref atmosphereModel, d);
					DiagnosticLog2.WriteLine("[SPNATIVE WEATHER] Applied initializer atmosphere battleId=" + d.BattleId + " scene=" + d.SceneName + $" tod={d.TimeOfDay:0.00} rain={d.RainDensity:0.00} snow={d.SnowDensity:0.00}");
				}
				val.AtmosphereOnCampaign = atmosphereModel;
			}
		}
		catch (Exception ex2)
		{
			// Whatever was assigned before the failure stays on the record.
			DiagnosticLog2.WriteLine("[SPNATIVE] Local atmosphere computation failed: " + ex2.Message);
		}
		return val;
	}

	/// <summary>
	/// e is a context label used only in logs. A mission passed in is preferred over
	/// Mission.Current, which helps callers whose mission is not yet current. Packets without any
	/// atmosphere snapshot are ignored.
	/// </summary>
	public static void ApplySceneWeather(SceneIdentityPacket d, string e, Mission? openedMission = null)
	{
		if (!d.HasAtmosphereSnapshot)
		{
			return;
		}
		try
		{
			Scene val = openedMission?.Scene ?? Mission.Current?.Scene;
			if (val == null)
			{
				// With no scene, nothing is written; only a comparison is queued for a later
				// ApplyPendingWeather call.
				QueueWeatherComparison(d, e, "scene-not-ready");
				return;
			}
			ApplyWeatherToScene(val, d, e);
		}
		catch (Exception ex)
		{
			DiagnosticLog2.WriteLine("[SPNATIVE WEATHER] Scene weather apply failed context=" + e + ": " + ex.GetType().Name + ": " + ex.Message);
		}
	}

	/// <summary>
	/// d names the caller for the log. It is safe to call repeatedly: while no scene exists it logs
	/// once and keeps the packet. Once a scene is present, it compares the queued values with the
	/// scene's current weather and clears the queue, without writing weather itself.
	/// </summary>
	public static void ApplyPendingWeather(string d)
	{
		if (!pendingPacket.HasValue)
		{
			return;
		}
		SceneIdentityPacket value = pendingPacket.Value;
		Scene val = Mission.Current?.Scene;
		if (val == null)
		{
			if (!waitingLogged)
			{
				waitingLogged = true;
				DiagnosticLog2.WriteLine("[SPNATIVE WEATHER EVIDENCE] Waiting for scene to compare weather consumer=" + d + " context=" + pendingContext + " battleId=" + value.BattleId + " scene=" + value.SceneName);
			}
		}
		else
		{
			LogWeatherComparison(val, value, pendingContext + ":" + d);
			ClearPending();
		}
	}

	/// <summary>
	/// Resetting waitingLogged lets the next wait for this new packet be logged once again.
	/// </summary>
	private static void QueueWeatherComparison(SceneIdentityPacket d, string e, string f)
	{
		pendingPacket = d;
		pendingContext = e;
		waitingLogged = false;
		DiagnosticLog2.WriteLine("[SPNATIVE WEATHER EVIDENCE] Queued scene weather comparison context=" + e + " reason=" + f + " battleId=" + d.BattleId + " scene=" + d.SceneName + $" tod={d.TimeOfDay:0.00} rain={d.RainDensity:0.00} snow={d.SnowDensity:0.00}");
	}

	private static void ClearPending()
	{
		pendingPacket = null;
		pendingContext = "";
		waitingLogged = false;
	}

	/// <summary>
	/// The named atmosphere is set only from a full snapshot with a non-empty name. It is set
	/// first, so the explicit time, rain and snow below are applied after it. The comparison then
	/// reads the values back from the scene.
	/// </summary>
	private static void ApplyWeatherToScene(Scene d, SceneIdentityPacket e, string f)
	{
		if (e.HasFullAtmosphereSnapshot)
		{
			string text = GetAtmosphereName(e.AtmosphereSnapshot);
			if (!string.IsNullOrEmpty(text))
			{
				d.SetAtmosphereWithName(text);
			}
		}
		// Out-of-range input is pinned: 25.5 becomes 24 and -1 becomes 0.
		d.TimeOfDay = Clamp(e.TimeOfDay, 0f, 24f);
		d.SetRainDensity(Clamp01(e.RainDensity));
		d.SetSnowDensity(Clamp01(e.SnowDensity));
		LogWeatherComparison(d, e, f);
	}

	/// <summary>
	/// Deltas use the clamped wanted value, so a requested rain of 1.4 against an actual 1.0
	/// reports deltaRain=0.00 while wantedRain still shows 1.40.
	/// </summary>
	private static void LogWeatherComparison(Scene d, SceneIdentityPacket e, string f)
	{
		float timeOfDay = d.TimeOfDay;
		float rainDensity = d.GetRainDensity();
		float snowDensity = d.GetSnowDensity();
		DiagnosticLog2.WriteLine("[SPNATIVE WEATHER EVIDENCE] Scene weather comparison context=" + f + $" wantedTod={e.TimeOfDay:0.00} wantedRain={e.RainDensity:0.00} wantedSnow={e.SnowDensity:0.00} " + $"actualTod={timeOfDay:0.00} actualRain={rainDensity:0.00} actualSnow={snowDensity:0.00} " + $"deltaTod={Math.Abs(Clamp(e.TimeOfDay, 0f, 24f) - timeOfDay):0.00} " + $"deltaRain={Math.Abs(Clamp01(e.RainDensity) - rainDensity):0.00} " + $"deltaSnow={Math.Abs(Clamp01(e.SnowDensity) - snowDensity):0.00}");
	}

	/// <summary>
	/// With a full snapshot the whole atmosphere is replaced; otherwise only time, rain and snow
	/// change and the rest of the model is kept.
	/// </summary>
	private static void OverrideAtmosphere(ref AtmosphereInfo d, SceneIdentityPacket e)
	{
		if (e.HasFullAtmosphereSnapshot)
		{
			d = FromSnapshot(e.AtmosphereSnapshot);
			return;
		}
		// Each part is read, edited and written back so the change lands in d even where these
		// members hand out copies.
		TimeInformation timeInfo = d.TimeInfo;
		timeInfo.TimeOfDay = Clamp(e.TimeOfDay, 0f, 24f);
		d.TimeInfo = timeInfo;
		RainInformation rainInfo = d.RainInfo;
		rainInfo.Density = Clamp01(e.RainDensity);
		d.RainInfo = rainInfo;
		SnowInformation snowInfo = d.SnowInfo;
		snowInfo.Density = Clamp01(e.SnowDensity);
		d.SnowInfo = snowInfo;
	}

	/// <summary>
	/// Null names become empty strings; all numbers are copied unclamped, so a snapshot can carry
	/// out-of-range values that FromSnapshot later clamps.
	/// </summary>
	public static SceneAtmosphereSnapshot ToSnapshot(AtmosphereInfo d)
	{
		SceneAtmosphereSnapshot result = new SceneAtmosphereSnapshot();
		result.Seed = d.Seed;
		result.AtmosphereName = d.AtmosphereName ?? "";
		result.InterpolatedAtmosphereName = d.InterpolatedAtmosphereName ?? "";
		result.SunAltitude = d.SunInfo.Altitude;
		result.SunAngle = d.SunInfo.Angle;
		result.SunColorX = d.SunInfo.Color.x;
		result.SunColorY = d.SunInfo.Color.y;
		result.SunColorZ = d.SunInfo.Color.z;
		result.SunBrightness = d.SunInfo.Brightness;
		result.SunMaxBrightness = d.SunInfo.MaxBrightness;
		result.SunSize = d.SunInfo.Size;
		result.SunRayStrength = d.SunInfo.RayStrength;
		result.RainDensity = d.RainInfo.Density;
		result.SnowDensity = d.SnowInfo.Density;
		result.AmbientEnvironmentMultiplier = d.AmbientInfo.EnvironmentMultiplier;
		result.AmbientColorX = d.AmbientInfo.AmbientColor.x;
		result.AmbientColorY = d.AmbientInfo.AmbientColor.y;
		result.AmbientColorZ = d.AmbientInfo.AmbientColor.z;
		result.AmbientMieScatterStrength = d.AmbientInfo.MieScatterStrength;
		result.AmbientRayleighConstant = d.AmbientInfo.RayleighConstant;
		result.FogDensity = d.FogInfo.Density;
		result.FogColorX = d.FogInfo.Color.x;
		result.FogColorY = d.FogInfo.Color.y;
		result.FogColorZ = d.FogInfo.Color.z;
		result.FogFalloff = d.FogInfo.Falloff;
		result.SkyBrightness = d.SkyInfo.Brightness;
		result.NauticalWaveStrength = d.NauticalInfo.WaveStrength;
		result.NauticalWindVectorX = d.NauticalInfo.WindVector.x;
		result.NauticalWindVectorY = d.NauticalInfo.WindVector.y;
		result.NauticalCanUseLowAltitudeAtmosphere = d.NauticalInfo.CanUseLowAltitudeAtmosphere;
		result.NauticalUseSceneWindDirection = d.NauticalInfo.UseSceneWindDirection;
		result.NauticalIsRiverBattle = d.NauticalInfo.IsRiverBattle;
		result.NauticalIsInsideStorm = d.NauticalInfo.IsInsideStorm;
		result.TimeOfDay = d.TimeInfo.TimeOfDay;
		result.NightTimeFactor = d.TimeInfo.NightTimeFactor;
		result.DrynessFactor = d.TimeInfo.DrynessFactor;
		result.WinterTimeFactor = d.TimeInfo.WinterTimeFactor;
		result.Season = d.TimeInfo.Season;
		result.AreaTemperature = d.AreaInfo.Temperature;
		result.AreaHumidity = d.AreaInfo.Humidity;
		result.PostProcessMinExposure = d.PostProInfo.MinExposure;
		result.PostProcessMaxExposure = d.PostProInfo.MaxExposure;
		result.PostProcessBrightpassThreshold = d.PostProInfo.BrightpassThreshold;
		result.PostProcessMiddleGray = d.PostProInfo.MiddleGray;
		return result;
	}

	/// <summary>
	/// An empty AtmosphereName takes the interpolated name, so a snapshot carrying only the
	/// interpolated name still gets a main name. Rain and snow are clamped to 0..1 and time to
	/// 0..24; every other value is copied as is.
	/// </summary>
	private static AtmosphereInfo FromSnapshot(SceneAtmosphereSnapshot d)
	{
		string text = d.AtmosphereName ?? "";
		string text2 = d.InterpolatedAtmosphereName ?? "";
		if (string.IsNullOrEmpty(text))
		{
			text = text2;
		}
		AtmosphereInfo result = default(AtmosphereInfo);
		result.Seed = d.Seed;
		result.AtmosphereName = text;
		result.InterpolatedAtmosphereName = text2;
		result.SunInfo = new SunInformation
		{
			Altitude = d.SunAltitude,
			Angle = d.SunAngle,
			Color = new Vec3(d.SunColorX, d.SunColorY, d.SunColorZ),
			Brightness = d.SunBrightness,
			MaxBrightness = d.SunMaxBrightness,
			Size = d.SunSize,
			RayStrength = d.SunRayStrength
		};
		result.RainInfo = new RainInformation
		{
			Density = Clamp01(d.RainDensity)
		};
		result.SnowInfo = new SnowInformation
		{
			Density = Clamp01(d.SnowDensity)
		};
		result.AmbientInfo = new AmbientInformation
		{
			EnvironmentMultiplier = d.AmbientEnvironmentMultiplier,
			AmbientColor = new Vec3(d.AmbientColorX, d.AmbientColorY, d.AmbientColorZ),
			MieScatterStrength = d.AmbientMieScatterStrength,
			RayleighConstant = d.AmbientRayleighConstant
		};
		result.FogInfo = new FogInformation
		{
			Density = d.FogDensity,
			Color = new Vec3(d.FogColorX, d.FogColorY, d.FogColorZ),
			Falloff = d.FogFalloff
		};
		result.SkyInfo = new SkyInformation
		{
			Brightness = d.SkyBrightness
		};
		result.NauticalInfo = new NauticalInformation
		{
			WaveStrength = d.NauticalWaveStrength,
			WindVector = new Vec2(d.NauticalWindVectorX, d.NauticalWindVectorY),
			CanUseLowAltitudeAtmosphere = d.NauticalCanUseLowAltitudeAtmosphere,
			UseSceneWindDirection = d.NauticalUseSceneWindDirection,
			IsRiverBattle = d.NauticalIsRiverBattle,
			IsInsideStorm = d.NauticalIsInsideStorm
		};
		result.TimeInfo = new TimeInformation
		{
			TimeOfDay = Clamp(d.TimeOfDay, 0f, 24f),
			NightTimeFactor = d.NightTimeFactor,
			DrynessFactor = d.DrynessFactor,
			WinterTimeFactor = d.WinterTimeFactor,
			Season = d.Season
		};
		result.AreaInfo = new AreaInformation
		{
			Temperature = d.AreaTemperature,
			Humidity = d.AreaHumidity
		};
		result.PostProInfo = new PostProcessInformation
		{
			MinExposure = d.PostProcessMinExposure,
			MaxExposure = d.PostProcessMaxExposure,
			BrightpassThreshold = d.PostProcessBrightpassThreshold,
			MiddleGray = d.PostProcessMiddleGray
		};
		return result;
	}

	/// <summary>
	/// The preference runs opposite to FromSnapshot, with the interpolated name first. An empty
	/// result makes ApplyWeatherToScene skip SetAtmosphereWithName.
	/// </summary>
	private static string GetAtmosphereName(SceneAtmosphereSnapshot d)
	{
		if (!string.IsNullOrEmpty(d.InterpolatedAtmosphereName))
		{
			return d.InterpolatedAtmosphereName;
		}
		return d.AtmosphereName ?? "";
	}

	private static float Clamp01(float d)
	{
		return Clamp(d, 0f, 1f);
	}

	/// <summary>
	/// d is the value, e the lower bound and f the upper bound. NaN fails both comparisons and is
	/// returned unchanged.
	/// </summary>
	private static float Clamp(float d, float e, float f)
	{
		if (d < e)
		{
			return e;
		}
		if (d > f)
		{
			return f;
		}
		return d;
	}
}
