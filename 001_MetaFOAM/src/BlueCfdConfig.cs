/*
 * Finds a blueCFD-Core installation each time a property is read and builds the launcher, MSYS and
 * OpenFOAM paths from it. ResolveInstall first tries the folder named by the EnvironmentVariable
 * override. If that fails, it builds a candidate list from the Windows uninstall registry, fixed
 * default folders and a scan of fixed drives, and takes the first folder that holds one of the
 * setvars launcher batches. Every candidate goes through NormalizeConfiguredRoot, so quoted paths,
 * launcher or executable file paths and trailing separators all reduce to one folder form. Nothing
 * is cached, so CoreDir and every path built on it reflect the disk and environment at the moment
 * of the call.
 */
using System.IO;
using Microsoft.Win32;

namespace MetaFOAM;

/// <summary>
/// blueCFD-Core OpenFOAM 12 + MSYS2 environment resolution.
///
/// The installation can live anywhere on disk and/or be overridden with the
/// GALREDOR_BLUECFD_DIR environment variable. The install is resolved on every
/// use (never cached).
/// </summary>
public static class BlueCfdConfig
{
    /// <summary>Environment variable pointing to the blueCFD-Core install folder.</summary>
    public const string EnvironmentVariable = "GALREDOR_BLUECFD_DIR";

    /// <summary>Official generic install folder.</summary>
    public const string DefaultCoreDir = @"C:\blueCFD-Core\2024";

    /// <summary>MPI library identifier.</summary>
    public const string WmMplib = "MSMPI101";

    /// <summary>Relative folder of the bundled OpenFOAM 12 user project (user platform builds).</summary>
    public const string OfUserProjectDirName = "ofuser-of12";

    /// <summary>Official release asset.</summary>
    public const string InstallerUrl =
        "https://github.com/blueCFD/Core/releases/download/blueCFD-Core-2024-1/blueCFD-Core-2024-1-win64-setup.exe";

    /// <summary>
    /// TryResolveAt checks these names in order, so a folder that holds both launchers resolves to
    /// setvars_OF12.bat.
    /// </summary>
    private static readonly string[] SetvarsBatchNames = ["setvars_OF12.bat", "setvars.bat"];

    /// <summary>
    /// Pairs a root folder with the launcher batch actually found in it, so SetvarsBatch can point
    /// at setvars.bat when setvars_OF12.bat is absent.
    /// </summary>
    private readonly record struct BlueCfdInstall(string CoreDir, string SetvarsBatch);

    private static BlueCfdInstall ResolveInstall()
    {
        string? configuredRoot = NormalizeConfiguredRoot(
            Environment.GetEnvironmentVariable(EnvironmentVariable));

        // An override that is set but holds no launcher raises no error here; resolution falls
        // through to the discovered candidates.
        if (!string.IsNullOrWhiteSpace(configuredRoot)
            && TryResolveAt(configuredRoot, out var configured))
        {
            return configured;
        }

        // The first candidate that holds a launcher wins, so registry entries beat the fixed
        // folders, which beat the drive scan.
        foreach (var candidate in EnumerateCandidateDirs())
        {
            if (TryResolveAt(candidate, out var install))
            {
                return install;
            }
        }

        // Not installed anywhere known; keep the legacy default for a clear error path.
        return new BlueCfdInstall(DefaultCoreDir, Path.Combine(DefaultCoreDir, SetvarsBatchNames[0]));
    }

    private static IEnumerable<string> EnumerateCandidateDirs()
    {
        var candidates = new List<string>();
        candidates.AddRange(EnumerateRegistryInstallDirs());

        candidates.AddRange([
            DefaultCoreDir,
            @"C:\blueCFD-Core\2024-1",
            @"C:\blueCFD-Core-2024",
            @"C:\blueCFD-Core-2024-1",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "blueCFD-Core", "2024"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "blueCFD-Core-2024"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "blueCFD-Core", "2024"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "blueCFD-Core-2024")
        ]);

        candidates.AddRange(EnumerateTopLevelBlueCfdDirs());

