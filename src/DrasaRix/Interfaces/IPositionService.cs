/*
 * Declares position operations: unit-scoped listing and single adds, bulk add, edit and delete by
 * id, and linking or unlinking positions to a user by id lists.
 */
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IPositionService
    {
        Task<IEnumerable<PositionDTO>> GetAllPositions(UserDTO currentUser, int unitId);
        Task<PositionDTO> GetPositionById(int id);
        Task<ResponseDetailDTO> AddPosition(UserDTO currentUser, PositionDTO positionDto, int unitId);
        /// <summary>
        /// Bulk add takes only the list, with no currentUser or unitId.
        /// </summary>
        Task<ResponseDetailDTO> AddPositions (List<PositionDTO> positionDto);
        Task<ResponseDetailDTO> EditPosition(int id, PositionDTO positionDto);
        Task<ResponseDetailDTO> DeletePosition(int id);
        Task<IEnumerable<PositionDTO>> GetPositionsNotForUser(UserDTO currentUser, int userId);
        Task<ResponseDetailDTO> AddPositionsToUser(int userId, List<int> positionIds);
        /// <summary>
        /// Takes the id list before userId, the reverse order of AddPositionsToUser.
        /// </summary>
        Task<ResponseDetailDTO> DeleteUserPositions(List<int> positionIds, int userId);
    }
}
