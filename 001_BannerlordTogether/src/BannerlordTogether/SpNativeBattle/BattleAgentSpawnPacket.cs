/*
 * Data for spawning one battle agent: ids and names, team side, formation and command role bytes,
 * position and facing, mount, controlling and owner player ids, spawn context, a hideout area
 * index and equipment slots.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentSpawnPacket
    {
        public string BattleId;
        public ushort AgentIndex;
        public string CharacterStringId;
        public string HeroStringId;
        public string HeroName;
        public string HeroFirstName;
        public byte TeamSide;
        public byte FormationIndex;
        public byte CommandTeamRole;
        public float SpawnPositionX;
        public float SpawnPositionY;
        public float SpawnPositionZ;
        public float SpawnDirection;
        public bool IsMounted;
        public string MountCharacterStringId;
        public byte ControllingPlayerId;
        public byte OwnerPlayerId;
        /// <summary>
        /// Holds a BattleAgentSpawnContexts value as a raw byte, with 0 for Normal and 1 for
        /// HideoutAmbushReinforcement.
        /// </summary>
        public byte SpawnContext;
        public int HideoutReinforcementAreaIndex;
        public BattleEquipmentSlot[] Equipment;
    }
}
