/*
 * Declares user-group maintenance: listing a unit's groups, listing users in or outside a group,
 * and adding or removing users in batches by id list. All five writes return ResponseDetailDTO.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    public interface IGroupService
    {
        Task<IEnumerable<GroupDTO>> GetAllGroups(UserDTO currentUser, int unitId);
        
        /// <summary>
        /// groupId is nullable here and in GetUsersNotInGroup, so callers may pass no group.
        /// </summary>
        Task<IEnumerable<GroupUserDTO>> GetAllGroupUsers(UserDTO currentUser, int? groupId);
        
        Task<IEnumerable<GroupUserDTO>> GetUsersNotInGroup(UserDTO currentUser, int? groupId);

        Task<GroupDTO> GetGroupById(int id);
        
        Task<ResponseDetailDTO> AddUsersToGroup(int groupId, List<int> userIds, UserDTO currentUser);
        
        Task<ResponseDetailDTO> AddGroup(UserDTO currentUser, GroupDTO groupDto, int unitId);

        Task<ResponseDetailDTO> EditGroup(int id, GroupDTO groupDto);

        Task<ResponseDetailDTO> DeleteGroup(int id);
        
        Task<ResponseDetailDTO> DeleteGroupUsers(int groupId, List<int> userIds, UserDTO currentUser);
    }
}
