// `indoor-components`: loads the Indoor plug-in, places the components that feed an Indoor Case
// (Inlet, Outlet, Sink, Momentum Source, Heat Source, CO2 Emitter, Viral Emitter, Indoor Wall),
// sets their inputs from "--Component.Input value" arguments, solves, and prints each one's outputs
// and runtime messages. Exit code 1 when a component reports an error.
namespace GalreDor.Example;

public static class IndoorComponentsCommand
{
    private static readonly string[] Components =
    {
        "Indoor Inlet", "Indoor Outlet", "Indoor Sink", "Momentum Source",
        "Heat Source", "CO2 Emitter", "Viral Emitter", "Indoor Wall",
    };

    public static int Run(string[] args)
    {
        var host = new GrasshopperHost();
        host.Load("Indoor");
        foreach (var info in host.Infos)
            Console.WriteLine($"Loaded {info.Name} {info.AssemblyVersion}: {info.Description}");

        var placed = Components.Select(host.Place).ToList();
        try { GrasshopperHost.SetFromArguments(placed, args); }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("inputs: " + string.Join(" ", placed.SelectMany(c => c.Params.Input.Select(p => $"--{c.NickName}.{p.NickName}"))));
            return 2;
        }
        host.Solve();

        foreach (var line in placed.SelectMany(GrasshopperHost.Report))
            Console.WriteLine(line);
        return placed.Any(c => c.RuntimeMessages(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error).Count > 0) ? 1 : 0;
    }
}
