using System.Diagnostics;
using System.Text;

namespace MetaFOAM;

/// <summary>Runs engine commands as real child processes.</summary>
public sealed class ProcessCommandExecutor : ICommandExecutor
{
    public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes)
        => Execute(startInfo, timeoutMinutes, CancellationToken.None);

    /// <summary>
    /// Runs the process with both streams drained, handing each output line to
    /// <paramref name="onOutputLine"/> as it arrives. On timeout the process tree is killed and
    /// <see cref="TimeoutException"/> thrown; on cancellation, <see cref="OperationCanceledException"/>.
    /// A non-zero exit code is returned, not thrown.
    /// </summary>
    public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes, CancellationToken cancellationToken,
        Action<string>? onOutputLine = null)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Collect(stdout, e.Data, onOutputLine);
        process.ErrorDataReceived += (_, e) => Collect(stderr, e.Data, onOutputLine);

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(timeoutMinutes));
        using var either = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, cancellationToken);
        try
        {
            process.WaitForExitAsync(either.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            process.WaitForExit();
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"The process timed out after {timeoutMinutes} minutes.");
        }

        // Flush the asynchronous readers.
        process.WaitForExit();
        lock (stdout) lock (stderr)
            return new CommandResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>Starts the process without waiting; throws when it cannot be started.</summary>
    public bool Start(ProcessStartInfo startInfo)
    {
        startInfo.UseShellExecute = false;
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start " + startInfo.FileName);
        return true;
    }

    public void StartAndWait(ProcessStartInfo startInfo)
    {
        startInfo.UseShellExecute = false;
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start " + startInfo.FileName);
        process.WaitForExit();
    }

    private static void Collect(StringBuilder sb, string? line, Action<string>? onOutputLine)
    {
        if (line is null) return;
        lock (sb) sb.AppendLine(line);
        onOutputLine?.Invoke(line);
    }
}
