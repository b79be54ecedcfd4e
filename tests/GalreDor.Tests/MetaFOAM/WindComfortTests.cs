/*
 * Chains the wind-comfort pipeline end to end: CFD speeds to spatial factors, a station year to an
 * annual speed per probe, an analysis period to hour numbers, and then banding and classification.
 * The smaller tests pin the per-metric tables, the share comparison of a threshold row, and how
 * binning skips NaN values and hours outside the series.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class WindComfortTests
{
    [Fact]
    public void StationYearGivesComfortOfEachProbeOverAPeriod()
    {
        double[,] cfd = new double[2, 2], factors, kValues = new double[2, 2];
        WindComfortSpatialFactors.Fill(2, 2, [[2, 4], [1, 3]], null, null, null, 1, cfd, kValues, null!, null!);
        factors = WindSystem.ComputeSpatialFactors(cfd, [5, 5], 10, 0.1);
        // The station blows from 0° for the first 4344 hours (January to June, 181 days) and from
        // 180° for the rest of the year.
        var stationDirs = Enumerable.Range(0, 8760).Select(h => h < 4344 ? 0 : 180).ToArray();

        var field = new AnnualWindField(WindSystem.ComputeAnnualWindSpeed(factors, [0, 180], Enumerable.Repeat(5.0, 8760).ToArray(), stationDirs, 10, 0.1));
        var series = field.Speeds[1].Select(v => (double)v).ToArray();
        // July 1 hour 1 to December 31 hour 24 spans 184 days, or 4416 hours: exactly the 180°
        // hours. Hour numbers are 1-based, hence series[h - 1] below.
        var hours = AnalysisPeriod.GetEvalHoursFromLadybug(["(7,1,1)", "(12,31,24)"]);

        var band = ComfortBinning.BinByPeriod(series, hours, new ComfortBand("standing", 2.5, 3.5));
        // Every evaluated hour falls in the 2.5–3.5 band, so 4416 of 4416 hours give 100%. The
        // period classifies as B, while the whole year, which includes the 0° half, classifies as
        // C.
        Assert.Equal((4416, 4416, 100.0), (band.HoursEvaluated, band.HoursInBand, band.PercentInBand));
        Assert.Equal("1_July_0000", HoyFolderNaming.Format(hours[0]));
        Assert.Equal("B", WindComfort.Classify(WindComfortMetric.LawsonGeneral, hours.Select(h => series[h - 1]).ToList()).ClassLetter);
        Assert.Equal("C", WindComfort.Classify(WindComfortMetric.LawsonGeneral, series).ClassLetter);
    }

    /// <summary>
    /// The first windy hours carry the given speed, and the remaining hours are calm.
    /// </summary>
    private static double[] Series(int hours, int windy, double speed) =>
        Enumerable.Range(0, hours).Select(h => h < windy ? speed : 0.0).ToArray();

    [Theory]
    [InlineData(WindComfortMetric.LawsonGeneral, 0, "A")]
    [InlineData(WindComfortMetric.LawsonGeneral, 6, "D")]
    [InlineData(WindComfortMetric.LawsonGeneral, 8, "E")]
    [InlineData(WindComfortMetric.LawsonLDDC, 8, "D")]
    [InlineData(WindComfortMetric.Lawson2001, 8, "C")]
    public void TenPercentWindyHoursAreClassedPerTable(WindComfortMetric metric, double speed, string expected)
    {
        Assert.Equal(expected, WindComfort.Classify(metric, Series(1000, 100, speed)).ClassLetter);
    }

    [Theory]
    [InlineData(16, "S15")]
    [InlineData(21, "S20")]
    public void Lawson2001TellsTheTwoUnsafeClassesApart(double speed, string expected)
    {
        Assert.Equal(expected, WindComfort.Classify(WindComfortMetric.Lawson2001, Series(10000, 10, speed)).ClassLetter);
    }

    [Fact]
    public void NaNHoursNeverExceedAThreshold()
    {
        // A series of only NaN hours classes as A, because NaN never exceeds a threshold.
        Assert.Equal("A", WindComfort.Classify(WindComfortMetric.Davenport, Series(10, 10, double.NaN)).ClassLetter);
    }

    [Fact]
    public void UnknownMetricUsesTheSafetyTable()
    {
        // An undefined metric value returns the same table instance as NEN8100Safety.
        Assert.Same(WindComfort.Thresholds(WindComfortMetric.NEN8100Safety), WindComfort.Thresholds((WindComfortMetric)99));
    }

    [Theory]
    [InlineData(ComfortOperator.Greater, false)]
    [InlineData(ComfortOperator.GreaterOrEqual, true)]
    [InlineData(ComfortOperator.Smaller, false)]
    public void RowComparesHoursAboveSpeedWithItsShare(ComfortOperator op, bool expected)
    {
        var row = new WindComfortThreshold(1, 5, 0.02, "x", "X", op);

        // 20 of 1000 hours at 6 give a share of exactly 0.02, so only GreaterOrEqual holds.
        Assert.Equal(expected, WindComfort.Satisfies(Series(1000, 20, 6), row));
    }

    [Fact]
    public void BandCountsOnlyValidHoursInsideTheSeries()
    {
        double[] series = [1.0, double.NaN, 3.0, 5.0];
        var band = new ComfortBand("b", 2, 4);

        // Hours 1 and 3 are evaluated (1.0 out of band, 3.0 in band). Hour 2 is NaN and hour 9
        // lies past the end, so both are skipped, giving 1 of 2 hours, or 50%. An empty hour list
        // means the whole series, with 3 valid values.
        var some = ComfortBinning.BinByPeriod(series, [1, 2, 3, 9], band);
        var all = ComfortBinning.BinByPeriod(series, [], band);

        Assert.Equal((2, 1, 50.0), (some.HoursEvaluated, some.HoursInBand, some.PercentInBand));
        Assert.Equal((3, 1), (all.HoursEvaluated, all.HoursInBand));
    }

    [Fact]
    public void ClassifierCountsEachListedHour()
    {
        double[] series = [1.0, double.NaN, 3.0, 5.0];

        // The classifier maps 1, 3 and 5 to categories 0, 1 and 2, and NaN is skipped. A null list
        // counts every value once. In the list, hour 4 is counted twice, hour 0 is out of range
        // and hour 2 is NaN, which leaves two hours, both in category 2.
        var all = ComfortBinning.CountByClassifier(series, null!, v => (int)v / 2);
        var some = ComfortBinning.CountByClassifier(series, [4, 4, 0, 2], v => (int)v / 2);

        Assert.Equal(new Dictionary<int, int> { [0] = 1, [1] = 1, [2] = 1 }, all.HoursByCategory);
        Assert.Equal((2, 2), (some.HoursByCategory[2], some.HoursEvaluated));
    }
}
