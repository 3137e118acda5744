using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Services;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Services.Cache;
using MelviLin.Services.Common;

namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {
        public async Task<FullUserDTO> GetUserById(int id, UserDTO currentUser)
        {
            // SuperAdmin can read a user of any unit; every other caller only sees
            // users of their own unit.
            var isSuperAdmin = currentUser.IsSuperAdmin;
            // A non-SuperAdmin with no unit falls back to unit 0.
            var callerUnitId = currentUser.UnitId.GetValueOrDefault();
            var user = await _db.AuthUsers
            .Where(p => p.Id == id && (isSuperAdmin || p.UnitId == callerUnitId))
            .Include(x => x.DefaultPosition)
            .Include(x => x.DefaultDepartment)
            .Include(x => x.Language)
            .Include(p => p.Person)
            .ThenInclude(c => c.AuthPersonAddresses)
            .ThenInclude(cl => cl.Address)
            .Include(p => p.AuthUserModules)
            .ThenInclude(a => a.Module)
            .Include(p => p.AuthUserDepartments) // Include AuthUserDepartments
            .ThenInclude(a => a.Department) // Include Department of each AuthUserDepartment
            .Include(p => p.AuthUserPositions) // Include AuthUserPositions
            .ThenInclude(a => a.Position) // Include Position of each AuthUserPosition
            .FirstOrDefaultAsync();
            if (user == null)
            {
                return null;
            }
            // Person may be null, in which case authAddresses stays null while the other lists are
            // always built.
            List<AuthAddress> authAddresses = user.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList();
            List<AuthModule> authModules = user.AuthUserModules.Select(a => a.Module).ToList();
            List<AuthDepartment> authDepartments = user.AuthUserDepartments.Select(a => a.Department).ToList();
            List<AuthPosition> authPositions = user.AuthUserPositions.Select(a => a.Position).ToList();
            FullUserDTO dto = new FullUserDTO(user, user.Person, authAddresses, authModules, authDepartments, authPositions, user.Language, user.DefaultDepartment, user.DefaultPosition);
            return dto;
        }
        public async Task<ResponseDetailDTO> AddUser(FullUserDTO userDto, UserDTO currentUser, int unitId, bool sendWelcomeEmail = true)
        {
            // SuperAdmin can create a user in any unit of the requested company.
            // Every other caller is pinned to their own unit, regardless of what
            // was submitted in the body (blocks cross-company injection).
            var effectiveUnitId = currentUser.IsSuperAdmin ? unitId : currentUser.UnitId.GetValueOrDefault();
            // Written back into the DTO so anything reading userDto.UnitId later sees the pinned
            // unit, not the submitted one.
            userDto.UnitId = effectiveUnitId;

            // The requested unit must exist - and, for SuperAdmin, must actually be a
            // unit (not a company), so a company id cannot be overloaded.
            if (!await _db.AuthUnits.AnyAsync(u => u.Id == effectiveUnitId))
            {
                return new ResponseDetailDTO("Unit or Company not found", true);
            }

            // Enforce the password policy up-front (webadmin / SuperAdmin).
            if (!string.IsNullOrEmpty(userDto.Password))
            {
                var policyFailures = PasswordPolicy.Validate(userDto.Password);
                // Each failure token maps to itself, so two failures give two entries, e.g. {A: A,
                // B: B}.
                if (policyFailures.Count > 0)
                {
                    return new ResponseDetailDTO(
                        "PasswordPolicyNotMet",
                        true,
                        policyFailures.ToDictionary(r => r, r => r)); // Token -> same Token (localization bookkeeping)
                }
            }

            // The username must be unique within the tenant boundary: company (= unit's
            // company) + unit.
            if (await _db.AuthUsers
                .AnyAsync(x => x.UnitId == effectiveUnitId && x.UserName == userDto.UserName))
            {
                // Resolve the company's CIF from the effective unit for the message.
                var unit = await _db.AuthUnits
                    .Include(u => u.Company)
                    .FirstOrDefaultAsync(u => u.Id == effectiveUnitId);
                // The message still builds when the unit or its company cannot be loaded, showing
                // CIF=''.
                var cif = unit?.Company?.Cif ?? "";
                return new ResponseDetailDTO(
                    $"A user with this username already exists for this company (CIF='{cif}')",
                    true,
                    title: "Users.SameUsername");
            }

            // The referenced entities (departments, positions, modules) must belong to
            // the target unit: they come from FullUserDTO with no unit check and
            // Department/Position resolve by bare Id.
            if (!await ReferencesBelongToUnitAsync(effectiveUnitId, userDto))
            {
                return new ResponseDetailDTO(
                    "One or more departments, positions or modules do not belong to this unit",
                    true,
                    title: "Users.CrossUnitReference");
            }
            // Passed to CreateUser as received from the DTO.
            var password = userDto.Password;
            var user = new AuthUser
            {
                UnitId = effectiveUnitId,
                UserName = userDto.UserName,
                Password = password,
                EmailAddress = userDto.EmailAddress,
                IsActive = userDto.isActive,
                // IsAdmin cannot be self-escalated: only a SuperAdmin or an Admin may grant it.
                IsAdmin = userDto.IsAdmin && (currentUser.IsAdmin || currentUser.IsSuperAdmin),
                Person = new AuthPerson
                {
                    FirstName = userDto.Person.FirstName,
                    LastName = userDto.Person.LastName,
                    EmailAddress = userDto.Person.EmailAddress,
                    PhoneNumber = userDto.Person.PhoneNumber,
                    PersonalIdentificationNumber = userDto.Person.PersonalIdentificationNumber,
                    UnitId = effectiveUnitId
                },
                LanguageId = userDto.LanguageId,
                DefaultDepartmentId = userDto.DefaultDepartmentId,
                DefaultPositionId = userDto.DefaultPositionId
            };
            user = await _hashingPassword.CreateUser(user);
            // Addresses are inserted only after the user exists, so user.Person.Id is read from
            // the instance CreateUser returns.
            foreach (var dtoAddress in userDto.Person.Addresses)
            {
                var address = new AuthAddress
                {
                    UnitId = effectiveUnitId,
                    Country = dtoAddress.Country,
                    County = dtoAddress.County,
                    Settlement = dtoAddress.Settlement,
                    Village = dtoAddress.Village,
                    Street = dtoAddress.Street,
                    Number = dtoAddress.Number,
                    Block = dtoAddress.Block,
                    Sector = dtoAddress.Sector,
                    Floor = dtoAddress.Floor,
                    Apartment = dtoAddress.Apartment,
                    PostalCode = dtoAddress.PostalCode,
                    Latitude = dtoAddress.Latitude,
                    Longitude = dtoAddress.Longitude,
                    Type = dtoAddress.Type
                };
                _db.AuthAddresses.Add(address);
                // Saved one address at a time so address.Id is populated before the join row below
                // refers to it; the join rows themselves wait for the final SaveChangesAsync.
                await _db.Instance.SaveChangesAsync();
                var authPersonAddress = new AuthPersonAddress
                {
                    PersonId = user.Person.Id,
                    AddressId = address.Id,
                    UnitId = effectiveUnitId
                };
                _db.AuthPersonAddresses.Add(authPersonAddress);
            }
            // Module ids are linked as submitted, without an existence lookup; a duplicate id in
            // the list adds a duplicate link.
            foreach (var moduleId in userDto.Modules)
            {
                var userModule = new AuthUserModule
                {
                    UserId = user.Id,
                    ModuleId = moduleId.Id,
                    UnitId = effectiveUnitId
                };
                _db.AuthUserModules.Add(userModule);
            }
            // Only departments that exist are linked; unknown ids in the DTO are dropped without
            // error, as are positions below.
            var itemIds = userDto.Departments.Select(d => d.Id).ToList();
            var emps = _db.AuthDepartments
            .Where(d => itemIds.Contains(d.Id))
            .ToList();
            foreach (var emp in emps)
            {
                var userModule = new AuthUserDepartment
                {
                    UserId = user.Id,
                    DepartmentId = emp.Id,
                    UnitId = effectiveUnitId
                };
                _db.AuthUserDepartments.Add(userModule);
            }
            var cemppIds = userDto.Positions.Select(d => d.Id).ToList();
            var cemps = _db.AuthPositions
            .Where(p => cemppIds.Contains(p.Id))
            .ToList();
            foreach (var cemp in cemps)
            {
                var userModule = new AuthUserPosition
                {
                    UserId = user.Id,
                    PositionId = cemp.Id,
                    UnitId = effectiveUnitId
                };
                _db.AuthUserPositions.Add(userModule);
            }
            // Module, department, position and person-address links are committed together here; a
            // failure leaves the user and any saved addresses already in place.
            await _db.Instance.SaveChangesAsync();
            // Welcome email. Set sendWelcomeEmail=false from imports/seeding/automated
            // paths to avoid emailing users who don't need it.
            if (sendWelcomeEmail && !string.IsNullOrEmpty(user.EmailAddress))
            {
                // Runs only after everything is saved, so the email is only sent for a fully
                // created user.
                await SendEmailForNewAccount(user);
            }
            return new ResponseDetailDTO("User added successfully");
        }
    }
}
