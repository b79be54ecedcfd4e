/*
 * Registers the widget parameter proxies when Grasshopper loads this assembly, then lets loading
 * continue.
 */
using Grasshopper.Kernel;
using GUI;

namespace GalreDor.Shared
{
    public class WidgetParamPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            WidgetParamProxies.Register();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
