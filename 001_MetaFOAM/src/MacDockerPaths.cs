using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MetaFOAM;

/// <summary>
/// Where Docker Desktop and Podman put their CLIs on macOS. Apps started from the Finder get a
/// minimal PATH, so these folders are searched instead of PATH and put in front of it for headless runs.
/// </summary>
public static class MacDockerPaths
{
    public static IEnumerable<string> BinDirs => new[]
    {
        "/usr/local/bin",
        "/opt/homebrew/bin",
        "/Applications/Docker.app/Contents/Resources/bin",
        "/opt/podman/bin",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker", "bin"),
    };

    /// <summary>Puts <see cref="BinDirs"/> in front of the process's PATH (macOS only), without duplicates.</summary>
    public static void PrependToProcessPath(ProcessStartInfo psi)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        string current = psi.Environment.TryGetValue("PATH", out string? path) ? path ?? "" : "";
        var dirs = BinDirs.Concat(current.Split(':', StringSplitOptions.RemoveEmptyEntries)).Distinct();
        psi.Environment["PATH"] = string.Join(":", dirs);
    }
}
