/*
 * Declares land reads and writes scoped by unit id, lookup by cadastral number, land-use
 * categories, and owner assignment through a request object. Every write returns
 * ResponseDetailDTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviLin.DTOs.Lands;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    public interface ILandService
    {
        Task<IEnumerable<LandDTO>> GetAllLands(int unitId);
        Task<LandDTO> GetLandById(int id, int unitId);
        Task<LandDTO> GetLandByCadastralNumber(string cadastralNumber, int unitId);
        Task<IEnumerable<LandUseCategoryDTO>> GetLandUseCategories();
        Task<ResponseDetailDTO> AddLand(LandDTO land, int unitId);
        Task<ResponseDetailDTO> EditLand(int id, LandDTO land, int unitId);
        Task<ResponseDetailDTO> SoftDeleteLand(int id, int unitId);
        Task<ResponseDetailDTO> SetOwners(SetLandOwnersRequest request, int unitId);
    }
}
