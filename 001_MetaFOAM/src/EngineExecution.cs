/*
 * Execution helpers that the engines share, all going through an ICommandExecutor.
 * ExecuteWithTimeout replaces a TimeoutException with one naming the operation and its limit.
 * ExecuteHeadless builds on it and throws on a non-zero exit. LaunchInWindowsTerminalOrCmd opens a
 * visible console window and prefers Windows Terminal.
 */
using System.Diagnostics;

namespace MetaFOAM;

public static class EngineExecution
{
    public static CommandResult ExecuteWithTimeout(
        ICommandExecutor executor,
        ProcessStartInfo psi,
        int timeoutMinutes,
        string label)
    {
        try
        {
            return executor.Execute(psi, timeoutMinutes);
        }
        catch (System.TimeoutException)
        {
            // Example: label Docker command with 120 minutes gives Docker command timed out after
            // 120 minutes; other exception types pass through unchanged.
            throw new System.TimeoutException($"{label} timed out after {timeoutMinutes} minutes.");
        }
    }

    public static string ExecuteHeadless(
        ICommandExecutor executor,
        ProcessStartInfo psi,
        int timeoutMinutes,
        string label)
    {
        var result = ExecuteWithTimeout(executor, psi, timeoutMinutes, label);
        // The two streams are concatenated, not interleaved, so all of stderr follows all of
        // stdout.
        var output = result.StdOut + result.StdErr;
        if (result.ExitCode != 0)
        {
            throw new System.Exception($"{label} failed with exit code {result.ExitCode}.{System.Environment.NewLine}{output}");
        }

        return output;
    }

    public static void LaunchInWindowsTerminalOrCmd(
        ICommandExecutor executor,
        string exePath,
        System.Action<ProcessStartInfo> addArgs)
    {
        try
        {
            var wtPsi = new ProcessStartInfo("wt.exe");
            wtPsi.ArgumentList.Add(exePath);
            addArgs(wtPsi);
            // Windows Terminal treats ; in its command line as a separator between its own
            // subcommands, so these are escaped after addArgs has added its arguments.
            EscapeSemicolonsForWindowsTerminal(wtPsi);
            executor.Start(wtPsi);
        }
        catch
        {
            var cmdPsi = new ProcessStartInfo("cmd.exe");
            cmdPsi.ArgumentList.Add("/k");
            cmdPsi.ArgumentList.Add(exePath);
            addArgs(cmdPsi);
            executor.Start(cmdPsi);
        }
    }

    public static void EscapeSemicolonsForWindowsTerminal(ProcessStartInfo psi)
    {
        for (int i = 0; i < psi.ArgumentList.Count; i++)
        {
            if (psi.ArgumentList[i].Contains(';'))
            {
                psi.ArgumentList[i] = psi.ArgumentList[i].Replace(";", "\\;");
            }
        }
    }
}
