// Stand-in for Rhino (RhinoCommon's Rhino.Geometry.Surface and Brep): a Brep here is a set of planar
// four-sided faces (parallelograms), enough for box rooms and rectangular openings. Validity, closedness,
// bounding boxes and edges are computed from the faces.
namespace Rhino.Geometry;

/// <summary>A planar parallelogram spanned from a corner by two edge vectors; its domains run over the edge lengths.</summary>
public class Surface
{
    internal Surface(Point3d origin, Vector3d u, Vector3d v) { Origin = origin; U = u; V = v; }

    internal Point3d Origin { get; }
    internal Vector3d U { get; }
    internal Vector3d V { get; }
    internal Point3d[] Corners => new[] { Origin, Origin + U, Origin + U + V, Origin + V };

    public Interval Domain(int direction) => new(0, (direction == 0 ? U : V).Length);

    public Vector3d NormalAt(double u, double v)
    {
        var n = Vector3d.CrossProduct(U, V);
        n.Unitize();
        return n;
    }

    public bool TryGetPlane(out Plane plane)
    {
        plane = new Plane(Origin, NormalAt(0, 0));
        return Vector3d.CrossProduct(U, V).Length > 0;
    }
}

public class Brep
{
    private const double Tolerance = 1e-8;
    private readonly List<Surface> faces;

    private Brep(IEnumerable<Surface> faces) { this.faces = faces.ToList(); }

    public IReadOnlyList<Surface> Surfaces => faces;

    public bool IsValid => faces.Count > 0 && faces.All(f => Vector3d.CrossProduct(f.U, f.V).Length > 0);

    /// <summary>True when the faces close a volume: no edge is naked.</summary>
    public bool IsSolid => IsValid && Edges().All(e => e.Uses == 2);

    public BoundingBox GetBoundingBox(bool accurate) => new(faces.SelectMany(f => f.Corners));

    public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) =>
        nakedOuter ? Edges().Where(e => e.Uses == 1).Select(e => new Curve(new[] { e.A, e.B })).ToArray() : Array.Empty<Curve>();

    public Curve[] DuplicateEdgeCurves(bool nakedOnly) =>
        Edges().Where(e => !nakedOnly || e.Uses == 1).Select(e => new Curve(new[] { e.A, e.B })).ToArray();

    /// <summary>A closed Brep of six faces with outward normals.</summary>
    public static Brep CreateFromBox(Box box)
    {
        var (a, b) = (box.BoundingBox.Min, box.BoundingBox.Max);
        var x = new Vector3d(b.X - a.X, 0, 0);
        var y = new Vector3d(0, b.Y - a.Y, 0);
        var z = new Vector3d(0, 0, b.Z - a.Z);
        return new Brep(new[]
        {
            new Surface(a, y, x), new Surface(a + z, x, y),
            new Surface(a, x, z), new Surface(a + y, z, x),
            new Surface(a, z, y), new Surface(a + x, y, z),
        });
    }

    /// <summary>
    /// A one-face Brep through four corners in order (its normal follows the right-hand rule);
    /// null unless they make a parallelogram within tolerance.
    /// </summary>
    public static Brep? CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
    {
        var face = new Surface(corner1, corner2 - corner1, corner4 - corner1);
        if (face.Corners[2].DistanceTo(corner3) > tolerance) return null;
        var brep = new Brep(new[] { face });
        return brep.IsValid ? brep : null;
    }

    private List<(Point3d A, Point3d B, int Uses)> Edges()
    {
        var edges = new List<(Point3d A, Point3d B, int Uses)>();
        foreach (var c in faces.Select(f => f.Corners))
            for (int i = 0; i < 4; i++)
            {
                var (a, b) = (c[i], c[(i + 1) % 4]);
                int k = edges.FindIndex(e => (e.A.DistanceTo(a) <= Tolerance && e.B.DistanceTo(b) <= Tolerance)
                                          || (e.A.DistanceTo(b) <= Tolerance && e.B.DistanceTo(a) <= Tolerance));
                if (k < 0) edges.Add((a, b, 1));
                else edges[k] = (edges[k].A, edges[k].B, edges[k].Uses + 1);
            }
        return edges;
    }
}
