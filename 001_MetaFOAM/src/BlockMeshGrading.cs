using System.Globalization;

namespace MetaFOAM;

/// <summary>
/// Helpers for writing blockMeshDict grading.
/// Refined axes are written as a piecewise grading of up to three segments:
/// a coarse-to-fine lead, a uniform refinement region and a fine-to-coarse tail.
/// </summary>
public static class BlockMeshGrading
{
    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Graded axis with extra grading regions over [f1, f2]; the edge node count is unchanged.
    /// </summary>
    /// <param name="f1">Fraction along the axis where grading starts (0..1).</param>
    /// <param name="f2">Fraction along the axis where grading ends; cells stay finest until this end fraction (0..1).</param>
    /// <param name="expansion">Expansion ratio.</param>
    public static string RefinementBiasedAxis(double f1, double f2, double expansion = 5.0)
    {
        var segments = RefinementSegments(f1, f2, expansion);

        var parts = new List<string>(segments.Count);
        foreach (var (fraction, cells, grading) in segments)
        {
            parts.Add($"({F(fraction)} {F(cells)} {F(grading)})");
        }

        return "( " + string.Join(" ", parts) + " )";
    }

    /// <summary>
    /// Segments of a refinement-biased axis as (fraction, cells, grading) triples.
    /// The cell counts sum to 1.0.
    /// </summary>
    public static List<(double Fraction, double Cells, double Grading)> RefinementSegments(double f1, double f2, double expansion = 5.0)
    {
        double ratio = Math.Max(1.0, expansion);
        f1 = Math.Clamp(f1, 0.0, 0.9);
        f2 = Math.Clamp(f2, f1, 1.0);
        if (f2 - f1 < 0.08)
        {
            // a near-zero refinement region would stack cells into a thin sub-slab;
            // keep a radius around the region instead
            double mid = Math.Clamp((f1 + f2) * 0.5, 0.08, 0.92);
            f1 = mid - 0.04;
            f2 = mid + 0.04;
        }
        double leadLen = f1;
        double tailLen = 1.0 - f2;
        bool hasLead = leadLen > 0.03;
        bool hasTail = tailLen > 0.03;

        double refineLen = f2 - f1 + (hasLead ? 0 : leadLen) + (hasTail ? 0 : tailLen);
        double nu  = (1.0 + ratio) * 0.5;
        double wLo = hasLead ? leadLen / refineLen / nu : 0.0;
        double wHi = hasTail ? tailLen / refineLen / nu : 0.0;

        double refineCells = 1.0 / (1.0 + wLo + wHi);
        double nLo = refineCells * wLo;
        double nHi = refineCells * wHi;

        var segments = new List<(double Fraction, double Cells, double Grading)>(3);
        if (hasLead)
        {
            // coarser -> finest approach into the refinement region
            segments.Add((leadLen, nLo, 1.0 / ratio));
        }
        // refinement region: uniform finest cells
        segments.Add((refineLen, refineCells, 1.0));
        if (hasTail)
        {
            // finest -> coarser out of the refinement region
            segments.Add((tailLen, nHi, ratio));
        }
        return segments;
    }

    /// <summary>
    /// Node fractions (0..1) along one axis of a refinement-biased
    /// graded block, i.e. where blockMesh places the vertices of its cells.
    /// </summary>
    /// <param name="f1">Fraction along the axis where grading starts (0..1).</param>
    /// <param name="f2">Fraction along the axis where grading ends (0..1).</param>
    /// <param name="expansion">Expansion ratio from the component settings.</param>
    /// <param name="totalCells">Cell count of this axis (e.g. 20 for X).</param>
    /// <returns>totalCells + 1 ascending node fractions starting at 0 and ending at 1.</returns>
    public static List<double> AxisNodeFractions(double f1, double f2, double expansion, int totalCells)
    {
        var fractions = new List<double> { 0.0 };
        if (totalCells < 1)
        {
            fractions.Add(1.0);
            return fractions;
        }

        var segments = RefinementSegments(f1, f2, expansion);

        double position = 0.0;
        int used = 0, seg = 0;
        foreach (var (fraction, cells, ratio) in segments)
        {
            // at least one cell a segment while cells remain; the last segment takes the rest
            int segCells = ++seg == segments.Count ? totalCells - used
                : Math.Min(totalCells - used, Math.Max(1, (int)Math.Round(cells * totalCells)));
            used += segCells;
            double delta = segCells == 1 || Math.Abs(ratio - 1.0) < 1e-9
                ? 1.0
                : Math.Pow(ratio, 1.0 / (segCells - 1));
            double first = Math.Abs(delta - 1.0) < 1e-9
                ? fraction / segCells
                : fraction * (1.0 - delta) / (1.0 - Math.Pow(delta, segCells));
            for (int k = 0; k < segCells; k++)
            {
                position += first;
                fractions.Add(Math.Min(1.0, position));
                first *= delta;
            }
        }

        fractions[^1] = 1.0;

        return fractions;
    }

