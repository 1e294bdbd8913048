/*
 * Holds the relation read before and after a marriage. RelationDelta is after minus before, so 10
 * followed by 30 gives 20.
 */
namespace BannerlordTogether.Marriage;

internal readonly struct RelationSnapshot
{
    private readonly bool _captured;
    private readonly int _before;
    private readonly int _after;

    public RelationSnapshot(bool captured, int before, int after)
    {
        _captured = captured;
        _before = before;
        _after = after;
    }

    public bool IsCaptured => _captured;
    public int RelationBefore => _before;
    public int RelationAfter => _after;
    public int RelationDelta => RelationAfter - RelationBefore;
}
