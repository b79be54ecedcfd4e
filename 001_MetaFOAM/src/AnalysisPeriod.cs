namespace MetaFOAM;

/// <summary>
/// Converts a Ladybug analysis period into evaluation-hour indices.
/// </summary>
public static class AnalysisPeriod
{
    private static readonly int[] DaysInMonth = [31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];

    /// <summary>
    /// Evaluation-hour indices whose (month, day, hour) falls inside the analysis period.
    /// </summary>
    /// <param name="ladybugPeriod">Start/end entries of the form "(month,day,hour)". Only the first two entries are used.</param>
    public static List<int> GetEvalHoursFromLadybug(IReadOnlyList<string> ladybugPeriod)
    {
        if (ladybugPeriod is null || ladybugPeriod.Count < 2)
        {
            throw new ArgumentException("Analysis period needs a start and an end entry, e.g. (1,1,1) and (12,31,24).");
        }

        (int sm, int sd, int sh) = ParsePeriodEntry(ladybugPeriod[0]);
        (int em, int ed, int eh) = ParsePeriodEntry(ladybugPeriod[1]);

        // 0-based [start, end)
        int startMonth = sm - 1;
        int endMonth = Math.Min(em, 12);
        int startDay = sd - 1;
        int endDay = Math.Min(ed, 31);
        int startHour = sh - 1;
        int endHour = Math.Min(eh, 24);
        // Dates as month * 31 + day; a start after the end wraps over the new year.
        int startDate = startMonth * 31 + startDay, endDate = (endMonth - 1) * 31 + endDay;

        var hours = new List<int>();
        int hourIndex = 0;
        for (int month = 0; month < 12; month++)
        {
            for (int day = 0; day < DaysInMonth[month]; day++)
            {
                for (int hour = 0; hour < 24; hour++)
                {
                    hourIndex++;
                    int date = month * 31 + day;
                    if ((startDate < endDate ? date >= startDate && date < endDate : date >= startDate || date < endDate)
                        && hour >= startHour && hour < endHour)
                    {
                        hours.Add(hourIndex);
                    }
                }
            }
        }

        return hours;
    }

    private static (int Month, int Day, int Hour) ParsePeriodEntry(string entry)
    {
        // accepts "(month,day,hour)" or "month,day,hour"
        string trimmed = entry.Trim().TrimStart('(').TrimEnd(')');
        var parts = trimmed.Split(',');
        if (parts.Length != 3)
        {
            throw new ArgumentException($"Invalid analysis period entry '{entry}', expected (month,day,hour).");
        }

        return (int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }
}
