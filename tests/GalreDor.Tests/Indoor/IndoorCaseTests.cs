/*
 * Drives the Indoor Case component end to end. Each test gets a fresh host with the case already
 * placed. Feed and Wire connect other Indoor components and set the room. Click sets a toggle,
 * solves, and returns the log. The case is always named office, so files land under dir/office,
 * and Dispose removes dir after each test. Refused inputs must stop the write completely, leaving
 * no folder.
 */
using GalreDor.Example;
using Grasshopper.Kernel;
using Xunit;

namespace GalreDor.Tests.Indoor;

/// <summary>Job 1: the Indoor Case as the example drives it: loaded, placed, wired, Write or Clear clicked, solved.</summary>
[Collection("Component server")]
public class IndoorCaseTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each test's case folder apart, since xUnit creates a new instance
    /// for every test.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "indoorcase-" + Guid.NewGuid().ToString("N"));
    private readonly GrasshopperHost host = new();
    private readonly GH_Component indoorCase;

    public IndoorCaseTests()
    {
        host.Load("Indoor");
        indoorCase = host.Place("Indoor Case");
    }

    public void Dispose()
    {
        // Guarded because tests that end in an error never create the folder.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>Places a component with its inputs set and wires its first output into an Indoor Case input.</summary>
    private void Feed(string component, string input, params (string Input, string Value)[] inputs)
    {
        var c = host.Place(component);
        foreach (var (name, value) in inputs) GrasshopperHost.Set(c, name, value);
        // Only the first output is wired, because that is where each feeding component puts its
        // object.
        GrasshopperHost.Wire(c, c.Params.Output[0].NickName, indoorCase, input);
    }

    /// <summary>Wires a 4 x 3 x 2.5 m room, an Indoor Inlet (0.5 m/s, 18 °C) and an Indoor Outlet, each unless left out.</summary>
    private void Wire(bool room = true, bool inlet = true, bool outlet = true)
    {
        GrasshopperHost.Set(indoorCase, "Name", "office");
        GrasshopperHost.Set(indoorCase, "Dir", dir);
        // A 4 x 3 x 2.5 m box from the origin. The error theory leaves it out to get the room
        // message.
        if (room) GrasshopperHost.Set(indoorCase, "R", "0,0,0 4,3,2.5");
        // A 0.5 x 0.5 m inlet square on the x = 0 wall. No V is set, and the written U shows 0.5
        // m/s.
        if (inlet) Feed("Indoor Inlet", "I", ("S", "0,1,1 0,1.5,1 0,1.5,1.5 0,1,1.5"), ("T", "18"));
        // The outlet sits on the opposite wall at x = 4, with the same winding as the inlet.
        if (outlet) Feed("Indoor Outlet", "O", ("S", "4,1,1 4,1.5,1 4,1.5,1.5 4,1,1.5"));
    }

    private string Click(string toggle)
    {
        // The toggle is set true before solving. The case then reports its whole log as a single
        // string on output L.
        GrasshopperHost.Set(indoorCase, toggle, true);
        host.Solve();
        return (string)GrasshopperHost.Output(indoorCase, "L").Single()!;
    }

    /// <summary>
    /// Path pieces are joined under dir/office, matching the Name that Wire sets.
    /// </summary>
    private string Read(params string[] path) => File.ReadAllText(Path.Combine(new[] { dir, "office" }.Concat(path).ToArray()));

    [Fact]
    public void WriteBuildsTheCaseFromRoomOpeningsSinkSourceAndWallTemperature()
    {
        Wire();
        Feed("Indoor Sink", "S", ("Z", "1,1,0 2,2,1"));
        Feed("CO2 Emitter", "Src", ("Z", "2.5,1,0.5 3,1.5,1"));
        Feed("Indoor Wall", "WT", ("T", "22"));

        string log = Click("W");

        Assert.Empty(indoorCase.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Contains("'fvModels' was written", log);
        // 4 x 3 x 2.5 m plus one 0.25 m cell on each side.
        Assert.Matches(@"hex \(0 1 2 3 4 5 6 7\)\s+\(\s+18\s+14\s+12\s+\)", Read("system", "blockMeshDict"));
        // The inlet velocity is the fixedValue (0.5 0 0), pointing into the room along +x.
        Assert.Matches(@"inlet\s+\{\s+type\s+fixedValue;\s+value\s+uniform \(0\.5 0 0\);", Read("0", "U"));
        // The Indoor Wall's 22 °C becomes 295.15 K on walls, and the inlet's 18 °C becomes 291.15
        // K.
        Assert.Matches(@"walls\s+\{\s+type\s+fixedValue;\s+value\s+uniform 295\.15;", Read("0", "T"));
        Assert.Matches(@"inlet\s+\{\s+type\s+fixedValue;\s+value\s+uniform 291\.15;", Read("0", "T"));
        Assert.Contains("vertex 0 1.5 1.5", Read("constant", "triSurface", "inlet.stl"));
        Assert.Contains("vertex 4 1 1", Read("constant", "triSurface", "outlet.stl"));
        Assert.Contains("vertex 2 3 2.5", Read("constant", "triSurface", "walls.stl"));
        // The sink's zone corners become the boxToCell box of cellSet sink0. The CO2 emitter's set
        // is named CO2Source1.
        Assert.Matches(@"name\s+sink0;\s+type\s+cellSet;\s+action\s+new;\s+source\s+boxToCell;\s+box\s+\(1 1 0\) \(2 2 1\);", Read("system", "topoSetDict"));
        Assert.Contains("set    CO2Source1;", Read("system", "topoSetDict"));
        string fvModels = Read("constant", "fvModels");
        Assert.Matches(@"sink0\s+\{\s+type\s+porosityForce;[\s\S]*f\s+\(20 20 20\);", fvModels);
        // No IR input is set on the emitter, so this CO2 rate comes from its defaults.
        Assert.Matches(@"cellZone\s+CO2Source1;[\s\S]*CO2\s+\(0\.0001076 0\);", fvModels);
        Assert.Contains("scalarTransport", Read("system", "controlDict"));
        // No viral emitter is fed, and no 0/viral file is written.
        Assert.False(File.Exists(Path.Combine(dir, "office", "0", "viral")));
    }

    [Fact]
    public void AnInletDrawnFacingOutStillBlowsIntoTheRoom()
    {
        GrasshopperHost.Set(indoorCase, "R", "0,0,0 4,3,2.5");
        GrasshopperHost.Set(indoorCase, "Dir", dir);
        // Same opening as in Wire, but listed in reverse winding, so its raw normal points out of
        // the room along -x.
        Feed("Indoor Inlet", "I", ("S", "0,1,1.5 0,1.5,1.5 0,1.5,1 0,1,1"));
        Feed("Indoor Outlet", "O", ("S", "4,1,1 4,1.5,1 4,1.5,1.5 4,1,1.5"));

        Click("W");

        // The reversed normal may leave negative zeros, hence -?0. No Name is set here, so U is
        // found by searching the whole folder.
        Assert.Matches(@"inlet\s+\{\s+type\s+fixedValue;\s+value\s+uniform \(0\.5 -?0 -?0\);", File.ReadAllText(Directory.GetFiles(dir, "U", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void ACellSizeOfZeroMeshesTheBackgroundAtTheDefaultQuarterMetre()
    {
        Wire();
        // A cell size of zero falls back to 0.25 m and gives the same 18 x 14 x 12 cells as the
        // default.
        GrasshopperHost.Set(indoorCase, "C", "0");

        Click("W");

        Assert.Matches(@"\(\s+18\s+14\s+12\s+\)", Read("system", "blockMeshDict"));
    }

    [Theory]
    [InlineData(false, true, true, "A valid closed Room Brep is required.")]
    [InlineData(true, false, true, "At least one Inlet (Brep or Indoor Inlet) is required.")]
    [InlineData(true, true, false, "At least one Outlet (Brep or Indoor Outlet) is required.")]
    public void MissingRoomInletOrOutletIsAnError(bool room, bool inlet, bool outlet, string error)
    {
        Wire(room, inlet, outlet);
        // Set and solved without Click, because Click calls Single on output L and expects a log
        // there.
        GrasshopperHost.Set(indoorCase, "W", true);
        host.Solve();

        Assert.Equal(error, Assert.Single(indoorCase.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        // A refused case writes nothing, not even the case folder.
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ClearDeletesTheWrittenCase()
    {
        Wire();
        Click("W");
        Assert.True(File.Exists(Path.Combine(dir, "office", "system", "controlDict")));

        // Clearing returns its own log line and also sets the component's message.
        Assert.Equal("Case folder cleared.", Click("X"));
        Assert.Equal("Cleared", indoorCase.Message);
        Assert.False(Directory.Exists(Path.Combine(dir, "office")));
    }
}
