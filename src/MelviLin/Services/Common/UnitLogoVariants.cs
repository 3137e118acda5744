namespace MelviLin.Services;

// In MelviLin.Services (not .Common) because its callers (UnitDetailsService) live there.
public static class UnitLogoVariants
{
    public const string Default = "Default";
    public const string Dark = "Dark";

    public static readonly IReadOnlyList<string> All = new[] { Default, Dark };

    /// <summary>
    /// The canonical spelling of a variant (case-insensitive); a blank variant means Default and
    /// an unknown one gives null.
    /// </summary>
    public static string Normalize(string variant)
    {
        if (string.IsNullOrWhiteSpace(variant))
            return Default;

        var trimmed = variant.Trim();
        return All.FirstOrDefault(v => string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
