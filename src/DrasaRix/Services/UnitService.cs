/*
 * Reads active units from the auth database context and maps them into DTOs, scoped to the caller:
 * a super admin sees every unit, anyone else only the unit whose Id equals their UnitId. The two
 * list methods eager-load different related graphs, one for a name view and one for a fuller view.
 * The single-unit lookup loads the deepest graph and merges each module's translations with
 * fallbacks taken from unit 1's modules that share its base module. It then fills unit details and
 * localities through the two injected services, which the constructor stores for every call.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;

namespace DrasaRix.Services;

public partial class UnitService : IUnitService
{
    private readonly IAuthApplicationDbContext _db;
    private readonly IUnitDetailsService _unitDetails;
    private readonly IUnitLocalitiesService  _unitLocalities;


    public UnitService(
        IAuthApplicationDbContext db,
        IUnitDetailsService unitDetails,
        IUnitLocalitiesService unitLocalities
        )
    {
        _db = db;
        _unitDetails = unitDetails;
        _unitLocalities = unitLocalities;
    }

    public async Task<IEnumerable<UnitNameDTO>> GetAllUnitsNames(UserDTO currentUser)
    {
        List<UnitNameDTO> unitsDTO = new List<UnitNameDTO>();

        // Inactive units are excluded even for super admins, so a non-admin whose UnitId matches
        // no active unit gets an empty list.
        var units = await _db.AuthUnits
            .Include(p => p.Language)
            .Include(p => p.Company)
            .Include(p => p.Company.AuthModuleGenericExtraOptions)
            .Include(p => p.Company.AuthModuleGenericExtraOptions.OptionEmail)
            .Include(p => p.Company.AuthModuleGenericExtraOptions.OptionEmail.OAuth2Provider)
            .Where(c => (currentUser.IsSuperAdmin || c.Id == currentUser.UnitId) && c.IsActive == true)
            .ToListAsync();

        // Company and its extra options are null-checked, so a unit without a company yields a
        // null CompanyLiteDTO; OptionEmail is passed as loaded, possibly null.
        return units.Select(unit => new UnitNameDTO(unit.Id, unit.KronoUnitId, unit.Name,
            unit.Company == null ? null : new CompanyLiteDTO(unit.Company.Id,
                unit.Company.KronoCompanyId,
                unit.Company.Name,
                unit.Company.TIN,
                unit.Company.IsActive,
                unit.Company.AuthModuleGenericExtraOptions == null ? null : new CompanyGenericExtraOptionLiteDTO(unit.Company.AuthModuleGenericExtraOptions,unit.Company.AuthModuleGenericExtraOptions.OptionEmail)))).ToList();
    }


    public async Task<IEnumerable<UnitDTO>> GetAllUnits(UserDTO currentUser, int languageId)
    {
        List<UnitDTO> unitsDTO = new List<UnitDTO>();

        var units = await _db.AuthUnits
            .Include(p => p.Language)
            .Include(p => p.Company)
            .ThenInclude(c => c.AuthCompanyLocations)
            .ThenInclude(cl => cl.Address)
            .Include(p => p.AuthModules)
            .Include(p => p.AuthDepartments)
            .Include(p => p.AuthPositions)
            .Where(c => (currentUser.IsSuperAdmin || c.Id == currentUser.UnitId) && c.IsActive == true)
            .ToListAsync();

        // Company locations go through the null-conditional operator, so a unit without a company
        // passes a null address list; modules, departments and positions are passed as loaded
        // lists.
        return units.Select(unit => new UnitDTO(unit, unit.Company,
            unit.Company?.AuthCompanyLocations.Select(cl => cl.Address).ToList(), unit.AuthModules.ToList(),
            unit.AuthDepartments.ToList(), unit.AuthPositions.ToList(), unit.Language)).ToList();
    }

    public async Task<UnitDTO?> GetUnitById(int id, UserDTO currentUser, int languageId)
    {
        // Unlike the list methods, this lookup does not filter on IsActive. Company and
        // AuthModules each appear twice so that each can load two separate ThenInclude branches.
        var unit = await _db.AuthUnits
            .Include(p => p.Language)
            .Include(p => p.Company)
            .ThenInclude(c => c.AuthCompanyLocations)
            .ThenInclude(cl => cl.Address)
            .Include(p => p.Company)
            .ThenInclude(c => c.AuthCompanyVatTypes)
            .ThenInclude(v => v.VatType)
            .Include(p => p.AuthModules)
            .ThenInclude(m => m.AuthModuleTranslations)
            .ThenInclude(mt => mt.Language)
            .Include(p => p.AuthModules)
            .ThenInclude(m => m.BaseModule)
            .ThenInclude(bm => bm.AuthBaseModulesTranslations)
            .ThenInclude(bt => bt.Language)
            .Include(p => p.AuthDepartments)
            .Include(p => p.AuthPositions)
            .Include(p => p.AuthUnitConfiguration)
            .Include(p => p.AuthUnitExtraOption)
            .FirstOrDefaultAsync(p => p.Id == id && (currentUser.IsSuperAdmin || p.Id == currentUser.UnitId));

        // Null covers both an unknown id and an id outside the caller's scope, e.g. id 5 requested
        // by a non-admin whose UnitId is 3.
        if (unit == null)
        {
            return null;
        }


        List<AuthAddress> companyLocationsAddresses =
               unit.Company?.AuthCompanyLocations.Select(cl => cl.Address).ToList();


        // Collects the distinct base module ids used by this unit's modules, e.g. modules with
        // BaseModuleId 4, 4 and null give [4].
        var baseModuleIds = unit.AuthModules
            .Where(m => m.BaseModuleId.HasValue)
            .Select(m => m.BaseModuleId!.Value)
            .Distinct()
            .ToList();

        // Fetches translations in the requested language for unit 1's modules whose base module is
        // in that list; EF turns Contains on the in-memory list into an IN filter in SQL.
        var fallbackTranslations = await _db.AuthModuleTranslations
            .Include(mt => mt.Module)
            .Where(mt => mt.LanguageId == languageId &&
                         mt.Module != null &&
                         mt.Module.UnitId == 1 &&
                         mt.Module.BaseModuleId != null &&
                         baseModuleIds.Contains(mt.Module.BaseModuleId.Value))
            .ToListAsync();

        List<ModuleDTO> modulesDto = unit.AuthModules.Select(m =>
        {
            // Union drops duplicates under default equality. Each module receives only fallbacks
            // whose module has the same BaseModuleId, so a module without a base module gets none,
            // because every fallback has a non-null one.
            var translations = m.AuthModuleTranslations.Union(fallbackTranslations.Where(ft => ft.Module.BaseModuleId == m.BaseModuleId)).ToList();
            return new ModuleDTO(m, translations, languageId);
        }).ToList();


        UnitDTO unitDto = new UnitDTO(unit, unit.Company, companyLocationsAddresses, modulesDto,
            unit.AuthDepartments.ToList(), unit.AuthPositions.ToList(), unit.Language);
        // Configuration and extra options are passed as loaded, possibly null, to their DTO
        // constructors.
        unitDto.UnitConfiguration = new UnitConfigurationDTO(unit.AuthUnitConfiguration);
        unitDto.UnitConfiguration.ExtraOptions = new UnitExtraOptionsDTO(unit.AuthUnitExtraOption);
        // Details and localities are fetched one after the other with the same caller, and only
        // after the unit has passed the scope check.
        unitDto.UnitDetails = await _unitDetails.GetByUnitIdAsync(unit.Id, currentUser);
        unitDto.Localities = await _unitLocalities.GetByUnitIdAsync(unit.Id, currentUser);
        return unitDto;
    }
}
