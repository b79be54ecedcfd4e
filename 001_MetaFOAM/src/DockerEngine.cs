/*
 * Runs OpenFOAM commands inside a container image through the docker or podman CLI that
 * ContainerCli resolves, bind-mounting MountDir at ContainerMountPoint. Commands are joined with
 * && and passed to bash -c. WriteRunScript and BuildMacInteractiveScript wrap them in bash
 * scripts, RunInteractive opens a Terminal or console window, and RunHeadless runs the CLI
 * directly and captures its output. Only WriteRunScript adds a PATH export and bashrc source
 * inside the container; GetEnvPreamble returns equivalent lines for callers. One daemon probe
 * result, guarded by a lock and aged by a monotonic tick, is shared by all instances.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MetaFOAM;

/// <summary>Docker container execution helpers.</summary>
public sealed class DockerEngine : IOpenFoamEngine
{
    private readonly ICommandExecutor _executor;

    /// <summary>
    /// Prepended to PATH at the top of the generated bash scripts, so a docker or podman CLI in any
    /// of the listed install folders can be found even when the inherited PATH lacks them.
    /// </summary>
    private const string DockerCliPathExport =
        "export PATH=\"/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:/opt/podman/bin:$HOME/.docker/bin:$PATH\"";

    /// <summary>Wait ceiling, in milliseconds, of the cached daemon probe.</summary>
    public const int DaemonProbeTimeoutMs = 10_000;

    public DockerEngine(ICommandExecutor? executor = null)
    {
        _executor = executor ?? new ProcessCommandExecutor();
    }
    public string Name => "Docker";

    public bool IsAvailable(out string reason)
    {
        if (string.IsNullOrEmpty(GetDockerPath()))
        {
            reason = ContainerCli.NotFoundMessage;
            return false;
        }

        // Cached so repeated availability checks don't re-probe the daemon each time.
        if (!IsDaemonRunningCached(out string daemonReason))
        {
            reason = daemonReason;
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Result of a recent deep daemon probe, keyed by a monotonic tick so a wall-clock
    /// step can never freeze or blow open the cache window.
    /// </summary>
    private static readonly object DaemonProbeLock = new();
    /// <summary>
    /// Static, so one cached probe is shared by every DockerEngine instance; it is null until the
    /// first probe and is read and written only under DaemonProbeLock.
    /// </summary>
    private static (long Tick, bool Running, string Reason)? _daemonProbe;

    /// <summary>Cached <see cref="IsDaemonRunning(out string, int)"/>: a result younger than
    /// <paramref name="ttlSeconds"/> is reused.</summary>
    public static bool IsDaemonRunningCached(out string reason, int ttlSeconds = 15)
    {
        // The lock covers both the age check and the probe, so concurrent callers wait for a
        // single docker info run (capped at DaemonProbeTimeoutMs) and then reuse its result
        // instead of each starting their own.
        lock (DaemonProbeLock)
        {
            // Example with the default ttl of 15: a result stored 14,999 ms ago is reused, and one
            // stored 15,000 ms ago triggers a new probe. A ttl of 0 or less always re-probes, and
            // multiplying by 1000L keeps the product in long.
            if (_daemonProbe is { } c && Environment.TickCount64 - c.Tick < ttlSeconds * 1000L)
            {
                reason = c.Reason;
                return c.Running;
            }

            // Short cap: this backs lightweight availability checks.
            bool running = IsDaemonRunning(out reason, timeoutMs: DaemonProbeTimeoutMs);
            _daemonProbe = (Environment.TickCount64, running, reason);
            return running;
        }
    }

    /// <summary>Probes with a longer timeout and stores the result under the cache key.</summary>
    public static bool WarmDaemonProbe(out string reason, int timeoutMs = 60_000)
    {
        // The probe runs outside the lock, so a wait of up to timeoutMs does not block cached
        // readers. Only the store is locked, and it replaces whatever is cached, even a result
        // written while this probe ran.
        bool running = IsDaemonRunning(out reason, timeoutMs);
        lock (DaemonProbeLock)
            _daemonProbe = (Environment.TickCount64, running, reason);
        return running;
    }

    /// <summary>
    /// True when the engine CLI can actually reach its daemon (<c>docker info</c>), capped at 15s.
    /// </summary>
    public static bool IsDaemonRunning(out string reason) => IsDaemonRunning(out reason, 15_000);

    public static bool IsDaemonRunning(out string reason, int timeoutMs)
    {
        string? cli = GetDockerPath();
        if (string.IsNullOrEmpty(cli))
        {
            reason = ContainerCli.NotFoundMessage;
            return false;
        }

        try
        {
            // Started directly with Process.Start rather than through an ICommandExecutor, since
            // this method is static and has no injected executor.
            using var process = Process.Start(new ProcessStartInfo
            {
                // The resolved CLI path, not the bare name.
                FileName = cli,
                Arguments = "info",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
            {
                reason = "Could not start the docker CLI.";
                return false;
            }

            // Drain both pipes so a long answer cannot fill them and stall the CLI.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The caller's timeout maps to a "not responding" reason.
            if (!process.WaitForExit(timeoutMs))
            {
                // Kill(true) also ends child processes; if the CLI has exited in the meantime, the
                // exception is ignored.
                try { process.Kill(true); } catch { /* already gone */ }
                // Integer division: the default 10_000 ms reads as 10s, while a timeout under 1000
                // ms reads as 0s.
                reason = $"Docker daemon did not respond within {timeoutMs / 1000}s (is Docker Desktop still starting?).";
                return false;
            }

            // Any non-zero exit from docker info counts as an unreachable daemon. The message
            // names podman machine start when the CLI file name contains podman, and Docker
            // Desktop otherwise.
            if (process.ExitCode != 0)
            {
                reason = ContainerCli.DaemonDownMessage(cli);
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Any launch failure, such as a CLI path that cannot be executed, becomes a false
            // result carrying the exception message instead of propagating.
            reason = "Docker daemon probe failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Example: Cpus 4 gives '--cpus=4 ' with a trailing space, so it can sit directly before
    /// --platform in the script strings; 0 or a negative value adds nothing.
    /// </summary>
    private static string CpusArg(EngineRunContext ctx) => ctx.Cpus > 0 ? $"--cpus={ctx.Cpus} " : "";

    public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx)
    {
        // These lines are for bash inside the container. pipefail makes a pipeline fail when any
        // stage fails, and cd targets ContainerCaseDir, which differs from the mount point when
        // CaseDir lies below MountDir.
        return new[]
        {
            "set -o pipefail",
            $"cd {ctx.ContainerCaseDir}",
            $"export PATH={ctx.Profile.DockerMpiPath}:$PATH",
            $"source {ctx.Profile.DockerOpenFoamBashrc}"
        };
    }

    /// <summary>The host's container engine (see <see cref="ContainerCli"/>).</summary>
    public static string? GetDockerPath() => ContainerCli.Resolve();

    private static void WriteUnixScript(string path, string content)
    {
        // Accidental CRLF breaks `#!/bin/bash` with "required file not found". Normalize CRLF/CR to LF.
        string linuxContent = content.Replace("\r\n", "\n").Replace("\r", "\n");
        // No BOM, because bytes before #! would stop the kernel from recognising the shebang line.
        File.WriteAllText(path, linuxContent, new UTF8Encoding(false)); // Write without BOM
    }

    public string WriteRunScript(
        EngineRunContext ctx,
        string fileName,
        IReadOnlyList<string> commands)
    {
        string cmdPath = Path.Combine(ctx.CaseDir, fileName);
        // Joined with && so the container's bash stops at the first failing command, and docker
        // run returns that exit status.
        string commandInner = string.Join(" && ", commands);

        // Include diagnostic info in the script
        string dockerExe = GetDockerPath() ?? "/usr/local/bin/docker";
        string imageName = ctx.Profile.DockerImageName;
        string caseDir = ctx.MountDir;

        // Properly escape for bash -c single quotes
        string escapedCommand = commandInner.Replace("'", "'\"'\"'");

        // Set up the OpenFOAM environment inside the container
        string dockerSubshellCommand = $"export PATH={ctx.Profile.DockerMpiPath}:$PATH && source {ctx.Profile.DockerOpenFoamBashrc} && " + escapedCommand;

        // Built with CRLF endings, which WriteUnixScript converts to LF. The Generated line uses
        // local time, so the file changes on every write even for identical commands.
        string scriptContent =
            "#!/bin/bash\r\n" +
            "# Auto-generated script for GalreDor Docker execution\r\n" +
            $"# Generated: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
            "\r\n" +
            DockerCliPathExport +
            "\r\n\r\n" +
            "echo \"GalreDor Docker Runner\"\r\n" +
            $"echo \"Image: {imageName}\"\r\n" +
            $"echo \"Case: {caseDir}\"\r\n" +
            "echo \"----------------------------------------\"\r\n" +
            "\r\n" +
            $"{dockerExe} run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash \\\r\n" +
            $"  -v \"{caseDir}:{ctx.ContainerMountPoint}\" \\\r\n" +
            $"  -w {ctx.ContainerMountPoint} {imageName} \\\r\n" +
            $"  -c '{dockerSubshellCommand}'\r\n" +
            "\r\n" +
            "echo \"\"\r\n" +
            "echo \"----------------------------------------\"\r\n" +
            "echo \"Docker execution complete.\"\r\n";

        // Native macOS: CRLF would break `#!/bin/bash` ("required file not found").
        WriteUnixScript(cmdPath, scriptContent);
        MakeExecutable(cmdPath);

        // On macOS, also write a `.command` sibling that Finder opens in Terminal.
        WriteMacCommandWrapper(cmdPath);

        return cmdPath;
    }

    /// <summary>The bash script that <c>run_docker.sh</c> runs in its Terminal window. On success
    /// the window closes itself; on failure it stays open with a Return prompt.</summary>
    public static string BuildMacInteractiveScript(EngineRunContext ctx, string bashCmd, string dockerExe)
    {
        string caseDir = ctx.MountDir;
        string imageName = ctx.Profile.DockerImageName;
        // Uses the same docker run form and quote escaping as WriteRunScript but adds no PATH
        // export or bashrc source inside the container. It keeps CRLF endings, so it relies on the
        // caller writing it through WriteUnixScript, as RunInteractive does.
        return
            "#!/bin/bash\r\n" +
            "# Auto-generated script for GalreDor Docker execution\r\n" +
            DockerCliPathExport + "\r\n" +
            "# Capture this window's tty so it can close ITSELF on success — closing the generic\r\n" +
            "# \"front window\" races when several probing/run windows are open at once.\r\n" +
            "export EDDY_TTY=$(tty)\r\n" +
            "\r\n" +
            "echo \"Starting Docker container...\"\r\n" +
            $"echo \"Image: {imageName}\"\r\n" +
            $"echo \"Case: {caseDir}\"\r\n" +
            "echo \"----------------------------------------\"\r\n" +
            "\r\n" +
            $"{dockerExe} run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash \\\r\n" +
            $"  -v \"{caseDir}:{ctx.ContainerMountPoint}\" \\\r\n" +
            $"  -w {ctx.ContainerMountPoint} {imageName} \\\r\n" +
            $"  -c '{bashCmd.Replace("'", "'\"'\"'")}'\r\n" +
            "STATUS=$?\r\n" +
            "\r\n" +
            "echo \"\"\r\n" +
            "echo \"----------------------------------------\"\r\n" +
            "if [ \"${STATUS:-1}\" = \"0\" ]; then\r\n" +
            "  echo \"Docker execution complete. Closing window...\"\r\n" +
            "  # Auto-close on success (the run already lingered briefly inside the container). Close THIS\r\n" +
            "  # window only, matched by its tty, so concurrent run/probe windows never close each other.\r\n" +
            "  # The osascript call is deliberately ONE physical line: the old form chained -e '...' args\r\n" +
            "  # with backslash line continuations, where a single stray character after any backslash\r\n" +
            "  # (trailing space, CR) broke the continuation, flipped bash's quoting state, and killed the\r\n" +
            "  # whole tail of the script with \"syntax error near unexpected token '('\". One line has no\r\n" +
            "  # continuations to break and keeps every quote pair on the same line.\r\n" +
            "  osascript -e 'tell application \"Terminal\"' -e 'repeat with w in windows' -e 'repeat with t in tabs of w' -e 'if tty of t is (system attribute \"EDDY_TTY\") then close w saving no' -e 'end repeat' -e 'end repeat' -e 'end tell' >/dev/null 2>&1 &\r\n" +
            "else\r\n" +
            "  # The && chain stops at the first failed step, so the in-container linger is skipped.\r\n" +
            "  # Keep the window open instead of closing it, so the error above stays readable.\r\n" +
            "  printf '\\033[38;5;196mRUN FAILED (exit %s) - window kept open so you can read the error above.\\033[0m\\n' \"${STATUS:-unknown}\"\r\n" +
            "  echo \"Press Return to close this window.\"\r\n" +
            "  read _\r\n" +
            "fi\r\n";
    }

    public string RunInteractive(
        EngineRunContext ctx,
        IReadOnlyList<string> commands,
        string? scriptFileName = null)
    {
        // The named script is written only as a side file; the launch below ignores it and uses
        // run_docker.sh or run_docker.bat in the case folder.
        if (scriptFileName != null)
        {
            WriteRunScript(ctx, scriptFileName, commands);
        }

        string bashCmd = string.Join(" && ", commands);
        var sb = new StringBuilder();
        // Failures inside the try become a line in the returned log instead of an exception, as
        // does a missing CLI below, so callers must read the text to detect them; RunHeadless
        // throws instead.
        try
        {
            sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Preparing interactive Docker command...");
            string? dockerExe = GetDockerPath();
            if (string.IsNullOrEmpty(dockerExe))
            {
                sb.AppendLine("ERROR: No container engine found. Install Docker Desktop or Podman.");
                return sb.ToString();
            }

            sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Using Docker: {dockerExe}");

            string caseDir = ctx.MountDir;
            string imageName = ctx.Profile.DockerImageName;

            // Create a wrapper script on disk to avoid any escaping issues with arguments
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // The fixed file name means each interactive run overwrites the previous wrapper
                // script in the same case folder.
                string scriptPath = Path.Combine(ctx.CaseDir, "run_docker.sh");
                string macScriptContent = BuildMacInteractiveScript(ctx, bashCmd, dockerExe);

                WriteUnixScript(scriptPath, macScriptContent);
                sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Created script: {scriptPath}");

                MakeExecutable(scriptPath);
                WriteMacCommandWrapper(scriptPath);

                // Build a process that runs the script in a new Terminal window
                // Using /usr/bin/open with -a Terminal but without -n (use existing session or create new window)
                var psi = new ProcessStartInfo("/usr/bin/open")
                {
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("-a");
                psi.ArgumentList.Add("Terminal");
                psi.ArgumentList.Add(scriptPath);

                sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Opening Terminal window...");
                // open returns once it has handed the script to Terminal, so this wait does not
                // cover the container run itself.
                _executor.StartAndWait(psi);
                sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Terminal window opened for Docker command.");
            }
            else
            {
                // Windows implementation with robust launching
                string scriptPath = Path.Combine(ctx.CaseDir, "run_docker.bat");

                // Escape quotes for batch file
                string batchCmd = bashCmd.Replace("\"", "\\\"");

                // Escaping each double quote as backslash-quote keeps the bash command inside the
                // single -c "..." argument of docker run, and pause keeps the console open after
                // the run whatever its exit status.
                string batchScriptContent =
                    "@echo off\r\nREM Auto-generated script for GalreDor Docker execution\r\n" +
                    $"echo Starting Docker container...\r\n" +
                    $"echo Image: {imageName}\r\n" +
                    $"echo Case: {caseDir}\r\n" +
                    "echo ----------------------------------------\r\n" +
                    "\r\n" +
                    $"\"{dockerExe}\" run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash -v \"{caseDir}:{ctx.ContainerMountPoint}\" -w {ctx.ContainerMountPoint} {imageName} -c \"{batchCmd}\"\r\n" +
                    "\r\n" +
                    "echo.\r\n" +
                    "echo ----------------------------------------\r\n" +
                    "echo Docker execution complete.\r\n" +
                    "pause\r\n";

                // ASCII output carries no BOM, so cmd.exe reads @echo off as the first command.
                File.WriteAllText(scriptPath, batchScriptContent, Encoding.ASCII);
                sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Created script: {scriptPath}");

                // Try Windows Terminal (wt.exe) first, fallback to cmd.exe /k
                EngineExecution.LaunchInWindowsTerminalOrCmd(
                    _executor,
                    scriptPath,
                    _ => { });
                sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Terminal window opened for Docker command.");
            }
        }
        catch (System.Exception ex)
        {
            sb.AppendLine($"Error launching interactive Docker: {ex.Message}");
        }

        return sb.ToString();
    }

    public string RunHeadless(
        EngineRunContext ctx,
        IReadOnlyList<string> commands,
        int timeoutMinutes = 120,
        string? scriptFileName = null)
    {
        if (scriptFileName != null)
        {
            WriteRunScript(ctx, scriptFileName, commands);
        }

        // No escaping is applied here, because ArgumentList passes bashCmd as one argument entry
        // and its quotes reach bash unchanged.
        string bashCmd = string.Join(" && ", commands);

        var sb = new StringBuilder();
        sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Preparing Docker command...");
        string? dockerPath = GetDockerPath();
        if (string.IsNullOrEmpty(dockerPath))
        {
            throw new System.Exception(ContainerCli.NotFoundMessage);
        }
        sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Using Docker: {dockerPath}");
        sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Launching Docker with command: {bashCmd}");

        var psi = new ProcessStartInfo
        {
            FileName = dockerPath,
            // Run from the user profile folder rather than the case folder.
            WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
        };
        // No -it here: the executor captures the output instead of showing it in a terminal, so no
        // TTY is allocated.
        psi.ArgumentList.Add("run");
        psi.ArgumentList.Add("--rm");
        if (ctx.Cpus > 0)
        {
            psi.ArgumentList.Add("--cpus=" + ctx.Cpus);
        }

        psi.ArgumentList.Add("--platform");
        psi.ArgumentList.Add(ctx.Profile.DockerPlatform);
        psi.ArgumentList.Add("--entrypoint");
        psi.ArgumentList.Add("/bin/bash");
        psi.ArgumentList.Add("-v");
        // Example: MountDir /data/run with mount point /case gives /data/run:/case. The working
        // directory is the mount point, not ContainerCaseDir.
        psi.ArgumentList.Add(ctx.MountDir + ":" + ctx.ContainerMountPoint);
        psi.ArgumentList.Add("-w");
        psi.ArgumentList.Add(ctx.ContainerMountPoint);
        psi.ArgumentList.Add(ctx.Profile.DockerImageName);
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(bashCmd);

        MacDockerPaths.PrependToProcessPath(psi);

        // Blocks until the CLI exits; going past timeoutMinutes surfaces as a TimeoutException
        // that names Docker command and the minutes.
        CommandResult result = EngineExecution.ExecuteWithTimeout(_executor, psi, timeoutMinutes, "Docker command");
        sb.Append(result.StdOut);
        sb.Append(result.StdErr);
        sb.AppendLine($"{System.DateTime.Now:HH:mm:ss} Docker execution finished with exit code {result.ExitCode}");

        // A non-zero exit throws with the whole log, which by now holds the container's stdout,
        // then its stderr, then the exit-code line.
        if (result.ExitCode != 0)
        {
            string combined = result.StdOut + result.StdErr;
            // Example: with a CLI at /opt/podman/bin/podman, output containing cannot overwrite
            // digest adds a hint that ends with podman image rm -f followed by the image name.
            string hint = combined.Contains("cannot overwrite digest")
                ? System.Environment.NewLine + "The locally cached copy of " + ctx.Profile.DockerImageName +
                  " was pulled for a different CPU architecture. Remove it once and re-run: " +
                  ContainerCli.CliName(dockerPath) + " image rm -f " + ctx.Profile.DockerImageName
                : string.Empty;
            throw new System.Exception("Docker command failed with exit code " + result.ExitCode + "." +
                hint +
                System.Environment.NewLine + sb.ToString());
        }

        return sb.ToString();
    }

    private static void WriteMacCommandWrapper(string shPath)
    {
        // Only macOS gets the wrapper, and only for a .sh path; for example,
        // /data/run/run_docker.sh gains /data/run/run_docker.command beside it.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        if (!shPath.EndsWith(".sh", System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Errors are swallowed, because the .sh script is already written and a missing wrapper
        // does not stop the run.
        try
        {
            string dir = Path.GetDirectoryName(shPath) ?? ".";
            string fileName = Path.GetFileName(shPath);
            string commandPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(shPath) + ".command");

            // The wrapper changes into its own folder first, so ./name resolves however Finder
            // starts it; exec then replaces the wrapper's shell with the script.
            string content =
                "#!/bin/bash\n" +
                "# Auto-generated double-click launcher for " + fileName + " (Finder runs .command in Terminal).\n" +
                "cd \"$(dirname \"$0\")\" || exit 1\n" +
                "exec ./" + fileName + "\n";

            WriteUnixScript(commandPath, content);
            MakeExecutable(commandPath);
        }
        catch
        {
        }
    }

    private static void MakeExecutable(string filePath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        try
        {
            // chmod runs as a child process and is waited for, so the file is executable before
            // the caller launches it; any failure to start or run chmod is ignored.
            var chmod = new ProcessStartInfo
            {
                FileName = "/bin/chmod",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            chmod.ArgumentList.Add("+x");
            chmod.ArgumentList.Add(filePath);
            using var p = Process.Start(chmod);
            p?.WaitForExit();
        }
        catch
        {
        }
    }
}
