// Stand-in for Grasshopper (Grasshopper.Kernel): the document components are placed in, plug-in identity
// and load hooks, and the enums the plug-ins use.
using System.Drawing;

namespace Grasshopper.Kernel;

public class GH_Document
{
    public List<GH_Component> Objects { get; } = new();

    /// <summary>Places a component; it is told so through AddedToDocument.</summary>
    public bool AddObject(GH_Component docObject, bool update)
    {
        Objects.Add(docObject);
        docObject.AddedToDocument(this);
        return true;
    }

    /// <summary>Solves every expired object (all of them with expireAllObjects), upstream first.</summary>
    public void NewSolution(bool expireAllObjects)
    {
        if (expireAllObjects) foreach (var o in Objects) o.ExpireSolution(false);
        foreach (var o in Objects.Where(o => o.Expired).ToList())
            if (o.Expired) o.ComputeData();
    }
}

/// <summary>Identity of a plug-in assembly, read by the host when it loads the assembly.</summary>
public abstract class GH_AssemblyInfo
{
    public virtual string Name => "";
    public virtual Bitmap? Icon => null;
    public virtual string Description => "";
    public virtual Guid Id => Guid.Empty;
    public virtual string AuthorName => "";
    public virtual string AuthorContact => "";
    public virtual string AssemblyVersion => "";
}

/// <summary>Run by the host once when it loads the assembly, before any component is created.</summary>
public abstract class GH_AssemblyPriority
{
    public abstract GH_LoadingInstruction PriorityLoad();
}

public enum GH_ParamAccess { item, list }

public enum GH_Exposure { primary, secondary, tertiary }

public enum GH_RuntimeMessageLevel { Remark, Warning, Error }

public enum GH_LoadingInstruction { Proceed }

public enum GH_Conversion { Both }
