/*
 * Records the last accepted bootstrap: a FormKind, a side, and two strings that the constructor
 * takes as a hero id and a clan id but stores as LeaderId and LeaderName.
 */
namespace Authority;

internal readonly struct SessionState
{
    private readonly FormKind kind;
    private readonly LayerKind scope;
    private readonly string leaderId;
    private readonly string leaderName;

    public SessionState(FormKind source, LayerKind role, string heroId, string clanId)
    {
        kind = source;
        scope = role;
        leaderId = heroId ?? "";
        leaderName = clanId ?? "";
    }

    /// <summary>
    /// Uses Value0 for both kinds and empty strings; SyncSnapshotFactory falls back to it when no
    /// accepted bootstrap is passed.
    /// </summary>
    public static SessionState CreateDefault()
    {
        return new SessionState(FormKind.Value0, LayerKind.Value0, "", "");
    }

    public FormKind Kind()
    {
        return kind;
    }

    public LayerKind Scope()
    {
        return scope;
    }

    public string LeaderId()
    {
        return leaderId;
    }

    public string LeaderName()
    {
        return leaderName;
    }

    /// <summary>
    /// Only Value2 counts as active.
    /// </summary>
    public bool IsActive()
    {
        return Kind() == FormKind.Value2;
    }
}
