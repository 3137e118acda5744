/*
 * Reads and writes modules, their translations and user-module links through an Entity Framework
 * Core context. Read methods eager-load each module's base module, translations and languages,
 * then project the entities into ModuleDTO or BaseModuleDTO objects. Write methods change tracked
 * entities and commit them with _db.Instance.SaveChangesAsync. SyncModules reconciles one unit's
 * modules with a submitted list: it deletes absent modules with their dependents, inserts new
 * modules (copying translations from unit 1 modules that share the base module) and updates
 * existing ones. Failures are reported in three ways depending on the method: a ResponseDetailDTO
 * whose second argument is true, a thrown exception, or a null result.
 */
#region Using directives
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
#endregion

namespace DrasaRix.Services
{
    /// <summary>
    /// Holds no state besides the context, so each call runs its own queries and saves against
    /// whatever context instance was injected.
    /// </summary>
    public class ModuleService : IModuleService
    {
        /// <summary>
        /// Exposes the entity sets used below, and through Instance the object whose
        /// SaveChangesAsync commits pending adds, edits and removals.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;

        public ModuleService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads every module of every unit with no filter. The chained includes load base-module
        /// translations, module translations and their languages, so the ModuleDTO constructor can
        /// read them without extra queries.
        /// </summary>
        public async Task<IEnumerable<ModuleDTO>> GetAllModules()
        {
            var modules = await _db.AuthModules
                     .Include(m => m.BaseModule)
                        .ThenInclude(bm => bm.AuthBaseModulesTranslations)
                            .ThenInclude(t => t.Language)
                     .Include(m => m.AuthModuleTranslations)
                        .ThenInclude(mt => mt.Language)
                     .ToListAsync();

            var moduleDtos = modules.Select(module => new ModuleDTO(module, module.AuthModuleTranslations));
            return moduleDtos.ToList();
        }

        /// <summary>
        /// Uses the same includes as GetAllModules but stops at the first module with a matching
        /// Id. It returns null when none exists, so callers can tell absence apart from an error.
        /// </summary>
        public async Task<ModuleDTO?> GetModuleById(int id)
        {
            var module = await _db.AuthModules
                    .Include(m => m.BaseModule)
                        .ThenInclude(bm => bm.AuthBaseModulesTranslations)
                            .ThenInclude(t => t.Language)
                    .Include(m => m.AuthModuleTranslations)
                     .ThenInclude(t => t.Language)
                    .FirstOrDefaultAsync(m => m.Id == id);

            if (module == null)
            {
                return null;
            }

            return new ModuleDTO(module, module.AuthModuleTranslations);
        }

        public async Task<ResponseDetailDTO> AddModule(ModuleDTO moduleDto)
        {
            // A missing index places the module after the highest index across all modules, not
            // only modules of its unit. Example: a stored maximum of 7 gives 8. A null maximum
            // becomes 0, giving 1.
            if (!moduleDto.WebOrderIndex.HasValue)
            {
                moduleDto.WebOrderIndex = _db.AuthModules.Max(m => m.WebOrderIndex).GetValueOrDefault() + 1;
            }

            // UnitId is assigned from the DTO after the DTO-based constructor has run.
            var module = new AuthModule(moduleDto)
            {
                UnitId = moduleDto.UnitId,

            };

            // Any exception from adding or saving becomes a failure response with id 0. On
            // success, module.Id holds the key assigned during the save and is returned as the
            // last argument.
            try
            {
                _db.AuthModules.Add(module);
                await _db.Instance.SaveChangesAsync();
                return new ResponseDetailDTO("Module added successfully", false, null, module.Id);
            }
            catch (Exception ex)
            {
                return new ResponseDetailDTO("Failed to add module", true, null, 0);
            }
        }

        /// <summary>
        /// FindAsync checks already tracked entities before querying by primary key. Only UnitId,
        /// Name, Icon and Url are copied, and null values overwrite stored ones. Order indexes,
        /// base module and translations stay untouched, and save exceptions propagate to the
        /// caller.
        /// </summary>
        public async Task<ResponseDetailDTO> EditModule(int id, ModuleDTO moduleDto)
        {
            var module = await _db.AuthModules.FindAsync(id);
            if (module == null)
            {
                return new ResponseDetailDTO("Module not found", true, null, 0);
            }

            module.UnitId = moduleDto.UnitId;
            module.Name = moduleDto.Name;
            module.Icon = moduleDto.DashboardIcon;
            module.Url = moduleDto.Url;

            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Module updated successfully", false, null, 0);
        }

