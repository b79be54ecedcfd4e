/*
 * Counts hourly wind values either against one speed range, giving a count and a percentage, or
 * through a caller's classifier, giving per-category counts. Both methods walk the data the same
 * way: with no hour list they scan the whole series, otherwise they map each 1-based hour to an
 * array index and skip indices outside the series. NaN values are skipped before anything is
 * counted, so they never enter HoursEvaluated, the band test or the classifier. Each result is
 * returned as a small record carrying the counts and, for bands, the limits applied.
 */
namespace MetaFOAM;

/// <summary>
/// One pedestrian comfort band as a labelled wind-speed range.
/// </summary>
/// <param name="Label">Human-readable name.</param>
/// <param name="Low">Inclusive lower bound (m/s).</param>
/// <param name="High">Exclusive upper bound (m/s).</param>
public readonly record struct ComfortBand(string Label, double Low, double High);

/// <summary>
/// Result of binning hourly wind data against a
/// <see cref="ComfortBand"/>.
/// </summary>
/// <param name="Label">Band label.</param>
/// <param name="Low">Lower bound applied.</param>
/// <param name="High">Upper bound applied.</param>
/// <param name="HoursEvaluated">Count of valid (non-NaN) hours checked.</param>
/// <param name="HoursInBand">Count of hours falling in [Low, High).</param>
/// <param name="PercentInBand">(HoursInBand / HoursEvaluated) × 100.</param>
public readonly record struct BandResult(
    string Label, double Low, double High,
    int HoursEvaluated, int HoursInBand, double PercentInBand);

/// <summary>
/// Result of binning hourly records against a classifier:
/// each hour is assigned an integer category via the classifier, and
/// category counts are returned.
/// </summary>
/// <param name="HoursByCategory">
/// Category id → number of analyzed hours that fell into that category.
/// Categories missing from this dictionary were not observed.
/// </param>
/// <param name="HoursEvaluated">Count of valid hours inspected.</param>
public readonly record struct ClassifierBinResult(
    IReadOnlyDictionary<int, int> HoursByCategory,
    int HoursEvaluated);

/// <summary>
/// Bins hourly wind data using two complementary techniques:
/// <list type="bullet">
///   <item>Band-based — for one numeric range (band returns a percentage).</item>
///   <item>Classifier-based — for N-way classification (each hour gets an integer).</item>
/// </list>
/// Both support a sub-range of the series by passing a list of 1-based hour indices.
/// </summary>
public static class ComfortBinning
{
    /// <summary>
    /// Bin an hourly series against a single comfort band. For each hour
    /// inside <paramref name="hoursOfYear"/>, the value is checked against
    /// <c>[band.Low, band.High)</c>; the count and percentage are returned.
    ///
    /// Pass <c>null</c> or an empty list for <paramref name="hoursOfYear"/> to bin the entire series.
    /// </summary>
    public static BandResult BinByPeriod(
        IReadOnlyList<double> hourlySeries,
        IReadOnlyList<int> hoursOfYear,
        ComfortBand band)
    {
        int evaluated = 0;
        int inBand = 0;

        // A null list and an empty list both mean the whole series; there is no way to request
        // zero hours.
        if (hoursOfYear == null || hoursOfYear.Count == 0)
        {
            // Full series — no range subsetting.
            for (int i = 0; i < hourlySeries.Count; i++)
            {
                var v = hourlySeries[i];
                if (double.IsNaN(v)) continue;
                evaluated++;
                // The lower bound is inclusive and the upper exclusive, so a value equal to High
                // is not counted, and a band with Low at or above High never matches.
                if (v >= band.Low && v < band.High) inBand++;
            }
        }
        else
        {
            for (int i = 0; i < hoursOfYear.Count; i++)
            {
                // Hour 1 maps to index 0; an hour of 0 or one beyond the series length is skipped
                // without error, and a repeated hour is counted each time it appears.
                int idx = hoursOfYear[i] - 1;           // 1-indexed hour → 0-indexed array
                if (idx < 0 || idx >= hourlySeries.Count) continue;
                var v = hourlySeries[idx];
                if (double.IsNaN(v)) continue;
                evaluated++;
                if (v >= band.Low && v < band.High) inBand++;
            }
        }

        // Example: series [1.0, NaN, 3.0, 5.0], hours {1, 2, 3, 9}, band [2, 4): hour 1 evaluates
        // 1.0 outside the band, hour 2 is NaN and skipped, hour 3 is in the band, hour 9 is out of
        // range, giving 1 of 2 hours, 50%; with nothing evaluated the percentage is 0 rather than
        // a division by zero.
        double pct = evaluated > 0 ? inBand / (double)evaluated * 100.0 : 0.0;
        return new BandResult(band.Label, band.Low, band.High, evaluated, inBand, pct);
    }

    /// <summary>
    /// Bin an hourly series against a classifier callback. The classifier
    /// returns an integer "category" for each hour; this method counts how
    /// many hours fell into each observed category.
    /// </summary>
    public static ClassifierBinResult CountByClassifier(
        IReadOnlyList<double> hourlySeries,
        IReadOnlyList<int> hoursOfYear,
        Func<double, int> classify)
    {
        // Filled only through the loops below, so keys are exactly the categories classify
        // actually returned.
        var counts = new Dictionary<int, int>();
        int evaluated = 0;

        if (hoursOfYear == null || hoursOfYear.Count == 0)
        {
            for (int i = 0; i < hourlySeries.Count; i++)
            {
                var v = hourlySeries[i];
                if (double.IsNaN(v)) continue;
                evaluated++;
                int cat = classify(v);
                // Increments an existing count or starts a new one at 1, so the counts across all
                // categories always sum to evaluated.
                counts[cat] = counts.TryGetValue(cat, out int n) ? n + 1 : 1;
            }
        }
        else
        {
            for (int i = 0; i < hoursOfYear.Count; i++)
            {
                int idx = hoursOfYear[i] - 1;
                if (idx < 0 || idx >= hourlySeries.Count) continue;
                var v = hourlySeries[idx];
                if (double.IsNaN(v)) continue;
                evaluated++;
                int cat = classify(v);
                counts[cat] = counts.TryGetValue(cat, out int n) ? n + 1 : 1;
            }
        }

        return new ClassifierBinResult(counts, evaluated);
    }
}
