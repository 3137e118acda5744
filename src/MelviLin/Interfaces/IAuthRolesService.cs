/*
 * Declares role and permission handling for units and users. It covers listing a unit's roles and
 * its users with roles, and reading or upserting the single role tied to a user. It also reads and
 * upserts a role together with its permissions, and deletes roles or a user's role assignment.
 */
namespace MelviLin.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using DrasaRixDB.Models.User;
    using MelviLin.DTOs.Common.Permissions;

    public interface IAuthRolesService
    {
        Task<List<RoleDTO>> GetAllUnitRolesAsync(int unitId);
        Task<bool> DeleteRoleForUserAsync(int userId);
        Task<bool> DeleteAsync(int id);
        Task<UserRoleDTO> GetRoleAssignedToUserAsync(int userId);
        Task<IEnumerable<RolePermissionsDTO>> GetPageAsync(UserDTO currentUser, int unitId);
        Task<List<PermissionDTO>> GetAllPermissionsAsync();
        Task<List<PermissionDTO>> GetPermissionsForRoleAsync(int roleId);
        Task<List<UserApplicationRole>> GetPageUserByUnitAsync(int unitId);
        Task<bool> UpsertRoleForUserAsync(int userId, int roleId);
        /// <summary>
        /// Returns an int, unlike the other upserts here, which return bool.
        /// </summary>
        Task<int> UpsertRolePermissionsAsync(RolePermissionsDTO rolePermissions);
        Task<RolePermissionsDTO> GetRoleWithPermissionAsync(int roleId);
        Task<RolePermissionsSimplifiedDTO> GetRoleWithPermissionsForUserAsync(int userId);
    }
}
