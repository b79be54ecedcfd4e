/*
 * Collects constant runtime locations for three ways of running the solver. The blueCFD values are
 * not fixed here; they are read from BlueCfdConfig.
 */
namespace MetaFOAM;

/// <summary>
/// Fixed-location paths and names of the OpenFOAM runtimes (WSL, Docker, blueCFD).
/// </summary>
public static class SimpleWindInstallConfig
{
    // WSL distribution and its OpenFOAM 12 environment script.
    public const string WslDistroName = "Ubuntu-20.04";
    /// <summary>
    /// A path inside the WSL distribution, not a host path.
    /// </summary>
    public const string WslOpenFoamBashrc = "/opt/openfoam12/etc/bashrc";

    // Docker image with OpenFOAM 12, its environment script and MPI binaries.
    public const string DockerImageName = "docker.io/dicehub/openfoam:12@sha256:d7bbd9e7105718e16971fa3918e3a43e03bca8ae54da00423ca90001d326760e";
    public const string DockerOpenFoamBashrc = "/home/openfoam/OpenFOAM-12/etc/bashrc";
    public const string DockerMpiPath = "/opt/amazon/openmpi/bin";

    /// <summary>
    /// These are expression-bodied, so each read returns BlueCfdConfig's current value.
    /// </summary>
    public static string BlueCfdCoreDir => BlueCfdConfig.CoreDir;
    public static string BlueCfdSetvarsBatch => BlueCfdConfig.SetvarsBatch;
    public static string BlueCfdPathPrepend => BlueCfdConfig.PathPrepend;
}
