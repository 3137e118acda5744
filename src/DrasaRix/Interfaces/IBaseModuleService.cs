/*
 * Declares operations on base modules and their translations, with every write reported through
 * ResponseDetailDTO. Both base module reads accept an optional languageId that is null when
 * omitted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IBaseModuleService
    {
        Task<IEnumerable<BaseModuleDTO>> GetAllBaseModules(int? languageId = null);
        Task<BaseModuleDTO> GetBaseModuleById(int id, int? languageId = null);
        Task<ResponseDetailDTO> AddBaseModule(BaseModuleDTO baseModuleDto);
        Task<ResponseDetailDTO> EditBaseModule(int id, BaseModuleDTO baseModuleDto);
        Task<ResponseDetailDTO> DeleteBaseModule(int id);
        Task<IEnumerable<BaseModuleTranslationDTO>> GetBaseModuleTranslations(int baseModuleId);
        /// <summary>
        /// A translation is added under its parent baseModuleId, but is then edited and deleted by
        /// its own translationId.
        /// </summary>
        Task<ResponseDetailDTO> AddBaseModuleTranslation(int baseModuleId, BaseModuleTranslationDTO translationDto);
        Task<ResponseDetailDTO> EditBaseModuleTranslation(int translationId, BaseModuleTranslationDTO translationDto);
        Task<ResponseDetailDTO> DeleteBaseModuleTranslation(int translationId);
    }
}
