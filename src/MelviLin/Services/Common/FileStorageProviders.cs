namespace MelviLin.Services;

// In MelviLin.Services (not .Common) because its callers (UnitDetailsService) live there.
public static class FileStorageProviders
{
    public const string Local = "Local";
    public const string Azure = "Azure";

    public static readonly IReadOnlyList<string> All = new[] { Local, Azure };

    /// <summary>Exact, case-sensitive match: the value is stored and compared as given.</summary>
    public static bool IsValid(string provider) => provider != null && All.Contains(provider, StringComparer.Ordinal);
}
