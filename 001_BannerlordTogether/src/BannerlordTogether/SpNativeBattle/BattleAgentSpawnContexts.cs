namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Byte spawn context codes; 0 is Normal, which an unset SpawnContext also holds.
    /// </summary>
    public static class BattleAgentSpawnContexts
    {
        public const byte Normal = 0;
        public const byte HideoutAmbushReinforcement = 1;
    }
}
