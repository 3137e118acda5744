using MelviLin.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.User;
using MelviLin.DTOs.Common.Permissions;
using Microsoft.EntityFrameworkCore;
using MelviLin.Services.Cache;
using DrasaRixDB.Models.ContextGeneral;

namespace MelviLin.Services.Common.Roles
{
    internal class RolesService : IAuthRolesService
    {
        private IAuthApplicationDbContext _authDbContext;
        private PermissionsCacheService _permissionsCacheService;

        /// <summary>
        /// Initializes a new instance of the RolesService class with the specified database context and permissions
        /// cache service.
        /// </summary>
        /// <param name="authDbContext">The authentication database context used to access and manage user roles and permissions.</param>
        /// <param name="permissionsCacheService">The service responsible for caching and retrieving user permissions to improve authorization performance.</param>
        public RolesService(IAuthApplicationDbContext authDbContext, PermissionsCacheService permissionsCacheService)
        {
            _authDbContext = authDbContext;
            _permissionsCacheService = permissionsCacheService;
        }

        /// <summary>
        /// Asynchronously assigns a specified role to a user, creating a new role assignment if one does not already
        /// exist.
        /// </summary>
        /// <remarks>This method updates the user's permissions cache after the role assignment is
        /// completed. If the user already has the specified role, the assignment is updated but the method still
        /// returns <see langword="true"/>.</remarks>
        /// <param name="userId">The unique identifier of the user to whom the role should be assigned. Must match an existing user in the
        /// system.</param>
        /// <param name="roleId">The unique identifier of the role to assign to the user. Must match an existing role in the system.</param>
        /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the role
        /// assignment operation completes successfully.</returns>
        public async Task<bool> UpsertRoleForUserAsync(int userId, int roleId)
        {
            // Only the first row is read, so each user is treated as holding at most one role; if
            // a user has more rows, the others are left as they are.
            var userRoleExits = await _authDbContext.AuthUserRoles.FirstOrDefaultAsync(u => u.UserId == userId);

            if (userRoleExits is not null)
            {
                userRoleExits.RoleId = roleId;
            }
            else
            {
                var userRole = new AuthUserRole
                {
                    UserId = userId,
                    RoleId = roleId
                };

                await _authDbContext.AuthUserRoles.AddAsync(userRole);
            }

            // The save must finish before the cache is touched, so that the reload reads the new
            // role and not the old one.
            await _authDbContext.Instance.SaveChangesAsync();

            _permissionsCacheService.InvalidateUserPermissions(userId);

            // The cache is reloaded right away instead of waiting for the next read, so the user's
            // next request already sees the new permissions.
            _permissionsCacheService.LoadUserPermissions(userId, _authDbContext);

            // Always true; an unknown user or role id shows up as an exception from
            // SaveChangesAsync rather than as false.
            return true;
        }

        /// <summary>
        /// Asynchronously retrieves all roles and their associated permissions for the specified unit.
        /// </summary>
        /// <param name="unitId">The unique identifier of the unit whose roles and permissions are to be retrieved.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains an enumerable collection of
        /// <see cref="RolePermissionsDTO"/> objects, each describing a role and its assigned permissions for the specified
        /// unit.</returns>
        public async Task<IEnumerable<RolePermissionsDTO>> GetPageAsync(UserDTO currentUser, int unitId)
        {
            // Roles are filtered only by unitId; currentUser does not narrow the result.
            var roles = _authDbContext.AuthRoles.Where(role => role.UnitId == unitId);

            return await roles.Select(role => new RolePermissionsDTO
            {
                Role = new RoleDTO
                {
                    Id = role.Id,
                    Name = role.Name,
                    Description = role.Description,
                    UnitId = role.UnitId
                },
                Permissions = role.AuthRolePermissions.Select(rp => new PermissionDTO
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                }).ToList()
            }).ToListAsync();
        }

