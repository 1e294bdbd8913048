/*
 * Pairs a squared distance threshold with a weight, so callers can compare squared distances;
 * float.MaxValue is kept unsquared.
 */
namespace BannerlordTogether.Diagnostics
{
    internal readonly struct DistanceBand
    {
        public readonly float ThresholdSquared;
        public readonly double Weight;

        public DistanceBand(
            float threshold,
            double weight)
        {
            ThresholdSquared = threshold < float.MaxValue ? threshold * threshold : float.MaxValue;
            Weight = weight;
        }
    }

}
