/*
 * Rates an hourly wind series against one of several fixed threshold tables, where each row pairs
 * a speed limit, an allowed share of hours, a class letter and a comparison operator. Thresholds
 * picks the table for a metric; Classify walks its rows in order, calling Satisfies on each, and
 * keeps the first satisfied Smaller row and the last satisfied row with any other operator.
 * Satisfies counts hours strictly above the row's speed and compares that count with the share
 * times the full series length. Reordering a table's rows therefore changes which class is
 * returned.
 */
namespace MetaFOAM;

/// <summary>
/// Single row of a classifier threshold list.
/// </summary>
public readonly struct WindComfortThreshold
{
    /// <summary>
    /// Plain value holder: every field is set once here and no range checks are made on the speed,
    /// the share or the letter.
    /// </summary>
    public WindComfortThreshold(int cat, double uThreshold, double timeFraction, string activity, string classLetter, ComfortOperator op)
    {
        Cat = cat;
        UThreshold = uThreshold;
        TimeFraction = timeFraction;
        Activity = activity;
        ClassLetter = classLetter;
        Operator = op;
    }

    /// <summary>Category number of the row.</summary>
    public int Cat { get; }

    /// <summary>Wind threshold in m/s.</summary>
    public double UThreshold { get; }

    /// <summary>Fraction of analyzed hours against which the threshold count is compared.</summary>
    public double TimeFraction { get; }

    /// <summary>Human-readable activity label.</summary>
    public string Activity { get; }

    /// <summary>Comfort-class letter (A, B, C, D, E, S).</summary>
    public string ClassLetter { get; }

    /// <summary>Comparison operator (see <see cref="ComfortOperator"/>).</summary>
    public ComfortOperator Operator { get; }
}

/// <summary>
/// Wind comfort classifier — Lawson, Davenport, and NEN 8100 thresholds.
/// <para>
/// The classifier checks every row of the chosen threshold list against the
/// whole series. Among the satisfied rows, the last one whose operator is not
/// <see cref="ComfortOperator.Smaller"/> wins; otherwise the first satisfied
/// <see cref="ComfortOperator.Smaller"/> row wins; if no row matches, the last
/// row of the list is returned as the fallback class.
/// </para>
/// <para>
/// Use <see cref="Classify(WindComfortMetric, IReadOnlyList{double})"/> to
/// get one class for a series, or
/// <see cref="Satisfies(IReadOnlyList{double}, WindComfortThreshold)"/> to
/// test a single threshold row.
/// </para>
/// </summary>
public static class WindComfort
{
    /// <summary>
    /// Time-fraction percentages → fractions (0.025 etc.) used by the
    /// time-averaged thresholds.
    /// </summary>
    private static double Pct(double percent) => percent / 100.0;

    /// <summary>Lawson general classifier — 5 rows.</summary>
    private static readonly WindComfortThreshold[] LawsonGeneralTable =
    [
        new(1, 1.8, Pct(2.0), "Sitting Long",        "A", ComfortOperator.Smaller),
        new(2, 3.6, Pct(2.0), "Sitting Short",       "B", ComfortOperator.Smaller),
        new(3, 5.3, Pct(2.0), "Walking Leisurely",   "C", ComfortOperator.Smaller),
        new(4, 7.6, Pct(5.0), "Walking Fast",        "D", ComfortOperator.Smaller),
        new(5, 7.6, Pct(2.0), "Uncomfortable",       "E", ComfortOperator.GreaterOrEqual),
    ];

    /// <summary>Lawson LDDC criteria — 6 rows.</summary>
    private static readonly WindComfortThreshold[] LawsonLDDCTable =
    [
        new(1, 2.5, Pct(5.0), "Frequent sitting",  "A", ComfortOperator.Smaller),
        new(2, 4.0, Pct(5.0), "Occasional sitting","B", ComfortOperator.Smaller),
        new(3, 6.0, Pct(5.0), "Standing",          "C", ComfortOperator.Smaller),
        new(4, 8.0, Pct(5.0), "Walking",           "D", ComfortOperator.Smaller),
        new(5, 8.0, Pct(5.0), "Uncomfortable",     "E", ComfortOperator.Greater),
        new(6, 15.0, Pct(0.022), "Unsafe",         "S", ComfortOperator.Greater),
    ];

