namespace MetaFOAM;

/// <summary>
/// A way of running OpenFOAM commands for a case (Docker, WSL, blueCFD). The Run* calls do not add
/// the environment: callers pass <see cref="GetEnvPreamble"/> followed by the step commands.
/// </summary>
public interface IOpenFoamEngine
{
    /// <summary>The engine's name, as in <see cref="OpenFoamEngine"/>.</summary>
    string Name { get; }

    /// <summary>True when the engine can run now; otherwise <paramref name="reason"/> says why ("" when true).</summary>
    bool IsAvailable(out string reason);

    /// <summary>The commands that set up the OpenFOAM environment before the step commands.</summary>
    IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx);

    /// <summary>Writes the commands as a script in the case folder and returns its path.</summary>
    string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands);

    /// <summary>Runs the commands in a terminal the user can watch; returns the log.</summary>
    string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands, string? scriptFileName = null);

    /// <summary>Runs the commands without a window and waits; returns the log, throws on failure.</summary>
    string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120, string? scriptFileName = null);
}
