namespace MelviLin.Services;

// In MelviLin.Services (not .Common) because its callers (UnitLocalitiesService) live there.
/// <summary>
/// Locality ranks of the Romanian settlement hierarchy: 0 (the capital) and I to V.
/// </summary>
public static class UnitLocalityRanks
{
    public static readonly IReadOnlyList<string> All = new[] { "0", "I", "II", "III", "IV", "V" };

    /// <summary>Exact match: the rank is stored as given.</summary>
    public static bool IsValid(string rank) => rank != null && All.Contains(rank, StringComparer.Ordinal);
}

/// <summary>
/// Zones of a locality: A to D, stored in upper case.
/// </summary>
public static class UnitLocalityZones
{
    public static readonly IReadOnlyList<string> All = new[] { "A", "B", "C", "D" };

    /// <summary>The zone in upper case, or null when it is blank or not A to D.</summary>
    public static string Normalize(string zone)
    {
        if (string.IsNullOrWhiteSpace(zone))
            return null;

        var upper = zone.Trim().ToUpperInvariant();
        return All.Contains(upper) ? upper : null;
    }
}
