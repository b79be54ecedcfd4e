using Grasshopper.Kernel;
using Indoor.CMP;
using Rhino.Geometry;
using Xunit;

namespace GalreDor.Tests.Indoor;

/// <summary>Job 1: Indoor Case wired as a user wires it, solved through the Grasshopper stand-in.</summary>
public class IndoorCaseTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "indoorcase-" + Guid.NewGuid().ToString("N"));
    private readonly IndoorCaseCMP indoorCase = new();

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static void Set(GH_Component c, int input, params object[] values) =>
        ((dynamic)c.Params.Input[input]).SetPersistentData(values);

    private static Brep Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        Brep.CreateFromBox(new Box(new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1))));

    /// <summary>A 0.5 m square opening on the wall x = <paramref name="x"/>, its normal along +X.</summary>
    private static Brep Opening(double x) => Brep.CreateFromCornerPoints(
        new Point3d(x, 1, 1), new Point3d(x, 1.5, 1), new Point3d(x, 1.5, 1.5), new Point3d(x, 1, 1.5), 1e-6)!;

    /// <summary>Wires a 4 x 3 x 2.5 m room, an Indoor Inlet (0.5 m/s, 18 °C) and an Indoor Outlet, each unless left out.</summary>
    private void Wire(bool room = true, bool inlet = true, bool outlet = true)
    {
        Set(indoorCase, 0, "office");
        Set(indoorCase, 1, dir);
        if (room) Set(indoorCase, 2, Box(0, 0, 0, 4, 3, 2.5));
        Set(indoorCase, 3, 0.25);
        var inletCmp = new IndoorInletCMP();
        Set(inletCmp, 0, Opening(0));
        Set(inletCmp, 2, 18.0);
        var outletCmp = new IndoorOutletCMP();
        Set(outletCmp, 0, Opening(4));
        if (inlet) indoorCase.Params.Input[4].AddSource(inletCmp.Params.Output[0]);
        if (outlet) indoorCase.Params.Input[5].AddSource(outletCmp.Params.Output[0]);
    }

    private string Solve(int toggle)
    {
        Set(indoorCase, toggle, true);
        indoorCase.ComputeData();
        return (string)indoorCase.Params.Output[1].VolatileData.Single();
    }

    private string Read(params string[] path) => File.ReadAllText(Path.Combine(new[] { dir, "office" }.Concat(path).ToArray()));

    [Fact]
    public void WriteBuildsTheCaseFromRoomOpeningsSinkSourceAndWallTemperature()
    {
        Wire();
        var sink = new IndoorSinkCMP();
        Set(sink, 0, new Box(new BoundingBox(new Point3d(1, 1, 0), new Point3d(2, 2, 1))));
        indoorCase.Params.Input[7].AddSource(sink.Params.Output[0]);
        var co2 = new CO2EmitterCMP();
        Set(co2, 0, new Box(new BoundingBox(new Point3d(2.5, 1, 0.5), new Point3d(3, 1.5, 1))));
        indoorCase.Params.Input[8].AddSource(co2.Params.Output[0]);
        var wall = new IndoorWallCMP();
        Set(wall, 0, 22.0);
        indoorCase.Params.Input[9].AddSource(wall.Params.Output[0]);

        string log = Solve(10);

        Assert.Empty(indoorCase.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Contains("'fvModels' was written", log);
        // 4 x 3 x 2.5 m plus one 0.25 m cell on each side.
        Assert.Matches(@"hex \(0 1 2 3 4 5 6 7\)\s+\(\s+18\s+14\s+12\s+\)", Read("system", "blockMeshDict"));
        Assert.Matches(@"inlet\s+\{\s+type\s+fixedValue;\s+value\s+uniform \(0\.5 0 0\);", Read("0", "U"));
        Assert.Matches(@"walls\s+\{\s+type\s+fixedValue;\s+value\s+uniform 295\.15;", Read("0", "T"));
        Assert.Matches(@"inlet\s+\{\s+type\s+fixedValue;\s+value\s+uniform 291\.15;", Read("0", "T"));
        Assert.Contains("vertex 0 1.5 1.5", Read("constant", "triSurface", "inlet.stl"));
        Assert.Contains("vertex 4 1 1", Read("constant", "triSurface", "outlet.stl"));
        Assert.Contains("vertex 2 3 2.5", Read("constant", "triSurface", "walls.stl"));
        Assert.Matches(@"name\s+sink0;\s+type\s+cellSet;\s+action\s+new;\s+source\s+boxToCell;\s+box\s+\(1 1 0\) \(2 2 1\);", Read("system", "topoSetDict"));
        Assert.Contains("set    CO2Source1;", Read("system", "topoSetDict"));
        string fvModels = Read("constant", "fvModels");
        Assert.Matches(@"sink0\s+\{\s+type\s+porosityForce;[\s\S]*f\s+\(20 20 20\);", fvModels);
        Assert.Matches(@"cellZone\s+CO2Source1;[\s\S]*CO2\s+\(0\.0001076 0\);", fvModels);
        Assert.Contains("scalarTransport", Read("system", "controlDict"));
        Assert.False(File.Exists(Path.Combine(dir, "office", "0", "viral")));
    }

    [Theory]
    [InlineData(false, true, true, "A valid closed Room Brep is required.")]
    [InlineData(true, false, true, "At least one Inlet (Brep or Indoor Inlet) is required.")]
    [InlineData(true, true, false, "At least one Outlet (Brep or Indoor Outlet) is required.")]
    public void MissingRoomInletOrOutletIsAnError(bool room, bool inlet, bool outlet, string error)
    {
        Wire(room, inlet, outlet);
        indoorCase.ComputeData();

        Assert.Equal(error, Assert.Single(indoorCase.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ClearDeletesTheWrittenCase()
    {
        Wire();
        Solve(10);
        Assert.True(File.Exists(Path.Combine(dir, "office", "system", "controlDict")));

        Assert.Equal("Case folder cleared.", Solve(11));
        Assert.Equal("Cleared", indoorCase.Message);
        Assert.False(Directory.Exists(Path.Combine(dir, "office")));
    }
}
