using Rhino.Geometry;

namespace GUI
{
    /// <summary>
    /// An atmospheric boundary layer inflow (log law), handed from an 'ABL Flow' component to the Run components
    /// of either plug-in.
    /// </summary>
    public interface IAblBoundary
    {
        /// <summary>Wind speed at the reference height (m/s).</summary>
        double ReferenceSpeed { get; }
        /// <summary>Reference height above ground (m).</summary>
        double ReferenceHeight { get; }
        /// <summary>Aerodynamic roughness length Z0 (m).</summary>
        double RoughnessLength { get; }
        /// <summary>Direction the wind blows towards.</summary>
        Vector3d FlowDirection { get; }
    }
}
