/*
 * Derives the hourly wind speed at each probe from weather-station records. ComputeSpatialFactors
 * divides simulated speeds by the inflow speed carried down to probe height. ComputeHourlyWeights
 * maps each hour's weather direction onto one or two simulated directions with weights.
 * ComputeAnnualWindSpeed scales each hourly station speed to probe height with ScaleABL and
 * multiplies it by the weighted factors. Directions are whole degrees compared around the circle,
 * so 350 and 10 are neighbours.
 */
#nullable enable

namespace MetaFOAM;

public static class WindSystem
{
    private const double VonKarmanConstant = 0.41;
    /// <summary>
    /// Caps the hours ComputeAnnualWindSpeed processes, so longer weather series are cut off.
    /// </summary>
    private const int HoursPerYear = 8760;

    /// <summary>
    /// Log-law profile: the friction velocity found at the reference height is carried to the
    /// target height, so the constant cancels and the result is refVelocity × ln((target+z0)/z0) /
    /// ln((ref+z0)/z0). For 10 m/s at 10 m with z0 0.1 and a target of 1.8 m, that is 10 × 2.944 /
    /// 4.615 ≈ 6.38 m/s. z0 must be positive.
    /// </summary>
    public static double ScaleABL(double refVelocity, double refHeight, double z0, double targetHeight)
    {
        var uFricRef = VonKarmanConstant * refVelocity / Math.Log((refHeight + z0) / z0);
        return uFricRef / VonKarmanConstant * Math.Log((targetHeight + z0) / z0);
    }

    /// <summary>
    /// Gives the shortest way around the circle: 350 and 10 differ by 340, which folds to 20.
    /// </summary>
    public static int AngularDistance(int dir1, int dir2)
    {
        var diff = Math.Abs(dir1 - dir2) % 360;
        return diff > 180 ? 360 - diff : diff;
    }

    /// <summary>
    /// Returns the index of the largest simulated direction strictly below weatherDir. When none is
    /// below, it wraps to the largest direction overall. Equal values keep
    /// the first index, and an empty array throws.
    /// </summary>
    public static int NextLowerIndex(int[] simulatedDirs, int weatherDir)
    {
        var maxVal = simulatedDirs[0];
        var maxIdx = 0;
        var bestVal = int.MinValue;
        var bestLowerIdx = -1;

        for (var i = 0; i < simulatedDirs.Length; i++)
        {
            var val = simulatedDirs[i];
            if (val > maxVal)
            {
                maxVal = val;
                maxIdx = i;
            }

            if (val < weatherDir && val > bestVal)
            {
                bestVal = val;
                bestLowerIdx = i;
            }
        }

        return bestLowerIdx == -1 ? maxIdx : bestLowerIdx;
    }

    /// <summary>
    /// Mirrors NextLowerIndex: it finds the smallest direction strictly above weatherDir and wraps
    /// to the smallest overall when none is above.
    /// </summary>
    public static int NextHigherIndex(int[] simulatedDirs, int weatherDir)
    {
        var minVal = simulatedDirs[0];
        var minIdx = 0;
        var bestVal = int.MaxValue;
        var bestHigherIdx = -1;

        for (var i = 0; i < simulatedDirs.Length; i++)
        {
            var val = simulatedDirs[i];
            if (val < minVal)
            {
                minVal = val;
                minIdx = i;
            }

            if (val > weatherDir && val < bestVal)
            {
                bestVal = val;
                bestHigherIdx = i;
            }
        }

        return bestHigherIdx == -1 ? minIdx : bestHigherIdx;
    }

    public static int ClosestIndex(int[] simulatedDirs, int weatherDir)
    {
        var exactIdx = Array.IndexOf(simulatedDirs, weatherDir);
        if (exactIdx >= 0) return exactIdx;

        // With no exact match, the nearer neighbour wins and a tie goes to the lower one, so 45
        // between 0 and 90 gives the index of 0.
        var lowerIdx = NextLowerIndex(simulatedDirs, weatherDir);
        var upperIdx = NextHigherIndex(simulatedDirs, weatherDir);
        return AngularDistance(weatherDir, simulatedDirs[lowerIdx]) <=
               AngularDistance(weatherDir, simulatedDirs[upperIdx])
            ? lowerIdx
            : upperIdx;
    }

