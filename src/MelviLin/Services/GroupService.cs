/*
 * Manages a unit's groups and the AuthUserGroups rows that link users to groups, each row carrying
 * its own UnitId. Membership reads first collect the user ids from the link rows for a group and
 * unit, then load the matching users with their Person. Writes only stage changes on the DbSets,
 * and nothing reaches the database until SaveChangesAsync is called on _db.Instance. Lookups by id
 * through FindAsync are not restricted to a unit, while the membership methods filter by the
 * current user's unit.
 */
using DrasaRixDB.Models;
using MelviLin.Interfaces;
using MelviLin.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace MelviLin.Services
{
    public class GroupService : IGroupService
    {
        private readonly IAuthApplicationDbContext _db;
        public GroupService(IAuthApplicationDbContext db) { _db = db; }

        // Obtine grupurile unitatii din baza de date
        public async Task<IEnumerable<GroupDTO>> GetAllGroups(UserDTO currentUser, int unitId)
        {
            // The groups are loaded into a list first, but the returned Select is deferred, so
            // each enumeration by the caller builds new GroupDTO objects.
            var groups = await _db.AuthGroups.Where(g => g.UnitId == unitId).ToListAsync();

            return groups.Select(g =>
            {
                return new GroupDTO(g);
            });
        }

        public async Task<IEnumerable<GroupUserDTO>> GetAllGroupUsers(UserDTO currentUser, int? groupId)
        {
            // A null groupId returns an empty list without querying.
            if (groupId == null) return new List<GroupUserDTO>();
            var unitId = currentUser.UnitId;

            // Two queries are used: the ids come from the link rows, and Contains turns into an IN
            // filter on the users query.
            var userIds = await _db.AuthUserGroups
                .Where(x => x.GroupId == groupId && x.UnitId == unitId)
                .Select(x => x.UserId)
                .ToListAsync();

            // Users without a Person are dropped, so a link row can exist without its user being
            // returned. Only the link row's unit is checked here, not the user's own UnitId.
            var users = await _db.AuthUsers
                .Include(u => u.Person)
                .Where(u => userIds.Contains(u.Id) && u.Person != null)
                .ToListAsync();

            return users.Select(u => new GroupUserDTO(u)).ToList();
        }

        public async Task<IEnumerable<GroupUserDTO>> GetUsersNotInGroup(UserDTO currentUser, int? groupId)
        {
            if (groupId == null) return new List<GroupUserDTO>();
            var unitId = currentUser.UnitId;

            var groupUserIds = await _db.AuthUserGroups
                .Where(x => x.GroupId == groupId && x.UnitId == unitId)
                .Select(x => x.UserId)
                .ToListAsync();

            // This is the complement within the unit. For example, if the unit has users 1, 2 and
            // 3 with a Person and the group holds 2, the result is users 1 and 3.
            var users = await _db.AuthUsers
                .Include(u => u.Person)
                .Where(u => u.UnitId == unitId && u.PersonId != null && u.Person != null && !groupUserIds.Contains(u.Id))
                .ToListAsync();

            return users.Select(u => new GroupUserDTO(u)).ToList();
        }

        public async Task<GroupDTO> GetGroupById(int id)
        {
            // FindAsync looks up the primary key and returns null when nothing matches, which is
            // passed straight to the caller.
            var group = await _db.AuthGroups.FindAsync(id);
            if (group == null) return null;
            return new GroupDTO(group);
        }

        // Funcție care adaugă unul sau mai mulți utilizatori într-un grup prin inserarea în tabela AuthUserGroup
        public async Task<ResponseDetailDTO> AddUsersToGroup(int groupId, List<int> userIds, UserDTO currentUser)
        {
            var unitId = currentUser.UnitId;
            // Each id becomes one link row, repeated ids included. The projection runs when
            // AddRange enumerates it, and an empty list saves nothing but still reports success.
            var userGroups = userIds.Select(userId => new AuthUserGroup
            {
                GroupId = groupId,
                UserId = userId,
                UnitId = unitId
            });

            _db.AuthUserGroups.AddRange(userGroups);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Utilizatorii au fost adăugați cu succes!");
        }

        // Funcție care adaugă un grup nou în baza de date
        public async Task<ResponseDetailDTO> AddGroup(UserDTO currentUser, GroupDTO groupDto, int unitId)
        {
            // A super admin places the group in the unitId argument. Anyone else gets their own
            // unit, or 0 when it is null. For example, an admin of unit 5 passing 9 gets 9, and a
            // non-admin of unit 5 passing 9 gets 5.
            var group = new AuthGroup(groupDto)
            {
                UnitId = currentUser.IsSuperAdmin ? unitId : currentUser.UnitId.GetValueOrDefault()
            };

            // Any failure in Add or the save is turned into an error response instead of being
            // thrown. group.Id is read only after the save, so it holds the key as set by that
            // save.
            try
            {
                _db.AuthGroups.Add(group);
                await _db.Instance.SaveChangesAsync();
                return new ResponseDetailDTO("Group added successfully", false, null, group.Id);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add group", true);
            }


        }

        public async Task<ResponseDetailDTO> EditGroup(int id, GroupDTO groupDto)
        {
            var group = await _db.AuthGroups.FindAsync(id);
            if (group == null)
            {
                return new ResponseDetailDTO("Group not found", true);
            }

            // Unlike AddGroup, the unit is taken from the DTO, and a null value becomes 0.
            group.UnitId = groupDto.UnitId.GetValueOrDefault();
            group.Name = groupDto.Name;

            // The group came from FindAsync and is tracked, so setting its properties is enough
            // for the save to write them.
            await _db.Instance.SaveChangesAsync(); 
            return new ResponseDetailDTO("Group updated successfully");

        }
        public async Task<ResponseDetailDTO> DeleteGroup(int id)
        {
            var group = await _db.AuthGroups.FindAsync(id);
            if (group == null)
            {
                return new ResponseDetailDTO("Group not found", true);
            }

            // Link rows for this group in every unit are removed in the same save as the group
            // itself.
            var userGroups = await _db.AuthUserGroups.Where(ug => ug.GroupId == id).ToListAsync();
            if (userGroups.Any())
            {
                _db.AuthUserGroups.RemoveRange(userGroups);
            }

            _db.AuthGroups.Remove(group);

            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Group deleted successfully");
        }

        public async Task<ResponseDetailDTO> DeleteGroupUsers(int groupId, List<int> userIds, UserDTO currentUser)
        {
            var unitId = currentUser.UnitId;
            // A null UserId is compared as 0, so such rows match only if userIds contains 0.
            var userGroups = await _db.AuthUserGroups
                .Where(ug => ug.GroupId == groupId && userIds.Contains(ug.UserId ?? 0) && ug.UnitId == unitId)
                .ToListAsync();

            // When nothing matches, an error response is returned and nothing is saved.
            if (!userGroups.Any())
            {
                return new ResponseDetailDTO("Nu au fost găsiți utilizatori în grup pentru ștergere.", true);
            }

            _db.AuthUserGroups.RemoveRange(userGroups);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Utilizatorii au fost șterși din grup cu succes!");
        }
    }
}
