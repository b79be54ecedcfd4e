namespace FluidX3D.Properties
{
    /// <summary>
    /// The plug-in's embedded icons (PNG bytes). Their art is not in the repository: each is the one blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Eddy_fluidSettings => Placeholder;
        internal static byte[] Eddy_fluidRun => Placeholder;

        private static byte[] Placeholder
        {
            get
            {
                using var stream = typeof(Resources).Assembly.GetManifestResourceStream("FluidX3D.Properties.placeholder.png")!;
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
