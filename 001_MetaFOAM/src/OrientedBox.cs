namespace MetaFOAM
{
	using System.Collections.Generic;

	/// <summary>
	/// An oriented rectangular cuboid. Stores the wind
	/// <see cref="Plane"/> and the extent of the box on each of the three
	/// property axes. Because each point in the cuboid can be obtained by
	/// summing a point on X extent plus a point on Y extent plus a point on
	/// Z extend, we can always reconstruct the box from these extents, yet it
	/// doesn't need to be axis-aligned.
	/// </summary>
	public readonly struct OrientedBox
    {
        public readonly WindPlane Plane;
        public readonly Extent X, Y, Z;
        public OrientedBox(WindPlane plane, Extent x, Extent y, Extent z)
        { 
            Plane = plane; X = x; Y = y; Z = z; 
        }

        /// <summary>
        /// Builds the box from a set of world points, spanning each axis.
        /// </summary>
        public static OrientedBox FromPoints(WindPlane plane, IEnumerable<Vec3> worldPoints)
        {
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
            foreach (Vec3 p in worldPoints)
            {
                Vec3 lp = plane.CoordsOf(p);
                if (lp.X < xMin) xMin = lp.X; if (lp.Y < yMin) yMin = lp.Y; if (lp.Z < zMin) zMin = lp.Z;
                if (lp.X > xMax) xMax = lp.X; if (lp.Y > yMax) yMax = lp.Y; if (lp.Z > zMax) zMax = lp.Z;
            }
            return new OrientedBox(plane,
                new Extent(xMin, xMax),
                new Extent(yMin, yMax),
                new Extent(zMin, zMax));
        }

        public static OrientedBox FromMesh(WindPlane plane, STLMesh mesh)
        {
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
            foreach (double[] v in mesh.Vertices)
            {
                Vec3 lp = plane.CoordsOf(new Vec3(v[0], v[1], v[2]));
                if (lp.X < xMin) xMin = lp.X; if (lp.Y < yMin) yMin = lp.Y; if (lp.Z < zMin) zMin = lp.Z;
                if (lp.X > xMax) xMax = lp.X; if (lp.Y > yMax) yMax = lp.Y; if (lp.Z > zMax) zMax = lp.Z;
            }
            return new OrientedBox(plane,
                new Extent(xMin, xMax),
                new Extent(yMin, yMax),
                new Extent(zMin, zMax));
        }

        public Vec3 Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);

        public OrientedBox Inflated(double dx, double dy, double dz) =>
            new(Plane, X.Inflated(dx), Y.Inflated(dy), Z.Inflated(dz));

        /// <summary>The eight world corners.</summary>
        public Vec3[] GetCorners() => new[]
        {
            Plane.PointAt(X.Min, Y.Min, Z.Min), Plane.PointAt(X.Max, Y.Min, Z.Min),
            Plane.PointAt(X.Max, Y.Max, Z.Min), Plane.PointAt(X.Min, Y.Max, Z.Min),
            Plane.PointAt(X.Min, Y.Min, Z.Max), Plane.PointAt(X.Max, Y.Min, Z.Max),
            Plane.PointAt(X.Max, Y.Max, Z.Max), Plane.PointAt(X.Min, Y.Max, Z.Max)
        };

        public STLMesh ToMesh()
        {
            Vec3[] corners = GetCorners();
            var vertices = new List<double[]>(8);
            foreach (Vec3 c in corners)
                vertices.Add(new[] { c.X, c.Y, c.Z });
            var facets = new List<int[]>
            {
                new[]{0,1,2}, new[]{0,2,3},
                new[]{4,6,5}, new[]{4,7,6},
                new[]{0,5,1}, new[]{0,4,5},
                new[]{3,2,6}, new[]{3,6,7},
                new[]{0,3,7}, new[]{0,7,4},
                new[]{1,5,6}, new[]{1,6,2}
            };
            return new STLMesh(StlFormat.ASCII, vertices, facets);
        }
    }
}
