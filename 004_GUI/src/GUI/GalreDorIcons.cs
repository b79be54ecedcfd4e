using System.Drawing;

namespace GUI
{
    /// <summary>
    /// The shared GalreDor icon set: an icon embedded as <c>src/Icons/&lt;name&gt;.png</c>, looked up by component or plug-in name.
    /// </summary>
    public static class GalreDorIcons
    {
        /// <summary>The shared icon for the name, or null when the set has none (the component then uses its own).</summary>
        public static Bitmap? For(string name)
        {
            var stream = typeof(GalreDorIcons).Assembly.GetManifestResourceStream("GUI.Icons." + name + ".png");
            return stream == null ? null : new Bitmap(stream);
        }
    }
}
