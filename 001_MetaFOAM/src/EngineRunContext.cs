namespace MetaFOAM;

/// <summary>
/// OpenFOAM invocation context for a case directory.
/// <see cref="CaseDir"/> is the host path used for generated scripts and is the Docker mount root by default.
/// </summary>
public sealed class EngineRunContext
{
    public string ContainerMountPoint { get; init; } = "/case";

    public EngineRunContext(string caseDir, OpenFoamInstallProfile profile)
    {
        CaseDir = caseDir;
        Profile = profile;
        MountDir = caseDir;
    }

    public string CaseDir { get; }
    public OpenFoamInstallProfile Profile { get; }

    /// <summary>Host directory bind-mounted at <see cref="ContainerMountPoint"/> for Docker runs.</summary>
    public string MountDir { get; init; }

    /// <summary>Cap the container's CPUs (docker run --cpus); 0 = all. Ignored for bare installs.</summary>
    public int Cpus { get; init; }

    /// <summary>Case path inside the mounted container (mirrors relative <see cref="CaseDir"/> under <see cref="MountDir"/>).</summary>
    public string ContainerCaseDir
    {
        get
        {
            if (MountDir == CaseDir)
            {
                return ContainerMountPoint;
            }

            string rel = Path.GetRelativePath(MountDir, CaseDir).Replace('\\', '/');
            return ContainerMountPoint + "/" + rel;
        }
    }
}
