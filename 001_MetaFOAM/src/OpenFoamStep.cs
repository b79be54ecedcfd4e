namespace MetaFOAM;

/// <summary>
/// One numbered OpenFOAM step: its shell commands and the log file they tee into.
/// </summary>
public sealed class OpenFoamStep
{
    public OpenFoamStep(int index, string name, string logFile, IEnumerable<string> commands,
        bool waitForSuccess = false, string? expectedOutputFile = null)
    {
        Index = index;
        Name = name;
        LogFile = logFile;
        Commands = commands.ToList();
        WaitForSuccess = waitForSuccess;
        ExpectedOutputFile = expectedOutputFile;
    }

    public int Index { get; }
    public string Name { get; }
    public string LogFile { get; }
    public IReadOnlyList<string> Commands { get; }
    public bool WaitForSuccess { get; }
    public string? ExpectedOutputFile { get; }
}
