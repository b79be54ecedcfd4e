/*
 * Picks the WSL distribution to launch on Windows. Resolve gets the installed list through
 * ListInstalled, which runs wsl.exe -l -q via QueryInstalled and caches the result for 30 seconds.
 * It then hands that list to Pick, which skips container-tool utility images. Gate guards the
 * cached list and its timestamp, which all callers in the process share. ResolveWslExePath also
 * locates wsl.exe for WslHealth.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MetaFOAM
{
    /// <summary>
    /// Resolves which WSL distribution to launch into, so a user whose default
    /// distro is a utility image (docker-desktop etc.) is not launched into it.
    /// </summary>
    public static class WslDistro
    {
        private static readonly object Gate = new();
        private static IReadOnlyList<string> _cached;
        /// <summary>
        /// MinValue forces a query on the first ListInstalled call and on the first call after
        /// InvalidateCache.
        /// </summary>
        private static DateTime _cachedAt = DateTime.MinValue;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Returns <paramref name="preferred"/> on non-Windows hosts; otherwise the
        /// distribution chosen by <see cref="Pick"/> from the installed list, or null
        /// when none is usable (or the installed list cannot be read).
        /// </summary>
        public static string Resolve(string preferred)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return preferred;
            }

            return Pick(preferred, ListInstalled());
        }

        /// <summary>
        /// Pure selection policy over an installed-distro list (order preserved),
        /// utility distros excluded:
        ///   1. <paramref name="preferred"/> (case-insensitive) when installed;
        ///   2. else the first Ubuntu* (WSL list order is not stable);
        ///   3. else the first remaining entry;
        ///   4. else null (empty / unreadable list, or only utilities).
        /// </summary>
        public static string Pick(string preferred, IEnumerable<string> installed)
        {
            // A null list counts as empty, and blank lines are dropped and names trimmed before
            // any comparison.
            var list = (installed ?? Enumerable.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim())
                .ToList();
            // This is a prefix match, so names such as "docker-desktop-data" are excluded too.
            var candidates = list.Where(d => !IsUtilityDistro(d)).ToList();

            if (candidates.Count == 0)
            {
                return null;
            }

            // Returns the installed spelling: preferred "ubuntu-22.04" against ["docker-desktop",
            // "Ubuntu-22.04", "Debian"] gives "Ubuntu-22.04". A null or absent preferred falls
            // through to the Ubuntu rule, and if only "Debian" is left, to candidates[0].
            var exact = candidates.FirstOrDefault(d => string.Equals(d, preferred, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }

            return candidates.FirstOrDefault(d => d.StartsWith("Ubuntu", StringComparison.OrdinalIgnoreCase))
                   ?? candidates[0];
        }

        private static bool IsUtilityDistro(string name)
        {
            return name.StartsWith("docker-desktop", StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith("podman-machine", StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith("rancher-desktop", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Invalidate the cached installed-distro list.</summary>
        public static void InvalidateCache()
        {
            lock (Gate)
            {
                _cached = null;
                _cachedAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Installed distro names from <c>wsl.exe -l -q</c> (UTF-16 output).
        /// Empty when WSL is missing, times out, or prints nothing.
        /// </summary>
        public static IReadOnlyList<string> ListInstalled()
        {
            lock (Gate)
            {
                // A cached list is returned only within the TTL. An empty list from a failed query
                // is cached too, so the empty result persists for up to 30 seconds unless
                // InvalidateCache is called.
                if (_cached != null && DateTime.UtcNow - _cachedAt < CacheTtl)
                {
                    return _cached;
                }
            }

            // The process runs outside the lock so that a slow wsl.exe does not block readers. Two
            // concurrent misses may both query, and the later write wins.
            var result = QueryInstalled();

            lock (Gate)
            {
                _cached = result;
                _cachedAt = DateTime.UtcNow;
                return _cached;
            }
        }

        private static IReadOnlyList<string> QueryInstalled()
        {
            try
            {
                var wslPath = ResolveWslExePath();
                if (wslPath == null)
                {
                    return Array.Empty<string>();
                }
                using var process = Process.Start(new ProcessStartInfo(wslPath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.Unicode,
                    ArgumentList = { "-l", "-q" }
                });
                if (process == null)
                {
                    return Array.Empty<string>();
                }
                // Reads the output while waiting, so a child that fills the pipe cannot stall and
                // one that never closes it still times out. wsl.exe writes UTF-16, hence
                // Encoding.Unicode above.
                var output = process.StandardOutput.ReadToEndAsync();
                // Gives up with an empty list after 10 seconds, and stops the child.
                if (!process.WaitForExit(10000))
                {
                    process.Kill(true);
                    return Array.Empty<string>();
                }
                // Strips stray NUL characters, then splits on LF and removes CR, so CRLF output
                // yields clean names.
                return output.Result.Replace("\0", "")
                    .Split('\n')
                    .Select(l => l.Trim().TrimEnd('\r'))
                    .Where(l => l.Length > 0)
                    .ToList();
            }
            catch (Exception)
            {
                // Any failure, such as Process.Start throwing, is treated as no distributions
                // installed.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Resolves the full path to Windows' wsl.exe, or null when it is not found.
        ///
        /// WSL is a 64-bit binary: a 32-bit process on a 64-bit OS sees the System32
        /// folder redirected to SysWOW64, where wsl.exe does not exist. Check the
        /// native System32 first, then fall back to the Sysnative alias (visible to
        /// 32-bit processes) before concluding WSL is absent.
        /// </summary>
        public static string ResolveWslExePath()
        {
            // Both candidate paths derive from the Windows folder, so a non-default install root
            // is followed.
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var primary = Path.Combine(windir, "System32", "wsl.exe");
            if (File.Exists(primary))
            {
                return primary;
            }
            var sysnative = Path.Combine(windir, "Sysnative", "wsl.exe");
            if (File.Exists(sysnative))
            {
                return sysnative;
            }
            return null;
        }
    }
}
