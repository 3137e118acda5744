/*
 * Credentials are looked up by unit and api type, optionally narrowed by a base module id.
 * GetSettingsAsync returns them as a caller-chosen reference type T. The admin methods list api
 * types and base modules, list a unit's entries, save them, and toggle their enabled flag. The
 * save and toggle methods return ResponseDetailDTO.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    /// <summary>
    ///     Resolves and manages per-unit 3rd-party integration credentials
    ///     (AuthApiCredential rows).
    /// </summary>
    public interface IUnitCredentialsService
    {
        Task<UnitCredential> GetAsync(int unitId, string apiType, CancellationToken ct = default);
        Task<UnitCredential> GetForModuleAsync(int unitId, string apiType, int? baseModuleId, CancellationToken ct = default);

        Task<T> GetSettingsAsync<T>(int unitId, string apiType, int? baseModuleId = null, CancellationToken ct = default) where T : class;

        Task<List<ApiTypeDTO>> GetApiTypesAsync();
        Task<List<ApiTypeDTO>> GetBaseModulesAsync();
        Task<List<UnitCredentialDTO>> GetByUnitIdAsync(int unitId, UserDTO currentUser);
        Task<ResponseDetailDTO> SaveAsync(UnitCredentialSaveDTO dto, UserDTO currentUser);
        Task<ResponseDetailDTO> SetEnabledAsync(int id, bool isEnabled, UserDTO currentUser);

        /// <summary>
        /// The apply delegate receives an AuthApiCredential and the method returns one, so callers
        /// change fields through the delegate rather than building the row themselves.
        /// </summary>
        Task<AuthApiCredential> StageUpsertAsync(
            int unitId,
            string apiType,
            Action<AuthApiCredential> apply,
            int? baseModuleId = null);
    }
}
