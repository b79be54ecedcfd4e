// Stand-in for Grasshopper (Grasshopper.Instances, Grasshopper.Kernel): the one component server, which keeps
// in memory a proxy for each object type Grasshopper can place, and the proxy built from an object.
using Grasshopper.Kernel;

namespace Grasshopper
{
    public sealed class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
    }
}

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentServer
    {
        public IList<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();

        public bool AddProxy(IGH_ObjectProxy proxy)
        {
            ObjectProxies.Add(proxy);
            return true;
        }
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription { }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        Type Type { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject obj)
        {
            Desc = obj;
            Type = obj.GetType();
        }

        public IGH_InstanceDescription Desc { get; }
        public Type Type { get; }

        /// <summary>A new object of the proxy's type, from its parameterless constructor.</summary>
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type)!;
    }
}