        // Normalizing here strips quotes and trailing separators, so "C:\blueCFD-Core\2024\" and
        // "c:\blueCFD-Core\2024" collapse into one entry under the case-insensitive Distinct;
        // entries that normalize to null are dropped.
        return candidates
            .Select(NormalizeConfiguredRoot)
            .Where(dir => !string.IsNullOrWhiteSpace(dir))
            .Distinct(StringComparer.OrdinalIgnoreCase)!;
    }

    /// <summary>
    /// A candidate root is valid only if it holds a blueCFD launcher batch, so a
    /// mis-pointed override can never masquerade as a working install.
    /// </summary>
    private static bool TryResolveAt(string? root, out BlueCfdInstall install)
    {
        install = default;
        // Normalized again because a caller may pass a raw override value rather than a listed
        // candidate.
        root = NormalizeConfiguredRoot(root);
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        foreach (var batch in SetvarsBatchNames)
        {
            string path = Path.Combine(root, batch);
            if (File.Exists(path))
            {
                install = new BlueCfdInstall(root, path);
                return true;
            }
        }

        return false;
    }

    private static string? NormalizeConfiguredRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Example: a quoted "C:\blueCFD-Core\2024\setvars.bat" loses its quotes and then its file
        // name, leaving C:\blueCFD-Core\2024.
        string trimmed = path.Trim().Trim('"');
        if (trimmed.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
            || trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // GetDirectoryName can return null here, for example for a bare drive root; the check
            // below turns that into a null result.
            trimmed = Path.GetDirectoryName(trimmed);
        }

        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed.TrimEnd('\\', '/');
    }

    private static IEnumerable<string> EnumerateRegistryInstallDirs()
    {
        var result = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            return result;
        }

        // Both hives and both registry views are searched, because per-user and 32-bit setups
        // record their uninstall entries in different places.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    // An exception while opening or reading this hive and view abandons only that
                    // pair's remaining entries, because the empty catch sits inside the view loop;
                    // the other pairs are still searched.
                    using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null)
                    {
                        continue;
                    }

                    foreach (string subKeyName in uninstall.GetSubKeyNames())
                    {
                        using var subKey = uninstall.OpenSubKey(subKeyName);
                        string? displayName = subKey?.GetValue("DisplayName") as string;
                        // Joining the display name and the key name lets an entry qualify when
                        // either one carries "blueCFD" and "2024", in any letter case.
                        string identity = (displayName ?? string.Empty) + " " + subKeyName;
                        if (!identity.Contains("blueCFD", StringComparison.OrdinalIgnoreCase)
                            || !identity.Contains("2024", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        AddIfNotEmpty(result, subKey?.GetValue("InstallLocation") as string);
                        // The folder of the uninstall command is added as a second candidate,
                        // which covers entries whose InstallLocation is empty.
                        AddIfNotEmpty(result, ExtractExecutableDirectory(subKey?.GetValue("UninstallString") as string));
                    }
                }
                catch
                {
                }
            }
        }

        return result;
    }

    private static IEnumerable<string> EnumerateTopLevelBlueCfdDirs()
    {
        var result = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            return result;
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
            {
                continue;
            }

            // Collects root folders such as D:\blueCFD-Core and also their "2024*" children, such
            // as D:\blueCFD-Core\2024, adding each parent before its children.
            foreach (string dir in SafeEnumerateDirectories(drive.RootDirectory.FullName, "blueCFD*"))
            {
                result.Add(dir);
                result.AddRange(SafeEnumerateDirectories(dir, "2024*"));
            }
        }

        return result;
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string root, string pattern)
    {
        try
        {
            // ToArray forces the listing to run inside the try, so an access error is caught here
            // instead of surfacing later when the caller enumerates.
            return Directory.EnumerateDirectories(root, pattern, SearchOption.TopDirectoryOnly).ToArray();
        }
        catch
        {
            return [];
        }
    }

    private static string? ExtractExecutableDirectory(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        string trimmed = command.Trim();
        if (trimmed.StartsWith("\"", StringComparison.Ordinal))
        {
            int closing = trimmed.IndexOf('"', 1);
            if (closing > 1)
            {
                trimmed = trimmed.Substring(1, closing - 1);
            }
        }

        return Path.GetDirectoryName(trimmed);
    }

    private static void AddIfNotEmpty(List<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values.Add(value);
        }
    }

    /// <summary>Environment root folder used by setvars_OF12.bat / setvars.bat.</summary>
    public static string CoreDir => ResolveInstall().CoreDir;

    /// <summary>True when the install path contains spaces, which the MSYS toolchain cannot handle.</summary>
    public static bool CoreDirHasSpaces => CoreDir.Contains(' ');

    /// <summary>Single source of truth for the "no spaces in the path" guidance shown by the GUI.</summary>
    public static string SpacesInPathWarning =>
        $"blueCFD-Core is installed at '{CoreDir}' — a path that contains spaces. The MSYS/OpenFOAM toolchain cannot handle spaces in folder names, so solver builds fail and the UMF solver is never found. Reinstall blueCFD-Core 2024 into a folder without spaces, e.g. C:\\blueCFD-Core\\2024, or set {EnvironmentVariable} to a space-free install.";

    /// <summary>
    /// Resolves again, independently of CoreDir, and returns the launcher actually found;
    /// SetvarsOf12Batch, by contrast, always names the OF12 file under CoreDir, whether or not it
    /// exists.
    /// </summary>
    public static string SetvarsBatch => ResolveInstall().SetvarsBatch;

    public static string SetvarsOf12Batch => Path.Combine(CoreDir, "setvars_OF12.bat");

    public static string DosModeBatch => Path.Combine(CoreDir, "DOS_Mode_OF12.bat");

    public static string Msys2Batch => Path.Combine(CoreDir, "blueCFD-Core_MSys2_mingw64.bat");

    public static string Msys2BashExe => Path.Combine(CoreDir, "msys64", "usr", "bin", "bash.exe");

    public static string CoreDirMsys => ToMsysPath(CoreDir);

    /// <summary>CoreDir with forward slashes.</summary>
    public static string CoreDirWin => CoreDir.Replace('\\', '/');

    /// <summary>
    /// Must match the first PATH segment built in PathPrepend, so a change to the platform folder
    /// name has to be made in both places.
    /// </summary>
    public static string OfUserBinDir => Path.Combine(
        CoreDir,
        OfUserProjectDirName,
        "platforms",
        "mingw_w64Gcc122DPInt32Opt",
        "bin");

    /// <summary>
    /// Folders to prepend to PATH, Windows-backslashed, with
    /// "%MSMPI_BIN%" left literal so the caller's batch can expand it.
    /// </summary>
    public static string PathPrepend
    {
        get
        {
            var segments = new List<string>();
            // Read once so that every segment comes from the same resolution, instead of searching
            // the registry and disks again for each segment.
            string coreDir = CoreDir;

            // The user bin folder is added whether or not it exists, unlike the ThirdParty MPI bin
            // folders below, which are checked first.
            segments.Add(Path.Combine(
                coreDir,
                OfUserProjectDirName,
                "platforms",
                "mingw_w64Gcc122DPInt32Opt",
                "bin"));

            string ofLibDir = Path.Combine(
                coreDir,
                "OpenFOAM-12",
                "platforms",
                "mingw_w64Gcc122DPInt32Opt",
                "lib");
            // Every MS-MPI-* folder under the OpenFOAM lib folder is added as it stands, with no
            // bin suffix and no existence check.
            segments.AddRange(EnumerateMpiDirs(ofLibDir));

            foreach (string mpiDir in EnumerateMpiDirs(
                Path.Combine(coreDir, "ThirdParty-12", "platforms", "mingw_w64Gcc122")))
            {
                string bin = Path.Combine(mpiDir, "bin");
                if (Directory.Exists(bin))
                {
                    segments.Add(bin);
                }
            }

            // Literal placeholder expanded by cmd when the batch runs.
            segments.Add("%MSMPI_BIN%");
            // MSYS usr\bin goes last, so the OpenFOAM and MPI folders are found before any MSYS
            // tool with the same name.
            segments.Add(Path.Combine(coreDir, "msys64", "usr", "bin"));

            // Segments are joined with ';' as the cmd PATH expects; the slash replacement keeps a
            // forward-slashed override root in backslash form.
            return string.Join(";", segments).Replace('/', '\\');
        }
    }

    /// <summary>MS-MPI-* folders directly under the given parent folder.</summary>
    private static IEnumerable<string> EnumerateMpiDirs(string parent)
    {
        // Because this is an iterator, the check runs only when the caller enumerates, and a
        // missing parent yields nothing instead of throwing.
        if (!Directory.Exists(parent))
        {
            yield break;
        }

        foreach (string dir in Directory.GetDirectories(parent, "MS-MPI-*"))
        {
            yield return dir;
        }
    }

    /// <summary>
    /// 'd:\\a\\b' → '/d/a/b'. Paths without a drive letter are only forward-slashed.
    /// </summary>
    public static string ToMsysPath(string windowsPath)
    {
        if (string.IsNullOrWhiteSpace(windowsPath))
        {
            return string.Empty;
        }

        string normalized = windowsPath.Trim().Trim('"').Replace('\\', '/');
        // Only a leading drive letter followed by ':' is rewritten; a relative path such as bin\x
        // comes back as bin/x.
        if (normalized.Length < 2 || normalized[1] != ':' || !char.IsLetter(normalized[0]))
        {
            return normalized;
        }

        // Example: "C:\blueCFD-Core\2024" first becomes "C:/blueCFD-Core/2024", then
        // "/c/blueCFD-Core/2024"; only the drive letter is lowercased, and the rest keeps its
        // case.
        return $"/{char.ToLowerInvariant(normalized[0])}{normalized[2..]}";
    }
}
