/*
 * Drives DockerEngine, WslEngine and BlueCfdEngine through real child processes. The constructor
 * points ContainerCli.OverrideVariable at the repository's stubs/docker script, and Dispose clears
 * it, so each test starts from the same CLI. Tests cover the daemon probe and its cached answer,
 * headless runs that succeed, fail, time out or are cancelled, and the run scripts each engine
 * writes. Those scripts include the path and quoting translation for WSL and for cmd.
 */
using System.Diagnostics;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

/// <summary>
/// The engines through real processes, with the stand-in container CLI (stubs/docker) as the Docker host.
/// Tests that set environment variables share one collection, so they never run side by side.
/// </summary>
[Collection("Engine environment")]
public class EngineTests : IDisposable
{
    /// <summary>
    /// The script lives under the repository root, found by RepoRoot.
    /// </summary>
    private static readonly string Stub = Path.Combine(RepoRoot(), "stubs", "docker", "docker");
    private readonly string _dir = Directory.CreateTempSubdirectory("galredor-engine-").FullName;

    public EngineTests() => Environment.SetEnvironmentVariable(ContainerCli.OverrideVariable, Stub);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(ContainerCli.OverrideVariable, null);
        Directory.Delete(_dir, true);
    }

    private static string RepoRoot()
    {
        // Walks up from the test binary folder until the one containing GalreDor.sln is reached.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "GalreDor.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// The default context uses the temp directory as its case folder with the Umf profile.
    /// </summary>
    private EngineRunContext Ctx() => new(_dir, OpenFoamInstallProfile.Umf);

    [Fact]
    public void RunHeadlessRunsAWrittenCampusCasesMeshingStepsInTheMountedCaseFolder()
    {
        // Writes a 10 × 10 × 12 box as Building.stl. The loader lambda below reads meshes by name
        // from that same folder.
        MeshPrimitives.Box(new Aabb(new Vec3(0, 0, 0), new Vec3(10, 10, 12))).WriteASCIISTL(Path.Combine(_dir, "Building.stl"));
        var campus = CampusDefaults.Build("campus", _dir, new double[6], false, name => new STLMesh(Path.Combine(_dir, name)), false);
        campus.WriteCase();
        string caseDir = campus.CaseDir;
        // The mount is the temp directory while the case is a subfolder of it, so the commands run
        // inside the mounted case folder.
        var ctx = new EngineRunContext(caseDir, OpenFoamInstallProfile.Umf) { MountDir = _dir };
        var engine = new DockerEngine();
        var steps = campus.GetMeshingSteps(parallel: true);

        // The environment preamble runs first, then every step's commands in order, all in a
        // single run.
        string log = engine.RunHeadless(ctx, engine.GetEnvPreamble(ctx).Concat(steps.SelectMany(s => s.Commands)).ToList());

        Assert.Contains("snappyHexMesh -overwrite -parallel", log);
        Assert.Contains("Docker execution finished with exit code 0", log);
        // Each meshing step must leave its log file in the case folder.
        Assert.All(steps, s => Assert.True(File.Exists(Path.Combine(caseDir, s.LogFile)), s.LogFile));
    }

    [Fact]
    public void IsAvailableWhenTheCliReachesItsEngine()
    {
        // Refreshes the cached probe result so this test sees the current CLI.
        DockerEngine.WarmDaemonProbe(out _);
        Assert.True(new DockerEngine().IsAvailable(out string reason));
        Assert.Equal("", reason);

        // An engine with much to say still answers in time.
        string cli = Path.Combine(_dir, "docker");
        // This CLI floods stdout and stderr with 100000 lines each. The probe passes only if both
        // streams are consumed while the child runs; a child blocked on a full pipe would overrun
        // the 10 000 ms limit.
        File.WriteAllText(cli, "#!/bin/sh\nseq 100000\nseq 100000 >&2\n");
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable(ContainerCli.OverrideVariable, cli);
        Assert.True(DockerEngine.IsDaemonRunning(out reason, 10_000), reason);
    }

    [Theory]
    [InlineData("/bin/false", "Docker daemon is not running. Start Docker Desktop.")]
    [InlineData("podman", "Podman machine is not running. Run 'podman machine start'.")]
    [InlineData("missing/docker", "Docker daemon probe failed: ")]
    public void IsNotAvailableWhenTheCliFails(string cli, string reason)
    {
        // The "podman" link runs /bin/false, so the reason text depends on the CLI's file name.
        // The third case points at a path that does not exist, so the process cannot start.
        File.CreateSymbolicLink(Path.Combine(_dir, "podman"), "/bin/false");
        Environment.SetEnvironmentVariable(ContainerCli.OverrideVariable, Path.Combine(_dir, cli));
        DockerEngine.WarmDaemonProbe(out _); // the 15 s cache would hold an earlier answer

        Assert.False(new DockerEngine().IsAvailable(out string actual));
        Assert.StartsWith(reason, actual);
    }

    [Theory]
    [InlineData("exit 3", "Docker command failed with exit code 3.")]
    [InlineData("echo 'cannot overwrite digest' >&2; exit 1", "re-run: docker image rm -f docker.io/lanvevex/openfoam:12-umcf")]
    public void RunHeadlessThrowsWithTheLogWhenACommandFails(string command, string expected)
    {
        // The exit status is reported in the message. The "cannot overwrite digest" output maps to
        // a hint to remove the image and re-run, and the captured log is appended.
        var ex = Assert.Throws<Exception>(() => new DockerEngine().RunHeadless(Ctx(), new[] { command }));
        Assert.Contains(expected, ex.Message);
        Assert.Contains("finished with exit code", ex.Message);
    }

    [Fact]
    public void RunHeadlessTimesOut()
    {
        // A limit of zero minutes expires before "sleep 30" finishes.
        var ex = Assert.Throws<TimeoutException>(() => new DockerEngine().RunHeadless(Ctx(), new[] { "sleep 30" }, timeoutMinutes: 0));
        Assert.Equal("Docker command timed out after 0 minutes.", ex.Message);
    }

    [Fact]
    public void AStreamedRunHandsOnEachLineAndStopsWhenCancelled()
    {
        var lines = new List<string>();
        using var cancel = new CancellationTokenSource();
        // bash prints one line and then sleeps, so only cancellation can end the run early.
        var psi = new ProcessStartInfo("bash", ["-c", "echo one; sleep 30"]);

        // The callback cancels after the first line arrives. Execute then throws instead of
        // waiting out the sleep, and no further lines are delivered.
        Assert.Throws<OperationCanceledException>(() => new ProcessCommandExecutor().Execute(psi, 1, cancel.Token, line => { lines.Add(line); cancel.Cancel(); }));
        Assert.Equal(["one"], lines);
    }

    [Fact]
    public void DockerRunScriptRunsTheCommandsInTheImageEnvironment()
    {
        var ctx = new EngineRunContext(_dir, OpenFoamInstallProfile.SimpleWind);
        // The returned script runs directly. tee leaves its output in the temp directory, showing
        // the commands ran with the case folder as working directory.
        string script = new DockerEngine().WriteRunScript(ctx, "run.sh", new[] { "checkMesh 2>&1 | tee 06_checkMesh.txt" });

        Assert.Equal(0, new ProcessCommandExecutor().Execute(new ProcessStartInfo(script), 1).ExitCode);
        Assert.Equal("checkMesh\n", File.ReadAllText(Path.Combine(_dir, "06_checkMesh.txt")));
    }

    [Fact]
    public void WslAndBlueCfdRefuseOffWindows()
    {
        // Both engines refuse on a non-Windows host.
        Assert.False(new WslEngine().IsAvailable(out string wsl));
        Assert.False(new BlueCfdEngine().IsAvailable(out string blueCfd));
        Assert.Equal(("WSL is only available on Windows.", "BlueCFD is only available on Windows."), (wsl, blueCfd));
    }

    /// <summary>
    /// A drive letter becomes a lower-case folder under /mnt with slashes; a POSIX path passes
    /// through unchanged.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\me\case", "/mnt/c/Users/me/case")]
    [InlineData("/home/me/case", "/home/me/case")]
    public void ToWslPathMapsDriveLetters(string path, string expected) => Assert.Equal(expected, WslEngine.ToWslPath(path));

    [Fact]
    public void WslRunScriptRunsThePreambleAndCommandsInTheProfileDistro()
    {
        var engine = new WslEngine();
        // A single quote in the path closes the quoting, is escaped, and reopens it: it's becomes
        // 'it'\''s'. The last preamble entry is this cd.
        var preamble = engine.GetEnvPreamble(new EngineRunContext(@"D:\it's", OpenFoamInstallProfile.Umf));
        Assert.Equal("cd '/mnt/d/it'\\''s'", preamble[^1]);
        var commands = preamble.Append("blockMesh").ToList();

        string[] lines = File.ReadAllLines(engine.WriteRunScript(Ctx(), "Run.bat", commands));

        // After "@echo off" and "setlocal", the third line starts the profile's distro and joins
        // every command with " && " inside one bash -lc argument.
        Assert.Equal(new[] { "@echo off", "setlocal" }, lines[..2]);
        Assert.EndsWith($" -d Ubuntu-20.04 --exec bash -lc \"{string.Join(" && ", commands)}\"", lines[2]);
    }

    /// <summary>
    /// A bash loop is wrapped in bash -c with its quotes escaped. $VAR becomes %VAR%, and mpirun
    /// with its binding options becomes "mpiexec -n N".
    /// </summary>
    [Theory]
    [InlineData("for d in a b; do echo \"$d\"; done", "bash -c \"for d in a b; do echo \\\"$d\\\"; done\"")]
    [InlineData("ls $FOAM_USER_LIBBIN", "ls %FOAM_USER_LIBBIN%")]
    [InlineData("mpirun --bind-to none --mca btl self --use-hwthread-cpus -np 2 foamRun -parallel", "mpiexec -n 2 foamRun -parallel")]
    public void NormalizeForBlueCfdTranslatesBashForCmd(string bash, string cmd)
        => Assert.Equal(cmd, BlueCfdEngine.NormalizeForBlueCfd(bash));

    [Fact]
    public void BlueCfdRunScriptHasOneNormalizedLinePerCommand()
    {
        var engine = new BlueCfdEngine();
        // Mpi builds the mpirun prefix for four ranks, which the written script turns into
        // mpiexec.
        var commands = engine.GetEnvPreamble(Ctx()).Append(SimpleWindSteps.Mpi("mpirun", 4) + " snappyHexMesh -parallel").ToList();

        string[] lines = File.ReadAllLines(engine.WriteRunScript(Ctx(), "Run.bat", commands));

        // The four preamble lines are written unchanged, and the fourth of them switches to the
        // case folder with "cd /d".
        Assert.Equal(commands.Take(4), lines.Take(4));
        Assert.Equal($"cd /d \"{_dir}\"", lines[3]);
        Assert.Equal("mpiexec -n 4 snappyHexMesh -parallel", lines[4]);
    }
}
