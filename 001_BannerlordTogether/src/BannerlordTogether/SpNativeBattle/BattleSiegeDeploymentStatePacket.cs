/*
 * Value type listing a scene's siege deployment slots. Each slot has side bytes, weapon and engine
 * type names, mission object ids for the point and for any deployed weapon, and the point's
 * position.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleSiegeDeploymentStatePacket
    {
        public string BattleId;
        public string SceneName;
        public ushort SequenceNumber;
        public SiegeDeploymentSlotEntry[] Slots;
        public string Reason;
    }

    public struct SiegeDeploymentSlotEntry
    {
        public byte BattleSide;
        public byte DeploymentPointType;
        public byte WeaponSide;
        public string WeaponTypeName;
        public string SiegeEngineTypeId;
        public int DeploymentPointMissionObjectId;
        /// <summary>
        /// The point and its deployed weapon each have their own CreatedAtRuntime flag, so the two
        /// ids are tracked separately.
        /// </summary>
        public bool DeploymentPointCreatedAtRuntime;
        public int DeployedWeaponMissionObjectId;
        public bool DeployedWeaponCreatedAtRuntime;
        public float DeploymentPointX;
        public float DeploymentPointY;
        public float DeploymentPointZ;
    }
}
