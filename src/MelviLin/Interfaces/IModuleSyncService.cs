/*
 * Declares one operation that syncs modules for a unit and returns a ResponseDetailDTO.
 */
namespace MelviLin.Interfaces
{
    using System.Threading.Tasks;

    using MelviLin.Models;

    public interface IModuleSyncService
    {
        Task<ResponseDetailDTO> SyncModulesForUnitAsync(int unitId);
    }
}
