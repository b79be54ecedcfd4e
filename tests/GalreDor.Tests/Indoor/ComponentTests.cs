/*
 * Tests each Indoor Grasshopper component on its own. Solved loads the Indoor plugin into a fresh
 * GrasshopperHost, places one component by name, sets text inputs and solves. Out then reads the
 * first output, and Error reads the single error message. Geometry is passed as strings: a
 * four-point wall opening in the x = 0 plane, and a zone given as two corner points. The class
 * belongs to the "Component server" xUnit collection, so it never runs in parallel with other
 * tests in that collection that change the server's proxies.
 */
using GalreDor.Example;
using Grasshopper;
using Grasshopper.Kernel;
using GUI;
using Indoor;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.Indoor;

/// <summary>The Indoor components as the example drives them: loaded, placed, inputs set, solved.</summary>
[Collection("Component server")]
public class ComponentTests
{
    /// <summary>
    /// Four corners of a 1 x 1 m square in the x = 0 plane, from z 1 to z 2. The inlet test expects
    /// its flow along +x, and the outlet test expects its top at z = 2.
    /// </summary>
    private const string WallOpening = "0,1,1 0,2,1 0,2,2 0,1,2";
    /// <summary>
    /// Min and max corners of a 1 x 2 x 0.5 m box; AssertZone checks these same six numbers.
    /// </summary>
    private const string ZoneBox = "1,1,2 2,3,2.5";

    /// <summary>
    /// Each call builds its own host and loads Indoor again, so no call sees another's components.
    /// Inputs are set in the given order before the one Solve.
    /// </summary>
    private static GH_Component Solved(string name, params (string Input, string Value)[] inputs)
    {
        var host = new GrasshopperHost();
        host.Load("Indoor");
        var component = host.Place(name);
        foreach (var (input, value) in inputs) GrasshopperHost.Set(component, input, value);
        host.Solve();
        return component;
    }

    /// <summary>
    /// Reads the first output parameter by its nickname. SingleOrDefault gives null when nothing
    /// was produced, as after an error, and throws if more than one item came out.
    /// </summary>
    private static object? Out(GH_Component c) => GrasshopperHost.Output(c, c.Params.Output[0].NickName).SingleOrDefault();

    /// <summary>
    /// Assert.Single fails unless exactly one error was raised, so both a missing error and a
    /// second error are caught.
    /// </summary>
    private static string Error(GH_Component c) => Assert.Single(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));

    private static void AssertZone(Aabb zone)
    {
        Assert.Equal((1.0, 1.0, 2.0), (zone.Min.X, zone.Min.Y, zone.Min.Z));
        Assert.Equal((2.0, 3.0, 2.5), (zone.Max.X, zone.Max.Y, zone.Max.Z));
    }

    [Fact]
    public void InletBlowsAlongSurfaceNormalAndOutletKeepsItsSurface()
    {
        // The square's normal lies along x, so a speed of 0.8 m/s becomes the vector (0.8, 0, 0),
        // and T = 18 is kept in Celsius.
        var inlet = Assert.IsType<IndoorInlet>(Out(Solved("Indoor Inlet", ("S", WallOpening), ("V", "0.8"), ("T", "18"))));
        Assert.Equal((0.8, 0.0, 0.0), (inlet.Velocity.X, inlet.Velocity.Y, inlet.Velocity.Z));
        Assert.Equal(18, inlet.TemperatureC);

        var outlet = Assert.IsType<IndoorOutlet>(Out(Solved("Indoor Outlet", ("S", WallOpening))));
        // The outlet keeps the surface as given: its bounding box still tops out at z = 2.
        Assert.Equal(2, outlet.Surface.GetBoundingBox(true).Max.Z);

        // Setting V without S still gives exactly this one error.
        Assert.Equal("A valid planar Brep surface is required.", Error(Solved("Indoor Inlet", ("V", "0.8"))));
    }

    [Fact]
    public void SinkTakesResistancesPerAxis()
    {
        // The resistances d come from a comma list with one value per axis. No f input is set, and
        // the sink reports 20 on each axis.
        var sink = Assert.IsType<IndoorMomentumSink>(Out(Solved("Indoor Sink", ("Z", ZoneBox), ("d", "1,2,3"))));
        Assert.Equal(new double[] { 1, 2, 3 }, sink.D);
        Assert.Equal(new double[] { 20, 20, 20 }, sink.F);
        Assert.Equal(3, sink.Zone.BoundingBox.Max.Y);

        Assert.Equal("A valid Zone box is required.", Error(Solved("Indoor Sink", ("d", "1,2,3"))));
    }

    [Fact]
    public void MomentumSourceTargetsMeanVelocityOverItsZone()
    {
        var source = Assert.IsType<IndoorMomentumSource>(Out(Solved("Momentum Source", ("Z", ZoneBox), ("U", "0,0,-1.5"))));
        Assert.Equal(new double[] { 0, 0, -1.5 }, source.Ubar);
        AssertZone(source.Zone);

        // Both corners at z = 2 make a box of zero height. It is refused with one error and no
        // output at all.
        var flat = Solved("Momentum Source", ("Z", "1,1,2 2,3,2"));
        Assert.Equal("A valid Zone box is required.", Error(flat));
        Assert.Null(Out(flat));
    }

    [Theory]
    [InlineData("Heat Source", "Q", "T")]
    [InlineData("CO2 Emitter", "IR", "CO2")]
    [InlineData("Viral Emitter", "IR", "viral")]
    public void ScalarSourcesNameTheirField(string component, string rateInput, string field)
    {
        // The three scalar components take differently named rate inputs but all yield
        // IndoorScalarSource; only Field tells them apart.
        var source = Assert.IsType<IndoorScalarSource>(Out(Solved(component, ("Z", ZoneBox), (rateInput, "0.002"))));
        Assert.Equal(field, source.Field);
        Assert.Equal(0.002, source.Rate);
        AssertZone(source.Zone);

        Assert.Equal("A valid Zone box is required.", Error(Solved(component, (rateInput, "0.002"))));
    }

    [Fact]
    public void WallTemperatureTurnsCelsiusIntoKelvin()
    {
        // 22 °C plus 273.15 gives 295.15 K, compared to nine decimal places.
        Assert.Equal(295.15, (double)Out(Solved("Indoor Wall", ("T", "22")))!, 9);
    }

    [Fact]
    public void LoadingReadsIndoorInfoAndRegistersWidgetsOnce()
    {
        // Every toggle proxy is removed first, so the counts below measure only what Load
        // registers.
        var proxies = Instances.ComponentServer.ObjectProxies;
        bool Toggle(IGH_ObjectProxy p) => p.Type == typeof(GH_ToggleParam);
        foreach (var p in proxies.Where(Toggle).ToList()) proxies.Remove(p);
        var host = new GrasshopperHost();
        host.Load("Indoor");
        Assert.Single(proxies, Toggle);
        // A second, different plugin name is loaded after Indoor, yet the toggle stays registered
        // once and Infos holds a single entry.
        host.Load("FluidX3D");

        Assert.Single(host.Infos);
        Assert.Single(proxies, Toggle);
        // Every proxy on the server is instantiated, so the category check covers all components
        // there, not only Indoor's.
        var components = proxies.Select(p => p.CreateInstance()).OfType<GH_Component>().ToList();
        Assert.Contains(components, c => c.Name == "Indoor Inlet" && c.SubCategory == "09 | Indoor");
        Assert.All(components, c => Assert.Equal("GalreDor", c.Category));
    }
}
