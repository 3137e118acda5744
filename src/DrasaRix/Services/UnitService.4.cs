/*
 * Creates a new unit for a super admin, optionally with its company, addresses, VAT types, modules
 * with translations, detail data and localities. Checks run first: the company name and CIF
 * duplicate checks, then the detail and locality validators. Any failing check returns its
 * response before anything is written. All writes then share one transaction and call
 * SaveChangesAsync many times, because later rows need the generated ids of earlier ones. Any
 * exception rolls everything back and returns an error response carrying the exception message.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using MelviLin.Models;
using MelviLin.Services.Common;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;

namespace DrasaRix.Services
{
    public partial class UnitService : IUnitService
    {
        public async Task<ResponseDetailDTO?> AddUnitAndCompanyAsync(UnitDTO unitDto, UserDTO currentUser, int languageId)
        {
            if (!currentUser.IsSuperAdmin)
                return new ResponseDetailDTO("You are not super admin", true, null, 0);

            if (unitDto.Company is not null)
            {
                // A null or empty name skips this check, so several companies without a name can
                // coexist.
                var companyWithSameName = !string.IsNullOrEmpty(unitDto.Company.Name) && await _db.AuthUnits.AnyAsync(u => u.Company != null && u.Company.Name != null && u.Company.Name == unitDto.Company.Name);
                if (companyWithSameName)
                    return new ResponseDetailDTO("A unit with this company name already exists", true, null, 0, "Company.CompanySameName");

                // A stored company with the same CIF is a duplicate, whether or not it has a name.
                var companyWithSameCif = !string.IsNullOrEmpty(unitDto.Company.Cif) && await _db.AuthUnits.AnyAsync(u => u.Company != null && u.Company.Cif == unitDto.Company.Cif);
                if (companyWithSameCif)
                    return new ResponseDetailDTO("A unit with this CIF already exists", true, null, 0, "Company.CompanySameCIF");
            }

            {
                // A non-null result is a finished failure response and stops the add before any
                // database write.
                var result = await _unitDetails.ValidateAsync(null, unitDto, currentUser);
                if (result != null)
                    return result;
            }

            if (unitDto.Localities != null)
            {
                var result = _unitLocalities.Validate(unitDto.Localities);
                if (result != null)
                    return result;
            }

            // Every SaveChangesAsync below is only made permanent by CommitAsync at the end of the
            // try block.
            await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
            try
            {
                // A languageId of zero or less falls back to 1, so 0 gives 1 and 3 stays 3; the
                // "N" format gives 32 hex digits without hyphens.
                AuthUnit unit = new AuthUnit
                {
                    IsActive = unitDto.IsActive,
                    Uniqueidentifier = Guid.NewGuid().ToString("N"),
                    LanguageId = (languageId > 0 ? languageId : 1)
                };

                _db.AuthUnits.Add(unit);
                // Saved at once so unit.Id is generated before the company, addresses and modules
                // refer to it.
                await _db.Instance.SaveChangesAsync();

                // Save the company data in db
                if (unitDto.Company != null)
                {
                    var company = new AuthCompany(unitDto.Company)
                    {
                        UnitId = unit.Id
                    };
                    _db.AuthCompanies.Add(company);
                    await _db.Instance.SaveChangesAsync();
                    // Unit and company point at each other, so the unit is saved first, then the
                    // company with UnitId, then the unit again with CompanyId.
                    unit.CompanyId = company.Id;
                    _db.Instance.Entry(unit).State = EntityState.Modified;
                    await _db.Instance.SaveChangesAsync();

                    if (unitDto.Company.Addresses != null)
                    {
                        foreach (var address in unitDto.Company.Addresses)
                        {
                            var authAddress = new AuthAddress(address)
                            {
                                UnitId = unit.Id
                            };
                            _db.AuthAddresses.Add(authAddress);
                            // Each address is saved on its own to get its Id for the location
                            // link; the links are written together by the save after the loop.
                            await _db.Instance.SaveChangesAsync();

                            _db.AuthCompanyLocations.Add(new AuthCompanyLocation
                            {
                                AddressId = authAddress.Id,
                                CompanyId = company.Id,
                                UnitId = unit.Id,
                            });
                        }

                        await _db.Instance.SaveChangesAsync();
                    }

                    // Runs only after the company has its Id, and its changes are written by the
                    // following save.
                    await CompanyVatTypes.SyncAsync(_db, company, unit.Id, unitDto.Company);
                    await _db.Instance.SaveChangesAsync();
                }

                // Modules without a base module map to 0 and are dropped, so ids 3, 0, 3, 5 become
                // 3 and 5.
                List<int> baseModuleIds = unitDto.Modules
                    .Select(m => m.BaseModule?.Id ?? 0)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                // One query loads the unit 1 modules for these base ids, with their translations,
                // to serve as templates; with no ids the query is skipped.
                List<AuthModule> baseModules = baseModuleIds.Count > 0
                    ? await _db.AuthModules.Include(m => m.AuthModuleTranslations).Where(m => m.UnitId == 1 && m.BaseModuleId != null && baseModuleIds.Contains(m.BaseModuleId.Value)).ToListAsync()
                    : [];

                foreach (var unitDtoModule in unitDto.Modules)
                {
                    int baseModuleId = unitDtoModule.BaseModule?.Id ?? 0;

                    var module = new AuthModule
                    {
                        UnitId = unit.Id,
                        Name = unitDtoModule.Name ?? "",
                        Icon = unitDtoModule.DashboardIcon ?? "",
                        Url = unitDtoModule.Url ?? "",
                        BaseModuleId = baseModuleId > 0 ? baseModuleId : null,
                        WebOrderIndex = unitDtoModule.WebOrderIndex,
                        MobileOrderIndex = unitDtoModule.MobileOrderIndex,
                    };
                    _db.AuthModules.Add(module);
                    // Saved per module so module.Id exists for its translation rows.
                    await _db.Instance.SaveChangesAsync();

                    // A module without DTO translations gives an empty set, so every template
                    // translation gets copied.
                    HashSet<int?> dtoLanguageIds = unitDtoModule.ModuleTranslations?.Select(t => t.LanguageId).ToHashSet() ?? [];

                    if (baseModuleId > 0)
                    {
                        var baseModule = baseModules.FirstOrDefault(m => m.BaseModuleId == baseModuleId);
                        // Only template languages the DTO lacks are copied, so the DTO's own text
                        // wins. For example, a template with languages 1, 2 and 3 and a DTO giving
                        // 2 copies 1 and 3 here and adds 2 below. If no template matches, nothing
                        // is copied.
                        var translations = baseModule?.AuthModuleTranslations.Where(t => !dtoLanguageIds.Contains(t.LanguageId)) ?? [];

                        foreach (var translation in translations)
                        {
                            _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                            {
                                ModuleId = module.Id,
                                Title = translation.Title,
                                Description = translation.Description,
                                LanguageId = translation.LanguageId
                            });
                        }
                    }

                    if (unitDtoModule.ModuleTranslations != null)
                    {
                        foreach (var translation in unitDtoModule.ModuleTranslations)
                        {
                            _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                            {
                                ModuleId = module.Id,
                                Title = translation.Title ?? unitDtoModule.Name ?? "",
                                Description = translation.Description ?? "",
                                LanguageId = translation.LanguageId
                            });
                        }
                    }
                }

                // The save that follows writes whatever this call added to the context.
                await _unitDetails.StageSaveAsync(unit, unitDto, currentUser);
                await _db.Instance.SaveChangesAsync();

                if (unitDto.Localities != null)
                {
                    // Runs inside the same transaction, so a failure here also undoes the unit.
                    await _unitLocalities.SyncAsync(unit.Id, unitDto.Localities, currentUser);
                }

                await transaction.CommitAsync();
                return new ResponseDetailDTO("Unit added successfully", false, null, unit.Id);

            }
            catch (Exception ex)
            {
                // Undoes every save since BeginTransactionAsync, including the unit row itself.
                await transaction.RollbackAsync();
                return new ResponseDetailDTO($"Error occurred: {ex.Message}", true);
            }
        }
    }
}
