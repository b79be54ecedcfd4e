/*
 * Runs OpenFOAM command lists inside a WSL Linux distribution from Windows. Each list is joined
 * with " && " into one string and passed to wsl.exe as "-d <distro> --exec bash -lc <commands>". A
 * run goes either to a visible terminal window or headless through the command executor with a
 * timeout, and both paths can also write the same commands into a .bat file in the case folder.
 * GetEnvPreamble supplies shell setup (pipefail, OpenFOAM bashrc, cd into the case) for the front
 * of a list.
 */
namespace MetaFOAM;

using System.Diagnostics;
using System.Text;

/// <summary>
/// Runs the case through OpenFOAM-in-WSL.
/// </summary>
public sealed class WslEngine : IOpenFoamEngine
{
    private readonly ICommandExecutor _executor;

    /// <summary>
    /// Without an executor, processes are started by ProcessCommandExecutor; passing one replaces
    /// how commands are launched.
    /// </summary>
    public WslEngine(ICommandExecutor? executor = null)
    {
        _executor = executor ?? new ProcessCommandExecutor();
    }

    public string Name => "WSL";

    /// <summary>
    /// Checks run in order and the first failing check's message is returned; reason is empty only
    /// on success.
    /// </summary>
    public bool IsAvailable(out string reason)
    {
        if (!OperatingSystem.IsWindows())
        {
            reason = "WSL is only available on Windows.";
            return false;
        }
        if (WslDistro.ResolveWslExePath() is null)
        {
            reason = "wsl.exe was not found — install WSL first (wsl --install in an admin prompt).";
            return false;
        }
        var incompatibility = WslHealth.DiagnoseKnownIncompatibility();
        if (incompatibility is not null)
        {
            reason = incompatibility;
            return false;
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The case path is single-quoted and each ' becomes '\'' (close, escaped quote, reopen), e.g.
    /// C:\runs\it's gives cd '/mnt/c/runs/it'\''s'.
    /// </summary>
    public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx) => new[]
    {
        // A failed stage (decomposePar, snappyHexMesh, reconstructPar, ...) must fail
        // the whole pipeline instead of being masked by tee.
        "set -o pipefail",
        $"source {ctx.Profile.WslOpenFoamBashrc}",
        // Lets OpenMPI launch its processes when running as root.
        "export OMPI_ALLOW_RUN_AS_ROOT=1 OMPI_ALLOW_RUN_AS_ROOT_CONFIRM=1",
        $"cd '{ToWslPath(ctx.CaseDir).Replace("'", "'\\''")}'",
    };

    /// <summary>Converts a Windows path (from <c>Path.Combine</c>) to its WSL <c>/mnt/...</c> form for use in a <c>cd</c>.</summary>
    public static string ToWslPath(string windowsPath)
    {
        if (string.IsNullOrEmpty(windowsPath)) return windowsPath;
        var converted = windowsPath.Replace('\\', '/');
        // Only a leading drive letter is mapped, e.g. "D:\Cases\wind" becomes "/mnt/d/Cases/wind";
        // relative or UNC paths only get forward slashes.
        if (converted.Length >= 2 && converted[1] == ':' && char.IsLetter(converted[0]))
        {
            return $"/mnt/{char.ToLowerInvariant(converted[0])}{converted[2..]}";
        }
        return converted;
    }

    public string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands)
    {
        var path = Path.Combine(ctx.CaseDir, fileName);
        var body = string.Join(" && ", commands);
        // The ! assumes wsl.exe exists, which IsAvailable checks; a missing distribution throws
        // before any file is written.
        var wslExe = WslDistro.ResolveWslExePath()!;
        var distroArg = WslDistro.Resolve(ctx.Profile.WslDistroName)
            ?? throw new InvalidOperationException("No usable WSL Linux distribution is installed — install one via the Install Engines component.");
        var lines = new List<string>
        {
            "@echo off",
            "setlocal",
            // The distribution is passed explicitly because OpenFOAM may not be installed in the default one.
            $"\"{wslExe}\" -d {distroArg} --exec bash -lc \"{body}\"",
        };
        // Overwrites an existing script with the same name.
        File.WriteAllLines(path, lines, Encoding.ASCII);
        return path;
    }

    public string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands, string? scriptFileName = null)
    {
        if (scriptFileName is not null)
        {
            WriteRunScript(ctx, scriptFileName, commands);
        }
        const string holdOpen = "read -r _";
        // Commands run in a subshell; if any fails, the message is printed and read waits for
        // Enter, so the window stays open for reading the output. The script file gets the plain
        // joined commands without this fallback.
        var cmd = $"({string.Join(" && ", commands)}) || {{ echo; echo '*** FAILED - see the log files in the case folder. Press Enter to close. ***'; {holdOpen}; }}";
        var log = string.Empty;
        try
        {
            var wslExe = WslDistro.ResolveWslExePath()!;
            log += $"{DateTime.Now:HH:mm:ss}  Using WSL path: {wslExe}\n";
            log += $"{DateTime.Now:HH:mm:ss}  Launching WSL with command: {cmd}\n";
            EngineExecution.LaunchInWindowsTerminalOrCmd(_executor, wslExe, psi => AddWslArguments(psi, ctx, cmd));
            log += $"{DateTime.Now:HH:mm:ss}  WSL window opened\n";
        }
        catch (Exception ex)
        {
            // Launch errors are recorded in the returned log rather than thrown.
            log += $"\n{DateTime.Now:HH:mm:ss}  Error: {ex.Message}\n";
        }
        return log;
    }

    public string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120, string? scriptFileName = null)
    {
        if (scriptFileName is not null)
        {
            WriteRunScript(ctx, scriptFileName, commands);
        }
        // There is no hold-open fallback here, since a headless run has nobody to press Enter.
        var joined = string.Join(" && ", commands);
        var psi = new ProcessStartInfo { FileName = WslDistro.ResolveWslExePath()! };
        AddWslArguments(psi, ctx, joined);
        return EngineExecution.ExecuteHeadless(_executor, psi, timeoutMinutes, "WSL command");
    }

    private static void AddWslArguments(ProcessStartInfo psi, EngineRunContext ctx, string cmd)
    {
        var distroArg = WslDistro.Resolve(ctx.Profile.WslDistroName)
            ?? throw new InvalidOperationException("No usable WSL Linux distribution is installed — install one via the Install Engines component.");
        // ArgumentList passes each element as its own argument, so the whole command string
        // reaches bash -lc as a single argument without manual quoting.
        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add(distroArg);
        psi.ArgumentList.Add("--exec");
        psi.ArgumentList.Add("bash");
        psi.ArgumentList.Add("-lc");
        psi.ArgumentList.Add(cmd);
    }
}
