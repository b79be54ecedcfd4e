/*
 * Base class for a case folder on disk. The validated name and working directory combine into
 * CaseDir, and WriteCase writes every container from GetFileContainers there in parallel. It then
 * recreates an empty ParaView root file and, when a resource is named, writes a ParaView session
 * with the real case path substituted in. ParaView problems are caught and logged as warnings, and
 * the method returns the collected log text rather than a status code. ReadCaseLogs later reads
 * the solver's log files back from the same folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MetaFOAM;

public abstract class Case : DirectoryContainer
{
    /// <summary>
    /// Captures the placeholder plus any following segments that each start with a backslash and
    /// contain no quotes, angle brackets or further backslashes; in
    /// __GALREDOR_CASE_DIR__\constant\air the tail group is \constant\air.
    /// </summary>
    private static readonly Regex ParaviewCaseDirToken = new(
        @"__GALREDOR_CASE_DIR__(?<tail>(\\[^""<>\\]+)*)",
        RegexOptions.Compiled);

    /// <summary>
    /// A null or empty workDir skips Util.ValidatePath; the name is always checked.
    /// </summary>
    public Case(string name, string workDir) : base(name)
    {
        Util.ValidateIdentifier(name);
        if (!string.IsNullOrEmpty(workDir)) { Util.ValidatePath(workDir); }

        this.WorkingDir = workDir;
    }

    public string WorkingDir { get; }

    public string CaseDir { get => Path.Combine(this.WorkingDir, this.Name); }

    /// <summary>
    /// Root ParaView source file written with the case. Derived cases may
    /// override the file name.
    /// </summary>
    protected virtual string ParaviewFileName => "UMCfoam.foam";

    /// <summary>
    /// Optional embedded ParaView session written beside the root source.
    /// The placeholder write path is resolved from <see cref="CaseDir"/>.
    /// </summary>
    protected virtual string? ParaviewStateResourceName => null;

    /// <summary>
    /// Replaces each placeholder with caseDir and converts the captured tail's backslashes to the
    /// platform separator: with caseDir /runs/c1 on Linux, __GALREDOR_CASE_DIR__\VTK\a.vtk becomes
    /// /runs/c1/VTK/a.vtk, while on Windows the backslashes stay.
    /// </summary>
    public static string SubstituteCaseDir(string state, string caseDir)
    {
        return ParaviewCaseDirToken.Replace(state, match =>
        {
            string tail = match.Groups["tail"].Value
                .Replace('\\', Path.DirectorySeparatorChar);
            return caseDir + tail;
        });
    }

    public List<string> GetCellZoneSets()
    {
        List<string> cellZones = new List<string>();

        return cellZones;
    }

    /// <summary>
    /// Writes this <see cref="Case"/> to disk in current form and detects
    /// if any failures occured while writing
    /// </summary>
    /// <returns>The anticipated status of the writing to disk</returns>
    public string WriteCase()
    {
        Util.ValidateIdentifier(this.Name);
        StringBuilder logs = new StringBuilder();
        logs.AppendLine("--- CASE WRITING LOGS ---");

        if (!Directory.Exists(this.CaseDir)) { Directory.CreateDirectory(this.CaseDir); }

        List<FileContainer> containers = GetFileContainers();
        // StringBuilder is not thread-safe, so the parallel writers append through this lock;
        // lines appear in completion order, not container order.
        object logLock = new();
        Parallel.ForEach(containers, FC =>
        {
            bool success = FC.Write(CaseDir);
            string message = success ? $"{FC.GetType()} '{FC.Address.FileName}' was written" : $"{FC.GetType()} '{FC.Address.FileName}' was NOT written";
            lock (logLock) { logs.AppendLine(message); }
        });

        // If the delete fails, FileMode.Create below still truncates the existing file to zero
        // length; any failure in that open is logged instead of thrown.
        string foamPath = Path.Combine(CaseDir, ParaviewFileName);
        try
        {
            // Failing to recreate the ParaView source file must never abort a run.
            if (File.Exists(foamPath))
            {
                try { File.Delete(foamPath); }
                catch (IOException ex)
                {
                    logs.AppendLine(
                        $"WARNING: Unable to delete Paraview file '{foamPath}': {ex.Message}");
                }
            }

            using FileStream _ = new(foamPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            // File creation only.
        }
        catch (Exception ex)
        {
            logs.AppendLine(
                $"WARNING: Unable to create Paraview file '{foamPath}': {ex.Message}");
        }

        if (ParaviewStateResourceName != null)
        {
            // Declared outside the try so the catch can report it.
            string statePath = Path.Combine(CaseDir, "main_scene.pvsm");
            try
            {
                using Stream stateStream = typeof(Case).Assembly
                    .GetManifestResourceStream(ParaviewStateResourceName)
                    ?? throw new InvalidOperationException(
                        $"Embedded ParaView state '{ParaviewStateResourceName}' was not found.");
                using StreamReader reader = new(stateStream);
                string state = reader.ReadToEnd();
                string fullCaseDir = Path.GetFullPath(CaseDir);
                // The full path is XML-escaped before substitution so characters such as & or < in
                // it do not corrupt the XML session file.
                string xmlCaseDir = SecurityElement.Escape(fullCaseDir) ?? fullCaseDir;
                state = SubstituteCaseDir(state, xmlCaseDir);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(statePath, state, new UTF8Encoding(false));
                logs.AppendLine(
                    $"ParaView state '{Path.GetFileName(statePath)}' was written");
            }
            catch (Exception ex)
            {
                logs.AppendLine(
                    $"WARNING: Unable to create ParaView state '{statePath}': {ex.Message}");
            }
        }

        return logs.ToString();
    }

    /// <summary>
    /// Reads in all log files (files with name "log.***") in the directory.<br/>
    /// Resulting file paths and content are added to the given output lists.
    /// </summary>
    public void ReadCaseLogs(out List<string> logNames, out List<string> logContent)
    {
        logNames = new List<string>();
        logContent = new List<string>();

        if(!Directory.Exists(this.CaseDir)) { return; }

        string[] filePaths = Directory.GetFiles(this.CaseDir);
        foreach (string filePath in filePaths)
        {
            string fileName = Path.GetFileName(filePath);
            // Matches any name containing log., not only names that start with it, so both
            // log.snappyHexMesh and mylog.txt are read; names and contents stay aligned by index.
            if (fileName.Contains("log."))
            {
                logNames.Add(fileName);
                logContent.Add(File.ReadAllText(filePath));
            }
        }
    }
}
