/*
 * Declares seven internal enums with numbered member names. ChannelKind, ScopeKind, FormKind and
 * LayerKind are stored as byte and the rest as int. None assigns explicit values, so each enum's
 * members count up from 0 in declaration order.
 */
namespace Authority
{
    internal enum ModuleKind
    {
        /// <summary>
        /// Unset is 0, so a ModuleKind field that was never assigned reads as Unset.
        /// </summary>
        Unset,
        Value1,
        Value2,
        Value3,
        Value4,
        Value5,
        Value6,
        Value7,
        Value8
    }

    internal enum ChannelKind : byte
    {
        Value0,
        Value1,
        Value2,
        Value3,
        Value4,
        Value5
    }

    internal enum ScopeKind : byte
    {
        Value0,
        Value1,
        Value2,
        Value3
    }

    internal enum LevelKind
    {
        Value0,
        Value1,
        Value2
    }

    internal enum FormKind : byte
    {
        Value0,
        /// <summary>
        /// Dormant sits second, so its value is 1.
        /// </summary>
        Dormant,
        Value2
    }

    /// <summary>
    /// Value0 (unassigned) is 0, the default for a field that was never set.
    /// </summary>
    internal enum LayerKind : byte
    {
        Value0,
        Value1,
        Value2
    }

    internal enum StageKind
    {
        Value0,
        Value1,
        Value2
    }
}
