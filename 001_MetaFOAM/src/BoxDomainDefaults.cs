namespace MetaFOAM;

/// <summary>
/// Defaults and named constants for the box-domain blockMesh model.
/// </summary>
public static class BoxDomainDefaults
{
    /// <summary>Finest hex cell edge.</summary>
    public const int CellSize = 20;
}
