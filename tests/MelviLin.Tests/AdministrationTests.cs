/*
 * Integration tests of user administration, roles, profiles, security events and base data
 * seeding, run against the program built by the shared ProgramFactory. Each test seeds its own
 * unit and company with random suffixes, so names, emails and company codes are unlikely to clash
 * with rows that other tests or earlier runs left in the same database. Services come from fresh
 * DI scopes. What a test asserts is read back in a separate scope, and user rows are read through
 * LoadUser without tracking, so entities still held by the acting context cannot answer in place
 * of what was saved.
 */
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Services;
using MelviLin.Configurations;
using MelviLin.DTOs.Common.Permissions;
using MelviLin.DTOs.Security;
using MelviLin.Interfaces;
using MelviLin.Interfaces.User;
using MelviLin.Services.Cache;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Text.Json.Nodes;

namespace MelviLin.Tests;

/// <summary>
/// Tests of one xUnit collection do not run in parallel with each other, and they share the single
/// ProgramFactory fixture of ProgramCollection.
/// </summary>
[Collection(nameof(ProgramCollection))]
public class AdministrationTests(ProgramFactory factory)
{
    /// <summary>
    /// Holds the ids of the rows SeedUnitAsync creates; Cif is the company code that
    /// UserWithEmailOrUsernameExists is looked up by.
    /// </summary>
    private record Unit(int Id, string Cif, int DepartmentId, int PositionId, int ModuleId);

    /// <summary>
    /// Takes the first 8 of the 32 hex digits of a new Guid (the "N" format has no dashes), e.g.
    /// "3f2a9c10". It makes user names, emails, phones and company codes unique per test.
    /// </summary>
    private static string Suffix() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A caller who is admin of the unit but not super admin, so the services apply their per-unit
    /// limits to it.
    /// </summary>
    private static UserDTO AdminOf(Unit u) => new() { Id = 1, UnitId = u.Id, IsAdmin = true };

    /// <summary>
    /// GetRequiredService throws when the service is not registered, so a missing registration
    /// fails the test at once.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    // A unit of its own company, with one department, position and module; base data through AuthDataInit.
    private async Task<Unit> SeedUnitAsync()
    {
        using var scope = factory.Services.CreateScope();
        // Base data is seeded only when Init gets the configured JWT secret, as the AuthDataInit
        // test below shows. Without that data the "ro" language looked up next might not exist,
        // and First would throw.
        Get<IAuthDataInit>(scope).Init(Get<IOptions<AppSettings>>(scope).Value.JWT.Secret);
        var db = Get<IAuthApplicationDbContext>(scope);
        // For example "RO3f2a9c10"; the company code also becomes part of the unit's name.
        var cif = "RO" + Suffix();
        var unit = new AuthUnit
        {
            Name = "Unit " + cif, IsActive = true, LanguageId = db.AuthLanguages.First(l => l.Code == "ro").Id,
            Company = new AuthCompany { Name = "Company " + cif, Cif = cif, EmailAddress = "office@example.test" }
        };
        // The unit and its company go in one save, so unit.Id is filled in before the department,
        // position and module point to it by UnitId.
        db.AuthUnits.Add(unit);
        await db.SaveChangesAsync();
        var department = new AuthDepartment { UnitId = unit.Id, Name = "Accounts" };
        var position = new AuthPosition { UnitId = unit.Id, Position = "Clerk" };
        var module = new AuthModule { UnitId = unit.Id, Name = "Budget" };
        db.AuthDepartments.Add(department);
        db.AuthPositions.Add(position);
        db.AuthModules.Add(module);
        // The second save gives the department, position and module their ids for the Unit record.
        await db.SaveChangesAsync();
        return new Unit(unit.Id, cif, department.Id, position.Id, module.Id);
    }

    /// <summary>
    /// Builds a user valid for unit u. It has a password strong enough to pass the policy that
    /// "weak" fails, the phone "07"+sfx that the phone lookup uses, and a last name "Pop"+sfx that
    /// queries and full names are checked against. It also has one link to each of the unit's
    /// module, department and position.
    /// </summary>
    private static FullUserDTO NewUser(Unit u, string sfx) => new()
    {
        UserName = "user" + sfx, Password = "Str0ng#Pass", EmailAddress = $"user{sfx}@example.test", isActive = true,
        DefaultDepartmentId = u.DepartmentId, DefaultPositionId = u.PositionId,
        Person = new PersonDTO
        {
            FirstName = "Ana", LastName = "Pop" + sfx, PhoneNumber = "07" + sfx,
            Addresses = new List<AddressDTO> { new() { Country = "România", Street = "Main", Number = "1" } }
        },
        Modules = new List<ModuleDTO> { new() { Id = u.ModuleId } },
        Departments = new List<DepartmentDTO> { new() { Id = u.DepartmentId } },
        Positions = new List<PositionDTO> { new() { Id = u.PositionId } }
    };

