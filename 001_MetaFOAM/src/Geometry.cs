/*
 * Immutable value types for ranges: a world-axis box built from the tight min/max of points or
 * mesh vertices, and a one-axis interval that can be widened at both ends. Derived sizes are
 * computed on each property read.
 */
namespace MetaFOAM;

/// <summary>Axis-aligned bounding box in world (X, Y, Z) space.</summary>
public readonly struct Aabb
{
    public readonly Vec3 Min, Max;
    public Aabb(Vec3 min, Vec3 max) { Min = min; Max = max; }

    public Vec3 Size => Max - Min;
    public Vec3 Center => (Min + Max) * 0.5;
    public double Volume => Size.X * Size.Y * Size.Z;

    public static Aabb FromPoints(IEnumerable<Vec3> points)
    {
        // Minima start at MaxValue and maxima at MinValue so the first point sets both.
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        bool any = false;
        foreach (var p in points)
        {
            any = true;
            if (p.X < xMin) xMin = p.X;
            if (p.Y < yMin) yMin = p.Y;
            if (p.Z < zMin) zMin = p.Z;
            if (p.X > xMax) xMax = p.X;
            if (p.Y > yMax) yMax = p.Y;
            if (p.Z > zMax) zMax = p.Z;
        }
        // An empty sequence would leave the inverted starting values, so it yields a zero-size box
        // at the origin instead.
        if (!any) return new Aabb(new Vec3(0, 0, 0), new Vec3(0, 0, 0));
        return new Aabb(new Vec3(xMin, yMin, zMin), new Vec3(xMax, yMax, zMax));
    }

    public static Aabb FromMesh(STLMesh mesh)
    {
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        bool any = false;
        // Each vertex is read as an array whose indices 0, 1 and 2 are X, Y and Z.
        foreach (double[] v in mesh.Vertices)
        {
            any = true;
            if (v[0] < xMin) xMin = v[0];
            if (v[1] < yMin) yMin = v[1];
            if (v[2] < zMin) zMin = v[2];
            if (v[0] > xMax) xMax = v[0];
            if (v[1] > yMax) yMax = v[1];
            if (v[2] > zMax) zMax = v[2];
        }
        if (!any) return new Aabb(new Vec3(0, 0, 0), new Vec3(0, 0, 0));
        return new Aabb(new Vec3(xMin, yMin, zMin), new Vec3(xMax, yMax, zMax));
    }
}

/// <summary>A 1-D interval along one property axis: [Min, Max].</summary>
public readonly struct Extent
{
    public readonly double Min, Max;
    public Extent(double min, double max) { Min = min; Max = max; }
    public double Length => Max - Min;
    public double Mid => (Min + Max) * 0.5;

    /// <summary>
    /// Moves both ends outward by delta, e.g. [2, 5] with 1 becomes [1, 6]; a negative delta
    /// shrinks it.
    /// </summary>
    public Extent Inflated(double delta) => new(Min - delta, Max + delta);
}
