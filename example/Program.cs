// The example program: does Grasshopper's part for the two plug-ins and calls the MetaFOAM library.
// One command a start; see README.md.

return args.FirstOrDefault() switch
{
    "campus" => CampusCommand.Run(args[1..]),
    "indoor-components" => GalreDor.Example.IndoorComponentsCommand.Run(args[1..]),
    "fluidx3d" => GalreDor.Example.FluidX3DCommand.Run(args[1..]),
    "indoor" => GalreDor.Example.IndoorCommand.Run(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <command> [options]");
    return 2;
}
