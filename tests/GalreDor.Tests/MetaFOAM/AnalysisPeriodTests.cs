/*
 * Tests how Ladybug-style analysis periods, given as month, day and hour triples, become
 * hour-of-year lists. It also checks which malformed periods are refused and how an hour of the
 * year is named as a folder.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class AnalysisPeriodTests
{
    [Theory]
    [InlineData("(1,1,1)", "(12,31,24)", 8760, 1)]
    [InlineData("(1,15,1)", "(3,10,24)", 1320, 337)]
    [InlineData("(12,1,1)", "(2,28,24)", 2160, 1)]
    [InlineData("1,1,9", "1,2,17", 18, 9)]
    public void PeriodTakesItsHoursOnEveryDayOfItsDateRange(string start, string end, int count, int first)
    {
        // (1,15,1) to (3,10,24) covers 17 + 28 + 10 = 55 days of 24 hours, 1320 in all, starting
        // at hour 14 x 24 + 1 = 337. A period that wraps from December to February starts at hour
        // 1. For 1,1,9 to 1,2,17, only hours 9 to 17 are taken on each of two days, giving 18.
        var hours = AnalysisPeriod.GetEvalHoursFromLadybug([start, end]);

        Assert.Equal((count, first), (hours.Count, hours[0]));
    }

    [Theory]
    [InlineData("(1,1)", "Invalid analysis period entry")]
    [InlineData(null, "needs a start and an end")]
    public void MalformedPeriodIsRefused(string? start, string message)
    {
        // null stands for a period that has only a start.
        string[] period = start == null ? ["(1,1,1)"] : [start, "(12,31,24)"];

        Assert.Contains(message, Assert.Throws<ArgumentException>(() => AnalysisPeriod.GetEvalHoursFromLadybug(period)).Message);
    }

    [Fact]
    public void HourFolderIsNamedAfterItsDateAndTime()
    {
        // Hour 8760 is named 23:00 on 31 December, and hour 0 is out of range.
        Assert.Equal("31_December_2300", HoyFolderNaming.Format(8760));
        Assert.Throws<ArgumentOutOfRangeException>(() => HoyFolderNaming.Format(0));
    }
}
