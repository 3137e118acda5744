/*
 * Declares unit configuration reads by unit id, configuration id or unit key. It also covers add,
 * edit, logo upload, theme lookup and API-key upsert. The unit-key read returns a separate public
 * DTO and takes no current user. All four writes return ResponseDetailDTO.
 */
using Microsoft.AspNetCore.Http;

using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    public interface IUnitConfigurationService
    {
        Task<UnitConfigurationDTO> GetUnitConfigurationByUnitIdAsync(int unitId, UserDTO currentUser);

        Task<UnitConfigurationDTO> GetUnitConfigurationByUnitConfigurationIdAsync(int unitConfigurationId, UserDTO currentUser);

        Task<ResponseDetailDTO> AddUnitConfigurationAsync(UnitConfigurationDTO unitConfigurationDto, UserDTO currentUser);

        Task<ResponseDetailDTO> EditUnitConfigurationAsync(int id, UnitConfigurationDTO unitConfigurationDto, UserDTO currentUser);

        Task<IEnumerable<UnitConfigurationDTO>> GetAllUnitConfigurationsAsync(UserDTO currentUser);

        Task<ResponseDetailDTO> UploadLogoAsync(int unitConfigurationId, IFormFile logo);

        Task<PublicUnitConfigurationDTO> GetUnitConfigurationByUnitKeyAsync(string uniqueIdentifier);

        /// <summary>
        /// Takes only a unit id and no current user, returning the theme as a plain string.
        /// </summary>
        Task<string> GetUnitDevExtremeThemeAsync(int unitId);

        Task<ResponseDetailDTO> UpsertApiKeyAsync(UpsertApiKeyDTO dto, UserDTO currentUser);
    }
}