    /// <summary>Lawson 2001 — 7 rows.</summary>
    private static readonly WindComfortThreshold[] Lawson2001Table =
    [
        new(1,  4.0, Pct(5.0),   "Frequent sitting",  "A",   ComfortOperator.Smaller),
        new(2,  6.0, Pct(5.0),  "Occasional sitting","B",   ComfortOperator.Smaller),
        new(3,  8.0, Pct(5.0),  "Standing",           "C",   ComfortOperator.Smaller),
        new(4, 10.0, Pct(5.0),  "Walking",            "D",   ComfortOperator.Smaller),
        new(5, 10.0, Pct(5.0),  "Uncomfortable",      "E",   ComfortOperator.Greater),
        new(6, 15.0, Pct(0.023), "Unsafe",            "S15", ComfortOperator.Greater),
        new(7, 20.0, Pct(0.023), "Unsafe",            "S20", ComfortOperator.Greater),
    ];

    /// <summary>Davenport — 6 rows.</summary>
    private static readonly WindComfortThreshold[] DavenportTable =
    [
        new(1,  3.6, Pct(1.5),  "Sitting Long",       "A", ComfortOperator.Smaller),
        new(2,  5.3, Pct(1.5), "Sitting Short",      "B", ComfortOperator.Smaller),
        new(3,  7.6, Pct(1.5), "Walking Leisurely",  "C", ComfortOperator.Smaller),
        new(4,  9.8, Pct(1.5), "Walking Fast",       "D", ComfortOperator.Smaller),
        new(5,  9.8, Pct(1.5), "Uncomfortable",      "E", ComfortOperator.GreaterOrEqual),
        new(6, 15.1, Pct(0.01), "Dangerous",         "S", ComfortOperator.GreaterOrEqual),
    ];

    /// <summary>NEN 8100 welfare (comfort) — 5 rows.</summary>
    private static readonly WindComfortThreshold[] NEN8100ComfortTable =
    [
        new(1, 5.0, Pct(2.5),  "Sitting Long",       "A", ComfortOperator.Smaller),
        new(2, 5.0, Pct(5.0),  "Sitting Short",      "B", ComfortOperator.Smaller),
        new(3, 5.0, Pct(10.0), "Walking Leisurely",  "C", ComfortOperator.Smaller),
        new(4, 5.0, Pct(20.0), "Walking Fast",      "D", ComfortOperator.Smaller),
        new(5, 5.0, Pct(20.0), "Uncomfortable",      "E", ComfortOperator.Greater),
    ];

    /// <summary>NEN 8100 safety — 3 rows.</summary>
    private static readonly WindComfortThreshold[] NEN8100SafetyTable =
    [
        new(1, 15.0, Pct(0.05),  "No Risk",         "A", ComfortOperator.Smaller),
        new(2, 15.0, Pct(0.3),  "Limited Risk",     "B", ComfortOperator.Smaller),
        new(3, 15.0, Pct(0.3),  "Dangerous",        "C", ComfortOperator.Greater),
    ];

    /// <summary>Resolved threshold list for the supplied metric.</summary>
    public static IReadOnlyList<WindComfortThreshold> Thresholds(WindComfortMetric metric)
        => metric switch
        {
            WindComfortMetric.LawsonGeneral   => LawsonGeneralTable,
            WindComfortMetric.LawsonLDDC      => LawsonLDDCTable,
            WindComfortMetric.Lawson2001      => Lawson2001Table,
            WindComfortMetric.Davenport       => DavenportTable,
            WindComfortMetric.NEN8100Comfort  => NEN8100ComfortTable,
            WindComfortMetric.NEN8100Safety   => NEN8100SafetyTable,
            _                                 => NEN8100SafetyTable,
        };

