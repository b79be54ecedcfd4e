/*
 * Runs the bash stages produced by the install command builder against a fake project folder, and
 * checks the pure helpers for WSL version parsing, distro choice and container-CLI override. The
 * tests set process-wide environment variables, so they share the "Engine environment" collection.
 * Dispose clears those variables and deletes the per-instance temp folder.
 */
using System.Diagnostics;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

/// <summary>Installing and diagnosing the runtimes: the parts that run or decide off Windows.</summary>
[Collection("Engine environment")]
public class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galredor-install-").FullName;

    public void Dispose()
    {
        // Clears the variables so that later tests in the collection do not inherit this test's
        // override.
        Environment.SetEnvironmentVariable(ContainerCli.OverrideVariable, null);
        Environment.SetEnvironmentVariable(BlueCfdConfig.EnvironmentVariable, null);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Runs the script through bash -c. When a project folder is given, it exports WM_PROJECT_DIR
    /// as that folder and FOAM_LIBBIN as its lib subfolder, which the stage script reads.
    /// </summary>
    private CommandResult Bash(string script, string? projectDir = null)
    {
        var psi = new ProcessStartInfo("bash") { ArgumentList = { "-c", script } };
        if (projectDir is not null)
        {
            psi.Environment["WM_PROJECT_DIR"] = projectDir;
            psi.Environment["FOAM_LIBBIN"] = Path.Combine(projectDir, "lib");
        }
        return new ProcessCommandExecutor().Execute(psi, 1);
    }

    [Fact]
    public void CorePatchStagePatchesBoundBoxOnceAfterAFailedRebuildAndGetStateSeesIt()
    {
        // A minimal source tree: boundBox.C at its usual relative path plus an empty meshTools
        // folder.
        string src = Path.Combine(_dir, "src", "OpenFOAM", "meshes", "boundBox", "boundBox.C");
        Directory.CreateDirectory(Path.GetDirectoryName(src)!);
        Directory.CreateDirectory(Path.Combine(_dir, "src", "meshTools"));
        File.WriteAllLines(src, new[] { BlueCfdCorePatch.UnpatchedGreatBoxLine, BlueCfdCorePatch.UnpatchedInvertedBoxLine });
        Assert.Equal(BlueCfdCorePatch.State.Unpatched, BlueCfdCorePatch.GetState(src));
        // wmake, the core rebuild, is a no-op here, or fails while the file 'fail' is there.
        string stage = "status=0; wmake() { [ ! -e \"$WM_PROJECT_DIR/fail\" ]; }\n" + UmfInstallCommandBuilder.BuildBlueCfdCorePatchStage();
        // While the fail marker exists, the shadowed wmake returns non-zero. The following
        // assertion requires the source to stay Unpatched after the failed rebuild.
        File.WriteAllText(Path.Combine(_dir, "fail"), "");
        Assert.Contains("ERROR: blueCFD core rebuild failed", Bash(stage, _dir).StdOut);
        Assert.Equal(BlueCfdCorePatch.State.Unpatched, BlueCfdCorePatch.GetState(src));
        File.Delete(Path.Combine(_dir, "fail"));

        // After the marker is removed, the first run patches and rebuilds. The second run must
        // detect the applied state and report it instead of patching again.
        string first = Bash(stage, _dir).StdOut, second = Bash(stage, _dir).StdOut;

        Assert.Equal(BlueCfdCorePatch.State.Applied, BlueCfdCorePatch.GetState(src));
        // The file must now hold exactly the two patched lines, in their original order, with
        // nothing duplicated.
        Assert.Equal(new[] { BlueCfdCorePatch.PatchedGreatBoxLine, BlueCfdCorePatch.PatchedInvertedBoxLine }, File.ReadAllLines(src));
        Assert.Contains("SUCCESS: blueCFD core patched and rebuilt", first);
        Assert.Contains("NOTICE: blueCFD core boundBox fix is already applied", second);
    }

    [Fact]
    public void GetStateWithoutTheKnownLines()
    {
        // A missing file gives SourceMissing, and a file holding neither known line gives
        // Unrecognized.
        string src = Path.Combine(_dir, "boundBox.C");
        Assert.Equal(BlueCfdCorePatch.State.SourceMissing, BlueCfdCorePatch.GetState(src));
        File.WriteAllText(src, "// fixed upstream");
        Assert.Equal(BlueCfdCorePatch.State.Unrecognized, BlueCfdCorePatch.GetState(src));
    }

    [Fact]
    public void BlueCfdInstallScriptStopsWithoutTheEnvironmentFile()
    {
        // The BlueCFD folder contains only the setvars file, not
        // OpenFOAM-12/etc/pre-bashrc-mingw_w64.sh, so the script must stop with exit code 127 and
        // name the expected path.
        File.WriteAllText(Path.Combine(_dir, "setvars_OF12.bat"), "");
        Environment.SetEnvironmentVariable(BlueCfdConfig.EnvironmentVariable, _dir);

        var result = Bash(UmfInstallCommandBuilder.BuildBlueCfdInstallScript(0));

        Assert.Equal(127, result.ExitCode);
        Assert.Contains($"environment file was not found at {_dir}/OpenFOAM-12/etc/pre-bashrc-mingw_w64.sh", result.StdOut);
    }

    [Theory]
    [InlineData("WSL version: 2.4.4.0\nKernel version: 5.15.167.4-1", 20348, "2.4.4.0", true)]
    [InlineData("WSL version: 2.3.26.0", 20348, "2.3.26.0", false)]
    [InlineData("WSL version: 2.4.4.0", 22631, "2.4.4.0", false)]
    [InlineData("", 20348, null, false)]
    [InlineData("wsl: unknown option --version", 20348, null, false)]
    public void WslVersionAndTheServer2022Regression(string output, int build, string? version, bool broken)
    {
        Version? parsed = WslHealth.ParseWslVersion(output);
        Assert.Equal(version, parsed?.ToString());
        Assert.Equal(broken, WslHealth.IsBrokenCombo(build, parsed));
    }

    [Theory]
    [InlineData("ubuntu-20.04", "docker-desktop,Ubuntu-24.04,Ubuntu-20.04", "Ubuntu-20.04")]
    [InlineData("Ubuntu-20.04", "docker-desktop-data,Debian, Ubuntu-24.04 ", "Ubuntu-24.04")]
    [InlineData("Ubuntu-20.04", "Debian,,kali", "Debian")]
    [InlineData("Ubuntu-20.04", "rancher-desktop,podman-machine-default", null)]
    public void PickPrefersTheProfileDistroThenUbuntu(string preferred, string installed, string? expected)
        => Assert.Equal(expected, WslDistro.Pick(preferred, installed.Split(',')));

    [Theory]
    [InlineData("/opt/none/docker", "/opt/none/docker")]
    [InlineData(" bash ", "/bash")]
    [InlineData("no-such-cli", "no-such-cli")]
    public void ResolveTakesTheOverride(string value, string expected)
    {
        Environment.SetEnvironmentVariable(ContainerCli.OverrideVariable, value);
        Assert.EndsWith(expected, ContainerCli.Resolve());
    }
}
