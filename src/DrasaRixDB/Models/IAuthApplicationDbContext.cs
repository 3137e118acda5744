/*
 * Contract for the application's EF Core context: one DbSet per Auth and Common table plus an
 * asynchronous save, on top of the raw DbContext exposed by IDbContext. DataInit adds rows through
 * these sets but saves, checks the provider and reads the model through Instance. Both paths must
 * therefore refer to the same context object, or the added rows would not be saved.
 */
using DrasaRixDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;

namespace DrasaRixDB.Models;

/// <summary>
/// Extending IDbContext means every implementer also exposes the underlying DbContext.
/// </summary>
public interface IAuthApplicationDbContext : IDbContext
{
    /// <summary>
    /// AddressDTO copies these rows field by field.
    /// </summary>
    DbSet<AuthAddress> AuthAddresses { get; set; }

    DbSet<AuthAdministrativeCounty> AuthAdministrativeCounties { get; set; }

    DbSet<AuthApiCredential> AuthApiCredentials { get; set; }

    DbSet<AuthApiKey> AuthApiKeys { get; set; }

    /// <summary>
    /// DataInit adds API type names here, skipping names already present in any letter case.
    /// </summary>
    DbSet<AuthApiType> AuthApiTypes { get; set; }

    DbSet<AuthAuditLog> AuthAuditLogs { get; set; }

    /// <summary>
    /// BankAccountDTO maps these rows, with their Bank and Currency navigations when loaded.
    /// </summary>
    DbSet<AuthBankAccount> AuthBankAccounts { get; set; }

    /// <summary>
    /// BankDTO maps these rows, including the Address navigation when loaded.
    /// </summary>
    DbSet<AuthBank> AuthBanks { get; set; }

    DbSet<AuthBaseModule> AuthBaseModules { get; set; }

    DbSet<AuthBaseModulesTranslation> AuthBaseModulesTranslations { get; set; }

    DbSet<AuthChangePasswordPendingRequest> AuthChangePasswordPendingRequests { get; set; }

    DbSet<AuthClient> AuthClients { get; set; }

    /// <summary>
    /// ClientDTO is built from these rows, not from AuthClients.
    /// </summary>
    DbSet<AuthClientsOld> AuthClientsOlds { get; set; }

    /// <summary>
    /// AuthBuildingDTO is built from these rows.
    /// </summary>
    DbSet<AuthCommunBuilding> AuthCommunBuildings { get; set; }

    DbSet<AuthCompany> AuthCompanies { get; set; }

    DbSet<AuthCompanyContactPerson> AuthCompanyContactPeople { get; set; }

    DbSet<AuthCompanyLocation> AuthCompanyLocations { get; set; }

    /// <summary>
    /// CompanyDTO reads these rows through the company's AuthCompanyVatTypes navigation, so they
    /// show up only when that navigation is filled.
    /// </summary>
    DbSet<AuthCompanyVatType> AuthCompanyVatTypes { get; set; }

    DbSet<AuthConsumable> AuthConsumables { get; set; }

    /// <summary>
    /// DataInit seeds RON and EUR, matched by Code; CurrencyDTO copies Id, Code and NativeName.
    /// </summary>
    DbSet<AuthCurrency> AuthCurrencies { get; set; }

    DbSet<AuthDepartment> AuthDepartments { get; set; }

    DbSet<AuthDynamicReport> AuthDynamicReports { get; set; }

    DbSet<AuthDynamicReportType> AuthDynamicReportTypes { get; set; }

    DbSet<AuthFcmServiceAccountCredential> AuthFcmServiceAccountCredentials { get; set; }

    DbSet<AuthGroup> AuthGroups { get; set; }

    DbSet<AuthLand> AuthLands { get; set; }

    DbSet<AuthLandOwner> AuthLandOwners { get; set; }

    DbSet<AuthLandUseCategory> AuthLandUseCategories { get; set; }

    /// <summary>
    /// DataInit seeds ro and en here, and maps e-mail template file suffixes to these rows' ids by
    /// lower-cased Code.
    /// </summary>
    DbSet<AuthLanguage> AuthLanguages { get; set; }


    DbSet<AuthLoginAttempt> AuthLoginAttempts { get; set; }

    DbSet<AuthMigrationDevice> AuthMigrationDevices { get; set; }

    DbSet<AuthMigrationNonce> AuthMigrationNonces { get; set; }

    DbSet<AuthModule> AuthModules { get; set; }

    DbSet<AuthModuleTranslation> AuthModuleTranslations { get; set; }

    DbSet<AuthNetopiaPayment> AuthNetopiaPayments { get; set; }

    DbSet<AuthNetopiaPaymentLog> AuthNetopiaPaymentLogs { get; set; }

    DbSet<AuthNetopiaPaymentPayer> AuthNetopiaPaymentPayers { get; set; }

    DbSet<AuthPaper> AuthPapers { get; set; }

