namespace BannerlordTogether.Marriage
{
    /// <summary>How a companion roster entry is classified; Fist (0) is an unknown entry.</summary>
    internal enum RosterCategory
    {
        Fist,
        Bow,
        Dagger,
        Axe,
        Spear,
        Sword
    }
}
