/*
 * Pairs a ScopeKind status with a reason text and stores a null reason as empty.
 */
namespace Authority;

internal readonly struct ValidationResult
{
    private readonly ScopeKind status;
    private readonly string reason;

    public ValidationResult(ScopeKind state, string reason)
    {
        status = state;
        this.reason = reason ?? "";
    }

    public ScopeKind Status()
    {
        return status;
    }

    public string Reason()
    {
        return reason;
    }
}
