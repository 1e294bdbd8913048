/*
 * Sets one agent's health as a float value.
 */
namespace BannerlordTogether.SpNativeBattle
{
    public struct BattleAgentHealthPacket
    {
        public ushort AgentIndex;
        public float Health;
    }
}