    /// <summary>
    /// Adds a user without a welcome mail and returns its id, read back from the database by unit
    /// and user name. A failed add stops the test with the service's message.
    /// </summary>
    private async Task<int> AddUserAsync(Unit u, string sfx, bool active = true)
    {
        using var scope = factory.Services.CreateScope();
        var dto = NewUser(u, sfx);
        dto.isActive = active;
        var result = await Get<IUserService>(scope).AddUser(dto, AdminOf(u), u.Id, sendWelcomeEmail: false);
        Assert.False(result.Err, result.Message);
        return Get<IAuthApplicationDbContext>(scope).AuthUsers.Single(x => x.UnitId == u.Id && x.UserName == dto.UserName).Id;
    }

    /// <summary>
    /// Reads without tracking, including the person, its addresses and the module, department and
    /// position links. The values therefore come from the database even in a scope whose context
    /// already tracks the user.
    /// </summary>
    private AuthUser LoadUser(IServiceScope scope, int id) => Get<IAuthApplicationDbContext>(scope).AuthUsers.AsNoTracking()
        .Include(x => x.Person).ThenInclude(p => p.AuthPersonAddresses).ThenInclude(pa => pa.Address)
        .Include(x => x.AuthUserModules).Include(x => x.AuthUserDepartments).Include(x => x.AuthUserPositions)
        .Single(x => x.Id == id);

    [Fact]
    public async Task AddUser_stores_the_user_with_its_links_and_refuses_weak_password_duplicate_and_foreign_references()
    {
        var u = await SeedUnitAsync();
        // The second unit is both the unit asked for in the first add and the owner of the
        // department that the last add tries to link.
        var other = await SeedUnitAsync();
        var sfx = Suffix();
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);

        // A non-super-admin is kept to their own unit whatever unit is asked for.
        var added = await users.AddUser(NewUser(u, sfx), AdminOf(u), other.Id);
        Assert.False(added.Err, added.Message);
        using var http = new HttpClient();
        var mail = JsonNode.Parse(await http.GetStringAsync("http://127.0.0.1:8090/_standin/sendgrid/messages")).AsArray()
            .Single(m => (string)m["message"]["personalizations"][0]["to"][0]["email"] == $"user{sfx}@example.test");
        Assert.Contains("http://127.0.0.1:4200/#/new-password?k=", (string)mail["message"]["content"][0]["value"]);

        var weak = NewUser(u, Suffix());
        weak.Password = "weak";
        Assert.Equal("PasswordPolicyNotMet", (await users.AddUser(weak, AdminOf(u), u.Id)).Message);
        // The reused suffix gives the same user name in the same unit, which is refused with the
        // title Users.SameUsername.
        Assert.Equal("Users.SameUsername", (await users.AddUser(NewUser(u, sfx), AdminOf(u), u.Id)).Title);
        var foreign = NewUser(u, Suffix());
        // A department id of the other unit is refused with Users.CrossUnitReference.
        foreign.Departments = new List<DepartmentDTO> { new() { Id = other.DepartmentId } };
        var refused = await users.AddUser(foreign, AdminOf(u), u.Id);
        Assert.True(refused.Err);
        Assert.Equal("Users.CrossUnitReference", refused.Title);

