using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    /// <summary>
    /// Module contract covering modules, their per-language translations and which modules a user
    /// can reach.
    /// </summary>
    public interface IModuleService
    {
        Task<IEnumerable<ModuleDTO>> GetAllModules();
        /// <summary>
        /// Despite its name this takes only a unit id, no user.
        /// </summary>
        Task<IEnumerable<ModuleDTO>> GetAllModulesForUser(int unitId);
        Task<ModuleDTO> GetModuleById(int id);
        Task<ResponseDetailDTO> AddModule(ModuleDTO moduleDto);
        Task<ResponseDetailDTO> AddModules(List<ModuleDTO> modulesDto);
        Task<ResponseDetailDTO> EditModule(int id, ModuleDTO moduleDto);
        Task<ResponseDetailDTO> DeleteModule(int id);
        /// <summary>
        /// Returns modules with translations for one language code, filtered for the current user.
        /// </summary>
        Task<IEnumerable<ModuleDTO>> GetModulesTranslationsForLanguageAsync(string languageCode, UserDTO currentUser);
        Task<IEnumerable<ModuleTranslationDTO>> GetModuleTranslations(int moduleId);
        /// <summary>
        /// Gets a single ModuleTranslation by its unique identifier.
        /// </summary>
        /// <param name="moduleTranslationId">The ModuleTranslation unique identifier.</param>
        Task<ModuleTranslationDTO> GetModuleTranslationByIdAsync(int moduleTranslationId);
        /// <summary>
        /// Updates an existing ModuleTranslation.
        /// </summary>
        /// <param name="moduleTranslationId">The ModuleTranslation unique identifier to update.</param>
        /// <param name="moduleTranslationDto">The ModuleTranslation data to update.</param>
        Task EditModuleTranslationAsync(int moduleTranslationId, ModuleTranslationDTO moduleTranslationDto);
        /// <summary>
        /// Adds a new ModuleTranslation for a module.
        /// </summary>
        /// <param name="moduleId">The module unique identifier.</param>
        /// <param name="moduleTranslationDto">The ModuleTranslation data to add.</param>
        /// <returns>The unique identifier of the created ModuleTranslation.</returns>
        Task<int> AddModuleTranslationAsync(int moduleId, ModuleTranslationDTO moduleTranslationDto);
        /// <summary>
        /// Deletes a ModuleTranslation.
        /// </summary>
        /// <param name="moduleTranslationId">The ModuleTranslation unique identifier to delete.</param>
        Task DeleteModuleTranslationAsync(int moduleTranslationId);
        /// <summary>
        /// Gets all default modules with their translations.
        /// Used when creating a new company to populate the Module table.
        /// </summary>
        /// <param name="languageId">The language ID for translations.</param>
        /// <returns>List of modules with translations and nested structure.</returns>
        Task<IEnumerable<ModuleDTO>> GetDefaultModulesAsync(int languageId);
        /// <summary>
        /// Gets all base modules (IsBaseModule = 1).
        /// </summary>
        Task<IEnumerable<BaseModuleDTO>> GetBaseModulesAsync(int laguageId);
        /// <summary>
        /// Adds modules and their translations to the database
        /// </summary>
        Task AddModulesWithTranslationsAsync(IEnumerable<ModuleDTO> modules, int unitId);
        /// <summary>
        /// Brings the unit's modules in line with the given list; the result is not returned, so
        /// failures surface as exceptions.
        /// </summary>
        Task SyncModules(UserDTO currentUser, List<ModuleDTO> moduleDtos, int unitId);
        /// <summary>
        /// Modules of the unit not yet assigned to the user, the source list for
        /// AddModulesToUserAsync.
        /// </summary>
        Task<IEnumerable<ModuleDTO>> GetModulesNotForUserAsync(int userId, int unitId);
        Task<ResponseDetailDTO> AddModulesToUserAsync(int userId, List<int> moduleIds);
        /// <summary>
        /// Parameter order is userId then moduleIds, the reverse of DeleteUserPositions and
        /// DeleteUserDepartments.
        /// </summary>
        Task<ResponseDetailDTO> DeleteUserModulesAsync(int userId, List<int> moduleIds);
    }
}
