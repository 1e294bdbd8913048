namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// Who a kill-feed killer is to this machine: its own player, the other player, a troop a
    /// spectator controls (master proxy), or None when no player is behind the kill.
    /// </summary>
    internal enum KillFeedRole
    {
        None,
        Player,
        CounterControlledPlayer,
        MasterProxy
    }
}