        using var check = factory.Services.CreateScope();
        var db = Get<IAuthApplicationDbContext>(check);
        var stored = db.AuthUsers.Where(x => x.UnitId == u.Id).ToList();
        // Only one user is in unit u. The first add landed here although other.Id was asked for,
        // and neither refused add stored a row.
        var user = Assert.Single(stored);
        user = LoadUser(check, user.Id);
        Assert.Equal("user" + sfx, user.UserName);
        // The stored password checks out against the plain one through IHashingPassword.
        Assert.True(Get<IHashingPassword>(check).VerifyPassword(user, "Str0ng#Pass"));
        Assert.Equal("Pop" + sfx, user.Person.LastName);
        Assert.Equal("Main", Assert.Single(user.Person.AuthPersonAddresses).Address.Street);
        Assert.Equal(u.ModuleId, Assert.Single(user.AuthUserModules).ModuleId);
        Assert.Equal(u.DepartmentId, Assert.Single(user.AuthUserDepartments).DepartmentId);
        Assert.Equal(u.PositionId, Assert.Single(user.AuthUserPositions).PositionId);
        // Neither refused user exists in any unit.
        Assert.False(db.AuthUsers.Any(x => x.UserName == weak.UserName || x.UserName == foreign.UserName));
    }

    [Fact]
    public async Task AddUserResult_creates_the_user_and_fails_on_unknown_unit_and_duplicate_email()
    {
        var u = await SeedUnitAsync();
        var sfx = Suffix();
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);

        var created = await users.AddUserResult(NewUser(u, sfx), AdminOf(u), u.Id, sendWelcomeEmail: false);
        Assert.True(created.IsSuccess);

        // A super admin may name any unit, and unit -1 is reported as Users.UnitNotFound.
        var noUnit = await users.AddUserResult(NewUser(u, Suffix()), new UserDTO { IsSuperAdmin = true }, -1);
        Assert.True(noUnit.IsFailure);
        Assert.Equal("Users.UnitNotFound", noUnit.Error.Code);

        // A new user name with the first user's email is refused as Users.EmailNotUnique.
        var sameEmail = NewUser(u, Suffix());
        sameEmail.EmailAddress = $"user{sfx}@example.test";
        var duplicate = await users.AddUserResult(sameEmail, AdminOf(u), u.Id);
        Assert.Equal("Users.EmailNotUnique", duplicate.Error.Code);

        using var check = factory.Services.CreateScope();
        var stored = Get<IAuthApplicationDbContext>(check).AuthUsers.Where(x => x.UnitId == u.Id).ToList();
        // Only the first user was stored in the unit.
        Assert.Equal("user" + sfx, Assert.Single(stored).UserName);
    }

    [Fact]
    public async Task EditUser_updates_person_and_links_and_refuses_admin_flag_from_a_non_admin()
    {
        var u = await SeedUnitAsync();
        var sfx = Suffix();
        var id = await AddUserAsync(u, sfx);
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);

        // The edit starts from the DTO that GetUserById returns. The emptied department list must
        // remove every department link, while positions, left as loaded, keep theirs.
        var edit = await users.GetUserById(id, AdminOf(u));
        edit.UserName = "renamed" + sfx;
        edit.Person.FirstName = "Ioana";
        edit.Departments = new List<DepartmentDTO>();
        var result = await users.EditUser(id, edit, AdminOf(u));
        Assert.False(result.Err, result.Message);

        var escalate = await users.GetUserById(id, AdminOf(u));
        escalate.IsAdmin = true;
        // A caller who is not admin (Id 2, no IsAdmin) may not set IsAdmin. The refusal is titled
        // Users.PrivilegeChangeNotAllowed and leaves a PrivilegeChangeRejected security event for
        // the user.
        var refused = await users.EditUser(id, escalate, new UserDTO { Id = 2, UnitId = u.Id });
        Assert.Equal("Users.PrivilegeChangeNotAllowed", refused.Title);

        // An edit whose last save fails (a new module, written as module 0) keeps nothing, not even what went out with the
        // save of its new address.
        using (var failing = factory.Services.CreateScope())
        {
            // The failing edit uses its own scope and service, apart from the context of the edits
            // above. It renames the user, adds a second address and asks for module -1.
            var broken = await Get<IUserService>(failing).GetUserById(id, AdminOf(u));
            broken.UserName = "lost" + sfx;
            broken.Person.Addresses.Add(new AddressDTO { Country = "România", Street = "Second", Number = "2" });
            broken.Modules = new List<ModuleDTO> { new() { Id = -1 } };
            Assert.True((await Get<IUserService>(failing).EditUser(id, broken, AdminOf(u))).Err);
        }

        using var check = factory.Services.CreateScope();
        var user = LoadUser(check, id);
        // The first edit's user name and first name stayed, and the failed edit's name and address
        // were not kept: there is one address, still "Main".
        Assert.Equal("renamed" + sfx, user.UserName);
        Assert.Equal("Main", Assert.Single(user.Person.AuthPersonAddresses).Address.Street);
        Assert.Equal("Ioana", user.Person.FirstName);
        Assert.Empty(user.AuthUserDepartments);
        Assert.Single(user.AuthUserPositions);
        // NotEqual(true) also accepts a null flag.
        Assert.NotEqual(true, user.IsAdmin);
        Assert.True(Get<IAuthApplicationDbContext>(check).AuthSecurityEvents.Any(e => e.UserId == id && e.EventType == "PrivilegeChangeRejected"));
    }

    [Fact]
    public async Task Disable_enable_and_unlock_change_the_stored_account_and_report_an_unknown_user()
    {
        var u = await SeedUnitAsync();
        var id = await AddUserAsync(u, Suffix());
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        // A lock row of five attempts, locked for ten more minutes, that unlocking must remove.
        db.AuthLoginAttempts.Add(new AuthLoginAttempt { UserId = id, Attempts = 5, LockedUntil = DateTime.UtcNow.AddMinutes(10), NextLockoutDurationMinutes = 2 });
        await db.SaveChangesAsync();

        Assert.False((await users.DisableUser(id, AdminOf(u))).Err);
        // Read in its own scope right after the disable, since the account is enabled again before
        // the final checks.
        using (var check = factory.Services.CreateScope())
            Assert.False(LoadUser(check, id).IsActive);
        Assert.False((await users.EnableUser(id, AdminOf(u))).Err);
        Assert.False((await users.UnlockUser(id, AdminOf(u))).Err);
        // An unknown id gives the message "User not found".
        var missing = await users.DisableUser(-1, AdminOf(u));
        Assert.True(missing.Err);
        Assert.Equal("User not found", missing.Message);
        // An admin of unit -1 is refused as an error when enabling a user of unit u.
        Assert.True((await users.EnableUser(id, new UserDTO { UnitId = -1, IsAdmin = true })).Err);

        using var after = factory.Services.CreateScope();
        var afterDb = Get<IAuthApplicationDbContext>(after);
        Assert.True(LoadUser(after, id).IsActive);
        Assert.False(afterDb.AuthLoginAttempts.Any(a => a.UserId == id));
        // Each of the three changes leaves its own security event on the user.
        var events = afterDb.AuthSecurityEvents.Where(e => e.UserId == id).Select(e => e.EventType).ToList();
        Assert.Contains("AccountDisabled", events);
        Assert.Contains("AccountEnabled", events);
        Assert.Contains("AccountUnlocked", events);
    }

    [Fact]
    public async Task User_lookups_find_by_id_email_and_phone_within_the_callers_unit()
    {
        var u = await SeedUnitAsync();
        var other = await SeedUnitAsync();
        var sfx = Suffix();
        var id = await AddUserAsync(u, sfx);
        var inactive = Suffix();
        // An inactive user of the same unit, used by the existence check at the end.
        await AddUserAsync(u, inactive, active: false);
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);
        var email = $"user{sfx}@example.test";

        // GetById and GetByEmailAsync are called with a null caller and still find the user, while
        // id -1 and an unknown address give null.
        Assert.Equal("user" + sfx, (await users.GetById(id, null)).UserName);
        Assert.Null(await users.GetById(-1, null));
        Assert.Equal("Pop" + sfx, (await users.GetUserById(id, AdminOf(u))).Person.LastName);
        // An admin of another unit gets null, while a super admin with no unit gets the user.
        Assert.Null(await users.GetUserById(id, AdminOf(other)));
        Assert.Equal(id, (await users.GetUserById(id, new UserDTO { IsSuperAdmin = true })).Id);
        Assert.Equal(u.DepartmentId, Assert.Single((await users.GetByEmailAsync(email, null)).Departments).Id);
        Assert.Null(await users.GetByEmailAsync("none" + email, null));
        Assert.Equal(id, (await users.GetUserByEmailAsync(email, AdminOf(u))).Id);
        Assert.Null(await users.GetUserByEmailAsync(email, AdminOf(other)));
        // The phone lookup matches "07"+sfx as NewUser set it.
        Assert.Equal(id, (await users.GetUserByPhoneNumberAsync("07" + sfx, AdminOf(u))).Id);
        Assert.Null(await users.GetUserByPhoneNumberAsync("none" + sfx, AdminOf(u)));

        // The existence check takes an email or user name plus a company code. Both forms match in
        // u, and the same name under the other unit's code gives Users.NotFound. The inactive user
        // counts as not existing.
        Assert.True((await users.UserWithEmailOrUsernameExists(email, u.Cif)).IsSuccess);
        Assert.True((await users.UserWithEmailOrUsernameExists("user" + sfx, u.Cif)).IsSuccess);
        Assert.Equal("Users.NotFound", (await users.UserWithEmailOrUsernameExists("user" + sfx, other.Cif)).Error.Code);
        Assert.True((await users.UserWithEmailOrUsernameExists("user" + inactive, u.Cif)).IsFailure);
    }

    [Fact]
    public async Task User_lists_of_a_unit_show_current_locks_the_query_filter_and_names()
    {
        var u = await SeedUnitAsync();
        var (a, b, c) = (Suffix(), Suffix(), Suffix());
        var idA = await AddUserAsync(u, a);
        var idB = await AddUserAsync(u, b);
        var idC = await AddUserAsync(u, c, active: false);
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        var lockedUntil = DateTime.UtcNow.AddMinutes(30);
        // A is locked for 30 more minutes, and B's lock ended a minute ago.
        db.AuthLoginAttempts.Add(new AuthLoginAttempt { UserId = idA, Attempts = 5, LockedUntil = lockedUntil, NextLockoutDurationMinutes = 2 });
        db.AuthLoginAttempts.Add(new AuthLoginAttempt { UserId = idB, Attempts = 5, LockedUntil = DateTime.UtcNow.AddMinutes(-1), NextLockoutDurationMinutes = 2 });
        await db.SaveChangesAsync();

        // All three users come back, the inactive C too, keyed by id and compared in id order.
        var all = (await users.GetAllUsers(AdminOf(u), u.Id)).ToDictionary(x => x.Id);
        Assert.Equal(new[] { idA, idB, idC }, all.Keys.Order());
        // The lock time is compared within a millisecond rather than exactly, and B's ended lock
        // shows as null.
        Assert.Equal(lockedUntil, all[idA].LockedUntil.Value, TimeSpan.FromMilliseconds(1));
        Assert.Null(all[idB].LockedUntil);

        // "pop"+b matches the last name "Pop"+b, so the query ignores case. C is not found by its
        // own name, and "clerk" finds two users although all three hold the Clerk position, so the
        // query leaves out inactive users.
        Assert.Equal(idB, Assert.Single(await users.GetAllUsersByQueryAsync("pop" + b, u.Id, AdminOf(u))).Id);
        Assert.Empty(await users.GetAllUsersByQueryAsync("Pop" + c, u.Id, AdminOf(u)));
        Assert.Equal(2, (await users.GetAllUsersByQueryAsync("clerk", u.Id, AdminOf(u))).Count());

        // The simple list pairs each id with its user name. The full-name list gives the last name
        // then the first name, e.g. "Pop3f2a9c10 Ana", and counts all three users, the inactive
        // one included.
        Assert.Equal("user" + c, (await users.GetUsersSimpledList(u.Id)).Single(x => x.Key == idC).Value);
        Assert.Equal("Pop" + a + " Ana", (await users.GetUsersFullNameList(u.Id)).Single(x => x.Key == idA).Value);
        Assert.Equal(3, (await users.GetUsersFullNameList(u.Id)).Count());
    }

    [Fact]
    public async Task User_language_starts_at_the_default_and_changes_by_code()
    {
        var u = await SeedUnitAsync();
        var id = await AddUserAsync(u, Suffix());
        using var scope = factory.Services.CreateScope();
        var users = Get<IUserService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        var english = db.AuthLanguages.First(l => l.Code == "en").Id;

        // A new user starts at the default language (IsDefault 1), and GetUserLanguageIdAsync
        // returns that language's id.
        Assert.Equal((byte)1, (await users.GetUserLanguageAsync(id, AdminOf(u))).IsDefault);
        Assert.Equal(db.AuthLanguages.First(l => l.IsDefault == 1).Id, await users.GetUserLanguageIdAsync(id));
        Assert.False((await users.ChangeUserLanguageAsync(id, "en", AdminOf(u))).Err);
        // An unknown user gives the message "userNotFound".
        Assert.Equal("userNotFound", (await users.ChangeUserLanguageAsync(-1, "en", AdminOf(u))).Message);

        // A fresh scope and service read the change, so nothing held from the first scope answers.
        using var check = factory.Services.CreateScope();
        Assert.Equal(english, LoadUser(check, id).LanguageId);
        var changed = Get<IUserService>(check);
        Assert.Equal("en", (await changed.GetUserLanguageAsync(id, AdminOf(u))).Code);
        Assert.Equal(english, await changed.GetUserLanguageIdAsync(id));
    }

    [Fact]
    public async Task Roles_and_permissions_per_unit_follow_upserts_assignments_and_deletes_through_the_cache()
    {
        var u = await SeedUnitAsync();
        var idA = await AddUserAsync(u, Suffix());
        await AddUserAsync(u, Suffix());
        using var scope = factory.Services.CreateScope();
        var roles = Get<IAuthRolesService>(scope);
        var cache = Get<PermissionsCacheService>(scope);
        // The listed permissions come from the base data; EditCompanies and EditPersons are both
        // among those AuthDataInit seeds.
        var permissions = await roles.GetAllPermissionsAsync();
        var edit = permissions.Single(p => p.Name == "EditCompanies");
        var persons = permissions.Single(p => p.Name == "EditPersons");

        // A role without an Id is created, and its new id is returned.
        var roleId = await roles.UpsertRolePermissionsAsync(new RolePermissionsDTO
        {
            Role = new RoleDTO { Name = "Clerks", UnitId = u.Id },
            Permissions = new List<PermissionDTO> { edit }
        });
        Assert.True(roleId > 0);
        Assert.True(await roles.UpsertRoleForUserAsync(idA, roleId));
        // After the assignment, the permissions cache already grants EditCompanies to A.
        Assert.True(cache.HasPermission(idA, "EditCompanies"));
        Assert.Equal(roleId, (await roles.GetRoleAssignedToUserAsync(idA)).Role.Id);
        Assert.Equal(new[] { "EditCompanies" }, (await roles.GetRoleWithPermissionsForUserAsync(idA)).Permissions);
        // Both users of the unit are listed, and the one with no role has null RolePermissions.
        var unitUsers = await roles.GetPageUserByUnitAsync(u.Id);
        Assert.Equal(2, unitUsers.Count);
        Assert.Equal("Clerks", unitUsers.Single(x => x.UserId == idA).RolePermissions.Role.Name);
        Assert.Null(unitUsers.Single(x => x.UserId != idA).RolePermissions);

        // Updating the role replaces its permissions and drops the cached set of its users, also one that another request
        // loaded while the new links were being saved.
        var context = Get<IAuthApplicationDbContext>(scope).Instance;
        // Runs on every save of this scope's context, but only a save that adds role-permission
        // links (the one writing the new set) gets past the check. That save then loads A's
        // permissions into the cache through another scope's context, as a request running at that
        // moment would. The handler stays on this context for the rest of the test.
        context.SavingChanges += (_, _) =>
        {
            if (!context.ChangeTracker.Entries<AuthRolePermission>().Any(e => e.State == EntityState.Added))
                return;
            using var other = factory.Services.CreateScope();
            cache.LoadUserPermissions(idA, Get<IAuthApplicationDbContext>(other));
        };
        Assert.Equal(roleId, await roles.UpsertRolePermissionsAsync(new RolePermissionsDTO
        {
            Role = new RoleDTO { Id = roleId, Name = "Clerks 2", UnitId = u.Id },
            Permissions = new List<PermissionDTO> { persons }
        }));
        // The cached set with EditCompanies is gone, and so is the memory cache entry, whose key
        // for user id 42 would be "user_permissions_42".
        Assert.False(cache.HasPermission(idA, "EditCompanies"));
        Assert.False(Get<IMemoryCache>(scope).TryGetValue("user_permissions_" + idA, out _));

        // An update that fails while adding the new links (the same permission twice) leaves the role as it was.
        using (var failing = factory.Services.CreateScope())
            await Assert.ThrowsAnyAsync<Exception>(() => Get<IAuthRolesService>(failing).UpsertRolePermissionsAsync(new RolePermissionsDTO
            {
                Role = new RoleDTO { Id = roleId, Name = "Clerks 3", UnitId = u.Id },
                Permissions = new List<PermissionDTO> { edit, edit }
            }));
        // The role still has EditPersons alone and the name "Clerks 2" in every read below.
        Assert.Equal("EditPersons", Assert.Single(await roles.GetPermissionsForRoleAsync(roleId)).Name);
        Assert.Equal("Clerks 2", (await roles.GetRoleWithPermissionAsync(roleId)).Role.Name);
        Assert.Equal("Clerks 2", Assert.Single(await roles.GetAllUnitRolesAsync(u.Id)).Name);
        Assert.Equal("EditPersons", Assert.Single(Assert.Single(await roles.GetPageAsync(AdminOf(u), u.Id)).Permissions).Name);

        // Deleting the role fails while A still holds it and succeeds after the assignment is
        // removed. Removing the assignment a second time reports false.
        Assert.False(await roles.DeleteAsync(roleId));
        Assert.True(await roles.DeleteRoleForUserAsync(idA));
        Assert.False(await roles.DeleteRoleForUserAsync(idA));
        Assert.Null(await roles.GetRoleAssignedToUserAsync(idA));
        Assert.True(await roles.DeleteAsync(roleId));

        using var check = factory.Services.CreateScope();
        var db = Get<IAuthApplicationDbContext>(check);
        // The role and all its permission links are gone from the database.
        Assert.False(db.AuthRoles.Any(r => r.UnitId == u.Id));
        Assert.False(db.AuthRolePermissions.Any(rp => rp.RoleId == roleId));
    }

    [Fact]
    public async Task Profile_shows_roles_and_security_summary_and_revokes_only_own_sessions()
    {
        var u = await SeedUnitAsync();
        var id = await AddUserAsync(u, Suffix());
        var otherId = await AddUserAsync(u, Suffix());
        using var scope = factory.Services.CreateScope();
        var profiles = Get<IProfileService>(scope);
        var events = Get<ISecurityEventService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        // Two successful logins from different addresses with one failure between them, then a
        // password change.
        await events.RecordAsync("LoginSuccess", true, id, u.Id, ipAddress: "10.0.0.1");
        await events.RecordAsync("LoginPasswordFailed", false, id, u.Id);
        await events.RecordAsync("LoginSuccess", true, id, u.Id, ipAddress: "10.0.0.2");
        await events.RecordAsync("PasswordChanged", true, id, u.Id);
        var lockedUntil = DateTime.UtcNow.AddMinutes(5);
        db.AuthLoginAttempts.Add(new AuthLoginAttempt { UserId = id, Attempts = 5, LockedUntil = lockedUntil, NextLockoutDurationMinutes = 2 });
        // Three stored tokens: a live one of the user, a live one of the other user, and one of
        // the user that expired a day ago.
        var live = new AuthStoredJwt { UserId = id, Token = "live" + id, CreationDate = DateTime.UtcNow, ExpireDate = DateTime.UtcNow.AddHours(1) };
        var foreign = new AuthStoredJwt { UserId = otherId, Token = "other" + id, CreationDate = DateTime.UtcNow, ExpireDate = DateTime.UtcNow.AddHours(1) };
        db.AuthStoredJwts.AddRange(live, foreign,
            new AuthStoredJwt { UserId = id, Token = "old" + id, CreationDate = DateTime.UtcNow.AddDays(-2), ExpireDate = DateTime.UtcNow.AddDays(-1) });
        db.AuthRoles.Add(new AuthRole { Name = "Viewers", UnitId = u.Id });
        await db.SaveChangesAsync();
        // The Viewers role, added just above, is assigned through the roles service so the profile
        // lists it.
        await Get<IAuthRolesService>(scope).UpsertRoleForUserAsync(id, db.AuthRoles.Single(r => r.UnitId == u.Id).Id);

        var profile = (await profiles.GetProfileAsync(id)).Value;
        Assert.Equal(new[] { "Viewers" }, profile.Roles);
        Assert.NotNull(profile.LastPasswordChange);
        // The unknown user id -1 gives Profile.UserNotFound.
        Assert.Equal("Profile.UserNotFound", (await profiles.GetProfileAsync(-1)).Error.Code);

        // The token passed names the current session. The expired token and the other user's token
        // are not active sessions of this user, so one session remains, and it is the current one.
        var summary = await profiles.GetSecuritySummaryAsync(id, "live" + id);
        // The latest login is the current one and the login before it the previous one, with the
        // single failure counted between them.
        Assert.Equal("10.0.0.2", summary.CurrentLogin.IpAddress);
        Assert.Equal("10.0.0.1", summary.PreviousLogin.IpAddress);
        Assert.Equal("LoginPasswordFailed", Assert.Single(summary.RecentFailedAttempts).EventType);
        Assert.Equal(1, summary.FailedSincePreviousLogin);
        Assert.Equal(lockedUntil, summary.LockedUntil.Value, TimeSpan.FromMilliseconds(1));
        Assert.True(Assert.Single(summary.ActiveSessions).IsCurrent);

        // A user may revoke only their own session. The other user's token id gives
        // Profile.SessionNotFound and stays stored, while the live token is deleted and a
        // SessionRevoked event is recorded.
        Assert.True((await profiles.RevokeSessionAsync(id, live.Id)).IsSuccess);
        Assert.Equal("Profile.SessionNotFound", (await profiles.RevokeSessionAsync(id, foreign.Id)).Error.Code);

        using var check = factory.Services.CreateScope();
        var checkDb = Get<IAuthApplicationDbContext>(check);
        Assert.False(checkDb.AuthStoredJwts.Any(j => j.Id == live.Id));
        Assert.True(checkDb.AuthStoredJwts.Any(j => j.Id == foreign.Id));
        Assert.True(checkDb.AuthSecurityEvents.Any(e => e.UserId == id && e.EventType == "SessionRevoked"));
    }

    [Fact]
    public async Task Security_events_are_recorded_and_searched_by_their_filters()
    {
        var u = await SeedUnitAsync();
        var sfx = Suffix();
        var id = await AddUserAsync(u, sfx);
        using var scope = factory.Services.CreateScope();
        var events = Get<ISecurityEventService>(scope);
        await events.RecordAsync("LoginSuccess", true, id, u.Id, ipAddress: "10.1.0.1");
        await events.RecordAsync("LoginPasswordFailed", false, id, u.Id, details: new { reason = "BadPassword" });
        // A failure with no user id and an attempted name with a leading space, stored only under
        // the unit.
        await events.RecordAsync("LoginPasswordFailed", false, null, u.Id, attemptedUsername: " Nobody" + sfx);

        // "USER"+sfx finds the user's two events, so the name filter ignores case; the nameless
        // event is not among them.
        var byName = await events.SearchAsync(new SecurityEventFilter { UserName = "USER" + sfx });
        Assert.Equal(2, byName.TotalCount);
        // Both failures of the unit match. With one item per page, the first page holds the
        // nameless event, recorded last, and page two holds the earlier one with its details, so
        // results come newest first.
        var failed = await events.SearchAsync(new SecurityEventFilter { UnitId = u.Id, EventTypes = new List<string> { "LoginPasswordFailed" }, Success = false, PageSize = 1 });
        Assert.Equal(2, failed.TotalCount);
        Assert.Null(Assert.Single(failed.Items).UserId);
        var page2 = await events.SearchAsync(new SecurityEventFilter { UnitId = u.Id, EventTypes = new List<string> { "LoginPasswordFailed" }, PageSize = 1, Page = 2 });
        // Details given as an object are stored as its JSON text.
        Assert.Equal("{\"reason\":\"BadPassword\"}", Assert.Single(page2.Items).Details);
        Assert.Equal("user" + sfx, Assert.Single((await events.SearchAsync(new SecurityEventFilter { IpAddress = "10.1.0.1", UserId = id })).Items).UserName);
        // A From bound a minute ahead matches nothing.
        Assert.Equal(0, (await events.SearchAsync(new SecurityEventFilter { UnitId = u.Id, From = DateTime.UtcNow.AddMinutes(1) })).TotalCount);

        using var check = factory.Services.CreateScope();
        // The nameless event keeps a 64-character hash of the attempted name rather than the name;
        // checking for "obody" would catch either "Nobody" or "nobody" in it.
        var anonymous = Get<IAuthApplicationDbContext>(check).AuthSecurityEvents.Single(e => e.UnitId == u.Id && e.UserId == null);
        Assert.Equal(64, anonymous.UsernameHash.Length);
        Assert.DoesNotContain("obody", anonymous.UsernameHash);
    }

    [Fact]
    public async Task Purge_removes_security_events_older_than_a_year_and_keeps_newer_ones()
    {
        using var scope = factory.Services.CreateScope();
        var db = Get<IAuthApplicationDbContext>(scope);
        var type = "PurgeTest" + Suffix();
        // One event just over a year old and one just under, both with a type unique to this run
        // so that other events do not count.
        db.AuthSecurityEvents.AddRange(
            new AuthSecurityEvent { EventType = type, Details = "old", CreatedAt = DateTime.UtcNow.AddDays(-366) },
            new AuthSecurityEvent { EventType = type, Details = "recent", CreatedAt = DateTime.UtcNow.AddDays(-364) });
        await db.SaveChangesAsync();

        await Get<ISecurityEventService>(scope).PurgeOldEventsAsync();

        using var check = factory.Services.CreateScope();
        var left = Get<IAuthApplicationDbContext>(check).AuthSecurityEvents.Where(e => e.EventType == type).Select(e => e.Details).ToList();
        Assert.Equal(new[] { "recent" }, left);
    }

    [Fact]
    public async Task AuthDataInit_seeds_base_data_only_with_the_jwt_secret()
    {
        using var scope = factory.Services.CreateScope();
        var init = Get<IAuthDataInit>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        var secret = Get<IOptions<AppSettings>>(scope).Value.JWT.Secret;
        // With the secret, Init returns a non-empty report.
        Assert.NotEmpty(init.Init(secret));
        // ExecuteDeleteAsync deletes in the database at once, without loading or tracking the row.
        await db.AuthCurrencies.Where(c => c.Code == "EUR").ExecuteDeleteAsync();

        // A wrong or null secret seeds nothing and returns an empty report, so EUR is still
        // missing.
        Assert.Empty(init.Init("not-the-secret"));
        Assert.Empty(init.Init(null));
        Assert.False(db.AuthCurrencies.Any(c => c.Code == "EUR"));

        // The rerun with the secret puts EUR back, and its report is expected to include the text
        // "Currencies: 1".
        var report = init.Init(secret);
        Assert.Contains("Currencies: 1", report);
        Assert.True(db.AuthCurrencies.Any(c => c.Code == "EUR"));
        Assert.True(db.AuthLanguages.Any(l => l.Code == "ro" && l.IsDefault == 1));
        Assert.Equal(3, db.AuthPermissions.Count(p => p.Name == "EditCompanies" || p.Name == "EditPersons" || p.Name == "EditBankAccounts"));
        Assert.True(db.AuthRazorEmailTemplates.Any(t => t.Name == "WelcomeUser"));
    }
}
