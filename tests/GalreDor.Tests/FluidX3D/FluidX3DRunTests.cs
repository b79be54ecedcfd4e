/*
 * Drives the FluidX3D plug-in's ABL Flow, Run Settings and Run components through a
 * GrasshopperHost and checks what the Run component reports and writes to disk. Each test starts
 * from the constructor's set-up: one 10 by 10 by 20 m box building on ground Z = 5, its own temp
 * folder as Dir, and the Settings output wired into Run's S input, while the ABL link is wired by
 * each test that wants it. Setting P prepares the case under Dir/FluidX3D, setting R prepares it
 * and then launches a build there, and every test sets its inputs before one Solve.
 */
using System.Globalization;
using FluidX3D;
using GalreDor.Example;
using Grasshopper.Kernel;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.FluidX3D;

/// <summary>
/// The FluidX3D plug-in's components as the example drives them, wired as a user wires them: ABL Flow and
/// Run Settings into FluidX3D Run, with the stand-in FluidX3D source tree (stubs/FluidX3D) as the Source Dir.
/// </summary>
[Collection("Component server")]
public class FluidX3DRunTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, and
    /// Dispose deletes that folder with everything the run wrote into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galredor-fx3d-").FullName;
    /// <summary>
    /// Tests in the same xUnit collection run one after another, not in parallel, so no two tests
    /// drive components at once.
    /// </summary>
    private readonly GrasshopperHost _host = new();
    private readonly GH_Component _abl, _settings, _run;

    public FluidX3DRunTests()
    {
        _host.Load("FluidX3D");
        (_abl, _settings, _run) = (_host.Place("ABL Flow"), _host.Place("FluidX3D Run Settings"), _host.Place("FluidX3D Run"));
        // A 10 x 10 x 20 m building standing on ground Z = 5.
        Set(_run, "B", "0,0,5 10,10,25");
        Set(_run, "Dir", _dir);
        Set(_settings, "Z", 5.0);
        Set(_settings, "S", Path.Combine(RepoRoot(), "stubs", "FluidX3D"));
        // Only Settings to Run is wired here; each test wires ABL to Run itself, so
        // RunWithoutAblIsAnError can leave that link out.
        GrasshopperHost.Wire(_settings, "S", _run, "S");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static void Set(GH_Component c, string input, object value) => GrasshopperHost.Set(c, input, value);

    /// <summary>
    /// Climbs from the test binaries' folder to the first ancestor holding GalreDor.sln. If none
    /// holds it, dir becomes null and the loop throws.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "GalreDor.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// Case("") is the case folder itself; RunWithoutAblIsAnError checks that this folder never
    /// appears.
    /// </summary>
    private string Case(string file) => Path.Combine(_dir, "FluidX3D", file);

    [Fact]
    public void SettingsComponentCarriesItsInputs()
    {
        Set(_settings, "M", 2000);
        Set(_settings, "I", true);
        _host.Solve();

        var st = Assert.IsType<FluidX3DRunSettings>(GrasshopperHost.Output(_settings, "S").Single());
        Assert.Equal("Interactive @ 2000MB", _settings.Message);
        Assert.Equal((2000, 360.0, 30.0, 5.0, true), (st.MemoryMb, st.SimSeconds, st.ExportIntervalSeconds, st.GroundZ, st.Interactive));
    }

    [Theory]
    [InlineData(false, 4, 105)]
    [InlineData(true, -4, 305)]
    public void PrepareWritesTheCaseFromBuildingsAndAbl(bool interactive, int dy, int y)
    {
        Set(_abl, "U", 6.0);
        // D = (3, dy, 0) with |dy| = 4 > 3 makes Y the dominant axis, its sign following dy, and
        // the unit direction (0.6, ±0.8) is what fx and fy must show. For -Y the upstream side is
        // y = 410, so the building centre lands at 410 - 105 = 305.
        Set(_abl, "D", $"3,{dy},0");
        Set(_settings, "I", interactive);
        GrasshopperHost.Wire(_abl, "ABL", _run, "ABL");
        Set(_run, "P", true);
        _host.Solve();

        Assert.Equal("Prepared", _run.Message);
        Assert.Equal(new[] { Path.Combine(_dir, "FluidX3D"), Path.Combine(_dir, "VTK") }, new[] { "F", "C" }.Select(o => GrasshopperHost.Output(_run, o).Single()));
        Assert.Empty(_run.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        // Reads the run component's fifth input through dynamic, so the test needs no reference to
        // that parameter's type; its first stored value must be false after the solve.
        Assert.Equal(false, ((dynamic)_run.Params.Input[4]).PersistentData[0]);

        string setup = File.ReadAllText(Case("setup.cpp"));
        // Domain around the 20 m tall building, along the flow's dominant axis (Y): 5 H upstream, 15 H downstream, 5 H each side, 6 H above.
        Assert.Contains("si_Lx = 210.0f, si_Ly = 410.0f, si_Lz = 140.0f", setup);
        Assert.Contains("si_u = 6.0f, si_zref = 10.0f, si_z0 = 0.1f", setup);
        Assert.Contains(string.Format(CultureInfo.InvariantCulture, "fx = 0.6f, fy = {0:0.0}f", dy / 5.0), setup);
        double U(double z) => 6.0 * Math.Log((z + 0.1) / 0.1) / Math.Log(10.1 / 0.1);
        // With zref = 10 and z0 = 0.1, U(10) = 6 * ln(101) / ln(101) = 6 exactly, so that entry is
        // written as a plain 6.
        Assert.Contains(string.Format(CultureInfo.InvariantCulture, "z = 5 m: {0:0.###}, z = 10 m: 6, z = 20 m: {1:0.###}, z = 140 m: {2:0.###}", U(5), U(20), U(140)), setup);
        Assert.Contains("resolution(float3(si_Lx, si_Ly, si_Lz), 1000u)", setup);
        // The building stands on the ground (Ground Z = 5), 5 H from the upstream side (y = 0 for +Y, y = 410 for -Y).
        Assert.Contains($"float3(105.0f/dx, {y}.0f/dx, 0.5f+10.0f/dx)", setup);
        // The STL has its base at z = 0: the building's 5 to 25 m span is shifted down by the
        // ground Z of 5, giving 0 to 20.
        var stl = Aabb.FromMesh(new STLMesh(Case("stl/buildings.stl")));
        Assert.Equal((0.0, 20.0), (stl.Min.Z, stl.Max.Z));

        // Interactive runs get the graphics define, and the others instead export VTK into the C
        // output folder, so each assert checks one file against I.
        Assert.Equal(interactive, File.ReadAllText(Case("defines.hpp")).Contains("#define INTERACTIVE_GRAPHICS"));
        Assert.Equal(!interactive, setup.Contains($"write_device_to_vtk(\"{Path.Combine(_dir, "VTK")}/\")"));
        Assert.All(new[] { "run_fluidx3d.sh", "run_fluidx3d.command", "run_fluidx3d.bat" }, f => Assert.True(File.Exists(Case("scripts/" + f)), f));
        Assert.Contains("NON-COMMERCIAL", File.ReadAllText(Case("README.txt")));
    }

    [Fact]
    public void RunLaunchesTheBuildInACopyOfTheSourceTree()
    {
        GrasshopperHost.Wire(_abl, "ABL", _run, "ABL");
        Set(_run, "R", true);
        _host.Solve();

        Assert.Equal("Launched", _run.Message);
        string log = Case("build/make.log");
        string text = "";
        // The build keeps running after Solve returns, so the log is polled every 100 ms, up to
        // 200 tries (about 20 s), until it holds "setup:". If it never does, the asserts below
        // fail on whatever text was last read.
        for (int i = 0; i < 200 && !text.Contains("setup:"); i++, Thread.Sleep(100))
            if (File.Exists(log)) text = File.ReadAllText(log);
        Assert.Contains("target: Linux", text);
        Assert.Contains("#define SUBGRID", text);
        // U is left unset here, so the profile's 10 m entry reads 5, where the prepare test sets
        // 6.
        Assert.Contains("z = 10 m: 5,", text);
    }

    [Fact]
    public void RunWithoutAblIsAnError()
    {
        Set(_run, "P", true);
        _host.Solve();

        Assert.Contains("Connect an 'ABL Flow' component (supplies reference speed, height, roughness and direction).", _run.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        // A missing ABL link stops the run before any case folder is created.
        Assert.False(Directory.Exists(Case("")));
    }

    [Fact]
    public void RunWithoutASourceTreeWarnsAndDoesNotLaunch()
    {
        string missing = Path.Combine(_dir, "no-source");
        Set(_settings, "S", missing);
        GrasshopperHost.Wire(_abl, "ABL", _run, "ABL");
        Set(_run, "R", true);
        _host.Solve();

        Assert.StartsWith("FluidX3D is not installed (looked in: " + missing + ")", Assert.Single(_run.RuntimeMessages(GH_RuntimeMessageLevel.Warning)));
        Assert.StartsWith("FluidX3D source not found in " + missing, Assert.Single(_run.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        // The case is still written before the missing source tree stops the launch; only the
        // build folder never appears.
        Assert.True(File.Exists(Case("setup.cpp")));
        Assert.False(Directory.Exists(Case("build")));
    }
}
