// Stand-in for Rhino (RhinoCommon's Rhino.Geometry.Curve): every curve here is a polyline, which is all
// the edges of planar-faced Breps need. Joining and point containment are done for real.
namespace Rhino.Geometry;

public class Curve
{
    private const double JoinTolerance = 1e-8;

    internal Curve(IEnumerable<Point3d> points) { Points = points.ToList(); }

    internal List<Point3d> Points { get; }

    public bool IsClosed => Points.Count > 3 && Points[0].DistanceTo(Points[^1]) <= JoinTolerance;

    /// <summary>Joins curves that meet end to end into as few curves as possible.</summary>
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
    {
        var pool = inputCurves.Select(c => c.Points).ToList();
        var joined = new List<Curve>();
        while (pool.Count > 0)
        {
            var chain = new List<Point3d>(pool[0]);
            pool.RemoveAt(0);
            for (bool grew = true; grew;)
            {
                grew = false;
                for (int i = 0; i < pool.Count && !grew; i++)
                {
                    var next = pool[i];
                    if (chain[^1].DistanceTo(next[^1]) <= JoinTolerance || chain[0].DistanceTo(next[0]) <= JoinTolerance)
                        next = Enumerable.Reverse(next).ToList();
                    if (chain[^1].DistanceTo(next[0]) <= JoinTolerance)
                        chain.AddRange(next.Skip(1));
                    else if (chain[0].DistanceTo(next[^1]) <= JoinTolerance)
                        chain.InsertRange(0, next.Take(next.Count - 1));
                    else
                        continue;
                    pool.RemoveAt(i);
                    grew = true;
                }
            }
            joined.Add(new Curve(chain));
        }
        return joined.ToArray();
    }

    /// <summary>
    /// Where a point lies against this closed curve, both projected onto the plane:
    /// Coincident within tolerance of the curve, else Inside or Outside; Unset for an open curve.
    /// </summary>
    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
        if (!IsClosed) return PointContainment.Unset;
        plane.ClosestParameter(testPoint, out double px, out double py);
        bool inside = false;
        for (int i = 0; i + 1 < Points.Count; i++)
        {
            plane.ClosestParameter(Points[i], out double ax, out double ay);
            plane.ClosestParameter(Points[i + 1], out double bx, out double by);
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            double t = len2 > 0 ? Math.Clamp(((px - ax) * dx + (py - ay) * dy) / len2, 0, 1) : 0;
            if (Math.Sqrt(Math.Pow(ax + t * dx - px, 2) + Math.Pow(ay + t * dy - py, 2)) <= tolerance)
                return PointContainment.Coincident;
            if ((ay > py) != (by > py) && px < ax + (py - ay) * dx / dy)
                inside = !inside;
        }
        return inside ? PointContainment.Inside : PointContainment.Outside;
    }
}
