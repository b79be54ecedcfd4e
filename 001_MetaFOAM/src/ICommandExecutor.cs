using System.Diagnostics;

namespace MetaFOAM;

public interface ICommandExecutor
{
    CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes);
    bool Start(ProcessStartInfo startInfo);
    void StartAndWait(ProcessStartInfo startInfo);

    /// <summary>
    /// Cancellable/streaming variant used by the long-running case job. The default delegates to
    /// the blocking <see cref="Execute(ProcessStartInfo,int)"/>, ignoring the token and line sink.
    /// </summary>
    CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes, CancellationToken cancellationToken,
        Action<string>? onOutputLine = null) => Execute(startInfo, timeoutMinutes);
}
