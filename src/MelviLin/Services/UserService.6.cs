/*
 * Creates a user in a unit and returns either a success message or a typed failure, stopping at
 * the first check that fails. The target unit is fixed from the caller before anything else. The
 * checks then run in order: the unit exists, the password meets policy, referenced departments,
 * positions and modules belong to the unit, and the email and username are unique within that
 * unit. The user is then built with its person record and passed to _hashingPassword.CreateUser,
 * whose returned object supplies the ids for the address, module, department and position link
 * rows. A final save follows, and optionally a welcome email.
 */
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Services;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;
using MongoDB.Driver;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using Microsoft.AspNetCore.StaticFiles;

using Hangfire;
using Microsoft.AspNetCore.SignalR;
using MelviLin.Services.Common;
using MelviLin.Errors;
using MelviLin.Results;
namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {
        public async Task<Result<ResponseDetailDTO>> AddUserResult(FullUserDTO userDto, UserDTO currentUser, int unitId, bool allowNullEmail = false, bool sendWelcomeEmail = true)
        {
            // Only a super admin may pick the unit; anyone else is pinned to their own unit, and a
            // caller with no unit gets 0, which must then pass the existence check below.
            if (!currentUser.IsSuperAdmin)
                unitId = currentUser.UnitId ?? 0;

            // Writes the resolved unit back so the DTO carries it rather than the caller-supplied
            // value.
            userDto.UnitId = unitId;

            // Validate the supplied unit/company exists before anything else depends on it.
            var unitExists = await _db.AuthUnits.AnyAsync(u => u.Id == unitId);
            if (!unitExists)
            {
                return Result.Failure<ResponseDetailDTO>(Error.NotFound("Users.UnitNotFound", "Unit or Company not found"));
            }

            // Password policy: only validate when a password is supplied.
            if (!string.IsNullOrEmpty(userDto.Password))
            {
                var policyViolations = PasswordPolicy.Validate(userDto.Password);
                // An empty or missing password skips the policy entirely; otherwise any violation
                // in the returned list fails the call.
                if (policyViolations.Count > 0)
                {
                    return Result.Failure<ResponseDetailDTO>(AuthenticationErrors.PasswordPolicyNotMet(policyViolations));
                }
            }

            // Reference-ID ownership: every supplied department, position and module
            // must belong to the unit.
            var refsValid = await ReferencesBelongToUnitAsync(unitId, userDto);
            if (!refsValid)
            {
                return Result.Failure<ResponseDetailDTO>(Error.Problem(
                    "Users.CrossUnitReference",
                    "One or more departments, positions or modules do not belong to this unit"));
            }

            // A missing email is reported with the same EmailNotUnique error as a duplicate email.
            if (!allowNullEmail)
            {
                // check if email is null
                if (string.IsNullOrEmpty(userDto.EmailAddress))
                {
                    return Result.Failure<ResponseDetailDTO>(UserErrors.EmailNotUnique);
                }
            }

            var sameEmail = false;
            // Uniqueness is scoped to the unit, so the same email may exist in another unit; with
            // no email there is no check, so several email-less users can coexist.
            if (!string.IsNullOrEmpty(userDto.EmailAddress))
            {
                // check and return is a user with same email exist
                sameEmail = await _db.AuthUsers.AnyAsync(x => x.UnitId == unitId && x.EmailAddress == userDto.EmailAddress);
            }
            if (sameEmail)
            {
                return Result.Failure<ResponseDetailDTO>(UserErrors.EmailNotUnique);
            }
            // check and return is a user with same username
            if (await _db.AuthUsers.AnyAsync(x => x.UnitId == unitId && x.UserName == userDto.UserName))
            {
                // Include alternative is better than getting the value from the context
                var companyCif = (await _db.AuthUnits.Include(u => u.Company).FirstOrDefaultAsync(u => u.Id == unitId))?.Company?.Cif ?? "";
                // The error carries the unit's company CIF, with a fallback when the unit or its
                // company cannot be loaded.
                return Result.Failure<ResponseDetailDTO>(UserErrors.SameUsername(companyCif));
            }

            AuthUser cu = new AuthUser
            {
                UnitId = unitId,
                UserName = userDto.UserName,
                Password = userDto.Password,
                EmailAddress = userDto.EmailAddress,
                IsActive = userDto.isActive,
                IsAdmin = userDto.IsAdmin && (currentUser.IsAdmin || currentUser.IsSuperAdmin),
                ExternalId = userDto.ExternalId,
                NotRequiredtoUse2Fa = currentUser.IsSuperAdmin ? userDto.NotRequiredtoUse2Fa : null,
                Person = new()
                {
                    FirstName = userDto.Person.FirstName,
                    LastName = userDto.Person.LastName,
                    EmailAddress = userDto.Person.EmailAddress,
                    PhoneNumber = userDto.Person.PhoneNumber,
                    PersonalIdentificationNumber = userDto.Person.PersonalIdentificationNumber,
                    UnitId = unitId
                },
                LanguageId = userDto.LanguageId,
                DefaultDepartmentId = userDto.DefaultDepartmentId,
                DefaultPositionId = userDto.DefaultPositionId
            };
            // cu is replaced by the returned object, and later rows read cu.Id and cu.Person.Id
            // from it.
            cu = await _hashingPassword.CreateUser(cu);

            // Add addresses if provided
            foreach (var address in userDto.Person.Addresses)
            {
                var addr = new AuthAddress
                {
                    UnitId = unitId,
                    Country = address.Country,
                    County = address.County,
                    Settlement = address.Settlement,
                    Village = address.Village,
                    Street = address.Street,
                    Number = address.Number,
                    Block = address.Block,
                    Sector = address.Sector,
                    Floor = address.Floor,
                    Apartment = address.Apartment,
                    PostalCode = address.PostalCode,
                    Latitude = address.Latitude,
                    Longitude = address.Longitude,
                    Type = address.Type
                };
                _db.AuthAddresses.Add(addr);

                // Saving inside the loop makes the database assign addr.Id before the link row
                // needs it; two addresses mean two saves here plus the final one.
                await _db.Instance.SaveChangesAsync();

                var personAddress = new AuthPersonAddress
                {
                    PersonId = cu.Person.Id,
                    AddressId = addr.Id,
                    UnitId = unitId
                };
                _db.AuthPersonAddresses.Add(personAddress);
            }

            // Add modules
            foreach (var module in userDto.Modules)
            {
                // Module ids are used as given, while departments and positions below are filtered
                // against existing rows, so unknown department or position ids are quietly
                // dropped.
                _db.AuthUserModules.Add(new AuthUserModule { UserId = cu.Id, ModuleId = module.Id, UnitId = unitId });
            }

            // Add departments
            foreach (var dept in _db.AuthDepartments.Where(d => userDto.Departments.Select(dd => dd.Id).Contains(d.Id)).ToList())
            {
                _db.AuthUserDepartments.Add(new AuthUserDepartment { UserId = cu.Id, DepartmentId = dept.Id, UnitId = unitId });
            }

            // Add positions
            foreach (var pos in _db.AuthPositions.Where(p => userDto.Positions.Select(pd => pd.Id).Contains(p.Id)).ToList())
            {
                _db.AuthUserPositions.Add(new AuthUserPosition { UserId = cu.Id, PositionId = pos.Id, UnitId = unitId });
            }

            // Persists the address links and every module, department and position row in one
            // save.
            await _db.Instance.SaveChangesAsync();

            // Sends only when requested and the stored user has an email, which may be absent when
            // allowNullEmail was true.
            if (sendWelcomeEmail && !string.IsNullOrEmpty(cu.EmailAddress))
                await SendEmailForNewAccount(cu);

            // The DTO is returned directly, relying on an implicit conversion to a successful
            // Result.
            return new ResponseDetailDTO("User added successfully");
        }
    }
}
