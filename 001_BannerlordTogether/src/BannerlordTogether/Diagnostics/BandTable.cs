/*
 * Groups squared distances into six weighted bands and turns a band into a cost. CreateBands
 * builds the bands in ascending threshold order. FindBandIndex relies on that order to return the
 * first band the distance falls below, and GetBandCost scales that band's weight. IsStaleSequence
 * is a separate check on sequence numbers.
 */
using System;

namespace BannerlordTogether.Diagnostics
{
    internal static class BandTable
    {
        public const float NearRange = 30f;
        public const float MidRange = 100f;
        public const float FarRange = 200f;
        public const float FarthestRange = 350f;
        public const double ShortWeight = 0.2;
        public const double MediumWeight = 0.5;
        public const double LongWeight = 2.0;
        public const double HeavyWeight = 5.0;
        public const double ExtendedWeight = 10.0;
        public const double MaxWeight = 30.0;
        public const double BaseCost = 5.0;
        public const double MinimumCost = 5.0;

        public static DistanceBand[] CreateBands(
            float captiveActiveBandUpperExclusive)
        {
            // The captive band's upper limit is raised to at least 351 so it stays above
            // FarthestRange; a smaller argument such as 100 would otherwise break the ascending
            // order the lookup depends on.
            float captiveBandUpper = Math.Max(
                captiveActiveBandUpperExclusive,
                FarthestRange + 1f);
            return new[]
            {
                new DistanceBand(
                    NearRange,
                    ShortWeight),
                new DistanceBand(
                    MidRange,
                    MediumWeight),
                new DistanceBand(
                    FarRange,
                    LongWeight),
                new DistanceBand(
                    FarthestRange,
                    HeavyWeight),
                new DistanceBand(
                    captiveBandUpper,
                    ExtendedWeight),
                new DistanceBand(
                    float.MaxValue,
                    MaxWeight)
            };
        }

        public static int FindBandIndex(float distanceSquared, DistanceBand[] bands)
        {
            // The last band is never tested and acts as the catch-all. Example: a distance of 50
            // gives 2500, which is not below 900 but is below 10000, so the result is index 1.
            for (int i = 0; i < bands.Length - 1; i++)
            {
                if (distanceSquared < bands[i].ThresholdSquared)
                    return i;
            }

            return bands.Length - 1;
        }

        public static double GetBandCost(
            DistanceBand[] bands,
            int bandIndex)
        {
            // Example: a short band gives 0.2 * 5 = 1, raised to 5; a medium band gives 2.5, also
            // raised to 5; a long band gives 10.
            return Math.Max(
                bands[bandIndex].Weight * BaseCost,
                MinimumCost);
        }

        /// <summary>
        /// True when the incoming sequence is not newer than the last applied one, so its batch is
        /// stale and dropped. An incoming 0 is never stale. When the last applied sequence is
        /// 2^31-1 or more ahead, the counter is taken to have wrapped and the incoming one is newer.
        /// </summary>
        public static bool IsStaleSequence(uint incoming, uint lastApplied)
        {
            if (incoming == 0)
                return false;
            if (incoming > lastApplied)
                return false;
            // Unsigned subtraction: incoming 10 against 12 gives 2, so it is stale; incoming 5
            // against 4000000000 gives 3999999995, so it is not.
            return (lastApplied - incoming) < 0x7FFFFFFFu;
        }
    }
}
