namespace FluidX3D
{
    /// <summary>
    /// Folders of the FluidX3D plug-in.
    /// </summary>
    public static class Fx3dDirs
    {
        /// <summary>The Dir input, trimmed; blank means ~/GalreDor/FluidX3D.</summary>
        public static string ResolveWorkingDirectory(string dirInput)
        {
            if (!string.IsNullOrWhiteSpace(dirInput)) return dirInput.Trim();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GalreDor", "FluidX3D");
        }
    }
}
