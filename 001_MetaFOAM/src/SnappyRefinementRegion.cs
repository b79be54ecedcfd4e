/*
 * Produces the text of two snappyHexMeshDict member blocks for a surface: its geometry entry
 * pointing at the surface's STL file, and its refinement region entry.
 */
namespace MetaFOAM;

/// <summary>
/// Builds the <c>snappyHexMeshDict</c> <c>geometry { ... }</c> and
/// <c>refinementRegions { ... }</c> member bodies for a surface.
/// </summary>
public static class SnappyRefinementRegion
{
    // Invariant-culture formatting so distances render with a period decimal separator.
    private static string F(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// geometry-dict member body: <c>triSurfaceMesh</c>, or <c>closedTriSurfaceMesh</c>
    /// when <paramref name="closed"/>.
    /// </summary>
    public static string GeometryMember(string name, bool closed)
    {
        // closed selects closedTriSurfaceMesh. The file is always the name plus .stl, e.g. box
        // gives file "box.stl".
        string kind = closed ? "closedTriSurfaceMesh" : "triSurfaceMesh";
        return $"{name}\n{{\n    type            {kind};\n    file            \"{name}.stl\";\n}}";
    }

    /// <summary>
    /// refinementRegions member body. mode is "inside", "outside" or "distance" (anything else
    /// becomes "inside"); level is the refinement level; distance is only used for distance.
    /// </summary>
    public static string RefinementRegionMember(string name, string mode, int level, double distance)
    {
        // The comparison is case-sensitive, so "Distance" or an empty mode falls back to inside.
        string m = (mode == "distance" || mode == "outside") ? mode : "inside";
        // Inside and outside use a 1e15 distance paired with the level. Distance mode uses the
        // given distance, e.g. (box, distance, 3, 0.5) gives levels ((0.5 3)).
        string levels = m == "distance"
            ? $"(({F(distance)} {level}))"
            : $"((1e15 {level}))";
        return $"{name}\n{{\n    mode            {m};\n    levels          {levels};\n}}";
    }

    /// <summary>
    /// Lists the modes that RefinementRegionMember keeps as given.
    /// </summary>
    public static readonly string[] Modes = { "inside", "outside", "distance" };
}
