/*
 * Recognises one specific pairing of Windows build and WSL version and returns a readable
 * explanation with recovery steps, or null. DiagnoseKnownIncompatibility checks the OS and build
 * first, then runs wsl --version through the path WslDistro resolves. It parses the output with
 * ParseWslVersion and decides with IsBrokenCombo; both helpers are pure, so the decision can be
 * tested without Windows. Every failure path yields null, so null means no known problem rather
 * than a confirmed healthy install.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace MetaFOAM
{
    /// <summary>
    /// Diagnoses broken WSL installations, so tools report the root cause
    /// instead of a bare Host Compute Service error code.
    /// </summary>
    public static class WslHealth
    {
        /// <summary>
        /// Copy-pasteable recovery steps, used by DiagnoseKnownIncompatibility.
        /// </summary>
        public const string DowngradeRecipe =
            "Fix: downgrade WSL to 2.3.26 — run `wsl --shutdown`, then `wsl --uninstall`, then " +
            "install wsl.2.3.26.0.x64.msi from " +
            "https://github.com/microsoft/WSL/releases/tag/2.3.26 and do NOT run `wsl --update` " +
            "afterwards (Windows Update will not undo the pin).";

        /// <summary>First WSL version known to regress on Windows Server 2022 (build 20348).</summary>
        internal static readonly Version FirstBrokenVersion = new Version(2, 4);

        /// <summary>Server 2022's Windows build number.</summary>
        internal const int Server2022Build = 20348;

        /// <summary>
        /// Extracts the version printed by `wsl --version`, of which the first line is
        /// "WSL version: 2.4.4.0". Null when no version number can be found.
        /// </summary>
        public static Version ParseWslVersion(string wslVersionOutput)
        {
            if (string.IsNullOrWhiteSpace(wslVersionOutput))
            {
                return null;
            }
            var match = Regex.Match(wslVersionOutput, @"(\d+\.\d+\.\d+(\.\d+)?)");
            return match.Success && Version.TryParse(match.Groups[1].Value, out var v) ? v : null;
        }

        /// <summary>
        /// Pure predicate, testable on any OS: WSL &gt;= 2.4 on Server 2022. Everything
        /// older launches there fine, and non-Server-2022 hosts are unaffected.
        /// </summary>
        public static bool IsBrokenCombo(int windowsBuild, Version wslVersion)
        {
            return windowsBuild == Server2022Build && wslVersion != null && wslVersion >= FirstBrokenVersion;
        }

        /// <summary>
        /// Checks a Windows Server 2022 host for WSL 2.4's regression, which breaks
        /// every distribution launch inside the Host Compute Service (E_INVALIDARG on
        /// CreateVm). Returns null when there is no problem, the host is not
        /// Server 2022, or the check cannot run.
        ///
        /// This is a heuristic: the incompatibility wording below carries an escape
        /// clause so a future WSL release that lifts it does not turn into a wrong
        /// diagnosis on upgraded hosts.
        /// </summary>
        public static string DiagnoseKnownIncompatibility()
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    return null;
                }
                // Checked before spawning wsl.exe, so unaffected hosts pay no process cost.
                if (Environment.OSVersion.Version.Build != Server2022Build)
                {
                    return null;
                }
                var wslVersion = ParseWslVersion(QueryWslVersionOutput());
                // Repeats the build test through the pure predicate, which also handles an
                // unparsable version.
                if (!IsBrokenCombo(Environment.OSVersion.Version.Build, wslVersion))
                {
                    return null;
                }
                return $"WSL {wslVersion} on Windows Server 2022 cannot start Linux distributions: " +
                       "every launch fails in the Host Compute Service (CreateVm/HCS/E_INVALIDARG) — " +
                       "WSL 2.4 reworked VM creation in a way Server 2022 does not support, and " +
                       "`wsl --version`/`wsl -l` still working masks it. " +
                       DowngradeRecipe +
                       " If distributions verifiably launch on this server despite this warning, " +
                       "the incompatibility was fixed upstream — please report it so the check can be retired.";
            }
            catch
            {
                // The diagnostic must not throw, so any exception, including one from starting
                // wsl.exe, becomes null.
                return null;
            }
        }

        private static string QueryWslVersionOutput()
        {
            var wslPath = WslDistro.ResolveWslExePath();
            if (wslPath == null)
            {
                // Empty output flows into ParseWslVersion, which maps it to null and therefore no
                // diagnosis.
                return string.Empty;
            }
            using var process = Process.Start(new ProcessStartInfo(wslPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.Unicode,
                ArgumentList = { "--version" }
            });
            if (process == null)
            {
                return string.Empty;
            }
            // Reads while waiting. A timeout after 10 seconds yields empty output, and UTF-16 NULs
            // are removed from the text.
            var output = process.StandardOutput.ReadToEndAsync();
            return process.WaitForExit(10000) ? output.Result.Replace("\0", "") : string.Empty;
        }
    }
}
