/*
 * Builds the unit shape and the lighter unit and company name shapes used in lists. UnitDTO has
 * two entity constructors. The first turns each module entity into a ModuleDTO, keeping every
 * loaded translation since no language is given, and then passes the rest to the second. The
 * second copies the unit's fields and wraps the company, language, departments and positions.
 * UnitNameDTO, CompanyLiteDTO and CompanyGenericExtraOptionLiteDTO are filled from values or
 * entities that callers have already loaded.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class UnitDTO
{
    public UnitDTO()
    {
    }

    // GetAllUnits and the .2 getters pass the unit's AuthModule rows.
    public UnitDTO(AuthUnit unit, AuthCompany company, List<AuthAddress> addresses, List<AuthModule> modules,
        List<AuthDepartment> departments, List<AuthPosition> positions, AuthLanguage language)
        : this(unit, company, addresses,
            modules?.Where(m => m != null).Select(m => new ModuleDTO(m, m.AuthModuleTranslations)).ToList(),
            departments, positions, language)
    {
    }

    // UnitService.GetUnitById passes modules already translated for the requested language.
    public UnitDTO(AuthUnit unit, AuthCompany company, List<AuthAddress> addresses, List<ModuleDTO> modules,
        List<AuthDepartment> departments, List<AuthPosition> positions, AuthLanguage language)
    {
        Id = unit.Id;
        Name = unit.Name;
        BaseUnit = unit.BaseUnit;
        IsActive = unit.IsActive;
        IsWebView = unit.IsWebView;
        TelephoneNumber = unit.TelephoneNumber;
        Email = unit.Email;
        CustomLogo = unit.CustomLogo;
        CustomIcon = unit.CustomIcon;
        WebPage = unit.WebPage;
        // Company and Language stay null when the matching entity is not passed. The addresses are
        // used only together with a company.
        if (company != null)
            Company = new CompanyDTO(company, addresses);
        if (language != null)
            Language = new LanguageDTO(language);
        // Modules arrive already built as DTOs. A null list becomes empty here, unlike a DTO made
        // with the parameterless constructor, whose lists stay null.
        Modules = modules ?? new List<ModuleDTO>();
        // Uses the DepartmentDTO constructor without the department lookup, so ParentName stays
        // null in a unit's department list. Null entries are dropped and a null list becomes
        // empty, the same as for positions.
        Departments = departments?.Where(d => d != null).Select(d => new DepartmentDTO(d)).ToList()
            ?? new List<DepartmentDTO>();
        Positions = positions?.Where(p => p != null).Select(p => new PositionDTO(p)).ToList()
            ?? new List<PositionDTO>();
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public CompanyDTO Company { get; set; }

    public LanguageDTO Language { get; set; }

    public bool? BaseUnit { get; set; }

    public bool? IsActive { get; set; }

    public bool? IsWebView { get; set; }

    public string TelephoneNumber { get; set; }

    public string Email { get; set; }

    public string CustomLogo { get; set; }

    public string CustomIcon { get; set; }

    public string WebPage { get; set; }

    // The lists are not initialised: EditAsync replaces modules, departments and positions as
    // sets, so a list missing from a request must not read as "remove all".
    public List<ModuleDTO> Modules { get; set; }

    public List<DepartmentDTO> Departments { get; set; }

    public List<PositionDTO> Positions { get; set; }

    /// <summary>
    /// Neither entity constructor sets Localities, UnitDetails, UnitConfiguration or AzureStorage;
    /// callers attach them.
    /// </summary>
    public List<UnitLocalityDTO> Localities { get; set; }

    public UnitDetailsDTO UnitDetails { get; set; }

    public UnitConfigurationDTO UnitConfiguration { get; set; }

    // Write-only Azure Blob credential, sent when the file storage provider becomes Azure.
    public UnitAzureStorageDTO AzureStorage { get; set; }

    /// <summary>
    /// Only a request flag; no constructor sets it.
    /// </summary>
    public bool ConfirmStorageProviderChange { get; set; }
}

public class UnitNameDTO
{
    public UnitNameDTO()
    {
    }

    /// <summary>
    /// CompanyId comes from the given company, so it is null when company is null.
    /// </summary>
    public UnitNameDTO(int id, int? kronoUnitId, string name, CompanyLiteDTO company)
    {
        Id = id;
        KronoUnitId = kronoUnitId;
        Name = name;
        Company = company;
        CompanyId = company?.Id;
    }

    // UnitService.GetUserUnitsAsync passes the company's name as the unit's name.
    public UnitNameDTO(int id, int? companyId, string name)
    {
        // This constructor leaves KronoUnitId and Company null and keeps only the company id.
        Id = id;
        CompanyId = companyId;
        Name = name;
    }

    public int Id { get; set; }

    public int? KronoUnitId { get; set; }

    public string Name { get; set; }

    public int? CompanyId { get; set; }

    public CompanyLiteDTO Company { get; set; }
}

public class CompanyLiteDTO
{
    public CompanyLiteDTO()
    {
    }

    public CompanyLiteDTO(int id, int? kronoCompanyId, string name, string tin, bool? isActive,
        CompanyGenericExtraOptionLiteDTO extraOptions)
    {
        Id = id;
        KronoCompanyId = kronoCompanyId;
        Name = name;
        TIN = tin;
        IsActive = isActive;
        ExtraOptions = extraOptions;
    }

    public int Id { get; set; }

    public int? KronoCompanyId { get; set; }

    public string Name { get; set; }

    public string TIN { get; set; }

    public bool? IsActive { get; set; }

    public CompanyGenericExtraOptionLiteDTO ExtraOptions { get; set; }
}

public class CompanyGenericExtraOptionLiteDTO
{
    public CompanyGenericExtraOptionLiteDTO()
    {
    }

    public CompanyGenericExtraOptionLiteDTO(AuthModuleGenericExtraOption options, AuthOptionEmail optionEmail)
    {
        // options is read without a null check. optionEmail may be null, and then both OAuth2
        // fields are null. OAuth2ProviderName also needs the provider navigation to be loaded.
        Id = options.Id;
        OptionEmailId = options.OptionEmailId;
        OAuth2ProviderId = optionEmail?.OAuth2ProviderId;
        OAuth2ProviderName = optionEmail?.OAuth2Provider?.Name;
    }

    public int Id { get; set; }

    public int? OptionEmailId { get; set; }

    public int? OAuth2ProviderId { get; set; }

    public string OAuth2ProviderName { get; set; }
}
