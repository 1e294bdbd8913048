/*
 * Maps a validation result to a TierKind outcome. It returns TierKind.Value0 unless the expected
 * record's Destination is QualityKind.Value1 and the participant is the defender; only then does
 * the failure state pick the tier.
 */
using Diagnostics;
namespace BannerlordTogether.Diagnostics;
internal static class OutcomeResolver
{
    internal static TierKind Resolve(in SiegeRecord expected, in SiegeStatus current, in SiegeParticipant validation)
    {
        if (expected.Destination() != QualityKind.Value1)
        {
            return TierKind.Value0;
        }

        if (!validation.IsDefender)
        {
            return TierKind.Value0;
        }

        switch (validation.State)
        {
            case SizeKind.Value15:
            case SizeKind.Value16:
                return TierKind.Value2;
            case SizeKind.Value6:
                return TierKind.Value0;
            // Example: state SizeKind.Value5 with expected Target PhaseKind.Value1 skips the first
            // branch and returns TierKind.Value1, while SizeKind.Value4 under the same target
            // returns TierKind.Value0; with Target PhaseKind.Value2 both give TierKind.Value3.
            case SizeKind.Value4:
            case SizeKind.Value5:
                if (expected.Target() == PhaseKind.Value2)
                {
                    return TierKind.Value3;
                }

                if (validation.State != SizeKind.Value5)
                {
                    return TierKind.Value0;
                }

                return TierKind.Value1;
            case SizeKind.Value1:
            case SizeKind.Value2:
            case SizeKind.Value3:
            case SizeKind.Value7:
            case SizeKind.Value8:
            case SizeKind.Value9:
            case SizeKind.Value10:
            case SizeKind.Value11:
            case SizeKind.Value13:
            case SizeKind.Value14:
            case SizeKind.Value17:
                return TierKind.Value1;
            // SizeKind.Value0 and SizeKind.Value12 are not listed, so they land here.
            default:
                return TierKind.Value0;
        }
    }
}