        /// <summary>
        /// Removes only the module row. Its translations and user links are not removed explicitly
        /// here, unlike in SyncModules.
        /// </summary>
        public async Task<ResponseDetailDTO> DeleteModule(int id)
        {
            var module = await _db.AuthModules.FindAsync(id);
            if (module == null)
            {
                return new ResponseDetailDTO("Module not found", true, null, 0);
            }

            _db.AuthModules.Remove(module);
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Module deleted successfully", false, null, 0);
        }

        /// <summary>
        /// Each module is saved on its own, so the computed index for a later module sees modules
        /// already saved. Example: with a maximum of 7, two modules without an index get 8 and then
        /// 9. The first failing save returns a failure response, while modules saved before it
        /// remain. DTO translations are not written.
        /// </summary>
        public async Task<ResponseDetailDTO> AddModules(List<ModuleDTO> modulesDto)
        {
            foreach (var moduleDto in modulesDto)
            {
                if (!moduleDto.WebOrderIndex.HasValue)
                {
                    moduleDto.WebOrderIndex = _db.AuthModules.Max(m => m.WebOrderIndex).GetValueOrDefault() + 1;
                }

                var module = new AuthModule
                {
                    UnitId = moduleDto.UnitId,
                    Name = moduleDto.Name,
                    Icon = moduleDto.DashboardIcon,
                    Url = moduleDto.Url,
                    WebOrderIndex = moduleDto.WebOrderIndex
                };

                try
                {
                    _db.AuthModules.Add(module);
                    await _db.Instance.SaveChangesAsync();

                }
                catch (Exception ex)
                {
                    return new ResponseDetailDTO("Failed to add module", true, null, 0);
                }
            }

            return new ResponseDetailDTO("Module added successfully", false, null, 0);
        }

        /// <summary>
        /// Returns only modules of unit 1, the same unit SyncModules copies base translations from.
        /// Base-module translations are loaded without their Language here. The Select is returned
        /// unmaterialized, so each enumeration rebuilds the DTOs from the loaded list.
        /// </summary>
        public async Task<IEnumerable<ModuleDTO>> GetDefaultModulesAsync(int languageId)
        {
            var modules = await _db.AuthModules
                    .Include(module => module.BaseModule)
                        .ThenInclude(bm => bm.AuthBaseModulesTranslations)
                    .Include(module => module.AuthModuleTranslations)
                        .ThenInclude(translation => translation.Language)
                    .Where(m => m.UnitId == 1)
                    .ToListAsync();

            var moduleDtos = modules.Select(x => new ModuleDTO(x, x.AuthModuleTranslations, languageId));

            return moduleDtos;
        }

        /// <summary>
        /// Loads every base module with its translations and their languages. The projection is
        /// deferred just like in GetDefaultModulesAsync.
        /// </summary>
        public async Task<IEnumerable<BaseModuleDTO>> GetBaseModulesAsync(int languageId)
        {
            var baseModules = await _db.AuthBaseModules
                .Include(baseModule => baseModule.AuthBaseModulesTranslations)
                    .ThenInclude(translation => translation.Language)
                .ToListAsync();

            var baseModuleDtos = baseModules.Select(x => new BaseModuleDTO(x, x.AuthBaseModulesTranslations, languageId));

            return baseModuleDtos;
        }

