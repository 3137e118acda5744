/*
 * Manages base modules and their per-language translations through the shared application context.
 * The read methods eager-load each module's translations with their Language and pass them,
 * together with an optional languageId, to BaseModuleDTO for shaping. Both add methods catch save
 * failures and report them in a ResponseDetailDTO. The edit and delete methods let exceptions from
 * SaveChangesAsync reach the caller. Deleting a module removes its translations in the same save,
 * and translation rows are reached either by module id or by their own id.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using MelviLin.Models;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;

namespace DrasaRix.Services
{
    public class BaseModuleService : IBaseModuleService
    {
        private readonly IAuthApplicationDbContext _db;

        public BaseModuleService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// languageId does not filter anything: every module is returned, and the value is only
        /// passed on to BaseModuleDTO.
        /// </summary>
        public async Task<IEnumerable<BaseModuleDTO>> GetAllBaseModules(int? languageId = null)
        {
            var modules = await _db.AuthBaseModules.Include(bm => bm.AuthBaseModulesTranslations).ThenInclude(t => t.Language).ToListAsync();
            return modules.Select(bm => new BaseModuleDTO(bm, bm.AuthBaseModulesTranslations, languageId));
        }

        public async Task<BaseModuleDTO?> GetBaseModuleById(int id, int? languageId = null)
        {
            // Uses the same loading shape as GetAllBaseModules, so the DTO gets the translations
            // and their languages for one module. Returns null when the id does not exist.
            var module = await _db.AuthBaseModules.Include(bm => bm.AuthBaseModulesTranslations).ThenInclude(t => t.Language).FirstOrDefaultAsync(bm => bm.Id == id);
            return module == null ? null : new BaseModuleDTO(module, module.AuthBaseModulesTranslations, languageId);
        }

        public async Task<ResponseDetailDTO> AddBaseModule(BaseModuleDTO baseModuleDto)
        {
            // Only Name is copied; translations are added separately through
            // AddBaseModuleTranslation.
            var baseModule = new AuthBaseModule
            {
                Name = baseModuleDto.Name
            };

            try
            {
                _db.AuthBaseModules.Add(baseModule);
                await _db.Instance.SaveChangesAsync();
                // baseModule.Id is read after the save, so the response holds the new row's id.
                return new ResponseDetailDTO("Base module added successfully", false, null, baseModule.Id);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add base module", true);
            }
        }

        public async Task<ResponseDetailDTO> EditBaseModule(int id, BaseModuleDTO baseModuleDto)
        {
            // FindAsync loads no translations, which is enough because only Name changes.
            var baseModule = await _db.AuthBaseModules.FindAsync(id);
            if (baseModule == null)
            {
                return new ResponseDetailDTO("Base module not found", true);
            }
            baseModule.Name = baseModuleDto.Name;
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Base module updated successfully", false);
        }

        public async Task<ResponseDetailDTO> DeleteBaseModule(int id)
        {
            // Translations are included so they can be removed together with the module.
            var baseModule = await _db.AuthBaseModules.Include(m => m.AuthBaseModulesTranslations).FirstOrDefaultAsync(m => m.Id == id);
            if (baseModule == null)
            {
                return new ResponseDetailDTO("Base module not found", true);
            }
            // Both the translation removals and the module removal are applied by the single
            // SaveChangesAsync below.
            _db.AuthBaseModulesTranslations.RemoveRange(baseModule.AuthBaseModulesTranslations);
            _db.AuthBaseModules.Remove(baseModule);
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Base module deleted successfully", false);
        }

        public async Task<IEnumerable<BaseModuleTranslationDTO>> GetBaseModuleTranslations(int baseModuleId)
        {
            // An unknown baseModuleId gives an empty list, not a not-found response.
            var translations = await _db.AuthBaseModulesTranslations.Include(t => t.Language).Where(t => t.BaseModuleId == baseModuleId).ToListAsync();
            return translations.Select(t => new BaseModuleTranslationDTO(t, t.Language));
        }

        public async Task<ResponseDetailDTO> AddBaseModuleTranslation(int baseModuleId, BaseModuleTranslationDTO translationDto)
        {
            // The parent module must exist. LanguageId is copied without a check here, and an
            // existing translation in the same language does not stop the add.
            var baseModule = await _db.AuthBaseModules.FindAsync(baseModuleId);
            if (baseModule == null)
            {
                return new ResponseDetailDTO("Base module not found", true);
            }
            var translation = new AuthBaseModulesTranslation
            {
                BaseModuleId = baseModuleId,
                Name = translationDto.Name,
                LanguageId = translationDto.LanguageId
            };

            try
            {
                _db.AuthBaseModulesTranslations.Add(translation);
                await _db.Instance.SaveChangesAsync();
                return new ResponseDetailDTO("Translation added successfully", false, null, translation.Id);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add translation", true);
            }
        }

        /// <summary>
        /// Name and LanguageId are replaced, but BaseModuleId is left as it is, so this method
        /// cannot move a translation to another module.
        /// </summary>
        public async Task<ResponseDetailDTO> EditBaseModuleTranslation(int translationId, BaseModuleTranslationDTO translationDto)
        {
            var translation = await _db.AuthBaseModulesTranslations.FindAsync(translationId);
            if (translation == null)
            {
                return new ResponseDetailDTO("Translation not found", true);
            }
            translation.Name = translationDto.Name;
            translation.LanguageId = translationDto.LanguageId;
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Translation updated successfully", false);
        }

        public async Task<ResponseDetailDTO> DeleteBaseModuleTranslation(int translationId)
        {
            // Removes one translation by its own id and leaves the module and its other
            // translations untouched.
            var translation = await _db.AuthBaseModulesTranslations.FindAsync(translationId);
            if (translation == null)
            {
                return new ResponseDetailDTO("Translation not found", true);
            }
            _db.AuthBaseModulesTranslations.Remove(translation);
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Translation deleted successfully", false);
        }
    }
}