    DbSet<AuthPasswordSetupToken> AuthPasswordSetupTokens { get; set; }

    /// <summary>
    /// DataInit seeds EditCompanies, EditPersons and EditBankAccounts, matched by exact Name.
    /// </summary>
    DbSet<AuthPermission> AuthPermissions { get; set; }

    DbSet<AuthPerson> AuthPersons { get; set; }

    DbSet<AuthPersonAddress> AuthPersonAddresses { get; set; }

    DbSet<AuthPersonPaper> AuthPersonPapers { get; set; }

    DbSet<AuthPosition> AuthPositions { get; set; }

    /// <summary>
    /// DataInit adds one row per template file and language, keyed by Name plus LanguageId.
    /// </summary>
    DbSet<AuthRazorEmailTemplate> AuthRazorEmailTemplates { get; set; }

    DbSet<AuthRefreshToken> AuthRefreshTokens { get; set; }

    DbSet<AuthReportReport> AuthReportReports { get; set; }

    DbSet<AuthReportReportConnectionString> AuthReportReportConnectionStrings { get; set; }

    DbSet<AuthReportReportModule> AuthReportReportModules { get; set; }

    DbSet<AuthReportReportUser> AuthReportReportUsers { get; set; }

    DbSet<AuthRole> AuthRoles { get; set; }

    DbSet<AuthRolePermission> AuthRolePermissions { get; set; }

    DbSet<AuthSecurityEvent> AuthSecurityEvents { get; set; }

    DbSet<AuthStoredJwt> AuthStoredJwts { get; set; }

    DbSet<AuthUnit> AuthUnits { get; set; }


    DbSet<AuthUnitBudgetSource> AuthUnitBudgetSources { get; set; }

    DbSet<AuthUnitConfiguration> AuthUnitConfigurations { get; set; }

    DbSet<AuthUnitDetail> AuthUnitDetails { get; set; }

    DbSet<AuthUnitExtraOption> AuthUnitExtraOptions { get; set; }

    DbSet<AuthUnitLocality> AuthUnitLocalities { get; set; }

    DbSet<AuthUnitLocalityZone> AuthUnitLocalityZones { get; set; }

    DbSet<AuthUnitLogo> AuthUnitLogos { get; set; }


    DbSet<AuthUser> AuthUsers { get; set; }

    DbSet<AuthUserDepartment> AuthUserDepartments { get; set; }

    DbSet<AuthUserGroup> AuthUserGroups { get; set; }

    DbSet<AuthUserModule> AuthUserModules { get; set; }

    DbSet<AuthUserPosition> AuthUserPositions { get; set; }

    DbSet<AuthUserRole> AuthUserRoles { get; set; }

    DbSet<CommonCapitoleFolosite> CommonCapitoleFolosites { get; set; }

    DbSet<CommonCompanyType> CommonCompanyTypes { get; set; }

    DbSet<CommonNomenclatorBugete> CommonNomenclatorBugetes { get; set; }

    DbSet<CommonNomenclatorCapitole> CommonNomenclatorCapitoles { get; set; }

    /// <summary>
    /// These rows are also reachable through a financing source's
    /// CommonNomenclatorCapitoleDetaliiSurses collection.
    /// </summary>
    DbSet<CommonNomenclatorCapitoleDetaliiSurse> CommonNomenclatorCapitoleDetaliiSurses { get; set; }

    DbSet<CommonNomenclatorCapitoleSurse> CommonNomenclatorCapitoleSurses { get; set; }

    DbSet<CommonNomenclatorCpv> CommonNomenclatorCpvs { get; set; }

    DbSet<CommonNomenclatorCpvSuplimentar> CommonNomenclatorCpvSuplimentars { get; set; }

    DbSet<CommonNomenclatorDetalieriCheltuieli> CommonNomenclatorDetalieriCheltuielis { get; set; }

    DbSet<CommonNomenclatorPlanConturiIp> CommonNomenclatorPlanConturiIps { get; set; }

    DbSet<CommonNomenclatorSectoareBugetare> CommonNomenclatorSectoareBugetares { get; set; }

    DbSet<CommonNomenclatorSurseFinantare> CommonNomenclatorSurseFinantares { get; set; }

    DbSet<CommonSabloaneBuget> CommonSabloaneBugets { get; set; }

    DbSet<CommonSabloaneBugetFormule> CommonSabloaneBugetFormules { get; set; }

    DbSet<CommonSabloaneBugetRanduri> CommonSabloaneBugetRanduris { get; set; }

    DbSet<CommonTipuriNoteContabile> CommonTipuriNoteContabiles { get; set; }

    /// <summary>
    /// VatTypeDTO collects the ids from each type's CommonVatexCodes.
    /// </summary>
    DbSet<CommonVatType> CommonVatTypes { get; set; }

    /// <summary>
    /// Matches DbContext.SaveChangesAsync(CancellationToken), so a context class deriving from
    /// DbContext satisfies it with the inherited method.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
