/*
 * Tests the geometry layer: ASCII and binary STL reading and writing, OBJ output, the wind-aligned
 * frame and the boxes oriented in it. It also covers the mesh primitives, the wind domain sized
 * from building bounds, and a plan-distance nearest-neighbour search. Box is a 1 × 2 × 3.5 block
 * at the origin, used by the STL tests. Each instance works in its own temp directory, which
 * Dispose deletes.
 */
using System.ComponentModel;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public sealed class GeometryTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("galredor").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static readonly Aabb Box = new(new Vec3(0, 0, 0), new Vec3(1, 2, 3.5));

    [Fact]
    public void AsciiStlRoundTripsThroughFile()
    {
        var path = Path.Combine(_dir, "box.stl");
        MeshPrimitives.Box(Box).WriteASCIISTL(path);

        Assert.Equal(StlFormat.ASCII, STLMesh.STLGetFormat(path));
        var read = STLMesh.CreateFromPath(path);
        // The file is read back with three vertices per triangle, 36 for 12 triangles, so shared
        // corners are not merged.
        Assert.Equal((36, 12), (read.Vertices.Count, read.Faces.Count));
        var bounds = Aabb.FromMesh(read);
        Assert.Equal((0.0, 0.0, 0.0, 1.0, 2.0, 3.5), (bounds.Min.X, bounds.Min.Y, bounds.Min.Z, bounds.Max.X, bounds.Max.Y, bounds.Max.Z));
        Assert.Equal(12, read.GetASCIIText().Split("endfacet").Length - 1);
        Assert.Contains("vertex 1 2 3.5", read.GetASCIIText());

        read.Append(MeshPrimitives.Box(Box));
        // The appended primitive box adds 8 vertices, so 36 + 8 = 44. Its face indices are offset
        // by 36, so face 14, its third face, reads 40, 42, 41.
        Assert.Equal(44, read.Vertices.Count);
        Assert.Equal(new[] { 40, 42, 41 }, read.Faces[14]);
    }

    [Fact]
    public void BinaryStlIsReadTriangleByTriangle()
    {
        // Binary layout: an 80-byte header, a 4-byte triangle count, then 50 bytes per triangle.
        var bytes = new byte[84 + 50];
        "solid exported by a CAD tool"u8.CopyTo(bytes); // binary headers often begin with "solid" too
        BitConverter.GetBytes(1u).CopyTo(bytes, 80);
        // The normal (0 0 1) is followed by the three corner vertices.
        float[] triangle = { 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        for (int i = 0; i < triangle.Length; i++) BitConverter.GetBytes(triangle[i]).CopyTo(bytes, 84 + 4 * i);
        var path = Path.Combine(_dir, "bin.stl");
        File.WriteAllBytes(path, bytes);

        var mesh = new STLMesh(path);
        Assert.Equal(StlFormat.Binary, mesh.StlFormat);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.Faces.Single());
        Assert.Equal(new[] { 0.0, 1, 0 }, mesh.Vertices[2]);
    }

    [Fact]
    public void BadStlFilesAreRejected()
    {
        var shortFile = Path.Combine(_dir, "short.stl");
        // A file with no facets yields format Unknown and no vertices, without throwing.
        File.WriteAllText(shortFile, "solid x\nendsolid x\n");
        var mesh = new STLMesh(shortFile);
        Assert.Equal(StlFormat.Unknown, mesh.StlFormat);
        Assert.Empty(mesh.Vertices);

        var bad = Path.Combine(_dir, "bad.stl");
        // Padding makes the file longer than a binary header, and it is parsed as ASCII. A vertex
        // line with two coordinates throws WarningException.
        File.WriteAllText(bad, "solid x\n" + new string(' ', 80) + "\n facet normal 0 0 1\n  outer loop\n   vertex 0 0\n");
        Assert.Contains("Invalid vertex definition", Assert.Throws<WarningException>(() => new STLMesh(bad)).Message);
    }

    [Fact]
    public void ObjWritesOneBasedTrianglesAndQuads()
    {
        var vertices = new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 1.5, 0, 0 }, new[] { 1.5, 1, 0 }, new[] { 0.0, 1, 0 } };
        var path = Path.Combine(_dir, "m.obj");
        new OBJMesh(vertices, new List<int[]> { new[] { 0, 1, 2 }, new[] { 0, 1, 2, 3 } }).Write(path);

        // Indices are written one-based, and four-index faces stay quads.
        Assert.Equal(new[] { "v 0 0 0", "v 1.5 0 0", "v 1.5 1 0", "v 0 1 0", "f 1 2 3", "f 1 2 3 4" }, File.ReadAllLines(path));
        // A face with five indices is refused.
        Assert.Throws<Exception>(() => new OBJMesh(vertices, new List<int[]> { new[] { 0, 1, 2, 3, 0 } }).Write(path));
    }

    [Fact]
    public void WindFrameFollowsTheFlowWithZUp()
    {
        // The wind (1,1,0) becomes the Y axis (0.707, 0.707), X points to its right at (0.707,
        // −0.707), and Z stays vertical.
        var frame = WindPlane.FromWindDirection(new Vec3(1, 1, 0));
        Assert.Equal(0.7071, frame.XAxis.X, 4);
        Assert.Equal(-0.7071, frame.XAxis.Y, 4);
        Assert.Equal(0.7071, frame.YAxis.X, 4);
        Assert.Equal(0.7071, frame.YAxis.Y, 4);
        Assert.Equal(1, frame.ZAxis.Z, 9);

        var moved = frame.WithOrigin(new Vec3(10, 0, 0));
        // PointAt and CoordsOf invert each other to nine decimals, and the new origin shifts world
        // X by 10.
        var local = moved.CoordsOf(moved.PointAt(1, 2, 3));
        Assert.Equal((1, 2, 3), (Math.Round(local.X, 9), Math.Round(local.Y, 9), Math.Round(local.Z, 9)));
        Assert.Equal(10 + 0.7071, moved.PointAt(1, 0, 0).X, 4);
    }

    [Fact]
    public void OrientedBoxSpansPointsInTheWindFrame()
    {
        // For a wind along −X, local X runs along world Y and local Y is minus world X. The two
        // points therefore span X 0..10, Y −3..1 and Z 0..4, with the centre at world (1, 5, 2).
        var frame = WindPlane.FromWindDirection(new Vec3(-1, 0, 0));
        var box = OrientedBox.FromPoints(frame, new[] { new Vec3(-1, 0, 0), new Vec3(3, 10, 4) });

        Assert.Equal((0.0, 10.0), (box.X.Min, box.X.Max));
        Assert.Equal((-3.0, 1.0), (box.Y.Min, box.Y.Max));
        Assert.Equal((0.0, 4.0), (box.Z.Min, box.Z.Max));
        Assert.Equal((1.0, 5.0, 2.0), (box.Center.X, box.Center.Y, box.Center.Z));
        // Each amount is added on both sides: X grows from 10 to 12, and Y from 4 to 8.
        var grown = box.Inflated(1, 2, 0);
        Assert.Equal((12.0, 8.0), (grown.X.Length, grown.Y.Length));

        var mesh = box.ToMesh();
        Assert.Equal((8, 12), (mesh.Vertices.Count, mesh.Faces.Count));
        var fromMesh = OrientedBox.FromMesh(frame, mesh);
        Assert.Equal((box.X.Min, box.Y.Max, box.Z.Max), (fromMesh.X.Min, fromMesh.Y.Max, fromMesh.Z.Max));
        var bounds = Aabb.FromPoints(box.GetCorners());
        // The world-space corners span X −1..3, and the volume is 4 · 10 · 4 = 160.
        Assert.Equal((-1.0, 3.0, 160.0), (bounds.Min.X, bounds.Max.X, bounds.Volume));
    }

    [Fact]
    public void BoxMeshesCoverTheirExtent()
    {
        var frame = WindPlane.FromWindDirection(new Vec3(0, 1, 0));
        var box = OrientedBox.FromPoints(frame, new[] { new Vec3(0, 0, 0), new Vec3(10, 4, 2) });
        // A 10 × 4 floor cut into cells of size 2 gives 5 × 2 cells: 6 × 3 = 18 vertices and 20
        // triangles, all at z = 0.
        var floor = MeshPrimitives.SubdividedBottomFace(box, 2);
        Assert.Equal((18, 20), (floor.Vertices.Count, floor.Faces.Count));
        Assert.All(floor.Vertices, v => Assert.Equal(0, v[2]));
        var floorBounds = Aabb.FromMesh(floor);
        Assert.Equal((10.0, 4.0), (floorBounds.Size.X, floorBounds.Size.Y));
        // A cell size larger than the box leaves a single quad of two triangles.
        Assert.Equal(2, MeshPrimitives.SubdividedBottomFace(box, 100).Faces.Count);

        var rect = MeshPrimitives.Rectangle(new Vec3(1, 1, 0), new Vec3(2, 0, 0), new Vec3(0, 0, 3));
        // The third corner is origin + both edges: (1,1,0) + (2,0,0) + (0,0,3) = (3,1,3).
        Assert.Equal(new[] { 3.0, 1, 3 }, rect.Vertices[2]);
        Assert.Equal(2, rect.Faces.Count);
        var empty = Aabb.FromMesh(new STLMesh());
        // An empty mesh gives bounds of zero rather than infinite values.
        Assert.Equal(0, empty.Max.X);
    }

    [Fact]
    public void WindDomainScalesWithBuildingHeight()
    {
        // For a building 10 high, the expected values match 5 heights before and beside it, 15
        // heights past its far X side, and a top at 7 heights: 20 + 150 = 170, 10 + 50 = 60, 0 +
        // 70 = 70.
        var domain = WindDomain.BoxFromBuildings(new Aabb(new Vec3(0, 0, 0), new Vec3(20, 10, 10)));
        Assert.Equal((-50.0, -50.0, 0.0), (domain.Min.X, domain.Min.Y, domain.Min.Z));
        Assert.Equal((170.0, 60.0, 70.0), (domain.Max.X, domain.Max.Y, domain.Max.Z));
        Assert.Equal((60.0, 5.0, 35.0), (domain.Center.X, domain.Center.Y, domain.Center.Z));
    }

    [Fact]
    public void NearestNeighboursAreSortedByPlanDistance()
    {
        var dist = new double[2];
        var idx = new int[2];
        // From (2.9, 0), the squared plan distances are 8.41, 4.41, 4.61 and 0.01. The two
        // smallest, 0.01 at index 3 and then 4.41 at index 1, fill the arrays in ascending order.
        NearestNeighbors.ClosestIndicesXY(new double[] { 0, 5, 1, 3 }, new double[] { 0, 0, 1, 0 }, 2.9, 0, 2, dist, idx);
        Assert.Equal(new[] { 3, 1 }, idx);
        Assert.Equal(0.01, dist[0], 9);
        Assert.Equal(4.41, dist[1], 9);
    }
}
