/*
 * Enumerates wind comfort metrics and the comparison operators that pick comfort band table rows.
 */
namespace MetaFOAM;

public enum WindComfortMetric
{
    LawsonGeneral,
    LawsonLDDC,
    Lawson2001,
    Davenport,
    NEN8100Comfort,
    NEN8100Safety
}

/// <summary>
/// Comparison operator selecting a row of a comfort band table.
/// </summary>
public enum ComfortOperator { Greater, GreaterOrEqual, Smaller }
