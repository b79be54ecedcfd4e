using Grasshopper;
using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>
    /// Registers the widget parameters (the toggle button input) with Grasshopper's component server, which
    /// never scans this plain library; every plug-in calls it from its priority hook, so registering twice
    /// keeps one proxy.
    /// </summary>
    public static class WidgetParamProxies
    {
        public static void Register()
        {
            var server = Instances.ComponentServer;
            if (!server.ObjectProxies.Any(p => p.Type == typeof(GH_ToggleParam)))
                server.AddProxy(new GH_ObjectProxy(new GH_ToggleParam()));
        }
    }
}