        public async Task<IEnumerable<ModuleDTO>> GetModulesTranslationsForLanguageAsync(string languageCode, UserDTO currentUser)
		{
			
			// Admins and super admins see every module of their own unit. Other users see only
			// modules that have an AuthUserModules row for their user id. Both cases are limited
			// to currentUser.UnitId.
			var isPrivileged = currentUser.IsAdmin || currentUser.IsSuperAdmin;

			// The projection keeps only translations whose language code equals languageCode, and
			// only URL tags owned by the current user. These filtered lists, not the full
			// navigation collections, are handed to ModuleDTO.
			var moduleDetails = await _db.AuthModules
				.Where(module => (module.UnitId == currentUser.UnitId && 
								   (isPrivileged || module.AuthUserModules.Any(um => um.UserId == currentUser.Id))))
				.Include(module => module.BaseModule)
					.ThenInclude(bm => bm.AuthBaseModulesTranslations)
				.Include(module => module.AuthModuleTranslations)
					.ThenInclude(translation => translation.Language)
				.Include(module => module.AuthUserModules)
				.Select(module => new
				{
					Module = module,
					Translations = module.AuthModuleTranslations
						.Where(t => t.Language != null && t.Language.Code == languageCode)
						.ToList(),
					Tags = module.AuthModuleUrlTags.Where(t => t.UserId == currentUser.Id).ToList(),
				})
				.ToListAsync();

			// The language is resolved in a second query. If no language has this code, languageId
			// is null, and the translation filter above also matched nothing. Example: an unknown
			// code yields empty Translations for every module and a null languageId.
			var userLanguage = await _db.AuthLanguages.FirstOrDefaultAsync(l => l.Code == languageCode);
			var languageId = userLanguage?.Id;


            // Materialized with ToList, unlike the deferred results of GetDefaultModulesAsync and
            // GetBaseModulesAsync.
            var moduleDtos = moduleDetails.Select(m => new ModuleDTO(m.Module, m.Translations, languageId,m.Tags)).ToList();

            return moduleDtos;
		}

        /// <summary>
        /// Returns an empty sequence both when the module has no translations and when it does not
        /// exist; the two cases are not told apart. The DTO projection is deferred.
        /// </summary>
        public async Task<IEnumerable<ModuleTranslationDTO>> GetModuleTranslations(int moduleId)
        {
            var translations = await _db.AuthModuleTranslations
                .Include(m => m.Language)
                .Where(x => x.ModuleId == moduleId)
                .ToListAsync();

            var moduleTranslationDtos = translations.Select(x => new ModuleTranslationDTO(x, x.Language));

            return moduleTranslationDtos;
        }

        /// <summary>
        /// Returns null when no translation has this id; otherwise the translation is returned with
        /// its language loaded.
        /// </summary>
        public async Task<ModuleTranslationDTO?> GetModuleTranslationByIdAsync(int moduleTranslationId)
        {
            var moduleTranslation = await _db.AuthModuleTranslations
                .Include(m => m.Language)
                .FirstOrDefaultAsync(m => m.Id == moduleTranslationId);

            if (moduleTranslation == null)
            {
                return null;
            }

            return new ModuleTranslationDTO(moduleTranslation, moduleTranslation.Language);
        }