    /// <summary>
    /// Classify an hourly wind series into a single comfort class per the
    /// chosen metric. Returns the last satisfied non-<see cref="ComfortOperator.Smaller"/>
    /// threshold, else the first satisfied <see cref="ComfortOperator.Smaller"/>
    /// threshold, else the last threshold of the list.
    /// </summary>
    public static WindComfortThreshold Classify(WindComfortMetric metric, IReadOnlyList<double> hourlySpeeds)
    {
        // Metrics outside the listed cases fall back to the NEN 8100 safety table, so an unknown
        // enum value still yields a class.
        var thresholds = Thresholds(metric);

        // Nullable so that "no row satisfied yet" stays distinct from a real row;
        // chosenGreaterOrEqual collects Greater rows as well as GreaterOrEqual rows.
        WindComfortThreshold? chosenSmaller = null;
        WindComfortThreshold? chosenGreaterOrEqual = null;

        foreach (var th in thresholds)
        {
            // Every row is tested against the full series even after a match, because a later
            // non-Smaller row can still override the result.
            if (!Satisfies(hourlySpeeds, th)) continue;

            if (th.Operator == ComfortOperator.Smaller)
            {
                // ??= keeps only the first satisfied Smaller row. Example, LawsonGeneral over 1000
                // hours with 30 hours above 1.8 and 10 above 3.6: row A allows fewer than 20 and
                // fails, row B passes and is kept, rows C and D also pass but are ignored, and
                // row E fails, so B is returned.
                chosenSmaller ??= th;
            }
            else
            {
                // Plain assignment lets each later satisfied row replace the earlier one; if
                // instead 60 of the 1000 hours exceed 7.6, row E (needs 20) passes and is
                // returned regardless of any Smaller match.
                chosenGreaterOrEqual = th;
            }
        }

        // Greater rules describe "uncomfortable/dangerous" classes — the
        // last match (most severe class) wins. Smaller rules describe
        // "comfortable" classes — the first match (most comfortable class) wins.
        return chosenGreaterOrEqual ?? chosenSmaller ?? thresholds[thresholds.Count - 1];
    }

    /// <summary>
    /// Apply a single threshold rule to an entire series. Counts the hours
    /// above <c>UThreshold</c> and compares the count with
    /// <c>TimeFraction</c> × hour count: <see cref="ComfortOperator.Greater"/>
    /// holds when the count exceeds it, <see cref="ComfortOperator.GreaterOrEqual"/>
    /// when it reaches it, and <see cref="ComfortOperator.Smaller"/> when it stays below it.
    /// </summary>
    public static bool Satisfies(IReadOnlyList<double> hourlySpeeds, WindComfortThreshold th)
    {
        // The total includes NaN hours, while NaN never exceeds a threshold, so NaN values dilute
        // the count against the share rather than being skipped as in ComfortBinning.
        int total = hourlySpeeds.Count;
        // required stays fractional: 8760 hours at a share of 0.00022 give about 1.93, so Greater
        // needs 2 hours above the speed and Smaller allows at most 1.
        double required = th.TimeFraction * total;

        int count = 0;
        switch (th.Operator)
        {
            // Returns as soon as the running count passes required, so the scan stops early once
            // the rule holds.
            case ComfortOperator.Greater:
                foreach (var u in hourlySpeeds)
                    if (u > th.UThreshold && ++count > required) return true;
                return false;

            case ComfortOperator.GreaterOrEqual:
                // Same scan, but reaching required is enough; with required 20.0 the 20th hour
                // above the speed returns true.
                foreach (var u in hourlySpeeds)
                    if (u > th.UThreshold && ++count >= required) return true;
                return false;

            // Smaller holds only while the count stays below required, so it returns false at the
            // first hour that reaches it.
            default: // Smaller
                foreach (var u in hourlySpeeds)
                    if (u > th.UThreshold && ++count >= required) return false;
                // On an empty series required is 0 and no operator is satisfied (the loops never
                // run and 0 < 0 is false), so Classify falls back to the table's last row.
                return count < required;
        }
    }
}
