/*
 * Turns a list of fields and 3D points into an OpenFOAM probes function object, either as a
 * Foamonary wrapped under a top-level entry named after the probe, or as hand-formatted text with
 * the same keys. Write and WriteDict store the dictionary at system/<probeName>.
 * FindProbeDictNames later finds such files by requiring both a top-level block named like the
 * file and a type probes entry, so the file name and the entry name must stay equal.
 * PostProcessCommand builds a shell line that re-runs one stored function through postProcess,
 * quoting names and checking the time selector.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MetaFOAM;

/// <summary>
/// The monitoring locations of a case as an OpenFOAM <c>probes</c> function object
/// (<c>probeLocations</c>), built as a Foamonary or as inline text, plus the command that
/// evaluates it with <c>postProcess</c>.
/// </summary>
public static class ProbeFunctionObject
{
    /// <summary>Name of the <c>foamPostProcess</c> utility.</summary>
    public const string FoamPostProcess = "foamPostProcess";

    /// <summary>
    /// A <c>probes</c> function-object dictionary with a single top-level entry <paramref name="probeName"/>,
    /// to be evaluated on demand by <c>postProcess -func &lt;name&gt;</c>.
    /// </summary>
    public static Foamonary BuildDict(string probeName, IReadOnlyList<string> fields, IReadOnlyList<double[]> points, InterpolationScheme scheme)
    {
        // Fields and coordinates go in as preformatted strings, so the Foamonary only holds text.
        // The same keys appear in BuildInlineFunctionText, and both builders must change together.
        var inner = new Foamonary();
        inner.AddValue("type", "probes");
        inner.AddValue("libs", "(\"libsampling.so\")");
        inner.AddValue("writeControl", "writeTime");
        inner.AddValue("interpolationScheme", scheme.ToString());
        // Fields are space-joined inside parentheses, e.g. U and p give "( U p )"; an empty list
        // gives "(  )".
        inner.AddValue("fields", "( " + string.Join(" ", fields) + " )");

        var locations = new Foamist();
        // Each point must have at least three elements: index 2 is read and extra elements are
        // ignored. Invariant culture keeps a period as the decimal separator, so {1.5, 0, 2}
        // becomes "(1.5 0 2)" under any machine locale.
        foreach (var p in points)
            locations.AddValue($"({p[0].ToString(CultureInfo.InvariantCulture)} {p[1].ToString(CultureInfo.InvariantCulture)} {p[2].ToString(CultureInfo.InvariantCulture)})");
        inner.AddFoamist("probeLocations", locations);

        // The outer entry named probeName is what postProcess -func <name> and FindProbeDictNames
        // look for.
        var outer = new Foamonary();
        outer.AddFoamanary(probeName, inner);
        return outer;
    }

    /// <summary>
    /// Probe-function dictionaries in <c>&lt;caseDir&gt;/system/</c>: files with a top-level entry named
    /// like the file and containing <c>type probes;</c>.
    /// </summary>
    public static IReadOnlyList<string> FindProbeDictNames(string caseDir)
    {
        var systemDir = Path.Combine(caseDir, "system");
        // A case without a system folder gives an empty list rather than an exception.
        if (!Directory.Exists(systemDir)) return Array.Empty<string>();
        var found = new List<string>();
        foreach (var file in Directory.EnumerateFiles(systemDir))
        {
            var dictName = Path.GetFileName(file);
            try
            {
                var text = File.ReadAllText(file);
                // The file name must open a brace block at the very start of the text or at the
                // start of a line; Regex.Escape keeps dots and other symbols in the name literal.
                // Example: a file probes1 whose text begins "probes1 {" and contains "type
                // probes;" passes both tests.
                var hasNamedTopBlock = Regex.IsMatch(text, @"(^|\n)\s*" + Regex.Escape(dictName) + @"\s*\{");
                var isType = Regex.IsMatch(text, @"\btype\s+probes\s*;");
                if (hasNamedTopBlock && isType) found.Add(dictName);
            }
            catch
            {
                // Unreadable / not a dictionary — skip
            }
        }

        // An ordinal, case-insensitive sort gives an order that does not depend on enumeration
        // order or locale.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>Writes the dictionary to <c>&lt;caseDir&gt;/system/&lt;probeName&gt;</c>.</summary>
    public static void WriteDict(string caseDir, string probeName, Foamonary dict)
    {
        // The file name equals the top-level entry name, which is the condition FindProbeDictNames
        // checks.
        new DictionaryContainer(new Address(TopFolder.system, probeName), dict).Write(caseDir);
    }

    /// <inheritdoc cref="WriteDict(string, string, Foamonary)"/>
    public static void Write(string caseDir, string probeName, IReadOnlyList<string> fields, IReadOnlyList<double[]> points, InterpolationScheme scheme)
    {
        WriteDict(caseDir, probeName, BuildDict(probeName, fields, points, scheme));
    }

    /// <summary>The probe function object as a standalone block: <c>&lt;name&gt; { ... }</c>.</summary>
    public static string BuildInlineFunctionText(string probeName, IReadOnlyList<string> fields, IReadOnlyList<double[]> points, InterpolationScheme scheme)
    {
        var sb = new StringBuilder();
        // Unlike BuildDict, this has no outer wrapper, and the text ends at the closing brace with
        // no trailing newline, forming one member block.
        sb.Append(probeName).Append('\n').Append("{\n");
        sb.Append("    type            probes;\n");
        sb.Append("    libs            (\"libsampling.so\");\n");
        sb.Append("    writeControl    writeTime;\n");
        // The enum's name is written as the scheme keyword, matching scheme.ToString() in
        // BuildDict.
        sb.Append("    interpolationScheme ").Append(scheme).Append(";\n");
        sb.Append("    fields          ( ").Append(string.Join(" ", fields)).Append(" );\n");
        sb.Append("    probeLocations\n    (\n");
        foreach (var p in points)
            sb.Append("        (")
                .Append(p[0].ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(p[1].ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(p[2].ToString(CultureInfo.InvariantCulture)).Append(")\n");
        sb.Append("    );\n}");
        return sb.ToString();
    }

    /// <summary>
    /// Serial command recomputing one probe function object:
    /// <c>postProcess [-region &lt;region&gt;] -func &lt;name&gt; &lt;time&gt; 2>&amp;1 | tee -a "postProcess.log"</c>.
    /// <paramref name="time"/> is empty or <c>latestTime</c> (latest time), <c>all</c> (every time) or a number.
    /// </summary>
    public static string PostProcessCommand(string probeName, string region, string executable = "postProcess", string? time = null)
    {
        // Each optional piece ends in a space, so an empty piece leaves no double gap. Example:
        // probe p1, no region and a null time give: postProcess -func 'p1' -latestTime 2>&1 | tee
        // -a "postProcess.log". The executable is inserted unquoted.
        var regionArg = string.IsNullOrEmpty(region) ? "" : "-region " + ShellQuote(region) + " ";
        var timeArg = TimeArg(time);
        // 2>&1 sends errors into the pipe too, and tee -a appends, so repeated runs collect in one
        // postProcess.log.
        return $"{executable} {regionArg}-func {ShellQuote(probeName)} {timeArg}2>&1 | tee -a \"postProcess.log\"";
    }

    private static string TimeArg(string? time)
    {
        // Null, empty and latestTime in any case all map to -latestTime; all maps to no time
        // option at all.
        if (string.IsNullOrEmpty(time) || string.Equals(time, "latestTime", StringComparison.OrdinalIgnoreCase))
            return "-latestTime ";
        if (string.Equals(time, "all", StringComparison.OrdinalIgnoreCase))
            return "";
        // Numbers are trimmed and checked with invariant parsing, so " 0.5 " becomes -time "0.5"
        // and "1e3" is accepted. A comma decimal or free text throws before any command is built.
        var trimmed = time.Trim();
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            throw new ArgumentException("Invalid probe time '" + time + "': expected empty (latest), 'latestTime', 'all', or a number.", nameof(time));
        return "-time \"" + trimmed + "\" ";
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close the quote,
    /// add an escaped quote, reopen), e.g. o'k becomes 'o'\''k'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
