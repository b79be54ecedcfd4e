using System.Runtime.InteropServices;

namespace MetaFOAM;

public readonly struct CommandResult
{
    public CommandResult(int exitCode, string stdout, string stderr)
    {
        ExitCode = exitCode;
        StdOut = stdout;
        StdErr = stderr;
    }
    public int ExitCode { get; }
    public string StdOut { get; }
    public string StdErr { get; }
}

/// <summary>
/// The host's OCI container engine CLI.
///
/// Precedence: <c>GALREDOR_CONTAINER_CLI</c> → docker (incl. Docker Desktop's folder) →
/// podman → the bare default name. On macOS no engine found resolves to
/// <see langword="null"/>.
/// </summary>
public static class ContainerCli
{
    public const string OverrideVariable = "GALREDOR_CONTAINER_CLI";
    public const string NotFoundMessage = "No container engine found. Install Docker Desktop or Podman.";

    /// <summary>Podman's machine is not started by Docker Desktop, so the daemon message has to
    /// name it rather than telling someone to start Docker.</summary>
    public static bool IsPodman(string? cliPath)
        => cliPath is not null && CliName(cliPath).Contains("podman", StringComparison.OrdinalIgnoreCase);

    public static string CliName(string? cliPath)
    {
        if (string.IsNullOrEmpty(cliPath)) return "docker";
        var segments = cliPath.Split('/', '\\');
        return Path.GetFileNameWithoutExtension(segments[^1]);
    }

    public static string DaemonDownMessage(string? cliPath)
        => IsPodman(cliPath) ? "Podman machine is not running. Run 'podman machine start'."
                             : "Docker daemon is not running. Start Docker Desktop.";

    /// <summary>An override is trusted: a full path is used as-is, a bare name is searched for.</summary>
    public static string? Resolve()
    {
        string? forced = Environment.GetEnvironmentVariable(OverrideVariable)?.Trim();
        if (!string.IsNullOrEmpty(forced))
        {
            if (forced.Contains(Path.DirectorySeparatorChar) || forced.Contains(Path.AltDirectorySeparatorChar))
                return forced;
            return FindCli(forced) ?? forced;
        }

        string? found = FindCli("docker") ?? FindCli("podman");
        if (found is not null) return found;

        return !RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "docker.exe" : "docker")
            : null;
    }

    private static string? FindCli(string name)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            foreach (string dir in MacDockerPaths.BinDirs)
            {
                string p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // Linux/Windows: the well-known install dirs first, then PATH.
        string exe = name + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "");
        foreach (string dir in WellKnownDirs(name))
        {
            string p = Path.Combine(dir, exe);
            if (File.Exists(p)) return p;
        }
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string p = Path.Combine(dir.Trim(), exe);
                if (File.Exists(p)) return p;
            }
            catch
            {
                // A malformed PATH segment must not abort the probe.
            }
        }
        return null;
    }

    private static IEnumerable<string> WellKnownDirs(string name)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) yield break;

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (name == "docker")
        {
            // Docker Desktop's install folders under Program Files.
            yield return Path.Combine(programFiles, "Docker", "Docker", "resources", "bin");
            yield return Path.Combine(programFiles, "Docker", "Docker", "resources");
        }
        else if (name == "podman")
        {
            yield return Path.Combine(programFiles, "RedHat", "Podman");
        }
    }
}