    public static (int[] lowIdx, int[] highIdx, double[] lowWt, double[] highWt) ComputeHourlyWeights(
        int[] weatherDirs,
        int[] simulatedDirs,
        bool interpolate)
    {
        var hours = weatherDirs.Length;
        var lowArr = new int[hours];
        var highArr = new int[hours];
        var lowWtArr = new double[hours];
        var highWtArr = new double[hours];

        var dirToIndex = new int[360];
        var dirToLowIdx = new int[360];
        var dirToHighIdx = new int[360];
        var dirToLowWt = new double[360];
        var dirToHighWt = new double[360];
        var dirComputed = new bool[360];

        for (var h = 0; h < hours; h++)
        {
            // Normalizes to 0–359 so negative or over-360 inputs can index the caches. Results are
            // computed once per distinct degree and reused for every hour with that degree.
            var weatherDir = (weatherDirs[h] % 360 + 360) % 360;

            if (!dirComputed[weatherDir])
            {
                // Without interpolation, or for a simulated direction, the closest direction gets
                // full weight and the high index equals the low one, so the second term in
                // ComputeAnnualWindSpeed adds zero.
                if (!interpolate || Array.IndexOf(simulatedDirs, weatherDir) >= 0)
                {
                    var closestIdx = ClosestIndex(simulatedDirs, weatherDir);
                    dirToIndex[weatherDir] = closestIdx;
                    dirToLowIdx[weatherDir] = closestIdx;
                    dirToHighIdx[weatherDir] = closestIdx;
                    dirToLowWt[weatherDir] = 1.0;
                    dirToHighWt[weatherDir] = 0.0;
                }
                else
                {
                    var lowIdx = NextLowerIndex(simulatedDirs, weatherDir);
                    var upIdx = NextHigherIndex(simulatedDirs, weatherDir);
                    var simLow = simulatedDirs[lowIdx];
                    var simUp = simulatedDirs[upIdx];

                    dirToLowIdx[weatherDir] = lowIdx;
                    dirToHighIdx[weatherDir] = upIdx;

                    // Equal neighbours, as with a single simulated direction, would make total
                    // zero below, so the low side takes the full weight.
                    if (simLow == simUp)
                    {
                        dirToLowWt[weatherDir] = 1.0;
                        dirToHighWt[weatherDir] = 0.0;
                    }
                    else
                    {
                        // Each side's weight is the other side's share of the gap. Weather 350
                        // between simulated 270 and 0 gives distances 80 and 10, so the low weight
                        // is 1 − 80/90 ≈ 0.11 and the high weight is 1 − 10/90 ≈ 0.89; the pair
                        // always sums to 1.
                        double distLow = AngularDistance(weatherDir, simLow);
                        double distHigh = AngularDistance(weatherDir, simUp);
                        var total = distLow + distHigh;
                        dirToLowWt[weatherDir] = 1.0 - distLow / total;
                        dirToHighWt[weatherDir] = 1.0 - distHigh / total;
                    }
                }

                dirComputed[weatherDir] = true;
            }

            lowArr[h] = dirToLowIdx[weatherDir];
            highArr[h] = dirToHighIdx[weatherDir];
            lowWtArr[h] = dirToLowWt[weatherDir];
            highWtArr[h] = dirToHighWt[weatherDir];
        }

        return (lowArr, highArr, lowWtArr, highWtArr);
    }

    public static float[][] ComputeAnnualWindSpeed(
        double[,] spatialFactors,
        int[] simulatedDirs,
        double[] weatherWindSpeed,
        int[] weatherWindDir,
        double zRef,
        double z0,
        double probeHeight = 1.8,
        bool interpolate = true)
    {
        var numProbes = spatialFactors.GetLength(0);
        var hours = Math.Min(weatherWindSpeed.Length, HoursPerYear);

        var (lowIdx, highIdx, lowWt, highWt) =
            ComputeHourlyWeights(weatherWindDir, simulatedDirs, interpolate);

        // Each hour is scaled once here and then only read by all the probe tasks.
        var epwScaled = new double[hours];
        for (var h = 0; h < hours; h++)
            epwScaled[h] = ScaleABL(weatherWindSpeed[h], zRef, z0, probeHeight);

        var result = new float[numProbes][];
        Parallel.For(0, numProbes, p =>
        {
            var probe = new float[hours];
            for (var h = 0; h < hours; h++)
            {
                var spLow = spatialFactors[p, lowIdx[h]];
                var spHigh = spatialFactors[p, highIdx[h]];
                // Blends the two directional factors with the hour's weights and applies them to
                // the station speed at probe height; the result is stored as float.
                var effective = spLow * lowWt[h] + spHigh * highWt[h];
                probe[h] = (float)(epwScaled[h] * effective);
            }

            result[p] = probe;
        });

        return result;
    }

    public static double[,] ComputeSpatialFactors(
        double[,] cfdSpeeds,
        double[] uRefPerDir,
        double zRef,
        double z0,
        double probeHeight = 1.8)
    {
        var numProbes = cfdSpeeds.GetLength(0);
        var dirCount = cfdSpeeds.GetLength(1);

        // Uses the same log-law ratio as ScaleABL, so factor × scaled station speed gives back the
        // simulated speed when the station speed equals the inflow reference.
        var profileRatio = Math.Log((probeHeight + z0) / z0) / Math.Log((zRef + z0) / z0);
        var denom = new double[dirCount];
        for (var d = 0; d < dirCount; d++)
        {
            var refSpeedAtProbe = uRefPerDir[d] * profileRatio;
            // Floors the denominator at 1e-10, so a zero or negative reference speed yields very
            // large positive factors rather than a division by zero.
            denom[d] = refSpeedAtProbe < 1e-10 ? 1e-10 : refSpeedAtProbe;
        }

        var factors = new double[numProbes, dirCount];
        Parallel.For(0, numProbes, p =>
        {
            for (var d = 0; d < dirCount; d++) factors[p, d] = cfdSpeeds[p, d] / denom[d];
        });

        return factors;
    }
}