        /// <summary>
        /// Throws ArgumentNullException when no translation matches, rather than returning a
        /// response. Title, Description and LanguageId are overwritten, including with nulls, while
        /// ModuleId is left unchanged.
        /// </summary>
        public async Task EditModuleTranslationAsync(int moduleTranslationId, ModuleTranslationDTO moduleTranslationDto)
        {
            var moduleTranslation = await _db.AuthModuleTranslations
                .FirstOrDefaultAsync(m => m.Id == moduleTranslationId);

            if (moduleTranslation == null)
            {
                throw new ArgumentNullException(nameof(moduleTranslation));
            }

            moduleTranslation.Title = moduleTranslationDto.Title;
            moduleTranslation.Description = moduleTranslationDto.Description;
            moduleTranslation.LanguageId = moduleTranslationDto.LanguageId;

            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// The owning module must exist, or ArgumentNullException is thrown. ModuleId is assigned
        /// after construction, so the moduleId argument replaces whatever the constructor set. The
        /// returned Id is the key generated by the save.
        /// </summary>
        public async Task<int> AddModuleTranslationAsync(int moduleId, ModuleTranslationDTO moduleTranslationDto)
        {
            var module = await _db.AuthModules
                .FirstOrDefaultAsync(m => m.Id == moduleId);

            if (module == null)
            {
                throw new ArgumentNullException(nameof(module));
            }

            var moduleTranslation = new AuthModuleTranslation(moduleTranslationDto);
            moduleTranslation.ModuleId = moduleId;

            _db.AuthModuleTranslations.Add(moduleTranslation);
            await _db.Instance.SaveChangesAsync();

            return moduleTranslation.Id;
        }

        /// <summary>
        /// An unknown id is a silent no-op rather than an error.
        /// </summary>
        public async Task DeleteModuleTranslationAsync(int moduleTranslationId)
        {
            var moduleTranslation = await _db.AuthModuleTranslations
                .FirstOrDefaultAsync(m => m.Id == moduleTranslationId);

            if (moduleTranslation == null)
            {
                return;
            }

            _db.AuthModuleTranslations.Remove(moduleTranslation);
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Copies the given modules into the unit and throws ArgumentNullException if the unit is
        /// missing. Ids are reset to 0 so each row is inserted with a database-assigned key, which
        /// changes the caller's DTOs. Each module is saved before its translations, so
        /// authModule.Id is set when used as ModuleId. Every row is saved separately, so a failure
        /// midway keeps earlier rows.
        /// </summary>
        public async Task AddModulesWithTranslationsAsync(IEnumerable<ModuleDTO> modules, int unitId)
        {
            var unit = await _db.AuthUnits.FirstOrDefaultAsync(u => u.Id == unitId);

            if (unit == null)
            {
                throw new ArgumentNullException(nameof(unit));
            }

            foreach (var module in modules)
            {

                module.UnitId = unitId;
                module.Id = 0;
                var authModule = new AuthModule(module);
                await _db.AuthModules.AddAsync(authModule);
                await _db.Instance.SaveChangesAsync();

                foreach (var moduleTranslationDto in module.ModuleTranslations)
                {
                    moduleTranslationDto.Id = 0;
                    moduleTranslationDto.ModuleId = authModule.Id;
                    var moduleTranslation = new AuthModuleTranslation(moduleTranslationDto);
                    await _db.AuthModuleTranslations.AddAsync(moduleTranslation);
                    await _db.Instance.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Filters by unit id only; no user takes part in the query.
        /// </summary>
        public async Task<IEnumerable<ModuleDTO>> GetAllModulesForUser(int unitId)
        {
            var modules = await _db.AuthModules
                    .Include(m => m.BaseModule)
                        .ThenInclude(bm => bm.AuthBaseModulesTranslations)
                            .ThenInclude(t => t.Language)
                    .Include(m => m.AuthModuleTranslations)
                        .ThenInclude(mt => mt.Language)
                    .Where(m => m.UnitId == unitId)
                    .ToListAsync();

            var moduleDtos = modules.Select(module => new ModuleDTO(module, module.AuthModuleTranslations));
            return moduleDtos.ToList();
        }

        /// <summary>
        /// Synchronizes the modules for a specific unit, ensuring modules that are present in the unit
        /// but absent from the provided module list are removed.
        /// </summary>
        /// <param name="moduleDtos">A list of module DTOs representing the desired configuration of modules for the unit.</param>
        /// <param name="unitId">The ID of the unit whose modules need to be synced.</param>
        public async Task SyncModules(UserDTO currentUser, List<ModuleDTO> moduleDtos, int unitId)
        {
			// Non-super-admins are confined to their own unit: the unitId argument is ignored and
			// their UnitId is used, with null becoming 0. Example: an admin of unit 5 who passes 9
			// syncs unit 5.
			int moduleUnitId;
			if (!currentUser.IsSuperAdmin) { moduleUnitId = currentUser.UnitId.GetValueOrDefault(); }
			else { moduleUnitId = unitId; }

			// Loads every module of the unit with its translations and user links in one query.
			// Deletion can then remove dependents, and updates act on tracked entities.
			var unit = await _db.AuthUnits
				.Include(u => u.AuthModules)
					.ThenInclude(m => m.AuthModuleTranslations)
				.Include(u => u.AuthModules)
					.ThenInclude(m => m.AuthUserModules)
				.FirstOrDefaultAsync(u => u.Id == moduleUnitId);

            if (unit == null)
                throw new ArgumentException($"Unit with id {moduleUnitId} not found.", nameof(moduleUnitId));

            // Only positive ids refer to existing modules. Every unit module whose id is missing
            // from this set is deleted, so an empty list removes all of the unit's modules.
            var moduleIdsInDto = moduleDtos.Where(m => m.Id > 0).Select(m => m.Id).ToHashSet();

            var modulesToDelete = unit.AuthModules?.Where(m => !moduleIdsInDto.Contains(m.Id)).ToList() ?? new List<AuthModule>();
            // User links and translations are removed together with each module. Saving at this
            // point commits the deletions before any insert.
            foreach (var module in modulesToDelete)
            {
                _db.AuthUserModules.RemoveRange(module.AuthUserModules);
                _db.AuthModuleTranslations.RemoveRange(module.AuthModuleTranslations);
                _db.AuthModules.Remove(module);
            }

            await _db.Instance.SaveChangesAsync();

            // Identify new modules to add
            var newModuleBaseIds = moduleDtos.Where(m => m.Id <= 0 && m.BaseModule?.Id > 0).Select(m => m.BaseModule.Id).Distinct().ToList();
            // For new modules that name a base module, loads the matching unit 1 modules with
            // their translations once, before the loop. No query runs when there are none.
            var existingBaseModules = newModuleBaseIds.Count > 0
                                      ? await _db.AuthModules.Include(m => m.AuthModuleTranslations)
                                                            .Where(m => m.UnitId == 1 && m.BaseModuleId != null && newModuleBaseIds.Contains(m.BaseModuleId.Value)).ToListAsync()
                                      : new List<AuthModule>();

            // Ids of 0 or below are inserted; positive ids update the matching module of this
            // unit.
            foreach (var moduleDto in moduleDtos)
            {
                if (moduleDto.Id <= 0 && !moduleDto.WebOrderIndex.HasValue)
                {
                    // A new module without an index is placed last. The next index is computed per
                    // unit and after earlier modules in this loop were saved, so several new
                    // modules get rising values. Example: if the unit's highest index is 7, the
                    // first module without one gets 8. An empty unit yields 0 + 1 = 1.
                    moduleDto.WebOrderIndex = (await _db.AuthModules.Where(m => m.UnitId == unit.Id).MaxAsync(m => (int?)m.WebOrderIndex) ?? 0) + 1;
                }

                // Zero means the DTO names no base module.
                int baseModuleId = moduleDto.BaseModule?.Id ?? 0;
                if (moduleDto.Id <= 0)
                {
                    // Negative ids are normalized to 0 so the database assigns the key, and the
                    // module is forced into the synced unit. Saving immediately makes
                    // authModule.Id available as ModuleId for its translations.
                    moduleDto.Id = 0;
                    moduleDto.UnitId = unit.Id;
                    var authModule = new AuthModule(moduleDto);
                    _db.AuthModules.Add(authModule);
                    await _db.Instance.SaveChangesAsync();

                    // Languages supplied in the DTO take precedence over copied ones, so no
                    // language is added twice. Example: if the DTO gives English and the unit 1
                    // module has English and German, only German is copied.
                    var dtoLanguageIds = moduleDto.ModuleTranslations?.Select(t => t.LanguageId).ToHashSet() ?? new HashSet<int?>();
                    if (baseModuleId > 0)
                    {
                        // If several unit 1 modules share the base module, the first one's
                        // translations are used; if none is found, nothing is copied.
                        var baseModule = existingBaseModules.FirstOrDefault(m => m.BaseModuleId == baseModuleId);
                        var baseTranslations = baseModule?.AuthModuleTranslations.Where(t => !dtoLanguageIds.Contains(t.LanguageId)) ?? Array.Empty<AuthModuleTranslation>();
                        foreach (var t in baseTranslations)
                        {
                            _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                            {
                                ModuleId = authModule.Id,
                                Title = t.Title,
                                Description = t.Description,
                                LanguageId = t.LanguageId,
                            });
                        }
                    }

                    // A null Title falls back to the module Name and then to an empty string; a
                    // null Description becomes empty.
                    if (moduleDto.ModuleTranslations != null)
                    {
                        foreach (var t in moduleDto.ModuleTranslations)
                        {
                            _db.AuthModuleTranslations.Add(new AuthModuleTranslation
                            {
                                ModuleId = authModule.Id,
                                Title = t.Title ?? moduleDto.Name ?? "",
                                Description = t.Description ?? "",
                                LanguageId = t.LanguageId,
                            });
                        }
                    }
                }
                else
                {
                    // The module is looked up only among the loaded modules of this unit, so an id
                    // from another unit, or one just deleted, is skipped silently.
                    var existingModule = unit.AuthModules?.FirstOrDefault(m => m.Id == moduleDto.Id);
                    if (existingModule == null) continue;

                    // Name, Icon, Url and MobileOrderIndex are overwritten even with nulls.
                    // BaseModuleId is cleared when the DTO gives no positive base id.
                    existingModule.Name = moduleDto.Name;
                    existingModule.Icon = moduleDto.DashboardIcon;
                    existingModule.Url = moduleDto.Url;
                    // An existing module sent without an index keeps its stored one.
                    existingModule.WebOrderIndex = moduleDto.WebOrderIndex ?? existingModule.WebOrderIndex;
                    existingModule.MobileOrderIndex = moduleDto.MobileOrderIndex;
                    existingModule.BaseModuleId = baseModuleId > 0 ? baseModuleId : null;

                    if (moduleDto.ModuleTranslations != null)
                    {
                        foreach (var translationDto in moduleDto.ModuleTranslations)
                        {
                            // Translations are matched by LanguageId, and null fields keep the
                            // stored values. Stored translations that are absent from the DTO are
                            // kept, never deleted.
                            var existingTranslation = existingModule.AuthModuleTranslations
                                .FirstOrDefault(t => t.LanguageId == translationDto.LanguageId);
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

            // Commits all updates plus any translation rows added after the last per-module save.
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Runs two queries: the ids of modules already assigned to the user in any unit, then the
        /// unit's modules outside that list. The Contains call becomes a SQL IN filter.
        /// </summary>
        public async Task<IEnumerable<ModuleDTO>> GetModulesNotForUserAsync(int userId,int unitId)
        {
            var assignedModuleIds = await _db.AuthUserModules
                .Where(um => um.UserId == userId)
                .Select(um => um.ModuleId)
                .ToListAsync();

            var modules = await _db.AuthModules
                .Include(m => m.BaseModule)
                    .ThenInclude(bm => bm.AuthBaseModulesTranslations)
                        .ThenInclude(t => t.Language)
                .Include(m => m.AuthModuleTranslations)
                    .ThenInclude(mt => mt.Language)
                .Where(m => m.UnitId == unitId && !assignedModuleIds.Contains(m.Id))
                .ToListAsync();

            return modules.Select(m => new ModuleDTO(m, m.AuthModuleTranslations)).ToList();
        }

        /// <summary>
        /// Module ids are not looked up in AuthModules. Each id that is not yet linked becomes a
        /// new row carrying the user's UnitId.
        /// </summary>
        public async Task<ResponseDetailDTO> AddModulesToUserAsync(int userId, List<int> moduleIds)
        {
            try
            {
                var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);

                if (user == null)
                {
                    return new ResponseDetailDTO("User not found", true, null, 0);
                }

                // ModuleId is nullable, and ?? 0 lets the comparison run against the plain int
                // list.
                var existingModuleIds = await _db.AuthUserModules
                    .Where(um => um.UserId == userId && moduleIds.Contains(um.ModuleId ?? 0))
                    .Select(um => um.ModuleId)
                    .ToListAsync();

                // Example: for ids 3, 4 and 5, where the user already has 4, rows are added for 3
                // and 5 only. An empty list adds nothing and still reports success.
                var userModules = moduleIds.Where(id => !existingModuleIds.Contains(id))
                    .Select(id => new AuthUserModule
                    {
                        UserId = userId,
                        ModuleId = id,
                        UnitId = user.UnitId
                    });

                await _db.AuthUserModules.AddRangeAsync(userModules);
                await _db.Instance.SaveChangesAsync();

                return new ResponseDetailDTO("Modules added successfully", false, null, 0);
            }
            catch (Exception ex)
            {
                return new ResponseDetailDTO("Failed to add modules", true, null, 0);
            }

        }

        /// <summary>
        /// Removes only links that exist. It reports a failure when none of the ids are linked, but
        /// partial matches delete what exists and report success. Example: ids 2 and 9 with only 2
        /// linked removes 2.
        /// </summary>
        public async Task<ResponseDetailDTO> DeleteUserModulesAsync(int userId, List<int> moduleIds)
        {
            try
            {
                var user = await _db.AuthUsers
                    .FirstOrDefaultAsync(u => u.Id == userId);

                if (user == null)
                {
                    return new ResponseDetailDTO("User not found", true, null, 0);
                }

                var userModules = await _db.AuthUserModules
                    .Where(um => um.UserId == userId && moduleIds.Contains(um.ModuleId ?? 0))
                    .ToListAsync();

                if (!userModules.Any())
                {
                    return new ResponseDetailDTO("Modules not found", true, null, 0);
                }

                _db.AuthUserModules.RemoveRange(userModules);
                await _db.Instance.SaveChangesAsync();

                return new ResponseDetailDTO("Modules deleted successfully", false, null, 0);
            }
            catch (Exception ex)
            {
                return new ResponseDetailDTO("Failed to delete modules", true, null, 0);
            }
        }
    }
}
