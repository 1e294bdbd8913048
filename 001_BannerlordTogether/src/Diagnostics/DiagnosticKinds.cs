/*
 * Declares fourteen internal int-backed enums whose members carry numbered names only. None
 * assigns explicit values, so each member's value equals its position starting at 0, and a field
 * of any of these types defaults to its Value0 member.
 */
namespace Diagnostics
{
    internal enum SlotKind
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    internal enum ItemKind
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    /// <summary>
    /// Seven members, valued 0 to 6.
    /// </summary>
    internal enum QueueKind
    {
        Value0,
        Value1,
        Value2,
        Value3,
        Value4,
        Value5,
        Value6
    }

    internal enum RegionKind
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    internal enum SideKind
    {
        Value0,
        Value1,
        Value2
    }

    internal enum TierKind
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    internal enum UnitKind
    {
        Value0,
        Value1,
        Value2,
        Value3,
        Value4,
        Value5
    }

    /// <summary>
    /// The only enum here without a Kind suffix; it has four members, valued 0 to 3.
    /// </summary>
    internal enum HealthState
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    internal enum OrderKind
    {
        Value0,
        Value1,
        Value2,
        Value3,
        Value4
    }

    internal enum PhaseKind
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    internal enum QualityKind
    {
        Value0,
        Value1,
        Value2,
        Value3,
        Value4
    }

    internal enum RankKind
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    /// <summary>
    /// The largest here, with eighteen members, Value0 through Value17, valued 0 to 17.
    /// </summary>
    internal enum SizeKind
    {
        Value0,
        Value1,
        Value2,
        Value3,
        Value4,
        Value5,
        Value6,
        Value7,
        Value8,
        Value9,
        Value10,
        Value11,
        Value12,
        Value13,
        Value14,
        Value15,
        Value16,
        Value17
    }

    internal enum TimingKind
    {
        Value0,
        Value1,
        Value2
    }
}
