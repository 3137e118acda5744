/*
 * Declares one legacy migration call, run for the current user, that returns a result DTO.
 */
using System.Threading.Tasks;
using DrasaRixDB.Models.User;

namespace MelviLin.Services;

public interface IUnitDetailsMigrationService
{
    Task<UnitDetailsMigrationResultDTO> MigrateLegacyAsync(UserDTO currentUser);
}
