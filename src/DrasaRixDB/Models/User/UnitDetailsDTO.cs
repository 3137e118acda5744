/*
 * Carries a unit's settings and migration results. UnitDetailsDTO copies the scalar settings of an
 * AuthUnitDetail and takes its budget source ids and logo variants from the caller.
 * UnitAzureStorageDTO holds the connection string, container and base path for Azure storage.
 * UnitDetailsMigrationResultDTO counts what a migration created or copied and collects its
 * warnings.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class UnitDetailsDTO
{
    /// <summary>
    /// Leaves every property at its default, so BudgetSourceIds, LogoVariants and UniqueIdentifier
    /// stay null, unlike the mapping constructor.
    /// </summary>
    public UnitDetailsDTO()
    {
    }

    /// <summary>
    /// details must not be null because each field is read from it; UniqueIdentifier is not set
    /// here and stays null.
    /// </summary>
    public UnitDetailsDTO(AuthUnitDetail details, List<int> budgetSourceIds, IEnumerable<string> logoVariants)
    {
        Id = details.Id;
        DevExtremeTheme = details.DevExtremeTheme;
        DefaultAddClientAsCompany = details.DefaultAddClientAsCompany;
        FileStorageProvider = details.FileStorageProvider;
        UseLogoInUi = details.UseLogoInUi;
        SectorBugetarId = details.SectorBugetarId;
        PreferredBankId = details.PreferredBankId;
        // A null list becomes an empty one, so callers can iterate BudgetSourceIds without a null
        // check.
        BudgetSourceIds = budgetSourceIds ?? new List<int>();
        // ToList enumerates the variants once, here, and a null sequence gives an empty list.
        LogoVariants = logoVariants?.ToList() ?? new List<string>();
    }

    public int Id { get; set; }

    public string UniqueIdentifier { get; set; }

    public string DevExtremeTheme { get; set; }

    public bool DefaultAddClientAsCompany { get; set; }

    // "Local" or "Azure".
    public string FileStorageProvider { get; set; }

    public bool UseLogoInUi { get; set; }

    public int? SectorBugetarId { get; set; }

    public int? PreferredBankId { get; set; }

    public List<int> BudgetSourceIds { get; set; }

    // The logo variants the unit has ("Default", "Dark").
    public List<string> LogoVariants { get; set; }
}

public class UnitAzureStorageDTO
{
    public string ConnectionString { get; set; }

    public string Container { get; set; }

    public string BasePath { get; set; }
}

public class UnitDetailsMigrationResultDTO
{
    public int UnitDetailsCreated { get; set; }

    public int LogosCopied { get; set; }

    public int CredentialsCreated { get; set; }

    public int ApiKeysCopied { get; set; }

    public int LocalitiesCopied { get; set; }

    /// <summary>
    /// Starts empty so warnings can be added without a null check.
    /// </summary>
    public List<string> Warnings { get; set; } = new List<string>();
}
