/*
 * Loads the users of one unit in a single eager-loaded query and turns each into a FullUserDTO.
 * Each DTO carries the user's person, addresses, modules, departments, positions, language and
 * default department and position. GetAllUsers returns every user of the unit, active or not, then
 * attaches any lockout that is still in force. GetAllUsersByQueryAsync returns only active users,
 * filtered by a search text and ordered by last name, and fills in no lockout data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Google.Authenticator;
using DrasaRixDB.Models;
using DrasaRixDB.Models.User;
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Interfaces.User;

namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {
        public async Task<IEnumerable<FullUserDTO>> GetAllUsers(UserDTO? currentUser, int unitId )
        {
            // The Include/ThenInclude chain loads every navigation the DTO constructor reads, so
            // the mapping below runs in memory without extra queries; the second method repeats
            // this chain, so changes to the DTO's inputs need both updated.
            var users = await _db.AuthUsers
                .Include(x => x.DefaultPosition)
                .Include(x => x.DefaultDepartment)
                .Include(x => x.Language)
                .Include(p => p.Person)
                .ThenInclude(c => c.AuthPersonAddresses)
                .ThenInclude(cl => cl.Address)
                .Include(p => p.AuthUserModules)
                .ThenInclude(a => a.Module)
                .Include(p => p.AuthUserDepartments)
                .ThenInclude(a => a.Department)
                .Include(p => p.AuthUserPositions)
                .ThenInclude(a => a.Position)
                .Where(c => c.UnitId == unitId).ToListAsync();

            // Join rows are reduced to the entities they point to; when Person is null, the
            // address list passed in is null rather than empty.
            var usersDto = users.Select(user => new FullUserDTO(
                user,
                user.Person,
                user.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList(),
                user.AuthUserModules.Select(a => a.Module).ToList(),
                user.AuthUserDepartments.Select(a => a.Department).ToList(),
                user.AuthUserPositions.Select(a => a.Position).ToList(),
                user.Language,
                user.DefaultDepartment,
                user.DefaultPosition
            )).ToList();

            // Limits the lockout lookup to the users of this unit.
            var userIds = users.Select(x => x.Id).ToList();

            // Get the active lockouts per user
            var lastAttempts = await _db.AuthLoginAttempts
                .Where(a => userIds.Contains(a.UserId) && a.LockedUntil > DateTime.UtcNow)
                .ToDictionaryAsync(a => a.UserId, a => a.LockedUntil);

            // Map locked info to DTO
            foreach (var user in usersDto)
            {
                // Only users with a LockedUntil later than the current UTC time appear in the
                // dictionary; the others keep whatever the DTO constructor set.
                if (lastAttempts.TryGetValue(user.Id, out var lockedUntil))
                {
                    user.LockedUntil = lockedUntil;
                }
            }

            return usersDto;
        }
         
        public async Task<IEnumerable<FullUserDTO>> GetAllUsersByQueryAsync(string query, int unitId,UserDTO currentUser)
        {
            // IsActive null counts as inactive. An empty or null query keeps all active users.
            // Otherwise the match is a case-insensitive substring on last name, first name or
            // default position title, so "son" matches a last name "Johnson".
            var users = await  _db.AuthUsers
                .Include(x => x.DefaultPosition)
                .Include(x => x.DefaultDepartment)
                .Include(x => x.Language)
                .Include(p => p.Person)
                .ThenInclude(c => c.AuthPersonAddresses)
                .ThenInclude(cl => cl.Address)
                .Include(p => p.AuthUserModules)
                .ThenInclude(a => a.Module)
                .Include(p => p.AuthUserDepartments)
                .ThenInclude(a => a.Department)
                .Include(p => p.AuthUserPositions)
                .ThenInclude(a => a.Position)
                .Where(u => u.UnitId == unitId && (u.IsActive ?? false))
                .Where(u => string.IsNullOrEmpty(query) ||  
                            (u.Person!=null && u.Person.LastName!=null && query!=null && u.Person.LastName.ToLower().Contains(query.ToLower())) ||
                            (u.Person!=null && u.Person.FirstName!=null && query!=null && u.Person.FirstName.ToLower().Contains(query.ToLower()))||
                            (u.DefaultPosition!=null &&  query!=null && u.DefaultPosition.Position.ToLower().Contains(query.ToLower())))      
                .OrderBy(u => u.Person.LastName)
                .ToListAsync();

            // Same projection as GetAllUsers, but LockedUntil is not populated here.
            return users.Select(user => new FullUserDTO(
                user,
                user.Person,
                user.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList(),
                user.AuthUserModules.Select(a => a.Module).ToList(),
                user.AuthUserDepartments.Select(a => a.Department).ToList(),
                user.AuthUserPositions.Select(a => a.Position).ToList(),
                user.Language,
                user.DefaultDepartment,
                user.DefaultPosition
            )).ToList();
        }
    }
}
