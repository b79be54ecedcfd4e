namespace MetaFOAM;

/// <summary>
/// The runtime locations of one install configuration, as an instance the engines can be handed.
/// The blueCFD members read <see cref="BlueCfdConfig"/> on every access, as the configs do.
/// </summary>
public sealed class OpenFoamInstallProfile
{
    /// <summary>OpenFOAM 12 as in <see cref="SimpleWindInstallConfig"/>.</summary>
    public static readonly OpenFoamInstallProfile SimpleWind = new()
    {
        DockerImageName = SimpleWindInstallConfig.DockerImageName,
        DockerOpenFoamBashrc = SimpleWindInstallConfig.DockerOpenFoamBashrc,
        DockerMpiPath = SimpleWindInstallConfig.DockerMpiPath,
        WslDistroName = SimpleWindInstallConfig.WslDistroName,
        WslOpenFoamBashrc = SimpleWindInstallConfig.WslOpenFoamBashrc,
    };

    /// <summary>OpenFOAM 12 with urbanMicroclimateFoam, as in <see cref="UmfInstallConfig"/>.</summary>
    public static readonly OpenFoamInstallProfile Umf = new()
    {
        DockerImageName = UmfInstallConfig.DockerImageName,
        DockerOpenFoamBashrc = UmfInstallConfig.DockerOpenFoamBashrc,
        DockerMpiPath = UmfInstallConfig.DockerMpiPath,
        WslDistroName = UmfInstallConfig.WslDistroName,
        WslOpenFoamBashrc = UmfInstallConfig.WslOpenFoamBashrc,
    };

    public string DockerImageName { get; init; } = "";

    /// <summary>The images are pinned by digest for one CPU architecture: passed to <c>--platform</c>.</summary>
    public string DockerPlatform { get; init; } = "linux/amd64";
    public string DockerOpenFoamBashrc { get; init; } = "";
    public string DockerMpiPath { get; init; } = "";
    public string WslDistroName { get; init; } = "";
    public string WslOpenFoamBashrc { get; init; } = "";
    public string BlueCfdSetvarsBatch => BlueCfdConfig.SetvarsBatch;
    public string BlueCfdPathPrepend => BlueCfdConfig.PathPrepend;
}
