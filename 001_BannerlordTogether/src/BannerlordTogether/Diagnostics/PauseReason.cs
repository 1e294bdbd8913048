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
        LootHold,
        // Other names the callers use for the reasons above: a loot pause is the loot hold, and a
        // pause asked for by the host or a client is the manual pause.
        Loot = LootHold,
        ServerForced = ManualPause
    }
}
