// Does Grasshopper's part for the plug-ins (the example's commands and the tests use it): loads a plug-in
// assembly, runs its GH_AssemblyPriority, reads its GH_AssemblyInfo, gives the component server a proxy for
// each of its component types, places components from the server's proxies in one document, sets their
// inputs as a user would, wires them, solves and reports.
using System.Collections;
using System.Globalization;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GalreDor.Example;

public sealed class GrasshopperHost
{
    public GH_Document Document { get; } = new();
    public List<GH_AssemblyInfo> Infos { get; } = new();

    /// <summary>Loads the named plug-in assembly (e.g. "Indoor") the way Grasshopper loads a .gha.</summary>
    public void Load(string assemblyName)
    {
        var types = Assembly.Load(assemblyName).GetTypes()
            .Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        object New(Type t) => Activator.CreateInstance(t)!;
        Infos.AddRange(types.Where(typeof(GH_AssemblyInfo).IsAssignableFrom).Select(t => (GH_AssemblyInfo)New(t)));
        foreach (var t in types.Where(typeof(GH_AssemblyPriority).IsAssignableFrom))
            ((GH_AssemblyPriority)New(t)).PriorityLoad();
        foreach (var t in types.Where(typeof(GH_Component).IsAssignableFrom))
            if (!Instances.ComponentServer.ObjectProxies.Any(p => p.Type == t))
                Instances.ComponentServer.AddProxy(new GH_ObjectProxy((GH_Component)New(t)));
    }

    /// <summary>Places a new component, created from the component server's proxy of that name or nickname, on the document.</summary>
    public GH_Component Place(string name)
    {
        var proxy = Instances.ComponentServer.ObjectProxies.Single(p => p.Desc.Name == name || p.Desc.NickName == name);
        var component = (GH_Component)proxy.CreateInstance();
        Document.AddObject(component, false);
        return component;
    }

    public void Solve() => Document.NewSolution(false);

    /// <summary>
    /// Sets an input's persistent data. Text for a Box, Brep or Mesh input is geometry, as a user draws it:
    /// 6 numbers are a box from two corners, 12 numbers a planar surface through four corners in order;
    /// text that makes no geometry is set as it is (the input then fails to convert it, as in Grasshopper).
    /// </summary>
    public static void Set(GH_Component component, string input, params object[] values)
    {
        var p = Find(component.Params.Input, input);
        var data = values.Select(v => v is string s ? Geometry(p.Type, s) ?? s : v).ToArray();
        ((dynamic)p).SetPersistentData(data);
    }

    /// <summary>Wires an output of one component into an input of another.</summary>
    public static void Wire(GH_Component from, string output, GH_Component to, string input) =>
        Find(to.Params.Input, input).AddSource(Find(from.Params.Output, output));

    /// <summary>The items of an output after the last solution, unwrapped.</summary>
    public static List<object?> Output(GH_Component component, string output) =>
        Find(component.Params.Output, output).VolatileData.Select(v => v is IGH_Goo g ? g.ScriptVariable() : v).ToList();

    /// <summary>
    /// Applies "--Component.Input value" arguments (nicknames or names, any case) to the components;
    /// a value with ';' sets several items.
    /// </summary>
    public static void SetFromArguments(IEnumerable<GH_Component> components, string[] args)
    {
        for (int i = 0; i < args.Length; i += 2)
        {
            var key = args[i].StartsWith("--") ? args[i][2..].Split('.', 2) : Array.Empty<string>();
            var target = key.Length == 2 ? components.FirstOrDefault(c => Is(c.NickName, c.Name, key[0])) : null;
            if (target == null || i + 1 >= args.Length)
                throw new ArgumentException($"unknown option or missing value: {args[i]}");
            Set(target, key[1], args[i + 1].Split(';').Cast<object>().ToArray());
        }
    }

    /// <summary>The component's outputs, Message and runtime messages, one line each.</summary>
    public static IEnumerable<string> Report(GH_Component component)
    {
        yield return component.Name + (component.Message is { Length: > 0 } m ? $" [{m}]" : "");
        foreach (var p in component.Params.Output)
            yield return $"  {p.Name} ({p.NickName}) = {string.Join("; ", Output(component, p.NickName).Select(Show))}";
        foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
            foreach (var text in component.RuntimeMessages(level))
                yield return $"  {level}: {text}";
    }

    /// <summary>A value as text: numbers invariant, geometry by its extent, objects by their public fields or properties.</summary>
    public static string Show(object? value) => value switch
    {
        null => "null",
        string s => s,
        bool => value.ToString()!,
        IFormattable f when value.GetType().IsPrimitive => f.ToString(null, CultureInfo.InvariantCulture),
        Point3d or Vector3d => value.ToString()!,
        BoundingBox b => $"[{b.Min} to {b.Max}]",
        Box b => "Box " + Show(b.BoundingBox),
        Brep b => $"Brep of {b.Surfaces.Count} face(s) {Show(b.GetBoundingBox(true))}",
        IEnumerable e => "[" + string.Join(", ", e.Cast<object?>().Select(Show)) + "]",
        _ => Members(value),
    };

    private static string Members(object value)
    {
        var type = value.GetType();
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => (f.Name, Value: f.GetValue(value))).ToList();
        if (fields.Count > 0 && fields.All(f => f.Value is double))
            return "(" + string.Join(", ", fields.Select(f => Show(f.Value))) + ")";
        var members = fields.Count > 0 ? fields : type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0).Select(p => (p.Name, Value: p.GetValue(value))).ToList();
        return $"{type.Name} {{ {string.Join(", ", members.Select(m => $"{m.Name} = {Show(m.Value)}"))} }}";
    }

    private static bool Is(string nickName, string name, string key) =>
        string.Equals(nickName, key, StringComparison.OrdinalIgnoreCase) || string.Equals(name, key, StringComparison.OrdinalIgnoreCase);

    private static IGH_Param Find(List<IGH_Param> parameters, string name) =>
        parameters.FirstOrDefault(p => Is(p.NickName, p.Name, name)) ?? throw new ArgumentException($"no parameter '{name}'");

    private static object? Geometry(Type type, string text)
    {
        if (type != typeof(Box) && type != typeof(Brep) && type != typeof(Mesh)) return null;
        var n = new List<double>();
        foreach (var part in text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) n.Add(x);
            else return null;
        var p = Enumerable.Range(0, n.Count / 3).Select(i => new Point3d(n[3 * i], n[3 * i + 1], n[3 * i + 2])).ToArray();
        if (n.Count == 6)
            return type == typeof(Box) ? new Box(new BoundingBox(p)) : Brep.CreateFromBox(new Box(new BoundingBox(p)));
        return n.Count == 12 ? Brep.CreateFromCornerPoints(p[0], p[1], p[2], p[3], 1e-6) : null;
    }
}
