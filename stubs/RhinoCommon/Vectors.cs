// Stand-in for Rhino (RhinoCommon's Rhino.Geometry): points, vectors, intervals, boxes and planes,
// plain but real, under RhinoCommon's names.
using System.Globalization;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    /// <summary>Rhino's unset value in every coordinate.</summary>
    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public double DistanceTo(Point3d other) => (this - other).Length;

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

/// <summary>A single-precision point, as mesh vertices are stored.</summary>
public struct Point3f
{
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    /// <summary>True when every component is within RhinoMath.ZeroTolerance of zero.</summary>
    public bool IsTiny() => Math.Abs(X) <= RhinoMath.ZeroTolerance && Math.Abs(Y) <= RhinoMath.ZeroTolerance && Math.Abs(Z) <= RhinoMath.ZeroTolerance;

    /// <summary>Scales this vector to length 1; false (and unchanged) for a zero or invalid vector.</summary>
    public bool Unitize()
    {
        double length = Length;
        if (!IsValid || length <= 0) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator *(double t, Vector3d v) => v * t;
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Mid => (T0 + T1) / 2;
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    /// <summary>The smallest box holding the points.</summary>
    public BoundingBox(IEnumerable<Point3d> points)
    {
        var p = points.ToList();
        Min = new Point3d(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z));
        Max = new Point3d(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z));
    }

    public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
}

/// <summary>A box; here always aligned with the world axes.</summary>
public struct Box
{
    public Box(BoundingBox bbox) { BoundingBox = bbox; }

    public static Box Unset => new(BoundingBox.Unset);

    public BoundingBox BoundingBox { get; }

    /// <summary>False for unset and for empty (flat) boxes.</summary>
    public bool IsValid => BoundingBox.IsValid
        && BoundingBox.Max.X > BoundingBox.Min.X && BoundingBox.Max.Y > BoundingBox.Min.Y && BoundingBox.Max.Z > BoundingBox.Min.Z;
}

public struct Plane
{
    /// <summary>
    /// For a normal along world Z, this stub picks XAxis = (0, -1, 0) and YAxis = (1, 0, 0).
    /// Rhino's Plane from the same normal is the world XY plane, so plane coordinates from
    /// ClosestParameter come out rotated against Rhino's.
    /// </summary>
    public Plane(Point3d origin, Vector3d normal)
    {
        normal.Unitize();
        var x = Vector3d.CrossProduct(Math.Abs(normal.Z) < 0.9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0), normal);
        x.Unitize();
        Origin = origin;
        ZAxis = normal;
        XAxis = x;
        YAxis = Vector3d.CrossProduct(normal, x);
    }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;

    /// <summary>Signed distance from the plane along its normal.</summary>
    public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

    public Point3d ClosestPoint(Point3d testPoint) => testPoint - ZAxis * DistanceTo(testPoint);

    /// <summary>The plane coordinates (along XAxis, YAxis) of the point's projection.</summary>
    public bool ClosestParameter(Point3d testPoint, out double s, out double t)
    {
        s = (testPoint - Origin) * XAxis;
        t = (testPoint - Origin) * YAxis;
        return true;
    }
}

public enum PointContainment
{
    Unset,
    Inside,
    Outside,
    Coincident,
}

public static class RhinoMath
{
    public const double UnsetValue = -1.23432101234321E+308;
    public const double ZeroTolerance = 2.3283064365386963E-10;

    public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);
}
