// Stand-in for Grasshopper (Grasshopper.Kernel.Types): the wrappers ("goo") data travels in between components.
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types;

public interface IGH_Goo
{
    /// <summary>The wrapped value.</summary>
    object? ScriptVariable();
}

/// <summary>Wraps any object that has no goo of its own.</summary>
public class GH_ObjectWrapper : IGH_Goo
{
    public GH_ObjectWrapper(object? data) { Value = data; }
    public object? Value { get; set; }
    public object? ScriptVariable() => Value;
}

public class GH_Brep : IGH_Goo
{
    public GH_Brep(Brep brep) { Value = brep; }
    public Brep Value { get; set; }
    public object? ScriptVariable() => Value;
}

/// <summary>A surface as Grasshopper holds it: a one-face Brep.</summary>
public class GH_Surface : IGH_Goo
{
    public GH_Surface(Brep brep) { Value = brep; }
    public Brep Value { get; set; }
    public object? ScriptVariable() => Value;
}
