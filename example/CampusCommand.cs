// campus: builds the campus outdoor case from a building STL (and an optional vegetation STL),
// writes it and prints the write log, any failed modification and the meshing and solver steps.
// --terrain adds the terrain region; --run runs the written case's meshing steps headless
// through the container engine (GALREDOR_CONTAINER_CLI chooses its CLI).
using MetaFOAM;

static class CampusCommand
{
    public static int Run(string[] args)
    {
        string[] stls = args.Where(a => !a.StartsWith("--")).ToArray();
        if (stls.Length == 0)
        {
            Console.Error.WriteLine("usage: campus <building.stl> [<vegetation.stl>] [--terrain] [--run]");
            return 2;
        }

        // All six domain values 0: the case derives voxel size, margins and refinement offset.
        OutdoorPlusCaseCore c = CampusDefaults.Build("campus", Path.Combine(Path.GetTempPath(), "galredor"),
            new double[6], args.Contains("--terrain"),
            name => new STLMesh(name == "Building.stl" ? stls[0] : stls[1]), stls.Length > 1);
        CampusDefaults.ApplyProperTransient(c);
        Console.Write(c.WriteCase());
        Console.WriteLine($"Case written to {c.CaseDir}");

        IReadOnlyList<string> failed = ModLogDiagnostics.FailedModifications(c.ModLogs.ToString());
        Console.WriteLine(failed.Count == 0 ? "No failed modifications." : "Failed modifications:");
        foreach (string line in failed) Console.WriteLine("  " + line);

        IReadOnlyList<OpenFoamStep> meshing = c.GetMeshingSteps(parallel: false);
        Print("Meshing steps", meshing);
        Print("Solver steps", c.GetSimulationSteps(parallel: false));
        if (!args.Contains("--run")) return 0;

        DockerEngine engine = new();
        EngineRunContext ctx = new(c.CaseDir, OpenFoamInstallProfile.Umf);
        try
        {
            Console.Write(engine.RunHeadless(ctx, engine.GetEnvPreamble(ctx).Concat(meshing.SelectMany(s => s.Commands)).ToList()));
            Console.WriteLine("Meshing steps finished: exit status 0");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            Console.WriteLine("Meshing steps failed: exit status 1");
            return 1;
        }
    }

    static void Print(string title, IReadOnlyList<OpenFoamStep> steps)
    {
        Console.WriteLine(title + ":");
        foreach (OpenFoamStep s in steps)
        {
            Console.WriteLine($"  {s.Index,2} {s.Name}");
            foreach (string cmd in s.Commands) Console.WriteLine("       " + cmd);
        }
    }
}
