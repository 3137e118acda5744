/*
 * Looks up units through the shared _db context, soft-deactivates them and copies address data
 * from a DTO onto an entity. Each lookup loads the unit with the related data its result needs,
 * then builds a DTO from the loaded entities. The lookups return null, or a null company name,
 * when nothing matches. Deactivation changes the unit and saves it in the same call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
namespace DrasaRix.Services;
public partial class UnitService : IUnitService
{
    /// <summary>
    /// Only a SuperAdmin may deactivate a unit, and the unit is flagged inactive rather than
    /// deleted. The boolean argument in each response is false for success and true for every error
    /// path.
    /// </summary>
    public async Task<ResponseDetailDTO> DisableUnit(int id, UserDTO currentUser)
    {
        if (currentUser.IsSuperAdmin)
        {
            var unit = await _db.AuthUnits.FirstOrDefaultAsync(x => x.Id == id);
            if (unit != null)
            {
                unit.IsActive = false;
                _db.AuthUnits.Update(unit);
                // SaveChangesAsync returns the number of rows written, so a result of zero is
                // reported as an error.
                if (await _db.Instance.SaveChangesAsync() > 0)
                    return new ResponseDetailDTO("Unit deactivated successfully", false, (Dictionary<string, string>)null);
                return new ResponseDetailDTO("Error deactivating unit", true, (Dictionary<string, string>)null);
            }

            return new ResponseDetailDTO("Unit not found", true, (Dictionary<string, string>)null);

        }
        return new ResponseDetailDTO("Permission denied: Only SuperAdmin can deactivate units", true, (Dictionary<string, string>)null);
    }

    /// <summary>
    /// Eager-loads the company, its locations with their addresses, and the unit's modules,
    /// departments, positions and language, so building the DTO needs no more queries.
    /// </summary>
    public async Task<UnitDTO> GetUnitByUniqueIdentifier(string uniqueIdentifier)
        {
        var u = await _db.AuthUnits
            .Include(p => p.Company).Include(p => p.Language).Include(p => p.Company.AuthCompanyLocations).ThenInclude(cl => cl.Address)
            .Include(p => p.AuthModules).Include(p => p.AuthDepartments).Include(p => p.AuthPositions)
            .Where(p => p.Uniqueidentifier == uniqueIdentifier).FirstOrDefaultAsync();

        if(u == null)
            return null;

        // If the unit has no company, the address list stays null and is passed to the DTO as
        // null.
        var uAddresses = u.Company?.AuthCompanyLocations.Select(cl => cl.Address).ToList();

        return new UnitDTO(u, u.Company, uAddresses, u.AuthModules.ToList(), u.AuthDepartments.ToList(), u.AuthPositions.ToList(), u.Language);
    }

    public async Task<UnitConfigurationDTO> GetUnitConfigurationByUnitIdAsync(int unitId, UserDTO currentUser)
    {
        // A unit whose IsActive is null counts as active. A missing or inactive unit yields a null
        // configuration.
        var unitConfiguration = (await _db.AuthUnits.Include(u => u.AuthUnitConfiguration).FirstOrDefaultAsync(u => u.Id == unitId && (u.IsActive??true)))?.AuthUnitConfiguration;
        // The single-element list always produces one DTO, so the constructor is called even when
        // the configuration is null.
        return new List<AuthUnitConfiguration>() { unitConfiguration }.Select(uc => new UnitConfigurationDTO(uc)).FirstOrDefault();
    }

    public async Task<UnitConfigurationDTO> GetUnitConfigurationByUniqueIdentifierAsync(string uniqueIdentifier)
    {
        // Unlike the lookup by id, this query has no IsActive filter, so an inactive unit's
        // configuration is still returned.
        var unitConfiguration = (await _db.AuthUnits.Include(u => u.AuthUnitConfiguration).FirstOrDefaultAsync(x => x.Uniqueidentifier == uniqueIdentifier))?.AuthUnitConfiguration;
        return new List<AuthUnitConfiguration>() { unitConfiguration }.Select(uc => new UnitConfigurationDTO(uc)).FirstOrDefault();
    }

    /// <summary>
    /// Matches on the company name and takes the first unit found. It passes null for the language
    /// argument, though the language is loaded.
    /// </summary>
    public async Task<UnitDTO> GetUnitByCompanyNameAsync(string name, UserDTO currentUser)
    {
        var u = await _db.AuthUnits
            .Include(p => p.Company).Include(p => p.Language).Include(p => p.Company.AuthCompanyLocations).ThenInclude(cl => cl.Address)
            .Include(p => p.AuthModules).Include(p => p.AuthDepartments).Include(p => p.AuthPositions)
            .Where(p => p.Company.Name == name).FirstOrDefaultAsync();

        if(u == null)
            return null;

        var uAddresses = u.Company?.AuthCompanyLocations.Select(cl => cl.Address).ToList();

        return new UnitDTO(u, u.Company, uAddresses, u.AuthModules.ToList(), u.AuthDepartments.ToList(), u.AuthPositions.ToList(), null);
    }

    public async Task<string?> GetUnitCompanyNameAsync(int unitId, UserDTO currentUser)
    {
        var unit = await _db.AuthUnits.Include(p => p.Company).FirstOrDefaultAsync(p => p.Id == unitId);
        // Returns null when the unit does not exist or has no company.
        return unit?.Company?.Name;
    }

    /// <summary>
    /// Copies each field unconditionally, so the source's values replace the target's. Nothing is
    /// saved here; the caller must persist the change.
    /// </summary>
    private static void MapAddressFields(AuthAddress target, AddressDTO source)
    {
        target.Country = source.Country;
        target.County = source.County;
        target.Settlement = source.Settlement;
        target.Village = source.Village;
        target.Street = source.Street;
        target.Number = source.Number;
        target.Block = source.Block;
        target.Sector = source.Sector;
        target.Floor = source.Floor;
        target.Apartment = source.Apartment;
        target.NumberInt = source.NumberInt;
        target.CountryCode = source.CountryCode;
        target.CountyCode = source.CountyCode;
        target.SettlementCode = source.SettlementCode;
        target.StreetCode = source.StreetCode;
        target.PostalCode = source.PostalCode;
        target.Latitude = source.Latitude;
        target.Longitude = source.Longitude;
        target.Type = source.Type;
        target.Stair = source.Stair;
    }
}
