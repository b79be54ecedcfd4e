using System.Globalization;

namespace MetaFOAM;

/// <summary>
/// Turns a user-entered material choice into a valid material name.
/// Accepts: an exact case-insensitive name ("AsphaltConcrete"), a 0-based index ("0"), or
/// empty (defaults to index 0). Unknown values (out-of-range index, typo, etc.) fall back to
/// index 0 and report a warning via the out parameter instead of throwing.
/// </summary>
public static class MaterialChoice
{
    /// <summary>
    /// All 16 built-in material names, sorted alphabetically.
    /// </summary>
    public static readonly IReadOnlyList<string> CanonicalNames = new[]
    {
        "AsphaltConcrete", "CalciumSilicate", "Hamstad5Brick", "Hamstad5Insulation",
        "Hamstad5Mortar", "HamstadBrick", "HamstadCase2", "HamstadConcrete",
        "HamstadPlaster", "Impermeable", "PorousAsphalt", "SabaBrick",
        "SabaBrickMod", "Soil", "VanGenuchten", "VanGenuchtenVapDiff"
    };

    /// <param name="raw">The text to resolve.</param>
    /// <param name="validNames">The candidate material names.</param>
    /// <param name="warning">Set to a human-readable explanation when <paramref name="raw"/> didn't match and a fallback was used; null on a match.</param>
    /// <returns>A name from <paramref name="validNames"/>; throws only when <paramref name="validNames"/> is null or empty.</returns>
    public static string Normalize(string raw, IReadOnlyList<string> validNames, out string warning)
    {
        if (validNames == null || validNames.Count == 0)
        {
            throw new ArgumentException("At least one valid material name is required.", nameof(validNames));
        }

        var trimmed = (raw ?? string.Empty).Trim();
        warning = null;

        if (string.IsNullOrEmpty(trimmed))
        {
            warning = $"No material selected — using \"{validNames[0]}\".";
            return validNames[0];
        }

        // 0-based index. Out-of-range indices warn and fall back to 0.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            var clamped = index >= 0 && index < validNames.Count ? index : 0;
            if (clamped != index)
            {
                warning = $"Material index {index} is out of range — using \"{validNames[0]}\".";
            }
            return validNames[clamped];
        }

        foreach (var candidate in validNames)
        {
            if (string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        warning = $"Unknown material \"{trimmed}\" — using \"{validNames[0]}\". Valid: {string.Join(", ", validNames)}.";
        return validNames[0];
    }
}
