/*
 * Declares reads of unit details, either by unit id for a user or by a public unique identifier,
 * along with theme and logo access. Saving follows the declared sequence: ValidateAsync, then
 * StageSaveAsync returning a UnitDetailsChange, then RecordChangeAsync with that change.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces;

public interface IUnitDetailsService
{
    Task<UnitDetailsDTO> GetByUnitIdAsync(int unitId, UserDTO currentUser);

    Task<UnitDetailsDTO> GetByUnitKeyAsync(string uniqueIdentifier);

    Task<PublicUnitConfigurationDTO> GetPublicByUnitKeyAsync(string uniqueIdentifier);

    Task<string> GetThemeAsync(int unitId);

    Task<ResponseDetailDTO> ValidateAsync(int? existingUnitId, UnitDTO unitDto, UserDTO currentUser);

    Task<UnitDetailsChange> StageSaveAsync(AuthUnit unit, UnitDTO unitDto, UserDTO currentUser);

    Task RecordChangeAsync(UnitDetailsChange change, UserDTO currentUser);

    /// <summary>
    /// Logos are handled per variant string; they are read by public identifier but uploaded and
    /// removed by unit id.
    /// </summary>
    Task<UnitLogoFile> GetLogoAsync(string uniqueIdentifier, string variant);

    Task<ResponseDetailDTO> UploadLogoAsync(int unitId, string variant, IFormFile file, UserDTO currentUser);

    Task<ResponseDetailDTO> RemoveLogoAsync(int unitId, string variant, UserDTO currentUser);
}
