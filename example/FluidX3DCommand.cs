// `fluidx3d`: loads the FluidX3D plug-in, wires ABL Flow and FluidX3D Run Settings into FluidX3D Run,
// gives it building boxes (each "x0,y0,z0 x1,y1,z1") and clicks Prepare, then prints the components and the
// prepared folder's files. --run then clicks Run (the source tree: Settings' Source Dir, else
// EDDY_FLUIDX3D_SOURCE, else the default install folder). Other "--Component.Input value" arguments
// set inputs (e.g. --ABL.U 6, --ABL.D 1,0,0, "--Fx3D Settings.M" 2000). Exit code 1 on a component error.
using Grasshopper.Kernel;

namespace GalreDor.Example;

public static class FluidX3DCommand
{
    public static int Run(string[] args)
    {
        var boxes = args.TakeWhile(a => !a.StartsWith("--")).Cast<object>().ToArray();
        if (boxes.Length == 0)
        {
            Console.Error.WriteLine("usage: fluidx3d <box> [<box>...] [--run] [--Component.Input value...]   (box: \"x0,y0,z0 x1,y1,z1\")");
            return 2;
        }
        var host = new GrasshopperHost();
        host.Load("FluidX3D");
        var abl = host.Place("ABL Flow");
        var settings = host.Place("FluidX3D Run Settings");
        var run = host.Place("FluidX3D Run");
        GrasshopperHost.Wire(abl, "ABL", run, "ABL");
        GrasshopperHost.Wire(settings, "S", run, "S");
        GrasshopperHost.Set(run, "B", boxes);
        GrasshopperHost.Set(run, "Dir", Path.Combine(Path.GetTempPath(), "galredor"));
        try { GrasshopperHost.SetFromArguments(new[] { abl, settings, run }, args.Skip(boxes.Length).Where(a => a != "--run").ToArray()); }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }

        GrasshopperHost.Set(run, "P", true);
        host.Solve();
        foreach (var line in new[] { abl, settings, run }.SelectMany(GrasshopperHost.Report)) Console.WriteLine(line);
        string folder = (string)GrasshopperHost.Output(run, "F").Single()!;
        if (Directory.Exists(folder))
            foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order())
                Console.WriteLine($"  {Path.GetRelativePath(folder, f)} ({new FileInfo(f).Length} bytes)");

        if (args.Contains("--run") && run.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count == 0)
        {
            GrasshopperHost.Set(run, "R", true);
            host.Solve();
            foreach (var line in GrasshopperHost.Report(run)) Console.WriteLine(line);
            // The launch does not wait; give the build a moment to report before the prompt returns.
            string log = Path.Combine(folder, "build", "make.log");
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Thread.Sleep(300);
        }
        return run.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0 ? 1 : 0;
    }
}
