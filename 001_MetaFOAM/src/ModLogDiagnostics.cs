namespace MetaFOAM;

/// <summary>
/// Scans <see cref="UserModOutput.ModLogs"/> for modifications that did not reach the case.
/// Each failure line names the target file, so callers filter by the file they care about
/// before showing a warning.
/// </summary>
public static class ModLogDiagnostics
{
    private const string NotFoundMarker = "was not found";
    private const string FailedMarker = "FAILED MODIFICATION";

    /// <summary>
    /// Distinct failure lines in <paramref name="modLogs"/> that contain
    /// <paramref name="fileNameFilter"/> (case-insensitive); null/empty filter = every failure.
    /// </summary>
    public static IReadOnlyList<string> FailedModifications(string modLogs, string fileNameFilter = null)
    {
        if (string.IsNullOrEmpty(modLogs))
        {
            return Array.Empty<string>();
        }

        List<string> found = new List<string>();
        foreach (string rawLine in modLogs.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (!line.Contains(FailedMarker, StringComparison.Ordinal) && !line.Contains(NotFoundMarker, StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(fileNameFilter)
                && !line.Contains(fileNameFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!found.Contains(line))
            {
                found.Add(line);
            }
        }

        return found;
    }

    /// <summary>
    /// User-facing warning text summarizing the failures above (null when there are none).
    /// <paramref name="what"/> names what the caller was trying to configure, e.g.
    /// "Simulation control (time step / run time)".
    /// </summary>
    public static string BuildWarning(string modLogs, string what, string fileNameFilter, int maxListed = 5)
    {
        IReadOnlyList<string> failures = FailedModifications(modLogs, fileNameFilter);
        if (failures.Count == 0)
        {
            return null;
        }

        string listed = string.Join("; ", failures.Take(maxListed));
        string more = failures.Count > maxListed ? $" (+{failures.Count - maxListed} more)" : string.Empty;
        return $"{what}: {failures.Count} entr{(failures.Count == 1 ? "y" : "ies")} did not reach the case and " +
               $"were dropped, so those inputs have no effect on the written case. {listed}{more}";
    }
}
