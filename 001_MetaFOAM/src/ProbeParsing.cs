/*
 * Locates and reads probe output written under postProcessing, one file per time folder.
 * TryFindProbeFiles is the shared discovery step: it collects every time folder that contains the
 * field file and orders the paths by the folder's numeric time. TryFindProbeFile and
 * TryFindProbeFileAtTime each pick one path from that list. TryParseProbeFile turns one file into
 * parallel lists of time strings and per-probe sample arrays. TryParseAllProbeFiles concatenates
 * all files in time order, skipping rows whose time does not move forward. Values whose magnitude
 * exceeds 1e300 are stored as NaN.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MetaFOAM;

/// <summary>
/// Holds one parsed probe history, where TimeSteps[i] and Samples[i] describe the same output row;
/// the lists are kept as passed in, not copied.
/// </summary>
public sealed class ProbeFileData
{
    public ProbeFileData(List<string> timeSteps, List<List<double[]>> samples, bool isVector)
    {
        TimeSteps = timeSteps;
        Samples = samples;
        IsVector = isVector;
    }

    /// <summary>
    /// Times are kept as the exact strings from the file and are parsed to numbers only when rows
    /// are ordered.
    /// </summary>
    public List<string> TimeSteps { get; }

    /// <summary>
    /// Per time-step probe samples: one row per time step, each row a list of probe locations
    /// (one array per location; scalars have length 1, vectors length 3).
    /// </summary>
    public List<List<double[]>> Samples { get; }

    /// <summary>
    /// True when a row in the source contained a parenthesised vector.
    /// </summary>
    public bool IsVector { get; }
}

public static class ProbeParsing
{
    // OpenFOAM emits some sample values as a sentinel near 1e300; treat anything beyond
    // this magnitude as missing.
    private const double VGreatThreshold = 1e300;

    public static bool TryFindProbeFile(string caseDir, string probeName, string region, string field, out string filePath)
    {
        filePath = string.Empty;
        // The list is sorted oldest first, so its last entry is the newest time folder.
        if (!TryFindProbeFiles(caseDir, probeName, region, field, out var paths) || paths.Count == 0)
        {
            return false;
        }

        // Latest write time wins.
        filePath = paths[paths.Count - 1];
        return true;
    }

    /// <summary>
    /// Finds the probe file for <paramref name="field"/> written at <paramref name="time"/>.
    /// </summary>
    public static bool TryFindProbeFileAtTime(
        string caseDir,
        string probeName,
        string region,
        string field,
        string time,
        out string filePath)
    {
        filePath = string.Empty;
        // Matching is numeric, so '0.10' finds a folder named '0.1'; folder times are compared
        // within 1e-9, and the first, oldest match is returned.
        if (!double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out double target))
        {
            return false;
        }

        if (!TryFindProbeFiles(caseDir, probeName, region, field, out var paths))
        {
            return false;
        }

        foreach (string candidate in paths)
        {
            // The time is the name of the folder holding the file, e.g.
            // 'postProcessing/probes/100/U' gives '100'.
            string dir = Path.GetFileName(Path.GetDirectoryName(candidate) ?? string.Empty);
            if (double.TryParse(dir, NumberStyles.Float, CultureInfo.InvariantCulture, out double t)
                && Math.Abs(t - target) < 1e-9)
            {
                filePath = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Discovers every per-time-step file of a probe data file, oldest first (sorted by
    /// the write-time folder's numeric value). Without a region it searches
    ///   <c>postProcessing/&lt;probeName&gt;/&lt;time&gt;/&lt;field&gt;</c>;
    /// with a region it searches <c>postProcessing/&lt;probeName&gt;/&lt;region&gt;/</c> and
    /// <c>postProcessing/&lt;region&gt;/&lt;probeName&gt;/</c>.
    /// </summary>
    public static bool TryFindProbeFiles(
        string caseDir,
        string probeName,
        string region,
        string field,
        out IReadOnlyList<string> filePaths)
    {
        var sorted = new List<(double Time, string File)>();
        var roots = new List<string>();
        string unscoped = Path.Combine(caseDir, "postProcessing", probeName);
        if (!string.IsNullOrEmpty(region))
        {
            // Region layouts: postProcessing/<probeName>/<region>/<time>/<field> and
            // postProcessing/<region>/<probeName>/<time>/<field>.
            roots.Add(Path.Combine(unscoped, region));
            // When region equals probeName (ignoring case) these two roots are the same path, and
            // the Distinct below collapses them so files are not listed twice.
            roots.Add(Path.Combine(caseDir, "postProcessing", region, probeName));
        }
        else
        {
            roots.Add(unscoped);
        }

        foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (string dir in Directory.GetDirectories(root))
            {
                string candidate = Path.Combine(dir, field);
                if (File.Exists(candidate))
                {
                    // A folder name that is not a number sorts as time 0, ahead of every positive
                    // time.
                    double t = double.TryParse(Path.GetFileName(dir), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
                    sorted.Add((t, candidate));
                }
            }
        }

        sorted.Sort((a, b) => a.Time.CompareTo(b.Time));
        filePaths = sorted.Select(f => f.File).ToList();
        // filePaths is always set, and is an empty list when nothing was found.
        return filePaths.Count > 0;
    }

    public static bool TryParseProbeFile(string filePath, out ProbeFileData data)
    {
        // Even on failure the out value is an empty, non-null instance.
        data = new ProbeFileData(new List<string>(), new List<List<double[]>>(), false);
        if (!File.Exists(filePath))
        {
            return false;
        }

        bool isVector = false;
        foreach (string rawLine in File.ReadLines(filePath))
        {
            string line = rawLine.Trim();
            // Blank lines and '#' header lines, such as probe locations and column titles, are
            // skipped.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            // Splits at the first space only, so the time goes in split[0] and everything after it
            // is the values text. A line with no space throws FormatException rather than
            // producing a false return.
            string[] split = line.Split(new[] { ' ' }, 2);
            if (split.Length != 2)
            {
                throw new FormatException($"Probe line could not be parsed: '{line}'");
            }

            data.TimeSteps.Add(split[0].TrimEnd());
            string values = split[1].TrimStart();
            var sampleRow = new List<double[]>();
            // One '(' anywhere marks the row as vector data, and isVector then stays true for the
            // rest of the file.
            if (values.Contains('('))
            {
                isVector = true;
                ParseVectorRow(values, sampleRow);
            }
            else
            {
                ParseScalarRow(values, sampleRow);
            }

            data.Samples.Add(sampleRow);
        }

        // IsVector has no setter, so the object is rebuilt here, reusing the same two lists filled
        // above.
        data = new ProbeFileData(data.TimeSteps, data.Samples, isVector);
        // A file holding only comments or blank lines returns false.
        return data.TimeSteps.Count > 0;
    }

    /// <summary>
    /// Parses and concatenates every per-time-step probe file (see <see cref="TryFindProbeFiles"/>),
    /// so whole-log operations (overall min/max/mean) see the full history of regenerated
    /// cases. Rows are included only while the numeric time increases, which keeps a
    /// restarted run from double-counting earlier steps it re-wrote.
    /// </summary>
    public static bool TryParseAllProbeFiles(
        string caseDir,
        string probeName,
        string region,
        string field,
        out ProbeFileData data)
    {
        data = new ProbeFileData(new List<string>(), new List<List<double[]>>(), false);
        if (!TryFindProbeFiles(caseDir, probeName, region, field, out var files) || files.Count == 0)
        {
            return false;
        }

        var timeSteps = new List<string>();
        var samples = new List<List<double[]>>();
        bool isVector = false;
        // Starts below every number, so the first numeric row is always kept.
        double lastTime = double.NegativeInfinity;
        // Example: folder 0 holds times 1..100 and a restart folder 50 holds 51..150. The
        // restart's rows 51..100 are skipped because they are not above 100, so only 101..150 are
        // appended.
        foreach (string fileName in files)
        {
            if (!TryParseProbeFile(fileName, out var single))
            {
                // Files that are missing or hold no rows are skipped; a file with a malformed line
                // throws from TryParseProbeFile instead.
                continue;
            }

            // This flag is overwritten per file, so the result takes the flag of the last file
            // that parsed.
            isVector = single.IsVector;
            for (int i = 0; i < single.TimeSteps.Count; i++)
            {
                double t = double.TryParse(single.TimeSteps[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
                // A non-numeric time is appended without the ordering check and leaves lastTime
                // unchanged.
                if (!double.IsNaN(t))
                {
                    if (t <= lastTime)
                    {
                        continue;
                    }

                    lastTime = t;
                }

                timeSteps.Add(single.TimeSteps[i]);
                samples.Add(single.Samples[i]);
            }
        }

        data = new ProbeFileData(timeSteps, samples, isVector);
        return data.TimeSteps.Count > 0;
    }

    private static void ParseVectorRow(string values, List<double[]> sampleRow)
    {
        var remaining = values.AsSpan();
        while (true)
        {
            int first = remaining.IndexOf('(');
            if (first == -1)
            {
                break;
            }

            // Steps past '(' and searches for ')' only after it, so each pass consumes one '(...)'
            // group; '(1 2 3) (4 5 6)' adds two arrays.
            remaining = remaining.Slice(first + 1);
            int last = remaining.IndexOf(')');
            if (last == -1)
            {
                throw new FormatException("Vector parsing failed while reading probe values");
            }

            var sampleValues = remaining.Slice(0, last);
            remaining = remaining.Slice(last + 1);
            var parsed = new double[3];
            int index = 0;
            int pos = 0;
            // Stops after three components, so any further numbers inside the same parentheses are
            // ignored; fewer than three, including '()', throws below.
            while (pos < sampleValues.Length && index < 3)
            {
                while (pos < sampleValues.Length && char.IsWhiteSpace(sampleValues[pos]))
                {
                    pos++;
                }

                if (pos >= sampleValues.Length)
                {
                    break;
                }

                int start = pos;
                while (pos < sampleValues.Length && !char.IsWhiteSpace(sampleValues[pos]))
                {
                    pos++;
                }

                // A token that is not a valid number throws FormatException.
                double v = double.Parse(sampleValues.Slice(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                parsed[index++] = Math.Abs(v) > VGreatThreshold ? double.NaN : v;
            }

            if (index != 3)
            {
                throw new FormatException("Vector parsing failed while reading probe values");
            }

            sampleRow.Add(parsed);
        }
    }

    private static void ParseScalarRow(string values, List<double[]> sampleRow)
    {
        var buf = values.AsSpan();
        int pos = 0;
        while (pos < buf.Length)
        {
            while (pos < buf.Length && char.IsWhiteSpace(buf[pos]))
            {
                pos++;
            }

            if (pos >= buf.Length)
            {
                break;
            }

            int start = pos;
            while (pos < buf.Length && !char.IsWhiteSpace(buf[pos]))
            {
                pos++;
            }

            double v = double.Parse(buf.Slice(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            // Each whitespace-separated value is one probe location, stored as a one-element array
            // so scalar and vector rows share a shape: '1.5 2e300' gives [1.5] and [NaN].
            sampleRow.Add(new[] { Math.Abs(v) > VGreatThreshold ? double.NaN : v });
        }
    }
}
