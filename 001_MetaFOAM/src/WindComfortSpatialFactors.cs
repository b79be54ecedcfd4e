/*
 * Turns per-direction simulated speed and k arrays, indexed [direction][probe], into
 * probe-by-direction matrices. Speeds are divided by a common divisor and k values are clamped at
 * zero, with an optional second set for roof probes. Probes run in parallel, and each iteration
 * writes only its own row.
 */
#nullable enable

namespace MetaFOAM;

public static class WindComfortSpatialFactors
{
    public static void Fill(
        int numProbes,
        int numDirs,
        double[][] speed,
        double[][]? k,
        double[][]? roofSpeed,
        double[][]? roofK,
        double divisor,
        double[,] spatialFactors,
        double[,] kValues,
        double[,] spatialFactorsRoof,
        double[,] kValuesRoof)
    {
        if (spatialFactors == null) throw new ArgumentNullException(nameof(spatialFactors));
        if (speed == null) throw new ArgumentNullException(nameof(speed));

        // Roof output is filled only when both roof speeds and the roof matrix are given; roofK
        // and kValuesRoof are each checked separately further down.
        var doRoof = roofSpeed != null && spatialFactorsRoof != null;

        System.Threading.Tasks.Parallel.For(0, numProbes, p =>
        {
            for (var d = 0; d < numDirs; d++)
            {
                var spDir = speed[d];
                // A missing direction array, or one shorter than the probe count, leaves that
                // cell, its k value and its roof cells untouched.
                if (spDir == null || p >= spDir.Length) continue;

                spatialFactors[p, d] = spDir[p] / divisor;

                var kDir = k?[d];
                if (kDir != null && p < kDir.Length && kValues != null) kValues[p, d] = Math.Max(kDir[p], 0.0);

                if (doRoof)
                {
                    var spRoofDir = roofSpeed![d];
                    if (spRoofDir == null || p >= spRoofDir.Length) continue;

                    spatialFactorsRoof[p, d] = spRoofDir[p] / divisor;

                    var kRoofDir = roofK?[d];
                    if (kRoofDir != null && p < kRoofDir.Length && kValuesRoof != null)
                        kValuesRoof[p, d] = Math.Max(kRoofDir[p], 0.0);
                }
            }
        });
    }
}
