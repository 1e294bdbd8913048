/*
 * Defines three immutable values for describing a migration: a plan with name, scope, slot and
 * phase; a step that ties a kind and text to its plan; and a note that ties text to a scope and
 * code. Null strings become "".
 */
using Authority;

namespace TestCommands;

internal readonly struct MigrationPlan
{
    public MigrationPlan(string name, AssetKind scope, LayerKind slot, AssetAuthority phase)
    {
        this.Name = name ?? "";
        this.Scope = scope;
        this.Slot = slot;
        this.Phase = phase;
    }

    public string Name { get; }

    public AssetKind Scope { get; }

    public LayerKind Slot { get; }

    public AssetAuthority Phase { get; }
}

internal readonly struct MigrationStep
{
    /// <summary>
    /// MigrationPlan is a struct, so each step holds its own copy of the plan.
    /// </summary>
    public MigrationStep(MigrationPlan plan, MigrationStepKind kind, string summary, string detail)
    {
        this.Plan = plan;
        this.Kind = kind;
        this.Summary = summary ?? "";
        this.Detail = detail ?? "";
    }

    public MigrationPlan Plan { get; }

    public MigrationStepKind Kind { get; }

    public string Summary { get; }

    public string Detail { get; }

    /// <summary>
    /// True only for the Blocked kind; every other kind counts as not blocked.
    /// </summary>
    public bool IsBlocked => this.Kind == MigrationStepKind.Blocked;
}

internal readonly struct MigrationNote
{
    public MigrationNote(string text, AssetKind scope, string code)
    {
        this.Text = text ?? "";
        this.Scope = scope;
        this.Code = code ?? "";
    }

    public string Text { get; }

    public AssetKind Scope { get; }

    public string Code { get; }
}
