/*
 * Declares consumable add, edit, delete and lookup, each scoped by unit id. The two list methods
 * return IQueryable, so callers can add filtering and paging before the query runs. The mobile
 * variant takes a filter DTO and returns a finished list.
 */
namespace MelviLin.Interfaces
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using DrasaRixDB.Models.User;
    using DrasaRixDB.Models.User.DTOs.Consumable;

    public interface IConsumablesService
    {
        Task<int> AddConsumable(ConsumableDTO consumable, int unitId);
        Task<bool> DeleteConsumable(int consumableId, int unitId);
        Task<bool> EditConsumable(ConsumableDTO consumable, int unitId);
        IQueryable<ConsumableDTO> GetAllConsumables(int unitId);
        IQueryable<ConsumableDTO> GetConsumableList(int assetId, int unitId);
        Task<ConsumableDTO> GetConsumableById(int consumableId, int unitId);
        Task<List<ConsumableDTO>> GetConsumablesForMobile(int unitId, ConsumableFilterDTO filters);
    }
}
