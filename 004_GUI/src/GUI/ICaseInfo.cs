using Rhino.Geometry;

namespace GUI
{
    /// <summary>
    /// What a case component hands on for display and for the components downstream (a Run component).
    /// </summary>
    public interface ICaseInfo
    {
        string CaseName { get; }
        /// <summary>The kind of case, e.g. "Indoor".</summary>
        string CaseKind { get; }
        Box DomainBox { get; }
        Mesh DisplayMesh { get; }
    }
}
