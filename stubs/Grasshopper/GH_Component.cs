// Stand-in for Grasshopper (Grasshopper.Kernel.GH_Component): a component registers its parameters when
// constructed, and ComputeData() solves it as a Grasshopper solution does: clear its runtime messages,
// collect each input (wired sources, solved first if expired, else persistent data), run SolveInstance
// once (no data trees: one item per input), keep what it sets on its outputs.
using System.Drawing;

namespace Grasshopper.Kernel;

public abstract class GH_Component : IGH_DocumentObject
{
    private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new();
    private GH_Document? document;

    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
    {
        Name = name;
        NickName = nickname;
        Description = description;
        Category = category;
        SubCategory = subCategory;
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }

    public string Name { get; set; }
    public string NickName { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public string SubCategory { get; set; }
    public string? Message { get; set; }
    public GH_ComponentParamServer Params { get; } = new();
    public abstract Guid ComponentGuid { get; }
    public virtual GH_Exposure Exposure => GH_Exposure.primary;
    protected virtual Bitmap? Icon => null;

    /// <summary>True until solved, and again once expired.</summary>
    internal bool Expired { get; private set; } = true;

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);

    public virtual void AddedToDocument(GH_Document document) { this.document = document; }

    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));

    public void ClearRuntimeMessages() => messages.Clear();

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
        messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

    public void ComputeData()
    {
        Expired = false;
        ClearRuntimeMessages();
        foreach (var p in Params.Input) ((IGH_CollectingParam)p).CollectData();
        foreach (var p in Params.Output) p.VolatileData.Clear();
        try { SolveInstance(new GH_DataAccess(this)); }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
    }

    /// <summary>Marks this component and everything downstream for a new solution; recompute runs one.</summary>
    public void ExpireSolution(bool recompute)
    {
        if (!Expired)
        {
            Expired = true;
            foreach (var r in Params.Output.SelectMany(p => p.Recipients)) r.ExpireSolution(false);
        }
        if (recompute)
        {
            if (document != null) document.NewSolution(false);
            else ComputeData();
        }
    }
}

public class GH_ComponentParamServer
{
    public List<IGH_Param> Input { get; } = new();
    public List<IGH_Param> Output { get; } = new();
}

public interface IGH_DataAccess
{
    bool GetData<T>(int index, ref T destination);
    bool GetDataList<T>(int index, List<T> list);
    bool SetData(int index, object data);
}

internal sealed class GH_DataAccess : IGH_DataAccess
{
    private readonly GH_Component owner;

    public GH_DataAccess(GH_Component owner) { this.owner = owner; }

    /// <summary>The input's first item converted to T; false (destination untouched) when there is none or it won't convert.</summary>
    public bool GetData<T>(int index, ref T destination)
    {
        var data = owner.Params.Input[index].VolatileData;
        if (data.Count == 0 || !Convert<T>(data[0], out var value)) return false;
        destination = value;
        return true;
    }

    public bool GetDataList<T>(int index, List<T> list)
    {
        var data = owner.Params.Input[index].VolatileData;
        foreach (var item in data)
            if (Convert<T>(item, out var value)) list.Add(value);
        return data.Count > 0;
    }

    public bool SetData(int index, object data)
    {
        var output = owner.Params.Output[index];
        if (!GH_Convert.ToType(data, output.Type, out var value)) return false;
        output.VolatileData.Add(value!);
        return true;
    }

    private bool Convert<T>(object? item, out T value)
    {
        value = default!;
        if (item is null) return false;
        if (!GH_Convert.ToType(item, typeof(T), out var converted))
        {
            owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item.GetType().Name} to {typeof(T).Name}");
            return false;
        }
        value = (T)converted!;
        return true;
    }
}
