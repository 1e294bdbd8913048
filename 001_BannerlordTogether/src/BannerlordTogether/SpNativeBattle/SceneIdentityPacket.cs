/*
 * Value type that identifies a battle scene. It holds the scene name, terrain seed and patch
 * position, campaign time and weather, and an atmosphere snapshot. It also holds side flags, party
 * lists, the mission kind, siege and hideout details, and merged siege interruption fields.
 * Parties come both as plain string ids and as BattlePartyRef arrays. Every array defaults to
 * null, so readers must handle lists that are absent.
 */
using System;
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct SceneIdentityPacket
    {
        public string BattleId;
        public string SceneName;
        public int RandomTerrainSeed;
        public float PatchPosX;
        public float PatchPosY;
        public float PatchEncounterDir;
        public int TerrainType;
        public long CampaignTimeTicks;
        public float TimeOfDay;
        public float RainDensity;
        public float SnowDensity;
        /// <summary>
        /// These are two independent flags, and nothing here requires HasAtmosphereSnapshot to be
        /// true when HasFullAtmosphereSnapshot is.
        /// </summary>
        public bool HasAtmosphereSnapshot;
        public bool HasFullAtmosphereSnapshot;
        public SceneAtmosphereSnapshot AtmosphereSnapshot;
        public bool HostIsAttacker;
        public bool ClientIsHostAlly;
        public byte BattleMode;
        public bool NoDurableOutcome;
        public string[] AttackerPartyStringIds;
        public string[] DefenderPartyStringIds;
        public BattlePartyRef[] AttackerPartyRefs;
        public BattlePartyRef[] DefenderPartyRefs;

        public byte MissionKind;
        public string SettlementId;
        public string HideoutSettlementId;
        public int SceneUpgradeLevel;
        public bool HasAnySiegeTower;
        public bool IsSallyOut;
        public bool IsReliefForceAttack;
        public float[] WallHitPointPercentages;
        public SceneSiegeEngineEntry[] AttackerSiegeEngines;
        public SceneSiegeEngineEntry[] DefenderSiegeEngines;

        public bool HideoutIsAmbush;
        /// <summary>
        /// Ids and counts are separate arrays, and nothing here makes their lengths match, so a
        /// reader pairing them by index must check both.
        /// </summary>
        public string[] HideoutTroopCharacterIds;
        public int[] HideoutTroopCounts;
        public string[] LordsHallDefenderTroopCharacterIds;
        public int[] LordsHallDefenderTroopCounts;

        public byte SourceMapEventType;

        public bool IsMergedSiegeInterruption;

        public string MergedSiegeInterruptionSettlementId;

        public bool MergedSiegeInterruptionClientParticipates;
    }

    /// <summary>
    /// One siege engine with its type id, index, and current and maximum hitpoints; nothing here
    /// keeps Hitpoints at or below MaxHitpoints.
    /// </summary>
    public struct SceneSiegeEngineEntry
    {
        public string SiegeEngineTypeId;
        public int Index;
        public float Hitpoints;
        public float MaxHitpoints;
    }
}
