namespace BannerlordTogether.Diagnostics
{
    /// <summary>Why the campaign is paused; the pause holds while any reason is set.</summary>
    internal enum PauseReason
    {
        ManualPause,
        ManualSaveSync,
        HeroCreation,
        Battle,
        BothPlayersBattle,
        TownWalk,
        Loot,
        LootHold,
        ServerForced
    }
}
