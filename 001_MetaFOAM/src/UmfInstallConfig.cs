/*
 * Holds constants naming the UMF repositories, branches, pinned commits, install paths, WSL
 * distributions and Docker names used by the install commands. The BlueCfd* path properties just
 * read through to BlueCfdConfig.
 */
namespace MetaFOAM
{
    /// <summary>
    /// Install configuration: repositories, revisions, paths and names used by the installers.
    /// </summary>
    public static class UmfInstallConfig
    {
        /// <summary>
        /// A branch only limits what gets cloned; each install then checks out a fixed commit, so
        /// the built sources don't change when the branch moves.
        /// </summary>
        public const string WslUmfGitRef = "of12";
        public const string BlueCfdUmfGitRef = "of-org_v12-bluecfd";
        public const string BlueCfdUmfCommit = "8fba0aaf9e1e923ce05c0baa102c7e424847985f";
        public const string DockerUmfGitRef = "of12";
        /// <summary>
        /// The WSL install checks out this commit after cloning WslUmfGitRef.
        /// </summary>
        public const string UmfCommit = "9434e10af3fa27f48311e603a2d121ad552c249c";
        public const string UmfGitRef = "of12";
        public const string BlueCfdInstallerUrl = "https://github.com/blueCFD/Core/releases/download/blueCFD-Core-2024-1/blueCFD-Core-2024-1-win64-setup.exe";
        public const string BlueCfdUmfRepoUrl = "https://github.com/GalreDor-Dev/urbanMicroClimateFoam-BlueCFD";
        public const string BlueCfdUmfRepoDir = "urbanMicroClimateFoam-BlueCFD";
        /// <summary>
        /// Written in MSYS /c/ form because it is used inside the blueCFD MSYS shell, not as a
        /// Windows path.
        /// </summary>
        public const string BlueCfdCloneRoot = "/c/Outdoor";
        /// <summary>
        /// Not the same value as WslInstallDistroName; the two names are separate settings and
        /// aren't interchangeable.
        /// </summary>
        public const string WslDistroName = "Ubuntu-20.04";
        public const string WslInstallDistroName = "Ubuntu-24.04";
        public const string WslOpenFoamRoot = "/opt/openfoam12";
        public const string WslOpenFoamBashrc = "/opt/openfoam12/etc/bashrc";
        public const string WslUmfRepoUrl = "https://github.com/GalreDor-Dev/urbanMicroclimateFoam.git";
        public const string WslUmfRepoDir = "urbanMicroclimateFoam";
        public const string DockerContainerName = "galredor-runner";
        public const string DockerUmfVolumeName = "galredor-umcf";
        public const string DockerUmfRepoUrl = "https://github.com/GalreDor-Dev/urbanMicroclimateFoam.git";
        public const string DockerOpenFoamBashrc = "/opt/openfoam12/etc/bashrc";
        public const string DockerMpiPath = "/opt/amazon/openmpi/bin";

        /// <summary>
        /// These are read-only properties rather than constants, so each read returns
        /// BlueCfdConfig's current value.
        /// </summary>
        public static string BlueCfdCoreDir => BlueCfdConfig.CoreDir;
        public static string BlueCfdDosModeBatch => BlueCfdConfig.DosModeBatch;
        public static string BlueCfdMsys2Batch => BlueCfdConfig.Msys2Batch;
        public static string BlueCfdSetvarsBatch => BlueCfdConfig.SetvarsBatch;
        public static string BlueCfdOfUserBinDir => BlueCfdConfig.OfUserBinDir;
        public static string BlueCfdPathPrepend => BlueCfdConfig.PathPrepend;
        /// <summary>
        /// The image is referenced by its sha256 digest, so a pull gets exactly that content even
        /// if the tag is later moved.
        /// </summary>
        public static string DockerImageName => "docker.io/lanvevex/openfoam:12-umcf-9434e10@sha256:3c899df13747a026bf7f808dd142f64b229c1cb68f6f53a6c21e05c191e9f8b1";
    }
}
