// Stand-in for Rhino (RhinoCommon's RhinoDoc): this host opens no Rhino document, so ActiveDoc is null
// and callers fall back to their own tolerance, as they do in Rhino with no document open.
namespace Rhino;

public class RhinoDoc
{
    private RhinoDoc() { }

    public static RhinoDoc? ActiveDoc => null;

    public double ModelAbsoluteTolerance { get; set; } = 0.001;
}
