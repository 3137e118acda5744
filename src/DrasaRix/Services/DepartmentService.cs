/*
 * Reads and changes departments and the link rows in AuthUserDepartments that tie users to
 * departments, all through one injected database context. Listing methods load a unit's
 * departments, build an id-keyed dictionary for the DepartmentDTO constructor, and attach a
 * leader's name and id taken from link rows flagged IsLeader. Write methods stage adds, updates or
 * removals on the context's sets, and nothing is persisted until SaveChangesAsync is called on its
 * Instance. Each link row carries its own UnitId, copied from the calling user, the target user or
 * the incoming DTO. Results come back as DTOs or as ResponseDetailDTO values, and the failure
 * paths pass true as the second argument.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Services
{
    /// <summary>
    /// Holds no state besides the injected context, so every call reads from and writes to the
    /// database through it.
    /// </summary>
    public class DepartmentService : IDepartmentService
    {
        /// <summary>
        /// Its sets are used for queries and staged changes, and its Instance property is the
        /// object whose SaveChangesAsync persists them.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;

        public DepartmentService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Runs two queries and joins their results in memory. The returned sequence is a deferred
        /// Select over the loaded list, so new DTOs are built each time a caller enumerates it.
        /// </summary>
        public async Task<IEnumerable<DepartmentDTO>> GetAllDepartments(UserDTO currentUser, int unitId)
        {
            var departments = await _db.AuthDepartments.Where(d => d.UnitId == unitId).ToListAsync();
            // Only departments of this unit are keys, so the DTO constructor can resolve another
            // department by id only if it belongs to the same unit.
            var departmentLookup = departments.ToDictionary(d => d.Id, d => d);

            // User and Person are loaded eagerly so that leader names can be built without further
            // queries. The comparison with true leaves out rows whose IsLeader is false or null.
            var leaderRelations = await _db.AuthUserDepartments
                   .Where(ud => ud.IsLeader == true && ud.UnitId == unitId)
                   .Include(ud => ud.User)
                   .ThenInclude(u => u.Person)
                   .ToListAsync();

            // Rows without a department id or without a person are dropped. DistinctBy keeps the
            // first leader row per department, and without it ToDictionary would throw on a
            // repeated key. Example: rows (department 5, user 9) and (department 5, user 12)
            // produce only {5: (9, "First Last")}. There is no OrderBy, so which of several
            // leaders wins depends on the order the database returns.
            var leadersByDepartment = leaderRelations
                .Where(ud => ud.DepartmentId.HasValue && ud.User?.Person != null)
                .DistinctBy(ud => ud.DepartmentId)
                .ToDictionary(ud => ud.DepartmentId.Value, ud => (ud.UserId, ud.User.Person.FirstName + " " + ud.User.Person.LastName));

            return departments.Select(d =>
            {
                var dto = new DepartmentDTO(d, departmentLookup);
                // A department with no entry keeps whatever LeaderName and LeaderId the DTO
                // constructor gave it.
                if (leadersByDepartment.TryGetValue(d.Id, out var leaderInfo))
                {
                    dto.LeaderName = leaderInfo.Item2;
                    dto.LeaderId = leaderInfo.UserId;
                }
                return dto;

            });
        }

        /// <summary>
        /// Performs the same queries and mapping as GetAllDepartments, so for the same unitId both
        /// return identical results.
        /// </summary>
        public async Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForUsers(UserDTO currentUser, int unitId)
        {
            var departments = await _db.AuthDepartments.Where(d => d.UnitId == unitId).ToListAsync();
            var departmentLookup = departments.ToDictionary(d => d.Id, d => d);

            var leaderRelations = await _db.AuthUserDepartments
                   .Where(ud => ud.IsLeader == true && ud.UnitId == unitId)
                   .Include(ud => ud.User)
                   .ThenInclude(u => u.Person)
                   .ToListAsync();

            var leadersByDepartment = leaderRelations
                .Where(ud => ud.DepartmentId.HasValue && ud.User?.Person != null)
                .DistinctBy(ud => ud.DepartmentId)
                .ToDictionary(ud => ud.DepartmentId.Value, ud => (ud.UserId, ud.User.Person.FirstName + " " + ud.User.Person.LastName));

            return departments.Select(d =>
            {
                var dto = new DepartmentDTO(d, departmentLookup);
                if (leadersByDepartment.TryGetValue(d.Id, out var leaderInfo))
                {
                    dto.LeaderName = leaderInfo.Item2;
                    dto.LeaderId = leaderInfo.UserId;
                }
                return dto;

            });
        }

        /// <summary>
        /// Also identical to GetAllDepartments in queries and mapping. A change to the listing
        /// logic has to be repeated in all three methods to keep them returning the same data.
        /// </summary>
        public async Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForHierarchy(UserDTO currentUser, int unitId)
        {
            var departments = await _db.AuthDepartments.Where(d => d.UnitId == unitId).ToListAsync();
            var departmentLookup = departments.ToDictionary(d => d.Id, d => d);

            var leaderRelations = await _db.AuthUserDepartments
                   .Where(ud => ud.IsLeader == true && ud.UnitId == unitId)
                   .Include(ud => ud.User)
                   .ThenInclude(u => u.Person)
                   .ToListAsync();

            var leadersByDepartment = leaderRelations
                .Where(ud => ud.DepartmentId.HasValue && ud.User?.Person != null)
                .DistinctBy(ud => ud.DepartmentId)
                .ToDictionary(ud => ud.DepartmentId.Value, ud => (ud.UserId, ud.User.Person.FirstName + " " + ud.User.Person.LastName));

            return departments.Select(d =>
            {
                var dto = new DepartmentDTO(d, departmentLookup);
                if (leadersByDepartment.TryGetValue(d.Id, out var leaderInfo))
                {
                    dto.LeaderName = leaderInfo.Item2;
                    dto.LeaderId = leaderInfo.UserId;
                }
                return dto;

            });
        }

        /// <summary>
        /// A null department id returns an empty result without touching the database. Otherwise
        /// user ids are read from the link rows of this department in the caller's unit, and the
        /// users with those ids that have a Person are then loaded. A user linked twice still
        /// appears once, because the second query only filters by the id set.
        /// </summary>
        public async Task<IEnumerable<DepartmentUserDTO>> GetAllDepartmentUsers(UserDTO currentUser, int? departmentId)
        {
            if(departmentId == null)
            {
                return [];
            }
            var unitId = currentUser.UnitId;

            var userIds = await _db.AuthUserDepartments
            .Where(x => x.DepartmentId == departmentId && x.UnitId == unitId)
            .Select(x => x.UserId)
            .ToListAsync();

            return (await _db.AuthUsers
                .Where(u => userIds.Contains(u.Id)
                    && u.Person != null)
                .Include(u => u.Person)
                .ToListAsync())
                .Select(u => new DepartmentUserDTO(u))
                .ToList();
        }

        /// <summary>
        /// Returns the complement of GetAllDepartmentUsers within the caller's unit: users of that
        /// unit that have a person and whose id is not among the department's link rows. Unlike
        /// that method, the user's own UnitId is checked here.
        /// </summary>
        public async Task<IEnumerable<DepartmentUserDTO>> GetUsersNotInDepartment(UserDTO currentUser, int? departmentId)
        {
            if (departmentId == null)
            {
                return [];
            }
            var unitId = currentUser.UnitId;

            var groupUserIds = await _db.AuthUserDepartments
                .Where(x => x.DepartmentId == departmentId && x.UnitId == unitId)
                .Select(x => x.UserId)
                .ToListAsync();

            return (await _db.AuthUsers
                .Where(u => u.UnitId == unitId && u.PersonId != null
                    && u.Person != null && !groupUserIds.Contains(u.Id))
                .Include(u => u.Person)
                .ToListAsync())
                .Select(u => new DepartmentUserDTO(u))
                .ToList();
        }

        /// <summary>
        /// Uses the single-argument DTO constructor, so no lookup dictionary or leader data is
        /// supplied. The list is materialized before it is returned.
        /// </summary>
        public async Task<IEnumerable<DepartmentDTO>> GetAllDepartmentsForParentSelectbox(UserDTO currentUser)
        {
            var departments = await _db.AuthDepartments.Where(d => d.UnitId == currentUser.UnitId).ToListAsync();
            return departments.Select(department => new DepartmentDTO(department)).ToList();
        }

        /// <summary>
        /// Builds one non-leader link row per id, stamped with the caller's unit. There is no check
        /// for existing links, so an id given twice or already linked is inserted again, subject to
        /// whatever the database allows. Exceptions from saving are not caught.
        /// </summary>
        public async Task<ResponseDetailDTO> AddUsersToDepartment(int departmentId, List<int> userIds, UserDTO currentUser)
        {
            var unitId = currentUser.UnitId;
            var userDepartments = userIds.Select(userId => new AuthUserDepartment
            {
                DepartmentId = departmentId,
                UserId = userId,
                UnitId = unitId
            });

            _db.AuthUserDepartments.AddRange(userDepartments);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Utilizatorii au fost adăugați cu succes!");
        }

        public async Task<DepartmentDTO> GetDepartmentById(int id)
        {
            // FindAsync looks up by primary key, and a missing department makes the method return
            // null.
            AuthDepartment api = await _db.AuthDepartments.FindAsync(id);
            if (api != null)
            {
                DepartmentDTO response = new(api);

                // The leader lookup is not limited to a unit and has no ordering, so when several
                // rows are flagged leader, whichever one the database returns first is used. The
                // is-pattern both checks for null and binds the row.
                if(await _db.AuthUserDepartments
                    .Include(d => d.User)
                    .ThenInclude(u => u.Person)
                    .FirstOrDefaultAsync(d => d.DepartmentId == id && d.IsLeader == true && d.User.Person != null) is AuthUserDepartment leader)
                {
                    response.LeaderId = leader.UserId;
                    response.LeaderName = leader.User.Person.FirstName + " " + leader.User.Person.LastName;


                }


                return response;
            }

            return null;
        }

        public async Task<ResponseDetailDTO> AddDepartment(UserDTO currentUser, DepartmentDTO departmentDto, int unitId)
        {
            // Super admins choose the unit through the parameter, while everyone else is held to
            // their own unit, with a null unit becoming 0.
            int resolvedUnitId = currentUser.IsSuperAdmin ? unitId : currentUser.UnitId.GetValueOrDefault();
            var department = new AuthDepartment(departmentDto)
            {
                UnitId = resolvedUnitId
            };

            // The department is saved first so that its generated Id exists before the leader link
            // refers to it. If the second save throws, the department stays saved even though the
            // failure response is returned.
            try
            {
                _db.AuthDepartments.Add(department);
                await _db.Instance.SaveChangesAsync();

                if (departmentDto.LeaderId.HasValue)
                {
                    var leaderRelation = new AuthUserDepartment
                    {
                        DepartmentId = department.Id,
                        UserId = departmentDto.LeaderId.Value,
                        UnitId = resolvedUnitId,
                        IsLeader = true
                    };

                    _db.AuthUserDepartments.Add(leaderRelation);
                    await _db.Instance.SaveChangesAsync();
                }

                // The new department's id is returned as the fourth argument, so the caller can
                // use it without a further lookup.
                return new ResponseDetailDTO("Department added successfully", false, null, department.Id);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add department", true);
            }
        }

        /// <summary>
        /// Overwrites five fields, including UnitId from the DTO, so an edit can move a department
        /// to another unit. Leadership is kept on link rows rather than on the department, so it is
        /// handled separately below.
        /// </summary>
        public async Task<ResponseDetailDTO> EditDepartment(int id, DepartmentDTO departmentDto)
        {
            var department = await _db.AuthDepartments.FindAsync(id);
            if (department == null)
            {
                return new ResponseDetailDTO("Department not found", true);
            }

            department.UnitId = departmentDto.UnitId;
            department.Name = departmentDto.Name;
            department.Code = departmentDto.Code;
            department.EmailAddress = departmentDto.EmailAddress;
            department.ParentId = departmentDto.ParentId;

            // Resetăm liderii existenți
            var currentLeaders = await _db.AuthUserDepartments
                .Where(ud => ud.DepartmentId == id && ud.IsLeader == true)
                .ToListAsync();

            // Every leader flag is cleared first, so after the save only the requested user is
            // leader, or nobody is when LeaderId is null. If the same user stays leader, their
            // tracked row is set to false here and back to true below, so there is no net change.
            foreach (var leader in currentLeaders)
            {
                leader.IsLeader = false;
            }

            // Setăm noul lider (dacă există)
            if (departmentDto.LeaderId.HasValue)
            {
                // The query does not filter by unit. If the user has several link rows in this
                // department, only the first one returned is promoted. With no row at all, a new
                // leader link is added using the DTO's UnitId.
                var newLeader = await _db.AuthUserDepartments
                    .FirstOrDefaultAsync(ud => ud.DepartmentId == id && ud.UserId == departmentDto.LeaderId.Value);

                if (newLeader != null)
                {
                    newLeader.IsLeader = true;
                }
                else
                {
                    _db.AuthUserDepartments.Add(new AuthUserDepartment
                    {
                        DepartmentId = id,
                        UserId = departmentDto.LeaderId.Value,
                        UnitId = departmentDto.UnitId,
                        IsLeader = true
                    });
                }
            }

            // A single save persists the field changes, the cleared flags and any new or promoted
            // leader together.
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Department updated successfully");
        }

        /// <summary>
        /// The department's link rows from every unit are removed in the same save as the
        /// department, so no link row is left pointing at the deleted id. The Any check only skips
        /// an empty RemoveRange.
        /// </summary>
        public async Task<ResponseDetailDTO> DeleteDepartment(int id)
        {
            var department = await _db.AuthDepartments.FindAsync(id);
            if (department == null)
            {
                return new ResponseDetailDTO("Department not found", true);
            }

            var userDepartments = await _db.AuthUserDepartments
                .Where(ug => ug.DepartmentId == id)
                .ToListAsync();

            if (userDepartments.Any())
            {
                _db.AuthUserDepartments.RemoveRange(userDepartments);
            }

            _db.AuthDepartments.Remove(department);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Department deleted successfully");
        }

        /// <summary>
        /// Only links in the caller's unit are matched. A null UserId is compared as 0, so such a
        /// row matches only if 0 appears in userIds. Requested ids that have no link are ignored,
        /// and leader links are removed like any other.
        /// </summary>
        public async Task<ResponseDetailDTO> DeleteDepartmentUsers(int departmentId, List<int> userIds, UserDTO currentUser)
        {
            var unitId = currentUser.UnitId;

            // Găsește toate asocierile dintre utilizatori și departament + unit
            var userDepartments = await _db.AuthUserDepartments
                .Where(ug => ug.DepartmentId == departmentId && userIds.Contains(ug.UserId ?? 0) && ug.UnitId == unitId)
                .ToListAsync();

            // An error is reported only when none of the requested links exist.
            if (!userDepartments.Any())
            {
                return new ResponseDetailDTO("Nu au fost găsiți utilizatori în departament pentru ștergere.", true);
            }

            // Șterge toate asocierile găsite
            _db.AuthUserDepartments.RemoveRange(userDepartments);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Utilizatorii au fost șterși din grup cu succes!");
        }

        /// <summary>
        /// Each department is saved on its own, and the method returns at the first failure.
        /// Example: with three DTOs where the second fails, the first stays saved and the third is
        /// never tried. ParentId and leaders are not copied. An empty list returns success without
        /// saving anything.
        /// </summary>
        public async Task<ResponseDetailDTO> AddDepartments(List<DepartmentDTO> departmentsDto)
        {
            foreach (var departmentDto in departmentsDto)
            {
                var department = new AuthDepartment
                {
                    UnitId = departmentDto.UnitId,
                    Name = departmentDto.Name,
                    Code = departmentDto.Code,
                    EmailAddress = departmentDto.EmailAddress
                };
                try
                {

                    _db.AuthDepartments.Add(department);
                    await _db.Instance.SaveChangesAsync();
                }
                catch (Exception)
                {
                    return new ResponseDetailDTO("Failed to add department", true);

                }
            }


            return new ResponseDetailDTO("Department added successfully");

        }

        /// <summary>
        /// Not limited to a unit. For each matching user the module, department and position lists
        /// cover all of that user's links, not only this department. A user without a Person passes
        /// null addresses to the DTO.
        /// </summary>
        public async Task<IEnumerable<FullUserDTO>> GetAllUsersOfDepartment(int departmentId)
        {
            var usersDb = await _db.AuthUsers
                .Where(u => u.AuthUserDepartments.Any(ud => ud.DepartmentId == departmentId))
                .Include(p => p.Person)
                .ThenInclude(c => c.AuthPersonAddresses)
                .ThenInclude(cl => cl.Address)
                .Include(p => p.AuthUserModules)
                .ThenInclude(a => a.Module)
                .Include(p => p.AuthUserDepartments)
                .ThenInclude(a => a.Department)
                .Include(p => p.AuthUserPositions)
                .ThenInclude(a => a.Position)
                .ToListAsync();

            return usersDb.Select(user => new FullUserDTO(
                user,
                user.Person,
                user.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList(),
                user.AuthUserModules.Select(a => a.Module).ToList(),
                user.AuthUserDepartments.Select(a => a.Department).ToList(),
                user.AuthUserPositions.Select(a => a.Position).ToList()
            )).ToList();
        }

        /// <summary>
        /// A null IsRepresentative counts as not representative. With several representatives,
        /// FirstOrDefault without ordering returns an arbitrary one, and with none the method
        /// returns null.
        /// </summary>
        public async Task<FullUserDTO?> GetADepartmentRepresentativeAsync(int departmentId)
        {
            var userDb = await _db.AuthUsers
                .Where(u => u.AuthUserDepartments.Any(ud => ud.DepartmentId == departmentId && (ud.IsRepresentative ?? false)))
                .Include(u => u.Person)
                    .ThenInclude(p => p.AuthPersonAddresses)
                        .ThenInclude(pa => pa.Address)
                .Include(u => u.AuthUserModules)
                    .ThenInclude(um => um.Module)
                .Include(u => u.AuthUserDepartments)
                    .ThenInclude(ud => ud.Department)
                .Include(u => u.AuthUserPositions)
                    .ThenInclude(up => up.Position)
                .FirstOrDefaultAsync();

            if (userDb == null)
                return null;

            var person = userDb.Person;
            var addresses = person?.AuthPersonAddresses.Select(pa => pa.Address).ToList();
            var modules = userDb.AuthUserModules.Select(um => um.Module).ToList();
            var departments = userDb.AuthUserDepartments.Select(ud => ud.Department).ToList();
            var positions = userDb.AuthUserPositions.Select(up => up.Position).ToList();

            return new FullUserDTO(userDb, userDb.Person, addresses, modules, departments, positions);
        }

        /// <summary>
        /// Same loading and mapping as GetADepartmentRepresentativeAsync, but it selects on the
        /// leader flag, again treating null as false and returning an arbitrary match when there
        /// are several.
        /// </summary>
        public async Task<FullUserDTO?> GetDepartmentLeaderAsync(int departmentId)
        {
            var userDb = await _db.AuthUsers
                .Where(u => u.AuthUserDepartments.Any(ud => ud.DepartmentId == departmentId && (ud.IsLeader ?? false)))
                .Include(u => u.Person)
                    .ThenInclude(p => p.AuthPersonAddresses)
                        .ThenInclude(pa => pa.Address)
                .Include(u => u.AuthUserModules)
                    .ThenInclude(um => um.Module)
                .Include(u => u.AuthUserDepartments)
                    .ThenInclude(ud => ud.Department)
                .Include(u => u.AuthUserPositions)
                    .ThenInclude(up => up.Position)
                .FirstOrDefaultAsync();

            if (userDb == null)
                return null;

            var person = userDb.Person;
            var addresses = person?.AuthPersonAddresses.Select(pa => pa.Address).ToList();
            var modules = userDb.AuthUserModules.Select(um => um.Module).ToList();
            var departments = userDb.AuthUserDepartments.Select(ud => ud.Department).ToList();
            var positions = userDb.AuthUserPositions.Select(up => up.Position).ToList();

            return new FullUserDTO(userDb, userDb.Person, addresses, modules, departments, positions);
        }

        /// <summary>
        /// Returns the departments of the caller's unit that the given user has no link to within
        /// that unit. The lookup dictionary holds only these departments, so any of the user's own
        /// departments are absent from it.
        /// </summary>
        public async Task<IEnumerable<DepartmentDTO>> GetDepartmentsNotForUser(UserDTO currentUser, int userId)
        {
            var unitId = currentUser.UnitId;
            List<AuthDepartment> departments;
            var userDepartmentIds = await _db.AuthUserDepartments.Where(ud => ud.UserId == userId && ud.UnitId == unitId)
                .Select(ud => ud.DepartmentId).ToListAsync();
            departments = await _db.AuthDepartments.Where(d => d.UnitId == unitId && !userDepartmentIds.Contains(d.Id)).ToListAsync();
            var departmentLookup = departments.ToDictionary(d => d.Id, d => d);

            return departments.Select(d => new DepartmentDTO(d, departmentLookup));
        }

        /// <summary>
        /// Ids the user is already linked to are skipped, and that check looks at every unit.
        /// Repeats inside departmentIds are not removed: [3, 3] with no existing link inserts two
        /// rows. New rows take the user's own UnitId, and any exception becomes a failure response.
        /// </summary>
        public async Task<ResponseDetailDTO> AddDepartmentsToUser(int userId, List<int> departmentIds)
        {
            try
            {
                var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);
                if (user == null)
                {
                    return new ResponseDetailDTO("User not found", true);
                }

                var existingDepartmentIds = await _db.AuthUserDepartments
                    .Where(ud => ud.UserId == userId && departmentIds.Contains(ud.DepartmentId ?? 0)).Select(ud => ud.DepartmentId).ToListAsync();
                var userDepartments = departmentIds.Where(id => !existingDepartmentIds.Contains(id)).Select(id => new AuthUserDepartment
                {
                    UserId = userId,
                    DepartmentId = id,
                    UnitId = user.UnitId
                });

                _db.AuthUserDepartments.AddRange(userDepartments);
                await _db.Instance.SaveChangesAsync();

                return new ResponseDetailDTO("Departments added successfully");
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add departments", true);
            }
        }

        public async Task<ResponseDetailDTO> DeleteUserDepartments(List<int> departmentIds, int userId)
        {
            try
            {
                var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);
                if (user == null)
                {
                    return new ResponseDetailDTO("User not found", true);
                }
                // Only links in the user's own unit are matched, so links in other units stay.
                // Requested ids with no link are ignored, and an error is returned only if nothing
                // matched.
                var userDepartments = await _db.AuthUserDepartments.Where(ud => ud.UserId == userId && departmentIds.Contains(ud.DepartmentId ?? 0) && ud.UnitId == user.UnitId).ToListAsync();

                if (!userDepartments.Any())
                {
                    return new ResponseDetailDTO("Departments not found", true);
                }

                _db.AuthUserDepartments.RemoveRange(userDepartments);
                await _db.Instance.SaveChangesAsync();

                return new ResponseDetailDTO("Departments deleted successfully");
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to delete departments", true);
            }

        }


    }
}
