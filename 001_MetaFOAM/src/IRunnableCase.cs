namespace MetaFOAM;

/// <summary>
/// Implemented by generated MetaFOAM cases so that they can be meshed, checked and solved.
/// Failures that the caller should show as text are returned as the result message
/// instead of being thrown.
/// </summary>
public interface IRunnableCase
{
    /// <summary>Write the OpenFOAM case directory and run the mesher.</summary>
    string RunMeshing(OpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 120);

    /// <summary>Run the case solver on an engine.</summary>
    string RunSimulation(OpenFoamEngine engine, bool parallel, int directionIndex = -1, bool headless = false, int timeoutMinutes = 240);

    /// <summary>Whether the case can be run on this engine; false with a reason otherwise.</summary>
    bool IsEngineAvailable(OpenFoamEngine engine, out string reason);

    /// <summary>Run a read-only mesh-quality check. <paramref name="regionName"/> selects a named mesh region; null/empty means the whole mesh.</summary>
    string RunCheckMesh(OpenFoamEngine engine, string regionName = null, int timeoutMinutes = 10);

    /// <summary>Run meshing then simulation. Default: meshing followed by RunSimulation, each with half the timeout.</summary>
    string RunMeshAndSimulate(OpenFoamEngine engine, bool parallel, int directionIndex = -1, int timeoutMinutes = 360)
        => RunMeshing(engine, parallel, headless: true, timeoutMinutes: timeoutMinutes / 2)
           + System.Environment.NewLine
           + RunSimulation(engine, parallel, directionIndex, timeoutMinutes: timeoutMinutes - timeoutMinutes / 2);

    /// <summary>Number of flow directions the case offers. 1 = none (default).</summary>
    int DirectionCount => 1;

    /// <summary>Labels for each direction index. Empty = no directions.</summary>
    System.Collections.Generic.IReadOnlyList<string> DirectionLabels => System.Array.Empty<string>();
}
