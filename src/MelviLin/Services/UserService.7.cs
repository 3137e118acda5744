/*
 * Edits, unlocks, disables and enables user accounts for an acting user, and each method first
 * finds the target through the same rule: a SuperAdmin reaches any user, anyone else only users of
 * their own unit who are not SuperAdmins. EditUser runs all its checks (username, privilege flags,
 * unit references, password policy) before it opens a transaction, so a rejected edit writes
 * nothing. It then applies the scalar fields, the person and addresses, and the link rows inside
 * that one transaction. Security events go through _securityEvents after a write succeeds, and
 * also when a privilege change is rejected.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Services;
using MelviLin.Interfaces;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Services.Common;
namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Updates a user's account, person and address rows, replaces its module/department/position
        /// associations, and records privilege-change audit events.
        /// </summary>
        public async Task<ResponseDetailDTO> EditUser(int id, FullUserDTO userDto, UserDTO currentUser)
        {
            // The Include chain loads exactly what the method later navigates: the person's
            // address links with their addresses, and the three link collections that are passed
            // to RemoveRange. The scope filter returns null both for an unknown id and for a user
            // outside the caller's reach, so both cases get the same "User not found" reply.
            var user = await _db.AuthUsers
                .Include(u => u.DefaultDepartment)
                .Include(u => u.DefaultPosition)
                .Include(u => u.Language)
                .Include(u => u.Person)!.ThenInclude(p => p!.AuthPersonAddresses!).ThenInclude(pa => pa.Address)
                .Include(u => u.AuthUserModules)
                .Include(u => u.AuthUserDepartments)
                .Include(u => u.AuthUserPositions)
                .FirstOrDefaultAsync(u => u.Id == id && (currentUser.IsSuperAdmin || (u.UnitId == currentUser.UnitId && u.IsSuperAdmin != true))); // SuperAdmin can edit all users

            if (user == null)
            {
                return new ResponseDetailDTO("User not found", true);
            }

            // Reject assigning the username of a different user of the same unit.
            var usernameTakenInUnit = await _db.AuthUsers
                .AnyAsync(x => x.UnitId == user.UnitId && x.Id != user.Id && x.UserName == userDto.UserName);
            // Keeping the user's own name passes, because the user's own row is excluded. Only
            // another user of the same unit with that exact name blocks the edit.
            if (usernameTakenInUnit)
            {
                // The company CIF is looked up only to build the message, and it falls back to ""
                // when the unit or its company is missing.
                var companyCif = (await _db.AuthUnits
                    .Include(u => u.Company)
                    .FirstOrDefaultAsync(u => u.Id == user.UnitId))?.Company?.Cif ?? "";
                return new ResponseDetailDTO($"A user with this username already exists for this company (CIF='{companyCif}')",
                    isError: true, title: "Users.SameUsername");
            }

            // Admins may change the admin flag of non-admins; only SuperAdmins may change an admin's flag or the 2FA exemption
            var adminFlagChanged = (user.IsAdmin ?? false) != userDto.IsAdmin;
            // Null counts as false on both sides, so a stored null and an incoming false are not
            // treated as a change.
            var twoFaFlagChanged = (user.NotRequiredtoUse2Fa ?? false) != (userDto.NotRequiredtoUse2Fa ?? false);

            bool isCurrentUserAdmin = currentUser.IsAdmin || currentUser.IsSuperAdmin;
            // Worked cases: an admin who is not a SuperAdmin turns a non-admin into an admin, and
            // this is allowed. The same admin clears IsAdmin on an admin target; adminFlagChanged
            // is true and the target is an admin, so the change is rejected. A user who is neither
            // admin nor SuperAdmin is rejected for any admin-flag change. Any 2FA change is
            // rejected unless the caller is a SuperAdmin.
            if ((adminFlagChanged && ((!isCurrentUserAdmin) || (user.IsAdmin == true && !currentUser.IsSuperAdmin)))
                || (twoFaFlagChanged && !currentUser.IsSuperAdmin))
            {
                // The rejection is recorded before returning, and nothing on the user has been
                // modified at this point.
                await _securityEvents.RecordAsync(
                    "PrivilegeChangeRejected",
                    success: false,
                    userId: user.Id,
                    unitId: user.UnitId,
                    details: new { ChangedBy = currentUser.Id, AdminFlagChanged = adminFlagChanged, TwoFaFlagChanged = twoFaFlagChanged });
                return new ResponseDetailDTO("You are not allowed to change these permissions",
                    isError: true, title: "Users.PrivilegeChangeNotAllowed");
            }

            // Reject references to departments, positions or modules of another unit.
            if (!await ReferencesBelongToUnitAsync(user.UnitId, userDto))
            {
                return new ResponseDetailDTO("One or more departments, positions or modules do not belong to this unit",
                    isError: true, title: "Users.CrossUnitReference");
            }

            // This flag is set only inside the transaction, once the new password has been
            // assigned. The PasswordChanged event is written only after the commit.
            var adminPasswordChanged = false;
            if (currentUser.IsAdmin || currentUser.IsSuperAdmin)
            {
                // A new password set by an admin must meet the password policy.
                if (!string.IsNullOrWhiteSpace(userDto.Password) && userDto.Password != user.Password)
                {
                    // The policy is checked here, before the transaction, so a weak password
                    // returns early with no writes. The same condition is tested again inside the
                    // transaction when the password is applied.
                    var policyErrors = PasswordPolicy.Validate(userDto.Password);
                    if (policyErrors.Count > 0)
                    {
                        // Each policy message becomes both key and value of errCodes; ToDictionary
                        // needs the messages to be distinct.
                        return new ResponseDetailDTO("PasswordPolicyNotMet", true,
                            errCodes: policyErrors.ToDictionary(v => v, v => v));
                    }
                }
            }

            // The saves below for a new person or new addresses commit nothing on their own: the
            // edit is committed whole after the last save, or not at all.
            await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
            try
            {
                // These five fields are always overwritten from the DTO, unchanged or not. A null
                // NotRequiredtoUse2Fa in the DTO is stored as null.
                user.UserName = userDto.UserName;
                user.EmailAddress = userDto.EmailAddress;
                user.IsActive = userDto.isActive;
                user.IsAdmin = userDto.IsAdmin;
                user.NotRequiredtoUse2Fa = userDto.NotRequiredtoUse2Fa;

                if (currentUser.IsAdmin || currentUser.IsSuperAdmin)
                {
                    if (!string.IsNullOrWhiteSpace(userDto.Password) && userDto.Password != user.Password)
                    {
                        user.Password = userDto.Password;
                        // The user entity, with the plain DTO password already assigned, is handed
                        // to HashingPassword.AddPassword before the final save.
                        HashingPassword.AddPassword(user);
                        adminPasswordChanged = true;
                    }
                }

                // Language, default department and default position change only when the DTO
                // supplies a value. A null keeps the current one, so this method cannot clear
                // them.
                if (userDto.LanguageId.HasValue)
                {
                    user.LanguageId = userDto.LanguageId;
                }
                if (userDto.DefaultDepartmentId.HasValue)
                {
                    user.DefaultDepartmentId = userDto.DefaultDepartmentId;
                }
                if (userDto.DefaultPositionId.HasValue)
                {
                    user.DefaultPositionId = userDto.DefaultPositionId;
                }

                // When the DTO carries no person, the person row and all address rows are left
                // untouched.
                if (userDto.Person != null)
                {
                    // 1. Update/Create Person
                    var person = user.Person ?? new AuthPerson();
                    person.FirstName = userDto.Person.FirstName;
                    person.LastName = userDto.Person.LastName;
                    person.EmailAddress = userDto.Person.EmailAddress;
                    person.PhoneNumber = userDto.Person.PhoneNumber;
                    person.PersonalIdentificationNumber = userDto.Person.PersonalIdentificationNumber;

                    // A new person is saved here, inside the transaction, so that its generated Id
                    // exists before it is set as PersonId. It is kept only if the final save and
                    // commit succeed.
                    if (user.Person == null)
                    {
                        _db.AuthPersons.Add(person);
                        await _db.Instance.SaveChangesAsync();
                        user.PersonId = person.Id;
                    }

                    // 2. Collect the existing addresses
                    var existingAddresses = person.AuthPersonAddresses!.Select(pa => pa.Address).ToList();

                    // 3. ADD-UPDATE: Update or create addresses
                    foreach (var addressDto in userDto.Person.Addresses)
                    {
                        // Addresses are matched by Id against the person's current addresses. A
                        // DTO address with Id 0, or with an id that does not belong to this
                        // person, is created as a new address. Example: current ids {5, 7} and DTO
                        // ids {5, 0} give 5 updated, a new address created, and 7 deleted.
                        var existingAddress = existingAddresses.FirstOrDefault(a => a.Id == addressDto.Id);

                        if (existingAddress != null)
                        {
                            // UPDATE existing address - update all properties manually
                            existingAddress.Country = addressDto.Country;
                            existingAddress.County = addressDto.County;
                            existingAddress.Settlement = addressDto.Settlement;
                            existingAddress.Village = addressDto.Village;
                            existingAddress.Street = addressDto.Street;
                            existingAddress.Number = addressDto.Number;
                            existingAddress.Block = addressDto.Block;
                            existingAddress.Sector = addressDto.Sector;
                            existingAddress.Floor = addressDto.Floor;
                            existingAddress.Apartment = addressDto.Apartment;
                            existingAddress.PostalCode = addressDto.PostalCode;
                            existingAddress.Latitude = addressDto.Latitude;
                            existingAddress.Longitude = addressDto.Longitude;
                            existingAddress.Type = addressDto.Type;

                            // Setting the state to Modified makes the final save write every
                            // column of the address, not just the ones that differ.
                            _db.Instance.Entry(existingAddress).State = EntityState.Modified;
                        }
                        else
                        {
                            // CREATE new address
                            var newAddress = new AuthAddress(addressDto)
                            {
                                UnitId = user.UnitId
                            };
                            // The new address is saved at once so that newAddress.Id is generated
                            // before the link row refers to it. The link itself is written by the
                            // final save.
                            _db.AuthAddresses.Add(newAddress);
                            await _db.Instance.SaveChangesAsync();

                            // Create person-address link
                            var personAddress = new AuthPersonAddress
                            {
                                AddressId = newAddress.Id,
                                PersonId = person.Id,
                                UnitId = user.UnitId
                            };
                            _db.AuthPersonAddresses.Add(personAddress);
                        }
                    }

                    // 4. REMOVE: Delete addresses that are not in the DTO anymore
                    if (existingAddresses != null)
                    {
                        // The delete list is drawn from the addresses captured before the loop, so
                        // addresses created in the loop are never deleted. An empty DTO address
                        // list deletes all of the person's addresses.
                        var addressesToDelete = existingAddresses
                            .Where(ea => !userDto.Person.Addresses.Any(ad => ad.Id == ea.Id))
                            .ToList();

                        foreach (var address in addressesToDelete)
                        {
                            // Remove the person-address link first
                            var personAddress = person.AuthPersonAddresses!.FirstOrDefault(pa => pa.AddressId == address.Id);
                            if (personAddress != null)
                            {
                                // The link row is removed before its address, and both removals
                                // are written by the final save.
                                _db.AuthPersonAddresses.Remove(personAddress);
                            }

                            // Then remove the address itself
                            _db.AuthAddresses.Remove(address);
                        }
                    }
                }

                // Links are replaced, not merged. A null list leaves the module links as they are,
                // while an empty list removes them all. Each DTO entry adds one link, duplicates
                // included; departments and positions below follow the same pattern.
                if (userDto.Modules != null)
                {
                    // Remove existing module links
                    _db.AuthUserModules.RemoveRange(user.AuthUserModules);

                    // Add new module links
                    foreach (var moduleDto in userDto.Modules)
                    {
                        // Handle new modules (negative Ids or 0)
                        if (moduleDto.Id < 0)
                        {
                            // Negative ids are overwritten with 0 on the caller's DTO object
                            // itself, and 0 is then stored as the ModuleId.
                            moduleDto.Id = 0;
                        }

                        var userModule = new AuthUserModule
                        {
                            UserId = user.Id,
                            ModuleId = moduleDto.Id,
                            UnitId = user.UnitId
                        };
                        _db.AuthUserModules.Add(userModule);
                    }
                }

                if (userDto.Departments != null)
                {
                    // Remove existing department links
                    _db.AuthUserDepartments.RemoveRange(user.AuthUserDepartments);

                    // Add new department links
                    foreach (var departmentDto in userDto.Departments)
                    {
                        // Handle new departments (negative Ids or 0)
                        if (departmentDto.Id < 0)
                        {
                            // As with modules, a negative department id is set to 0 on the DTO and
                            // stored as the DepartmentId.
                            departmentDto.Id = 0;
                        }

                        var userDepartment = new AuthUserDepartment
                        {
                            UserId = user.Id,
                            DepartmentId = departmentDto.Id,
                            UnitId = user.UnitId
                        };
                        _db.AuthUserDepartments.Add(userDepartment);
                    }
                }

                if (userDto.Positions != null)
                {
                    // Remove existing position links
                    _db.AuthUserPositions.RemoveRange(user.AuthUserPositions);

                    // Add new position links
                    foreach (var positionDto in userDto.Positions)
                    {
                        // Handle new positions (negative Ids or 0)
                        if (positionDto.Id < 0)
                        {
                            // As with modules, a negative position id is set to 0 on the DTO and
                            // stored as the PositionId.
                            positionDto.Id = 0;
                        }

                        var userPosition = new AuthUserPosition
                        {
                            UserId = user.Id,
                            PositionId = positionDto.Id,
                            UnitId = user.UnitId
                        };
                        _db.AuthUserPositions.Add(userPosition);
                    }
                }

                // Marking the user Modified makes the final save write all of its columns,
                // including the fields assigned above.
                _db.Instance.Entry(user).State = EntityState.Modified;

                // Links removed and re-added, address changes and the user row are all written in
                // this one save, and committed with the earlier saves for a new person or new
                // addresses; if it fails, none of them is kept.
                await _db.Instance.SaveChangesAsync();
                await transaction.CommitAsync();

                // The event is written after the commit and records the values as saved. It is
                // written for an admin-flag change, a 2FA change or both.
                if (adminFlagChanged || twoFaFlagChanged)
                {
                    await _securityEvents.RecordAsync(
                        "PrivilegeChanged",
                        success: true,
                        userId: user.Id,
                        unitId: user.UnitId,
                        details: new { ChangedBy = currentUser.Id, user.IsAdmin, user.NotRequiredtoUse2Fa });
                }

                if (adminPasswordChanged)
                {
                    await _securityEvents.RecordAsync("PasswordChanged", success: true, userId: user.Id,
                        unitId: user.UnitId, details: new { Channel = "admin", ChangedBy = currentUser.Id });
                }

                // Success is reported only after the commit and after any security events have
                // been recorded.
                return new ResponseDetailDTO("User edited successfully", false);
            }
            catch (Exception ex)
            {
                // An exception before the commit leaves the transaction uncommitted when it is
                // disposed, so the earlier saves are rolled back. An exception thrown by
                // RecordAsync after the commit also lands here: the edit stays saved, but the
                // reply is an error.
                return new ResponseDetailDTO("Error occurred: " + ex.Message, true);
            }
        }

        // Loads the target user without Include()s, asserting a SuperAdmin may address any unit
        // and that an admin is in the same unit as the target and not targeting a SuperAdmin.
        private Task<AuthUser?> FindManageableUserAsync(int id, UserDTO currentUser)
            => _db.AuthUsers.FirstOrDefaultAsync(x =>
                x.Id == id && (currentUser.IsSuperAdmin
                    || (x.UnitId == currentUser.UnitId && x.IsSuperAdmin != true))); // SuperAdmin can unlock/manage all users

        /// <summary>
        /// Unlocking only calls RemovePendingLoginAttemptsAsync for the user and records an
        /// AccountUnlocked event. No column of the user row is changed here.
        /// </summary>
        public async Task<ResponseDetailDTO> UnlockUser(int id, UserDTO currentUser)
        {
            var user = await FindManageableUserAsync(id, currentUser);
            if (user == null)
            {
                return new ResponseDetailDTO("User not found", true);
            }

            await RemovePendingLoginAttemptsAsync(user);

            await _securityEvents.RecordAsync("AccountUnlocked", success: true, userId: user.Id,
                unitId: user.UnitId, details: new { ByAdmin = currentUser.Id });

            return new ResponseDetailDTO("User unlocked successfully", false);
        }

        /// <summary>
        /// Update marks the whole entity modified. Success means the save reported at least one
        /// affected row, and only then is AccountDisabled recorded.
        /// </summary>
        public async Task<ResponseDetailDTO> DisableUser(int id, UserDTO currentUser)
        {
            var user = await FindManageableUserAsync(id, currentUser);

            if (user != null)
            {
                user.IsActive = false;

                _db.AuthUsers.Update(user);
                var rows = await _db.Instance.SaveChangesAsync();

                bool success = rows > 0;
                if (success)
                {
                    await _securityEvents.RecordAsync("AccountDisabled", success: true, userId: user.Id,
                        unitId: user.UnitId, details: new { ByAdmin = currentUser.Id });
                }
                return success ? new ResponseDetailDTO("User deactivated successfully", false) : new ResponseDetailDTO("Error deactivating user", true);
            }
            return new ResponseDetailDTO("User not found", true);
        }
        /// <summary>
        /// This mirrors DisableUser with IsActive set to true, and records AccountEnabled only when
        /// the save affected at least one row.
        /// </summary>
        public async Task<ResponseDetailDTO> EnableUser(int id, UserDTO currentUser)
        {
            var user = await FindManageableUserAsync(id, currentUser);

            if (user != null)
            {
                user.IsActive = true;

                _db.AuthUsers.Update(user);
                var rows = await _db.Instance.SaveChangesAsync();

                bool success = rows > 0;
                if (success)
                {
                    await _securityEvents.RecordAsync("AccountEnabled", success: true, userId: user.Id,
                        unitId: user.UnitId, details: new { ByAdmin = currentUser.Id });
                }
                return success ? new ResponseDetailDTO("User activated successfully", false) : new ResponseDetailDTO("Error activating user", true);
            }
            return new ResponseDetailDTO("User not found", true);
        }
    }
}
