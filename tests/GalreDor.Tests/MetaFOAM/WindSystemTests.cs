/*
 * Tests for the wind-speed math in WindSystem and WindComfortSpatialFactors. They cover height
 * scaling, hourly direction weights, annual series building and spatial factors, checked against
 * hand-worked numbers.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class WindSystemTests
{
    /// <summary>
    /// The direction indices 0 to 3 used in the assertions refer to these entries.
    /// </summary>
    private static readonly int[] Dirs = [0, 90, 180, 270];

    [Fact]
    public void LogLawCarriesStationSpeedToProbeHeight()
    {
        Assert.Equal(6.380, WindSystem.ScaleABL(10, 10, 0.1, 1.8), 3);
    }

    [Fact]
    public void WeatherDirectionIsBlendedAcrossNorth()
    {
        // Both 350 and -10 fall between 270 (index 3) and 0 (index 0); 0 gets 80/90 ≈ 0.889 and
        // 270 gets 10/90 ≈ 0.111.
        var (low, high, lowWt, highWt) = WindSystem.ComputeHourlyWeights([350, -10], Dirs, true);

        Assert.Equal([3, 3], low);
        Assert.Equal([0, 0], high);
        Assert.Equal(0.111, lowWt[1], 3);
        Assert.Equal(0.889, highWt[1], 3);
    }

    [Fact]
    public void NearestModeBreaksATieTowardsTheLowerDirection()
    {
        var (low, high, lowWt, highWt) = WindSystem.ComputeHourlyWeights([45], Dirs, false);

        Assert.Equal((0, 0, 1.0, 0.0), (low[0], high[0], lowWt[0], highWt[0]));
    }

    /// <summary>
    /// Factor 5 at 90 times speed 10 gives 50; at 89 the result is 5·89/90 + 1·1/90 ≈ 4.956, giving
    /// 49.56.
    /// </summary>
    [Theory]
    [InlineData(90, 50.0)]
    [InlineData(89, 49.56)]
    public void InterpolationTakesASimulatedDirectionAsIs(int weatherDir, double expected)
    {
        var speed = WindSystem.ComputeAnnualWindSpeed(new double[,] { { 1, 5, 1, 1 } }, Dirs, [10], [weatherDir], 10, 0.1, 10);

        Assert.Equal(expected, speed[0][0], 2);
    }

    [Fact]
    public void SeriesIsCutAtOneYear()
    {
        var speed = WindSystem.ComputeAnnualWindSpeed(new double[,] { { 1 } }, [0], new double[8761], new int[8761], 10, 0.1);

        Assert.Equal(8760, speed[0].Length);
    }

    [Fact]
    public void ZeroInflowSpeedIsFloored()
    {
        // The expected 8e10 equals 8 divided by a floor of 1e-10.
        Assert.Equal(8e10, WindSystem.ComputeSpatialFactors(new double[,] { { 8 } }, [0], 10, 0.1, 10)[0, 0], 1);
    }

    [Fact]
    public void NoSimulatedDirectionThrows()
    {
        Assert.Throws<IndexOutOfRangeException>(() => WindSystem.ComputeHourlyWeights([10], [], true));
    }

    [Fact]
    public void FillSkipsMissingDirectionsAndClampsK()
    {
        double[,] sf = { { 0, -7 }, { 0, -7 } }, kv = new double[2, 2], roof = new double[2, 2];

        WindComfortSpatialFactors.Fill(2, 2, [[2, 4], null!], [[-1, 0.5], [1, 1]], [[6, 8], [1, 1]], null,
            2, sf, kv, roof, null!);

        // Column 1 keeps -7 because the second direction's entry is null; column 0 holds the
        // inputs halved.
        Assert.Equal(new double[,] { { 1, -7 }, { 2, -7 } }, sf);
        // The input -1 becomes 0 and 0.5 passes through.
        Assert.Equal(new double[,] { { 0, 0 }, { 0.5, 0 } }, kv);
        Assert.Equal(new double[,] { { 3, 0 }, { 4, 0 } }, roof);
    }
}
