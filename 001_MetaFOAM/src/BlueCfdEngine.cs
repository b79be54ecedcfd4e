/*
 * Runs OpenFOAM command lists on Windows through blueCFD-Core. The availability check looks at the
 * OS and the setvars batch path. WriteRunScript rewrites each bash-style command into cmd.exe form
 * with NormalizeForBlueCfd and saves the result as a batch file in the case folder. RunInteractive
 * launches that file with cmd.exe without waiting, while RunHeadless waits through EngineExecution
 * and the injected executor. GetEnvPreamble returns setup lines for callers to put ahead of their
 * commands; nothing here adds them itself.
 */
using System.Text.RegularExpressions;

namespace MetaFOAM;

/// <summary>BlueCFD setvars batch file plus engine helpers (Windows).</summary>
public sealed class BlueCfdEngine : IOpenFoamEngine
{
    private readonly ICommandExecutor _executor;

    public BlueCfdEngine(ICommandExecutor? executor = null)
    {
        // A null executor falls back to ProcessCommandExecutor, and every process launch in this
        // class goes through this field.
        _executor = executor ?? new ProcessCommandExecutor();
    }
    public string Name => "BlueCFD";

    public bool IsAvailable(out string reason) => IsAvailable(UmfInstallConfig.BlueCfdSetvarsBatch, out reason);

    public bool IsAvailable(OpenFoamInstallProfile profile, out string reason)
        => IsAvailable(profile.BlueCfdSetvarsBatch, out reason);

    private static bool IsAvailable(string setvarsBatch, out string reason)
    {
        if (!OperatingSystem.IsWindows())
        {
            reason = "BlueCFD is only available on Windows.";
            return false;
        }

        if (!File.Exists(setvarsBatch))
        {
            reason = $"BlueCFD setvars batch not found at '{setvarsBatch}'. " +
                     "Install blueCFD-Core 2024 under 'C:\\blueCFD-Core\\2024', " +
                     "or set GALREDOR_BLUECFD_DIR to the install folder.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx)
    {
        // Order matters: setlocal keeps the variables set below local to the script, and setvars
        // runs before the PATH prepend so the prepended entries end up ahead of whatever setvars
        // put there. cd /d also switches drive when the case is on another drive letter.
        return new[]
        {
            "setlocal enableextensions",
            $"call \"{ctx.Profile.BlueCfdSetvarsBatch}\"",
            "set PATH=" + ctx.Profile.BlueCfdPathPrepend + ";%PATH%",
            $"cd /d \"{ctx.CaseDir}\""
        };
    }

    public string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands)
    {
        string path = Path.Combine(ctx.CaseDir, fileName);
        File.WriteAllLines(path, NormalizeAll(commands));
        return path;
    }

    /// <summary>Translates a pipeline command stream for the Windows (blueCFD/MS-MPI) toolchain.</summary>
    private static IReadOnlyList<string> NormalizeAll(IReadOnlyList<string> commands)
    {
        var normalized = new string[commands.Count];
        for (int i = 0; i < commands.Count; i++)
        {
            normalized[i] = NormalizeForBlueCfd(commands[i]);
        }

        return normalized;
    }

    /// <summary>bash→cmd translation for a single command.</summary>
    public static string NormalizeForBlueCfd(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return command;
        }

        // Example: for d in processor*; do rm -r $d; done matches, has each double quote escaped
        // as backslash-quote, and is wrapped in bash -c; none of the rewrites below touch it.
        if (Regex.IsMatch(command, @"^\s*for\s.+;\s*do\s"))
        {
            // bash-only loop construct: cmd.exe cannot run it, so route it through bash.
            return "bash -c \"" + command.Replace("\"", "\\\"") + "\"";
        }

        // Example: $FOAM_USER_APPBIN/myTool -case . becomes a double-quoted %FOAM_USER_APPBIN%
        // path joined to myTool with backslashes, so cmd.exe expands the variable and a space in
        // the install path stays inside one argument.
        command = Regex.Replace(
            command,
            @"\$FOAM_USER_APPBIN/([A-Za-z0-9_]+)",
            "\"%FOAM_USER_APPBIN%\\\\$1\"");
        command = Regex.Replace(
            command,
            @"\$FOAM_USER_LIBBIN/([A-Za-z0-9_]+)",
            "\"%FOAM_USER_LIBBIN%\\\\$1\"");

        // Tokens NOT redirected above (e.g. in loop bodies) stay as $VAR — cmd.exe does not
        // expand them, so swap in the %VAR% form instead of leaving them undefined.
        command = command.Replace("$FOAM_USER_APPBIN", "%FOAM_USER_APPBIN%");
        command = command.Replace("$FOAM_USER_LIBBIN", "%FOAM_USER_LIBBIN%");

        command = Regex.Replace(command, @"\bmpirun\b", "mpiexec");

        // Option stripping runs only when mpiexec is present after the rename, so a command
        // without MPI keeps any --bind-to or --mca text untouched.
        if (Regex.IsMatch(command, @"\bmpiexec\b"))
        {
            // Open MPI / MPICH options that MS-MPI's mpiexec rejects.
            command = command.Replace(
                " --oversubscribe --bind-to core:overload-allowed --mca rtc ^hwloc",
                "");
            // The exact string above removes the common combined form first; these patterns then
            // catch each option on its own, taking one value for --bind-to, two for --mca and none
            // for the bare flags.
            command = Regex.Replace(command, @"\s--bind-to\s+\S+", "");
            command = Regex.Replace(command, @"\s--mca\s+\S+\s+\S+", "");
            command = Regex.Replace(command, @"\s--(?:oversubscribe|use-hwthread-cpus)\b", "");
        }

        // This applies to every command, not only MPI ones: mpirun -np 4 simpleFoam -parallel ends
        // up as mpiexec -n 4 simpleFoam -parallel.
        command = Regex.Replace(command, @"\s-np\s+", " -n ");
        return command;
    }

    public string RunInteractive(
        EngineRunContext ctx,
        IReadOnlyList<string> commands,
        string? scriptFileName = null)
    {
        string cmdPath = WriteRunScript(ctx, scriptFileName ?? "Run.bat", commands);

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            RedirectStandardOutput = false,
            CreateNoWindow = false,
            WorkingDirectory = ctx.CaseDir
        };
        psi.ArgumentList.Add("/C");
        psi.ArgumentList.Add(cmdPath);
        _executor.Start(psi);
        // Start does not wait, so the returned text is only the commands joined with comma-space,
        // not any process output.
        return string.Join(", ", commands);
    }

    public string RunHeadless(
        EngineRunContext ctx,
        IReadOnlyList<string> commands,
        int timeoutMinutes = 120,
        string? scriptFileName = null)
    {
        string cmdPath = WriteRunScript(ctx, scriptFileName ?? "Run_headless.bat", commands);
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            WorkingDirectory = ctx.CaseDir
        };
        psi.ArgumentList.Add("/c");
        psi.ArgumentList.Add(cmdPath);
        // Blocks until exit or timeout; a non-zero exit throws with the combined output, otherwise
        // stdout followed by stderr is returned.
        return EngineExecution.ExecuteHeadless(_executor, psi, timeoutMinutes, $"Batch '{cmdPath}'");
    }
}
