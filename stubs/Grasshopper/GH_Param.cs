// Stand-in for Grasshopper (Grasshopper.Kernel parameters): an input or output of a component, holding
// persistent data (typed in or set by the host) or wired sources, and the volatile data of the last solution,
// converted to the parameter's type as Grasshopper converts it.
using System.Globalization;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public interface IGH_Param
{
    string Name { get; set; }
    string NickName { get; set; }
    string Description { get; set; }
    GH_ParamAccess Access { get; set; }
    bool Optional { get; set; }
    /// <summary>The type of the items this parameter holds.</summary>
    Type Type { get; }
    IList<IGH_Param> Sources { get; }
    IList<IGH_Param> Recipients { get; }
    /// <summary>
    /// A flat list in this stub, where Grasshopper keeps volatile data as a data tree
    /// (IGH_Structure) of paths and branches; here no item carries a branch path.
    /// </summary>
    IList<object> VolatileData { get; }
    void AddSource(IGH_Param source);
    void ExpireSolution(bool recompute);
}

internal interface IGH_CollectingParam
{
    GH_Component? Owner { get; set; }
    void CollectData();
}

public abstract class GH_Param<T> : IGH_Param, IGH_CollectingParam, IGH_DocumentObject
{
    public string Name { get; set; } = "";
    public string NickName { get; set; } = "";
    public string Description { get; set; } = "";
    public GH_ParamAccess Access { get; set; }
    public bool Optional { get; set; }
    public Type Type => typeof(T);
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
    public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();
    public IList<object> VolatileData { get; } = new List<object>();
    GH_Component? IGH_CollectingParam.Owner { get; set; }

    public void AddSource(IGH_Param source)
    {
        Sources.Add(source);
        source.Recipients.Add(this);
        ExpireSolution(false);
    }

    public void ExpireSolution(bool recompute)
    {
        if (((IGH_CollectingParam)this).Owner is { } owner) owner.ExpireSolution(recompute);
        else foreach (var r in Recipients) r.ExpireSolution(recompute);
    }

    /// <summary>The data a solution starts from when nothing is wired in.</summary>
    protected virtual IEnumerable<object> LocalData => Enumerable.Empty<object>();

    void IGH_CollectingParam.CollectData()
    {
        var owner = ((IGH_CollectingParam)this).Owner;
        foreach (var source in Sources)
            if (source is IGH_CollectingParam { Owner: { Expired: true } upstream }) upstream.ComputeData();
        VolatileData.Clear();
        // Every wired source's items are concatenated into that one list, where Grasshopper merges
        // the sources' trees and keeps their branches apart.
        foreach (var item in Sources.Count > 0 ? Sources.SelectMany(s => s.VolatileData) : LocalData)
            if (GH_Convert.ToType(item, typeof(T), out var value)) VolatileData.Add(value!);
            else owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{NickName}: Data conversion failed from {item.GetType().Name} to {typeof(T).Name}");
    }
}

public abstract class GH_PersistentParam<T> : GH_Param<T>
{
    public List<object> PersistentData { get; } = new();

    protected override IEnumerable<object> LocalData => PersistentData;

    /// <summary>Replaces the persistent data with the values (converted when the solution collects them) and expires the parameter.</summary>
    public void SetPersistentData(params object[] values)
    {
        PersistentData.Clear();
        PersistentData.AddRange(values);
        ExpireSolution(false);
    }
}

public class GH_InputParamManager
{
    private readonly GH_Component owner;

    internal GH_InputParamManager(GH_Component owner) { this.owner = owner; }

    public IGH_Param this[int index] => owner.Params.Input[index];

    public int AddParameter(IGH_Param parameter)
    {
        ((IGH_CollectingParam)parameter).Owner = owner;
        owner.Params.Input.Add(parameter);
        return owner.Params.Input.Count - 1;
    }

    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, @default);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, @default);
    public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, @default);
    public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, @default);
    public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(new Param_Vector(), name, nickname, description, access, @default);
    public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access);
    public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Box(), name, nickname, description, access);
    public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access);
    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);

    private int Add<T>(GH_PersistentParam<T> p, string name, string nickname, string description, GH_ParamAccess access, params object[] @default)
    {
        (p.Name, p.NickName, p.Description, p.Access) = (name, nickname, description, access);
        p.PersistentData.AddRange(@default);
        return AddParameter(p);
    }
}

public class GH_OutputParamManager
{
    private readonly GH_Component owner;

    internal GH_OutputParamManager(GH_Component owner) { this.owner = owner; }

    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);

    private int Add(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access)
    {
        (p.Name, p.NickName, p.Description, p.Access) = (name, nickname, description, access);
        ((IGH_CollectingParam)p).Owner = owner;
        owner.Params.Output.Add(p);
        return owner.Params.Output.Count - 1;
    }
}

public static class GH_Convert
{
    /// <summary>
    /// This stub ignores conversion_level and converts only a Brep, a Box or a value wrapping one
    /// of them. Grasshopper's ToBrep also converts surfaces, extrusions and other geometry, and
    /// honours the conversion level.
    /// </summary>
    public static bool ToBrep(object data, ref Brep rc, GH_Conversion conversion_level)
    {
        if (!ToType(data, typeof(Brep), out var brep)) return false;
        rc = (Brep)brep!;
        return true;
    }

    /// <summary>
    /// Converts as Grasshopper's parameters do: wrapped values are unwrapped, anything goes into a Generic
    /// parameter (wrapped), numbers and text convert to each other, text "x,y,z" to a vector, a box to a Brep,
    /// a Brep to a mesh.
    /// </summary>
    internal static bool ToType(object? value, Type type, out object? result)
    {
        result = value;
        if (value is null) return false;
        if (type.IsInstanceOfType(value)) return true;
        if (value is IGH_Goo goo && goo.ScriptVariable() is { } inner && !ReferenceEquals(inner, goo))
            return ToType(inner, type, out result);
        try
        {
            result = type switch
            {
                _ when type == typeof(IGH_Goo) => value is Brep b ? new GH_Brep(b) : new GH_ObjectWrapper(value),
                _ when type == typeof(GH_ObjectWrapper) => new GH_ObjectWrapper(value),
                _ when type == typeof(string) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString(),
                _ when type == typeof(Vector3d) => value is Point3d p ? new Vector3d(p.X, p.Y, p.Z) : ParseVector((string)value),
                _ when type == typeof(Brep) => Brep.CreateFromBox((Box)value),
                _ when type == typeof(Mesh) => JoinedMesh((Brep)value),
                _ when value is IConvertible => System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture),
                _ => null,
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            result = null;
        }
        return result != null;
    }

    private static Vector3d ParseVector(string text)
    {
        var n = text.Trim('{', '}', ' ').Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return n.Length == 3 ? new Vector3d(n[0], n[1], n[2]) : throw new FormatException();
    }

    private static Mesh JoinedMesh(Brep brep)
    {
        var mesh = new Mesh();
        foreach (var part in Mesh.CreateFromBrep(brep, MeshingParameters.Default)) mesh.Append(part);
        return mesh;
    }
}
