namespace BannerlordTogether.Diagnostics
{
    /// <summary>
    /// Severity of a save health finding. Et (0, the default) is safe, EU is soft and Eu is hard.
    /// </summary>
    internal enum HealthSeverity
    {
        Et,
        EU,
        Eu
    }
}
