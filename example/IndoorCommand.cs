// `indoor`: loads the Indoor plug-in, places an Indoor Case with an Indoor Inlet and an Indoor Outlet
// wired in (and each Sink, Momentum Source, Heat Source, CO2 Emitter, Viral Emitter or Indoor Wall
// that an argument names, wired into its input), sets the inputs from "--Component.Input value"
// arguments, clicks Write (Clear with --clear), and prints the logs and the case folder's files.
// The case goes to <temp>/galredor/<name> unless --Indoor.Dir says otherwise. Exit code 1 when
// the Indoor Case reports an error.
using Grasshopper;
using Grasshopper.Kernel;
using Indoor;

namespace GalreDor.Example;

public static class IndoorCommand
{
    /// <summary>The components an argument may add, and the Indoor Case input each one feeds.</summary>
    private static readonly (string Component, string Input)[] Feeders =
    {
        ("Indoor Sink", "S"), ("Momentum Source", "Src"), ("Heat Source", "Src"),
        ("CO2 Emitter", "Src"), ("Viral Emitter", "Src"), ("Indoor Wall", "WT"),
    };

    public static int Run(string[] args)
    {
        bool clear = args.Contains("--clear");
        args = args.Where(a => a != "--clear").ToArray();
        var named = args.Where(a => a.StartsWith("--")).Select(a => a[2..].Split('.')[0].ToLowerInvariant()).ToHashSet();

        var host = new GrasshopperHost();
        host.Load("Indoor");
        var indoorCase = host.Place("Indoor Case");
        var placed = new List<GH_Component> { indoorCase };
        void Feed(string component, string input)
        {
            var c = host.Place(component);
            GrasshopperHost.Wire(c, c.Params.Output[0].NickName, indoorCase, input);
            placed.Add(c);
        }
        Feed("Indoor Inlet", "I");
        Feed("Indoor Outlet", "O");
        foreach (var (component, input) in Feeders)
            if (Instances.ComponentServer.ObjectProxies.Any(p => p.Desc.Name == component && (named.Contains(p.Desc.NickName.ToLowerInvariant()) || named.Contains(component.ToLowerInvariant()))))
                Feed(component, input);

        GrasshopperHost.Set(indoorCase, "Dir", Path.Combine(Path.GetTempPath(), "galredor"));
        try { GrasshopperHost.SetFromArguments(placed, args); }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: indoor --Indoor.R \"x0,y0,z0 x1,y1,z1\" --Inlet.S <4 corners> --Outlet.S <4 corners> [--Component.Input value ...] [--clear]");
            return 2;
        }
        GrasshopperHost.Set(indoorCase, clear ? "X" : "W", true);
        host.Solve();

        foreach (var line in placed.Skip(1).SelectMany(GrasshopperHost.Report))
            Console.WriteLine(line);
        Console.WriteLine($"{indoorCase.Name} [{indoorCase.Message}]");
        foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning })
            foreach (var text in indoorCase.RuntimeMessages(level))
                Console.WriteLine($"  {level}: {text}");
        if (GrasshopperHost.Output(indoorCase, "C").SingleOrDefault() is not IndoorCase ic)
            return 1;

        Console.Write(ic.ModLogs);
        Console.WriteLine(GrasshopperHost.Output(indoorCase, "L").Single());
        if (!Directory.Exists(ic.CaseDir))
        {
            Console.WriteLine($"{ic.CaseDir}: no folder");
            return 0;
        }
        Console.WriteLine($"{ic.CaseDir}:");
        foreach (var file in Directory.GetFiles(ic.CaseDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            Console.WriteLine("  " + Path.GetRelativePath(ic.CaseDir, file));
        return 0;
    }
}