    /// <summary>Single expansion ratio for an unrefined axis.</summary>
    public static string SingleRatioAxis(double expansion)
        => F(Math.Max(0.01, expansion));

    /// <summary>
    /// Number of cells along an axis from a cell-size hint: max(1, (int)(length / hint)),
    /// reduced while a grading larger than 1 would make the smallest cell smaller than the hint.
    /// </summary>
    /// <param name="length">Axis length in metres.</param>
    /// <param name="firstCell">Hint for the smallest cell size in metres.</param>
    /// <param name="grading">Expansion ratio (machine-direction value).</param>
    /// <returns>Cell count, at least 1.</returns>
    public static int GeometricDivisions(double length, double firstCell, double grading)
    {
        if (length <= 0 || firstCell <= 0)
        {
            return 1;
        }

        int divisions = Math.Max(1, (int)(length / firstCell));
        if (grading <= 1.000000001 || divisions <= 1)
        {
            return divisions;
        }

        // Shrink divisions until the smallest cell of a
        // grading^(1/(n-1)) distribution is at least firstCell.
        for (int n = divisions; n >= 2; n--)
        {
            double q = Math.Pow(grading, 1.0 / (n - 1));
            double smallest = length * (q - 1.0) / (Math.Pow(q, n) - 1.0);
            if (smallest >= firstCell)
            {
                return n;
            }
        }

        return 1;
    }

    /// <summary>
    /// Node fractions for an unrefined axis graded with a single expansion ratio.
    /// </summary>
    /// <param name="grading">Machine-direction expansion ratio.</param>
    /// <param name="totalCells">Cell count along the axis.</param>
    /// <returns>totalCells + 1 ascending node fractions starting at 0 and ending at 1.</returns>
    public static List<double> UniformAxisNodeFractions(double grading, int totalCells)
    {
        var fractions = new List<double> { 0.0 };
        int count = Math.Max(1, totalCells);

        double ratio = Math.Max(0.01, grading);
        double delta = count == 1 || Math.Abs(ratio - 1.0) < 1e-9
            ? 1.0
            : Math.Pow(ratio, 1.0 / (count - 1));
        double first = Math.Abs(delta - 1.0) < 1e-9
            ? 1.0 / count
            : (1.0 - delta) / (1.0 - Math.Pow(delta, count));

        double position = 0.0;
        for (int k = 0; k < count; k++)
        {
            position += first;
            fractions.Add(Math.Min(1.0, position));
            first *= delta;
        }

        fractions[^1] = 1.0;

        return fractions;
    }

    /// <summary>Full simpleGrading value with refinement-biased grading on all three axes.</summary>
    public static string BuildAdaptive(
        double f1x, double f2x,
        double f1y, double f2y,
        double f1z, double f2z,
        double expansionXY = 6.0,
        double expansionZ = 6.0)
    {
        var gx = RefinementBiasedAxis(f1x, f2x, expansionXY);
        var gy = RefinementBiasedAxis(f1y, f2y, expansionXY);
        var gz = RefinementBiasedAxis(f1z, f2z, expansionZ);
        return $"simpleGrading ({gx} {gy} {gz})";
    }

    /// <summary>Full simpleGrading value without refinement regions.</summary>
    public static string BuildUniform(double xGrading, double yGrading, double zGrading)
        => $"simpleGrading ({F(xGrading)} {F(yGrading)} {F(zGrading)})";

    /// <summary>
    /// Clamped 0..1 fraction of <paramref name="value"/> along [<paramref name="min"/>, <paramref name="max"/>].
    /// Returns 0.5 for a degenerate axis.
    /// </summary>
    public static double Fraction(double value, double min, double max)
    {
        double span = max - min;
        if (Math.Abs(span) < 1e-9)
        {
            return 0.5;
        }

        return Math.Clamp((value - min) / span, 0.0, 1.0);
    }
}