        /// <summary>
        /// Asynchronously retrieves the role assigned to the specified user.
        /// </summary>
        /// <remarks>Use this method to obtain role information for access control or authorization checks
        /// for a specific user. The returned role reflects the user's current assignment as of the time the method is
        /// called.</remarks>
        /// <param name="userId">The unique identifier of the user whose assigned role is to be retrieved. Must be a valid user ID.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a <see cref="UserRoleDTO"/>
        /// object with the details of the user's assigned role, or <see langword="null"/> if the user has no assigned role.</returns>
        public async Task<UserRoleDTO?> GetRoleAssignedToUserAsync(int userId)
        {
            // When a user has several role rows, one of them is returned, with no ordering to
            // decide which.
            return await _authDbContext.AuthUserRoles.Where(ur => ur.UserId == userId)
                .Select(ur => new UserRoleDTO
                {
                    UserId = ur.UserId,
                    UnitId = ur.Role.UnitId,
                    Role = new RoleDTO
                    {
                        Id = ur.Role.Id,
                        Name = ur.Role.Name,
                        Description = ur.Role.Description,
                        UnitId = ur.Role.UnitId
                    }
                })
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Asynchronously retrieves all roles associated with the specified unit.
        /// </summary>
        /// <param name="unitId">The unique identifier of the unit for which to retrieve roles.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of <see
        /// cref="RoleDTO"/> objects representing the roles in the specified unit. The list is empty if no roles are
        /// found.</returns>
        public async Task<List<RoleDTO>> GetAllUnitRolesAsync(int unitId)
        {
            return await _authDbContext.AuthRoles.Where(r => r.UnitId == unitId)
                .Select(r => new RoleDTO
                {
                    Id = r.Id,
                    Name = r.Name,
                    Description = r.Description,
                    UnitId = r.UnitId
                })
                .ToListAsync();
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteRoleForUserAsync(int userId)
        {
            var exit = await _authDbContext.AuthUserRoles.FirstOrDefaultAsync(u => u.UserId == userId);

            if (exit is not null)
            {
                // Only this user's role row is removed, and the role itself is kept for other
                // users.
                _authDbContext.Instance.Remove(exit);
                await _authDbContext.Instance.SaveChangesAsync();
                // The cache is only invalidated here, with no reload, so the user's permissions
                // are rebuilt on the next lookup.
                _permissionsCacheService.InvalidateUserPermissions(userId);
                return true;
            }
            else
                return false;
        }

        /// <inheritdoc/>
        public async Task<int> UpsertRolePermissionsAsync(RolePermissionsDTO rolePermissions)
        {
            // A null DTO or a null Role returns 0, which a caller can tell apart from a real role
            // id.
            if (rolePermissions?.Role == null)
                return 0;

            // The role, the removal of its old links and the new links are committed together, so a
            // failure while adding the new links leaves the old ones in place.
            await using var transaction = await _authDbContext.Instance.Database.BeginTransactionAsync();

            // A role id that matches no row, such as 0 for a new role, falls into the create
            // branch; the id sent by the caller is then ignored and the database-generated id is
            // returned instead.
            AuthRole? existingRole = await _authDbContext.AuthRoles
                .SingleOrDefaultAsync(r => r.Id == rolePermissions.Role.Id);

            if (existingRole == null)
            {
                existingRole = new AuthRole
                {
                    Name = rolePermissions.Role.Name,
                    UnitId = rolePermissions.Role.UnitId,
                    Description = rolePermissions.Role.Description
                };
                await _authDbContext.AuthRoles.AddAsync(existingRole);
                // Saved straight away so the new role has its generated Id before the permission
                // links below copy it into RoleId.
                await _authDbContext.Instance.SaveChangesAsync();
            }
            else
            {
                // Actualiza los campos del rol si es necesario
                existingRole.Name = rolePermissions.Role.Name;
                existingRole.UnitId = rolePermissions.Role.UnitId;
                existingRole.Description = rolePermissions.Role.Description;

                // Elimina todos los RolePermission actuales para este rol
                List<AuthRolePermission> rolePermissionsList = await _authDbContext.AuthRolePermissions
                    .Where(rp => rp.RoleId == existingRole.Id)
                    .ToListAsync();
                if (rolePermissionsList.Count > 0)
                {
                    foreach (AuthRolePermission rolePermission in rolePermissionsList)
                    {
                        _authDbContext.Instance.Remove(rolePermission);
                    }
                }
                // Removals are saved before the new links are added, so a permission already
                // linked to this role is deleted and inserted again rather than tracked as both
                // removed and added in one save.
                await _authDbContext.Instance.SaveChangesAsync();
            }

            // Asigna los nuevos permisos
            if (rolePermissions.Permissions != null)
            {
                foreach (PermissionDTO permission in rolePermissions.Permissions)
                {
                    AuthRolePermission newRolePermission = new()
                    {
                        RoleId = existingRole.Id,
                        PermissionId = permission.Id
                    };
                    await _authDbContext.AuthRolePermissions.AddAsync(newRolePermission);
                }
                // Duplicate ids in Permissions are added once per entry, so any uniqueness rule on
                // role and permission decides whether this save fails.
                await _authDbContext.Instance.SaveChangesAsync();
            }
            await transaction.CommitAsync();

            // Only users holding this role are invalidated; their cached permissions will no
            // longer match the links that were just removed and re-added. Invalidation runs after
            // the commit, so a reload in between cannot stay cached.
            IEnumerable<int> affectedUsers = await _authDbContext.AuthUserRoles
            .Where(ur => ur.RoleId == existingRole.Id)
            .Select(ur => ur.UserId)
            .ToListAsync();
            foreach (int userId in affectedUsers)
            {
                _permissionsCacheService.InvalidateUserPermissions(userId);
            }

            return existingRole.Id;
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteAsync(int id)
        {
            // Returns false both when the role does not exist and when it is still assigned, so a
            // caller cannot tell the two cases apart.
            AuthRole? role = await _authDbContext.AuthRoles.FirstOrDefaultAsync(r => r.Id == id);
            if (role == null)
                return false;

            // Verifica si el rol está asignado a usuarios
            List<AuthUserRole> assignedUsers = await _authDbContext.AuthUserRoles
                .Where(u => u.RoleId == role.Id)
                .ToListAsync();

            // A role in use is never deleted; its users have to be moved or unassigned first.
            if (assignedUsers.Count > 0)
                return false;

            // Elimina las relaciones en AuthRolePermission
            List<AuthRolePermission> rolePermissions = await _authDbContext.AuthRolePermissions
                .Where(p => p.RoleId == role.Id)
                .ToListAsync();

            // Reached only when no user holds the role, so this list is empty and the loop below
            // invalidates nothing.
            IEnumerable<int> affectedUsers = await _authDbContext.AuthUserRoles
                .Where(ur => ur.RoleId == id)
                .Select(ur => ur.UserId)
                .ToListAsync();


            // The permission links are removed together with the role, and a single save below
            // applies all the removals at once.
            if (rolePermissions.Count > 0)
            {
                foreach (AuthRolePermission rolePermission in rolePermissions)
                {
                    _authDbContext.Instance.Remove(rolePermission);
                }
            }

            // Elimina el rol
            _authDbContext.Instance.Remove(role);

            await _authDbContext.Instance.SaveChangesAsync();

            // Invalida caché de permisos para todos los usuarios que tenían este rol
            foreach (int userId in affectedUsers)
            {
                _permissionsCacheService.InvalidateUserPermissions(userId);
            }

            return true;
        }

        /// <inheritdoc/>
        public async Task<List<PermissionDTO>> GetAllPermissionsAsync()
        {
            return await _authDbContext.AuthPermissions
                .Select(p => new PermissionDTO
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description,
                    Active = false
                })
                .ToListAsync();
        }

        /// <inheritdoc/>
        public async Task<List<PermissionDTO>> GetPermissionsForRoleAsync(int roleId)
        {
            return await _authDbContext.AuthRolePermissions
                .Where(p => p.RoleId == roleId)
                .Select(rp => new PermissionDTO
                {
                    Id = rp.Permission.Id,
                    Name = rp.Permission.Name,
                    Description = rp.Permission.Description,
                    Active = true
                })
                .ToListAsync();
        }

        /// <inheritdoc/>
        public async Task<List<UserApplicationRole>> GetPageUserByUnitAsync(int unitId)
        {
            // Only active users of the unit are returned; the name is first and last name joined
            // by a single space.
            List<UserApplicationRole> users = await _authDbContext.AuthUsers
                    .Include(u => u.Person)
                    .Where(user => user.UnitId == unitId && user.IsActive == true)
                    .Select(user => new UserApplicationRole
                    {
                        UserId = user.Id,
                        UserName = user.Person.FirstName + " " + user.Person.LastName,
                        UserEmail = user.EmailAddress != null
                            ? user.EmailAddress
                            : null,
                        UnitId = user.UnitId,
                    })
                    .ToListAsync();


            // One role query runs per user, so a unit with 50 users costs 51 round trips to the
            // database.
            for (int i = 0; i < users.Count; i++)
            {
                var elem = users[i];
                // The join with AuthUnits keeps only roles whose unit exists. Permissions are left
                // unset, and users with no role get a null RolePermissions.
                users[i].RolePermissions = await _authDbContext.AuthUserRoles
                    .Join(
                        _authDbContext.AuthUnits,
                        ur => ur.Role.UnitId,
                        u => u.Id,
                        (ur, u) => new { ur, u }
                    ).Where(joined => joined.ur.UserId == elem.UserId)
                    .Select(joined => new RolePermissionsDTO
                    {
                        Role = new RoleDTO
                        {
                            Id = joined.ur.Role.Id,
                            Name = joined.ur.Role.Name,
                            UnitId = joined.ur.Role.UnitId,
                            Description = joined.ur.Role.Description
                        },
                    }).FirstOrDefaultAsync();
            }
            return users;
        }

        /// <inheritdoc/>
        public async Task<RolePermissionsDTO> GetRoleWithPermissionAsync(int roleId)
        {
            // A roleId that matches nothing yields null, even though the return type is not marked
            // nullable.
            return await _authDbContext.AuthRoles
                .Where(role => role.Id == roleId)
                .Select(role => new RolePermissionsDTO
                {
                    Role = new RoleDTO
                    {
                        Id = role.Id,
                        Name = role.Name,
                        Description = role.Description,
                        UnitId = role.UnitId,
                    },
                    Permissions = role.AuthRolePermissions.Select(rp => new PermissionDTO
                    {
                        Id = rp.Permission.Id,
                        Name = rp.Permission.Name,
                        Description = rp.Permission.Description,
                        Active = true
                    }).ToList()
                })
                .FirstOrDefaultAsync();
        }

        /// <inheritdoc/>
        public async Task<RolePermissionsSimplifiedDTO?> GetRoleWithPermissionsForUserAsync(int userId)
        {
            // With no role row for the user, the method returns null and does not query roles or
            // permissions.
            AuthUserRole? userRole = await _authDbContext.AuthUserRoles
                .Include(ur => ur.Role)
                .FirstOrDefaultAsync(ur => ur.UserId == userId);

            if (userRole == null)
                return null;

            // The name is read again from AuthRoles instead of from the included Role; a null here
            // also covers a role row that no longer exists.
            string? roleName = await _authDbContext.AuthRoles
                .Where(r => r.Id == userRole.RoleId)
                .Select(r => r.Name)
                .FirstOrDefaultAsync();

            if (roleName == null)
                return null;

            // Only permission names are returned, in the shape used by the permissions cache.
            List<string> permissions = await _authDbContext.AuthRolePermissions
                .Where(rp => rp.RoleId == userRole.RoleId)
                .Select(rp => rp.Permission.Name)
                .ToListAsync();

            return new RolePermissionsSimplifiedDTO
            {
                RoleName = roleName,
                Permissions = permissions
            };
        }
    }
}
