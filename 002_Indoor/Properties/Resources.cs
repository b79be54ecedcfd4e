/*
 * Hands out each named icon as a PNG byte array read from the one manifest resource named in
 * Placeholder; every property access opens that stream again and returns a new array, so callers
 * may keep or change what they get.
 */
namespace Indoor.Properties
{
    /// <summary>
    /// The plug-in's embedded icons (PNG bytes). Their art is not in the repository: each is the one blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] indoor_case => Placeholder;
        internal static byte[] indoor_inlet => Placeholder;
        internal static byte[] indoor_outlet => Placeholder;
        internal static byte[] indoor_sink => Placeholder;
        internal static byte[] indoor_wall => Placeholder;
        internal static byte[] Eddy_Indoor__Indoor_VHS => Placeholder;
        internal static byte[] Eddy_Indoor__Indoor_CO2Emitter => Placeholder;
        internal static byte[] Eddy_Indoor__Indoor_ViralEmitter => Placeholder;
        internal static byte[] Eddy_Indoor__Indoor_MomentumSink => Placeholder;

        private static byte[] Placeholder
        {
            get
            {
                using var stream = typeof(Resources).Assembly.GetManifestResourceStream("Indoor.Properties.placeholder.png")!;
                // Copying into a MemoryStream gives an exact-length array without knowing the
                // stream's length first.
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
