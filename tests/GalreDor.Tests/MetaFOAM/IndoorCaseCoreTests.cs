/*
 * Builds a closed L-shaped room as an in-memory ASCII STL, with one inlet rectangle, one outlet
 * rectangle and one momentum source zone, and writes an indoor case from them. It then reads the
 * generated files back. The checks are that locationInMesh falls inside the L rather than at the
 * bounding-box centre, that only the momentum source's constraint appears, and that the 0 folder
 * holds just the five flow and turbulence fields. The case folder is deleted whether or not the
 * assertions pass.
 */
using System.Globalization;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class IndoorCaseCoreTests
{
    [Fact]
    public void LShapedRoomGetsLocationInsideAndOnlyTheFieldsItsSourcesNeed()
    {
        // L-shaped floor plan, 3 m high: the bounding box centre (2, 2) lies outside the room.
        (double X, double Y)[] plan = { (0, 0), (4, 0), (4, 1), (1, 1), (1, 4), (0, 4) };
        // Vertices 0–5 are the floor corners at z = 0, and vertices 6–11 are the same corners at z
        // = 3.
        var vertices = plan.Select(p => new[] { p.X, p.Y, 0.0 }).Concat(plan.Select(p => new[] { p.X, p.Y, 3.0 })).ToList();
        var faces = new List<int[]>();
        // Floor and ceiling are fans from corner 0, which can see every other corner of this L.
        // The ceiling triangles list their corners in the opposite order, so the two caps face
        // opposite ways.
        for (int i = 1; i < 5; i++)
        {
            faces.Add(new[] { 0, i + 1, i });
            faces.Add(new[] { 6, 6 + i, 7 + i });
        }
        // Each side i→j becomes two wall triangles. The % 6 wraps the last side from corner 5 back
        // to corner 0, so the shell closes.
        for (int i = 0; i < 6; i++)
        {
            int j = (i + 1) % 6;
            faces.Add(new[] { i, j, 6 + j });
            faces.Add(new[] { i, 6 + j, 6 + i });
        }
        var walls = new STLMesh(StlFormat.ASCII, vertices, faces);
        // The inlet lies in the x = 0 wall of the long arm and the outlet in the x = 4 wall of the
        // short arm, so the flow has to turn the corner.
        var inlet = MeshPrimitives.Rectangle(new Vec3(0, 3, 1), new Vec3(0, 0.5, 0), new Vec3(0, 0, 0.5));
        var outlet = MeshPrimitives.Rectangle(new Vec3(4, 0.2, 1), new Vec3(0, 0.5, 0), new Vec3(0, 0, 0.5));
        // The momentum source box, x 0.2–0.8 and y 2–2.5, lies wholly inside the long arm.
        var zone = new Aabb(new Vec3(0.2, 2, 0), new Vec3(0.8, 2.5, 1));
        string dir = Path.Combine(Path.GetTempPath(), "indoorcore-" + Guid.NewGuid().ToString("N"));

        var c = new IndoorCaseCore("lroom", dir, new Aabb(new Vec3(0, 0, 0), new Vec3(4, 4, 3)), 0.5,
            walls, inlet, outlet, new Setting(), null,
            new[] { new IndoorMomentumSource(zone, new[] { 0.0, 0.0, 1.0 }) }, null, null);
        c.WriteCase();

        try
        {
            string snappy = File.ReadAllText(Path.Combine(c.CaseDir, "system", "snappyHexMeshDict"));
            // Takes the one line that mentions locationInMesh, keeps the text between its first
            // pair of parentheses, and parses the three space-separated numbers with the invariant
            // culture.
            double[] loc = snappy.Split('\n').Single(l => l.Contains("locationInMesh")).Split('(', ')')[1]
                .Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Inside the L means x and y are positive, at least one of them is below 1 (in one of
            // the arms), and z is strictly between floor and ceiling. The bounding-box centre (2,
            // 2, 1.5) fails the middle test.
            Assert.True(loc[0] > 0 && loc[1] > 0 && (loc[0] < 1 || loc[1] < 1) && loc[2] > 0 && loc[2] < 3);

            Assert.Contains("meanVelocityForce", File.ReadAllText(Path.Combine(c.CaseDir, "system", "fvConstraints")));
            // There are no scalar sources, so no scalarTransport function may be written.
            Assert.DoesNotContain("scalarTransport", File.ReadAllText(Path.Combine(c.CaseDir, "system", "controlDict")));
            // Ordinal sorting puts upper-case U before the lower-case names.
            Assert.Equal(new[] { "U", "epsilon", "k", "nut", "p" },
                Directory.GetFiles(Path.Combine(c.CaseDir, "0")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
