/*
 * Updates a unit and its related company, modules, departments, positions and localities from one
 * DTO. The caller's rights are checked first, then the unit is loaded with every child collection
 * the edit touches. Validation through _unitDetails and _unitLocalities runs before any change is
 * made. The changes are then applied in stages inside one database transaction. The detail change
 * is recorded only after the commit.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services
{
    public partial class UnitService : IUnitService
    {
        /// <summary>
        /// Failure paths return the two-argument ResponseDetailDTO with true, and success returns
        /// the one-argument form. Modules, Departments and Positions are read without null checks.
        /// A null list there throws inside the try and ends in the rollback path.
        /// </summary>
        public async Task<ResponseDetailDTO?> EditAsync(int id, UnitDTO unitDto, UserDTO currentUser)
        {
            // A user who is not a super admin may edit only their own unit. For example, a user
            // with UnitId 5 asking for id 7 is refused before any query runs.
            if (!currentUser.IsSuperAdmin && currentUser.UnitId != id)
            {
                return new ResponseDetailDTO("Permission denied", true);
            }
            // The deletion loops below read AuthUserModules, AuthModuleTranslations,
            // AuthUserDepartments and AuthUserPositions from these navigations. Those collections
            // must therefore be loaded here for the child rows to be removed with their parents.
            var unit = await _db.AuthUnits
                .Include(p => p.Language)
                .Include(u => u.Company).ThenInclude(c => c.AuthCompanyLocations).ThenInclude(cl => cl.Address)
                .Include(u => u.Company).ThenInclude(c => c.AuthCompanyVatTypes)
                .Include(u => u.AuthModules).ThenInclude(m => m.AuthModuleTranslations)
                .Include(u => u.AuthModules).ThenInclude(m => m.AuthUserModules)
                .Include(u => u.AuthDepartments).ThenInclude(d => d.AuthUserDepartments)
                .Include(u => u.AuthPositions).ThenInclude(p => p.AuthUserPositions)
                .Include(u => u.AuthUnitConfiguration)
                .Include(u => u.AuthUnitExtraOption)
                .FirstOrDefaultAsync(u => u.Id == id);
            if (unit == null)
            {
                return new ResponseDetailDTO("Unit not found", true);
            }

            // A non-null result from either validation stops the edit before the transaction
            // starts, so nothing has been written yet.
            var validationResult = await _unitDetails.ValidateAsync(unit.Id, unitDto, currentUser);
            if (validationResult != null) return validationResult;

            // A null Localities list means localities are neither validated nor synced, and the
            // existing ones stay as they are.
            if (unitDto.Localities != null)
            {
                var localityValidationResult = _unitLocalities.Validate(unitDto.Localities);
                if (localityValidationResult != null) return localityValidationResult;
            }

            // Declared outside the try so the staged change can still be recorded after the
            // commit.
            UnitDetailsChange? changes = null;

            // One transaction, so the several saves below are all undone when a later one fails.
            await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
            try
            {
                // IsActive is copied on every edit, whether or not other sections are supplied.
                unit.IsActive = unitDto.IsActive;

                if (unitDto.UnitDetails != null || unitDto.UnitConfiguration != null)
                {
                    // Runs only when details or configuration are supplied, so changes stays null
                    // otherwise and nothing is recorded later.
                    changes = await _unitDetails.StageSaveAsync(unit, unitDto, currentUser);
                }

                if (unitDto.Company != null)
                {
                    // The unit's existing company is updated in place; otherwise a new one is
                    // created and tied to this unit.
                    var company = unit.Company ?? new AuthCompany() { UnitId = unit.Id };
                    company.Name = unitDto.Company.Name;
                    company.Cif = unitDto.Company.Cif;
                    company.Website = unitDto.Company.Website;
                    company.EmailAddress = unitDto.Company.EmailAddress;
                    company.PhoneNumber = unitDto.Company.PhoneNumber;
                    company.SocialCapital = unitDto.Company.SocialCapital;
                    company.Nirc = unitDto.Company.Nirc;
                    // A missing VAT payer flag is stored as false.
                    company.IsVatpayer = unitDto.Company.IsVATPayer ?? false;
                    company.CompanyTypeId = unitDto.Company.CompanyTypeId;
                    // A new company is saved at once so the database assigns its Id. That Id is
                    // written to unit.CompanyId before the VAT type and address sync run.
                    if (unit.Company == null)
                    {
                        _db.AuthCompanies.Add(company);
                        await _db.Instance.SaveChangesAsync();

                        unit.CompanyId = company.Id;
                        unit.Company = company;
                    }

                    await CompanyVatTypes.SyncAsync(_db, company, unit.Id, unitDto.Company);

                    // A null address list is passed on as an empty list.
                    await SyncAddressesAsync(unit.Id, unitDto.Company.Addresses ?? new List<AddressDTO>());
                }

                // DTO modules with Id > 0 are the ones to keep, and every loaded module not listed
                // is deleted along with its user links and translations. For example, loaded
                // modules 3, 4 and 9 with a DTO listing 3, 9 and a new Id 0 remove module 4.
                var moduleIdsInDto = unitDto.Modules.Where(m => m.Id > 0).Select(m => m.Id).ToHashSet();
                var deletedModules = unit?.AuthModules?.Where(m => !moduleIdsInDto.Contains(m.Id)).ToList() ?? new List<AuthModule>();
                foreach (var deleted in deletedModules)
                {
                    _db.AuthUserModules.RemoveRange(deleted.AuthUserModules);
                    _db.AuthModuleTranslations.RemoveRange(deleted.AuthModuleTranslations);
                    _db.AuthModules.Remove(deleted);
                }
                // Deletions are saved before any new module is inserted.
                await _db.Instance.SaveChangesAsync();

                // Collects the distinct base ids of new modules, so their templates can be fetched
                // in one query.
                var newModuleBaseIds = unitDto.Modules
                    .Where(m => m.Id <= 0 && (m.BaseModule?.Id ?? 0) > 0)
                    .Select(m => m.BaseModule.Id).Distinct().ToList();
                // Templates are rows with UnitId 1 whose BaseModuleId is in the list, loaded with
                // their translations so those can be copied.
                List<AuthModule> newModuleBases = newModuleBaseIds.Count > 0
                    ? await _db.AuthModules
                        .Include(m => m.AuthModuleTranslations)
                        .Where(m => m.UnitId == 1 && m.BaseModuleId != null && newModuleBaseIds.Contains(m.BaseModuleId!.Value))
                        .ToListAsync()
                    : new List<AuthModule>();

                foreach (var moduleDto in unitDto.Modules)
                {
                    int baseModuleId = moduleDto.BaseModule?.Id ?? 0;
                    // An Id of zero or below marks a new module. The Id is reset to 0 so the
                    // database generates the key, and the module is tied to this unit.
                    if (moduleDto.Id <= 0)
                    {
                        moduleDto.Id = 0;
                        moduleDto.UnitId = unit.Id;
                        var newModule = new AuthModule(moduleDto);
                        _db.AuthModules.Add(newModule);
                        // Each new module is saved on its own so newModule.Id is known before its
                        // translations are added.
                        await _db.Instance.SaveChangesAsync();

                        var dtoLanguageIds = moduleDto.ModuleTranslations?.Select(t => t.LanguageId).ToHashSet() ?? new HashSet<int?>();
                        if (baseModuleId > 0)
                        {
                            var baseModule = newModuleBases.FirstOrDefault(m => m.BaseModuleId == baseModuleId);
                            // The template is matched on its BaseModuleId, not its own Id. Only
                            // languages the DTO lacks are copied. For example, a template with
                            // languages 1, 2 and 3 and a DTO giving only 2 copies 1 and 3, and
                            // language 2 is added from the DTO below.
                            foreach (var baseTranslation in baseModule?.AuthModuleTranslations.Where(t => !dtoLanguageIds.Contains(t.LanguageId)) ?? Array.Empty<AuthModuleTranslation>())
                            {
                                _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                                {
                                    ModuleId = newModule.Id,
                                    Title = baseTranslation.Title,
                                    Description = baseTranslation.Description,
                                    LanguageId = baseTranslation.LanguageId,
                                });
                            }
                        }
                        if (moduleDto.ModuleTranslations != null)
                        {
                            foreach (var translationDto in moduleDto.ModuleTranslations)
                            {
                                // The title falls back to the module name, then to an empty
                                // string. The description falls back to an empty string.
                                _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                                {
                                    ModuleId = newModule.Id,
                                    Title = translationDto.Title ?? moduleDto.Name ?? "",
                                    Description = translationDto.Description ?? "",
                                    LanguageId = translationDto.LanguageId,
                                });
                            }
                        }
                    }
                    else
                    {
                        // The lookup searches only this unit's loaded modules, so an Id that is
                        // not among them is skipped without any change.
                        var existingModule = unit?.AuthModules?.FirstOrDefault(m => m.Id == moduleDto.Id);
                        if (existingModule != null)
                        {
                            existingModule.Name = moduleDto.Name;
                            existingModule.Icon = moduleDto.DashboardIcon;
                            existingModule.Url = moduleDto.Url;
                            existingModule.WebOrderIndex = moduleDto.WebOrderIndex;
                            existingModule.MobileOrderIndex = moduleDto.MobileOrderIndex;
                            // A base id of 0 or less clears the link to a base module.
                            existingModule.BaseModuleId = baseModuleId > 0 ? baseModuleId : null;
                            if (moduleDto.ModuleTranslations != null)
                            {
                                foreach (var translationDto in moduleDto.ModuleTranslations)
                                {
                                    // Translations are matched by language. A null Title or
                                    // Description keeps the stored value here, while a missing
                                    // language is added with the same fallbacks used for new
                                    // modules.
                                    var existingTranslation = existingModule.AuthModuleTranslations.FirstOrDefault(t => t.LanguageId == translationDto.LanguageId);
                                    if (existingTranslation != null)
                                    {
                                        existingTranslation.Title = translationDto.Title ?? existingTranslation.Title;
                                        existingTranslation.Description = translationDto.Description ?? existingTranslation.Description;
                                    }
                                    else
                                    {
                                        _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                                        {
                                            ModuleId = existingModule.Id,
                                            Title = translationDto.Title ?? moduleDto.Name ?? "",
                                            Description = translationDto.Description ?? "",
                                            LanguageId = translationDto.LanguageId,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // Departments follow the module pattern: loaded departments not listed with a
                // positive Id are deleted together with their user links.
                var departmentIdsInDto = unitDto.Departments.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();
                var deletedDepartments = unit.AuthDepartments.Where(d => !departmentIdsInDto.Contains(d.Id)).ToList();
                foreach (var deleted in deletedDepartments)
                {
                    _db.AuthUserDepartments.RemoveRange(deleted.AuthUserDepartments);
                    _db.AuthDepartments.Remove(deleted);
                }

                foreach (var departmentDto in unitDto.Departments)
                {
                    // The Id > 0 test keeps a DTO entry with Id 0 or below from matching, so such
                    // entries always become new departments.
                    var existingDepartment = unit.AuthDepartments.FirstOrDefault(d => departmentDto.Id > 0 && d.Id == departmentDto.Id);
                    if (existingDepartment != null)
                    {
                        existingDepartment.Name = departmentDto.Name ?? "";
                        existingDepartment.Code = departmentDto.Code ?? "";
                        existingDepartment.EmailAddress = departmentDto.EmailAddress ?? "";
                        // A null ParentId is stored as 0, the same as in the insert branch.
                        existingDepartment.ParentId = departmentDto.ParentId ?? 0;
                    }
                    else
                    {
                        _db.AuthDepartments.Add(new AuthDepartment
                        {
                            UnitId = unit.Id,
                            Name = departmentDto.Name ?? "",
                            Code = departmentDto.Code ?? "",
                            EmailAddress = departmentDto.EmailAddress ?? "",
                            ParentId = departmentDto.ParentId ?? 0,
                        });
                    }
                }

                // Positions follow the same keep, delete and add rule as departments, and deleted
                // positions take their user links with them.
                var positionIdsInDto = unitDto.Positions.Where(p => p.Id > 0).Select(p => p.Id).ToHashSet();
                var deletedPositions = unit.AuthPositions.Where(p => !positionIdsInDto.Contains(p.Id)).ToList();
                foreach (var deleted in deletedPositions)
                {
                    _db.AuthUserPositions.RemoveRange(deleted.AuthUserPositions);
                    _db.AuthPositions.Remove(deleted);
                }

                foreach (var positionDto in unitDto.Positions)
                {
                    var existingPosition = unit.AuthPositions.FirstOrDefault(p => positionDto.Id > 0 && p.Id == positionDto.Id);
                    if (existingPosition != null)
                    {
                        existingPosition.Position = positionDto.Position ?? "";
                    }
                    else
                    {
                        _db.AuthPositions.Add(new AuthPosition() { UnitId = unit.Id, Position = positionDto.Position ?? "" });
                    }
                }

                // This single save covers the translation inserts, the module edits and all
                // department and position changes.
                await _db.Instance.SaveChangesAsync();

                if (unitDto.Localities != null)
                {
                    // Localities are synced after that save but still inside the transaction, so a
                    // failure here undoes the earlier saves too.
                    await _unitLocalities.SyncAsync(unit.Id, unitDto.Localities, currentUser);
                }

                // Committing before the change is recorded keeps the record from describing an
                // edit that was rolled back.
                await transaction.CommitAsync();

                if (changes != null)
                {
                    // Only the staged detail change is recorded; company, module, department and
                    // position edits are not passed here.
                    await _unitDetails.RecordChangeAsync(changes, currentUser);
                }

                return new ResponseDetailDTO($"Unit edited successfully");
            }
            catch (Exception ex)
            {
                // Work saved in the earlier SaveChangesAsync calls is rolled back when a later
                // step fails. The exception message is returned to the caller.
                await transaction.RollbackAsync();
                return new ResponseDetailDTO("Error occurred: " + ex.Message, true);
            }
        }
    }
}
