/*
 * Integration tests that drive the program's module, base-module, module-sync, language, currency,
 * department, position and group services against the database behind ProgramFactory. Each test
 * opens its own DI scope through Start, which also runs the program's seeding. It then creates a
 * fresh unit and users whose names carry a random tag, calls the services, and checks both the
 * returned result (Err, Id, Message or the listed rows) and the stored rows. Stored rows are read
 * with AsNoTracking, so the assertions see what the database holds rather than entities already
 * tracked in the scope.
 */
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MelviLin.Tests;

/// <summary>
/// Puts the class in the ProgramCollection xUnit collection, so its tests do not run in parallel
/// with other classes in that collection; the ProgramFactory arrives through the primary
/// constructor.
/// </summary>
[Collection(nameof(ProgramCollection))]
public class ModulesAndDepartmentsTests(ProgramFactory factory)
{
    /// <summary>
    /// Holds the first 8 hex digits of a new GUID ("N" format has no hyphens). xUnit builds a new
    /// instance for each test method, so each test gets its own tag. The tag keeps unit names, user
    /// names, e-mails and language codes distinct between tests and runs that share one database.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

    // Opens a request scope and seeds the base data (languages, currencies) through the program's own init.
    private (IServiceScope scope, IAuthApplicationDbContext db) Start()
    {
        var scope = factory.Services.CreateScope();
        // Init is given the JWT secret from the bound AppSettings, so the options must be
        // configured before any test starts.
        var secret = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.JWT.Secret;
        scope.ServiceProvider.GetRequiredService<IAuthDataInit>().Init(secret);
        // The caller owns the returned scope and must dispose it; every test does this with `using
        // var _ = scope`. The context is resolved from the same scope as the services the test
        // resolves later.
        return (scope, scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>());
    }

    /// <summary>
    /// First throws InvalidOperationException when no language has the code, so Start must have
    /// seeded "ro" and "en" before this is called.
    /// </summary>
    private static int Lang(IAuthApplicationDbContext db, string code) => db.AuthLanguages.First(l => l.Code == code).Id;

    /// <summary>
    /// Creates a unit with the Romanian language and saves it at once, so unit.Id holds the
    /// database-generated key when the unit is returned.
    /// </summary>
    private async Task<AuthUnit> NewUnit(IAuthApplicationDbContext db)
    {
        var unit = new AuthUnit { Name = "Unit " + _tag, LanguageId = Lang(db, "ro") };
        db.AuthUnits.Add(unit);
        await db.SaveChangesAsync();
        return unit;
    }

    // Unit 1 is the template unit for default modules.
    private static async Task EnsureTemplateUnit(IAuthApplicationDbContext db)
    {
        // Inserts unit 1 only once per database; later tests and runs reuse it, together with
        // every module already attached to it.
        if (await db.AuthUnits.AnyAsync(u => u.Id == 1)) return;
        db.AuthUnits.Add(new AuthUnit { Id = 1, Name = "Template", LanguageId = Lang(db, "ro") });
        await db.SaveChangesAsync();
        // The row above is inserted with an explicit Id, which does not advance the PostgreSQL
        // serial sequence. Setting the sequence to MAX("Id") keeps the next generated unit Id from
        // colliding with 1.
        await db.Instance.Database.ExecuteSqlRawAsync(
            "SELECT setval(pg_get_serial_sequence('\"auth.units\"', 'Id'), (SELECT MAX(\"Id\") FROM \"auth.units\"))");
    }

    /// <summary>
    /// Saves the user and its person in one SaveChanges, both in the same unit. The person's
    /// LastName is the tag, so the tests expect display names in the form "&lt;firstName&gt;
    /// &lt;tag&gt;", for example "Leader " + _tag.
    /// </summary>
    private async Task<AuthUser> NewUser(IAuthApplicationDbContext db, int unitId, string firstName)
    {
        var user = new AuthUser
        {
            UnitId = unitId, UserName = firstName + _tag, EmailAddress = firstName + _tag + "@test.ro",
            Person = new AuthPerson { UnitId = unitId, FirstName = firstName, LastName = _tag }
        };
        db.AuthUsers.Add(user);
        await db.SaveChangesAsync();
        return user;
    }

    [Fact]
    public async Task Modules_and_their_translations_are_added_edited_and_deleted()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IModuleService>();
        var unit = await NewUnit(db);
        int ro = Lang(db, "ro"), en = Lang(db, "en");

        // Module A is given WebOrderIndex 5 explicitly. B, added next, is left without one.
        var a = await svc.AddModule(new ModuleDTO { UnitId = unit.Id, Name = "A", DashboardIcon = "ia", Url = "/a", WebOrderIndex = 5 });
        // The maximum is taken over all modules in the database, not only this unit. If it is 5
        // after A, the test expects B to be stored with 6.
        var max = db.AuthModules.Max(m => m.WebOrderIndex);
        var b = await svc.AddModule(new ModuleDTO { UnitId = unit.Id, Name = "B", Url = "/b" });
        Assert.False(a.Err || b.Err);
        Assert.Equal(max + 1, db.AuthModules.AsNoTracking().Single(m => m.Id == b.Id).WebOrderIndex);
        // Order() is applied because the test does not rely on the order in which the service
        // returns modules.
        Assert.Equal(["A", "B"], (await svc.GetAllModulesForUser(unit.Id)).Select(m => m.Name).Order());

        // AddModuleTranslationAsync returns the new translation's id, which the edit, read and
        // delete calls below take.
        var t1 = await svc.AddModuleTranslationAsync(a.Id, new ModuleTranslationDTO { Title = "A-ro", Description = "d", LanguageId = ro });
        var t2 = await svc.AddModuleTranslationAsync(a.Id, new ModuleTranslationDTO { Title = "A-en", LanguageId = en });
        await svc.EditModuleTranslationAsync(t2, new ModuleTranslationDTO { Title = "A-en2", Description = "e", LanguageId = en });
        Assert.Equal(["A-en2", "A-ro"], (await svc.GetModuleTranslations(a.Id)).Select(t => t.Title).Order());
        Assert.Equal("en", (await svc.GetModuleTranslationByIdAsync(t2)).LanguageCode);
        await svc.DeleteModuleTranslationAsync(t1);
        // For a module that does not exist, adding a translation is expected to throw
        // ArgumentNullException rather than return a result with Err set.
        await Assert.ThrowsAsync<ArgumentNullException>(() => svc.AddModuleTranslationAsync(-1, new ModuleTranslationDTO { Title = "x" }));

        // The DTO's DashboardIcon is expected to land in the stored Icon column.
        Assert.False((await svc.EditModule(a.Id, new ModuleDTO { UnitId = unit.Id, Name = "A2", DashboardIcon = "i2", Url = "/a2" })).Err);
        var stored = db.AuthModules.AsNoTracking().Include(m => m.AuthModuleTranslations).Single(m => m.Id == a.Id);
        Assert.Equal(("A2", "i2", "/a2"), (stored.Name, stored.Icon, stored.Url));
        // t1 was deleted and t2 edited above, so the module must keep exactly one translation, the
        // edited English one. Editing the module must not touch its translations.
        Assert.Equal("A-en2", Assert.Single(stored.AuthModuleTranslations).Title);
        Assert.Equal("A2", (await svc.GetModuleById(a.Id)).Name);

        Assert.False((await svc.DeleteModule(b.Id)).Err);
        Assert.False(db.AuthModules.AsNoTracking().Any(m => m.Id == b.Id));
        // A second delete of the same module reports Err instead of throwing.
        Assert.True((await svc.DeleteModule(b.Id)).Err);
        Assert.True((await svc.EditModule(-1, new ModuleDTO())).Err);

        Assert.False((await svc.AddModules([new ModuleDTO { UnitId = unit.Id, Name = "C" }, new ModuleDTO { UnitId = unit.Id, Name = "D" }])).Err);
        // Leaving out A2 keeps only C and D. Sorting by name puts C first, so the check expects
        // D's index to be exactly one above C's.
        var indexes = db.AuthModules.AsNoTracking().Where(m => m.UnitId == unit.Id && m.Name != "A2").OrderBy(m => m.Name).Select(m => m.WebOrderIndex).ToList();
        Assert.Equal(indexes[0] + 1, indexes[1]);
        Assert.Contains(await svc.GetAllModules(), m => m.Name == "C" && m.UnitId == unit.Id);
    }

    [Fact]
    public async Task Default_modules_come_from_unit_1_and_a_sync_fills_missing_languages_from_them()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IModuleService>();
        var baseSvc = scope.ServiceProvider.GetRequiredService<IBaseModuleService>();
        // Default modules are read from unit 1, so that unit has to exist before the template
        // module is added to it.
        await EnsureTemplateUnit(db);
        int ro = Lang(db, "ro"), en = Lang(db, "en");
        var bm = (await baseSvc.AddBaseModule(new BaseModuleDTO { Name = "Base " + _tag })).Id;
        await baseSvc.AddBaseModuleTranslation(bm, new BaseModuleTranslationDTO { Name = "Baza " + _tag, LanguageId = ro });
        // The template module sits in unit 1 and is linked to base module bm. That link is what
        // later ties copies and synced modules back to it.
        var tpl = (await svc.AddModule(new ModuleDTO { UnitId = 1, Name = "T" + _tag, BaseModule = new BaseModuleDTO { Id = bm } })).Id;
        await svc.AddModuleTranslationAsync(tpl, new ModuleTranslationDTO { Title = "Tpl-ro", Description = "dr", LanguageId = ro });
        await svc.AddModuleTranslationAsync(tpl, new ModuleTranslationDTO { Title = "Tpl-en", Description = "de", LanguageId = en });

        // Unit 1 collects modules from every run, so the defaults are filtered down to this test's
        // tagged template. Passing the English language id is expected to give the English title.
        var defaults = (await svc.GetDefaultModulesAsync(en)).Where(m => m.Name == "T" + _tag).ToList();
        Assert.Equal("Tpl-en", Assert.Single(defaults).Title);
        // Base modules are listed under the name from their translation in the requested language;
        // here that is the Romanian one added above.
        Assert.Contains(await svc.GetBaseModulesAsync(ro), b => b.Id == bm && b.Name == "Baza " + _tag);

        // A new unit gets copies of the default modules.
        var copyUnit = await NewUnit(db);
        // The defaults passed here carry only the English title, so the copy receives one
        // translation.
        await svc.AddModulesWithTranslationsAsync(defaults, copyUnit.Id);
        var copy = db.AuthModules.AsNoTracking().Include(m => m.AuthModuleTranslations).Single(m => m.UnitId == copyUnit.Id);
        // The copy keeps the base-module link (bm) and the single English title.
        Assert.Equal((bm, "Tpl-en"), (copy.BaseModuleId.Value, Assert.Single(copy.AuthModuleTranslations).Title));
        // Copying creates a new row in the new unit and leaves the template in unit 1.
        Assert.NotEqual(tpl, copy.Id);

        // Sync: m2 is not listed (deleted with its user link), m1 is edited, a new module takes its
        // English title from the list and the missing Romanian one from the template.
        var unit = await NewUnit(db);
        var user = await NewUser(db, unit.Id, "Sync");
        var m1 = (await svc.AddModule(new ModuleDTO { UnitId = unit.Id, Name = "M1" })).Id;
        var m2 = (await svc.AddModule(new ModuleDTO { UnitId = unit.Id, Name = "M2" })).Id;
        // Linking m2 to a user lets the test check that the sync also removes user links of
        // modules it drops.
        await svc.AddModulesToUserAsync(user.Id, [m2]);
        // The caller is a super admin, so the unit comes from the last argument. The negative Id
        // -5 marks an entry with no stored row; it is expected to be created. m2 is absent from
        // the list.
        await svc.SyncModules(new UserDTO { IsSuperAdmin = true }, [
            new ModuleDTO { Id = m1, Name = "M1b", WebOrderIndex = 3, ModuleTranslations = [new ModuleTranslationDTO { LanguageId = ro, Title = "M1-ro" }] },
            new ModuleDTO { Id = -5, Name = "New", BaseModule = new BaseModuleDTO { Id = bm }, ModuleTranslations = [new ModuleTranslationDTO { LanguageId = en, Title = "New-en" }] }
        ], unit.Id);

        // Ordering by Id puts M1, the older row, before the module the sync created.
        var modules = db.AuthModules.AsNoTracking().Include(m => m.AuthModuleTranslations).Where(m => m.UnitId == unit.Id).OrderBy(m => m.Id).ToList();
        Assert.Equal(["M1b", "New"], modules.Select(m => m.Name));
        // M1's name, WebOrderIndex 3 and single Romanian translation all come from the listed
        // entry.
        Assert.Equal((3, "M1-ro"), (modules[0].WebOrderIndex.Value, Assert.Single(modules[0].AuthModuleTranslations).Title));
        Assert.Equal(bm, modules[1].BaseModuleId);
        // The new entry gave no WebOrderIndex, yet the stored row has one.
        Assert.NotNull(modules[1].WebOrderIndex);
        // "Tpl-ro" can only come from tpl, the unit-1 module that shares base module bm with the
        // new entry.
        Assert.Equal(["New-en", "Tpl-ro"], modules[1].AuthModuleTranslations.Select(t => t.Title).Order());
        // The user link to the dropped m2 is gone together with the module.
        Assert.False(db.AuthUserModules.AsNoTracking().Any(um => um.ModuleId == m2));

        // A user without a unit, and no super admin, names no unit.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.SyncModules(new UserDTO(), [], unit.Id));
    }

    [Fact]
    public async Task Modules_are_assigned_to_users_and_listed_by_language()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IModuleService>();
        var unit = await NewUnit(db);
        var user = await NewUser(db, unit.Id, "Mod");
        int en = Lang(db, "en");
        var ids = new List<int>();
        // Each of X, Y and Z gets only an English translation, which the language-filtered listing
        // below reads.
        foreach (var name in new[] { "X", "Y", "Z" })
        {
            ids.Add((await svc.AddModule(new ModuleDTO { UnitId = unit.Id, Name = name })).Id);
            await svc.AddModuleTranslationAsync(ids[^1], new ModuleTranslationDTO { Title = name + "-en", LanguageId = en });
        }

        // Links X and Y to the user.
        Assert.False((await svc.AddModulesToUserAsync(user.Id, [ids[0], ids[1]])).Err);
        // Linking X a second time is not an error, and the check below shows it adds no second
        // row.
        Assert.False((await svc.AddModulesToUserAsync(user.Id, [ids[0]])).Err);
        var links = db.AuthUserModules.AsNoTracking().Where(um => um.UserId == user.Id).ToList();
        Assert.Equal([ids[0], ids[1]], links.Select(l => l.ModuleId.Value).Order());
        // Each link row carries the unit of the module and user it connects.
        Assert.All(links, l => Assert.Equal(unit.Id, l.UnitId));
        // Only Z is left unassigned, so it is the single module not for the user.
        Assert.Equal("Z", Assert.Single(await svc.GetModulesNotForUserAsync(user.Id, unit.Id)).Name);

        // A plain user sees the English titles of assigned modules only.
        var own = await svc.GetModulesTranslationsForLanguageAsync("en", new UserDTO { Id = user.Id, UnitId = unit.Id });
        Assert.Equal(["X-en", "Y-en"], own.Select(m => m.Title).Order());
        // With IsAdmin the listing covers all three modules of the unit, even though user id -1
        // has no links.
        var admin = await svc.GetModulesTranslationsForLanguageAsync("en", new UserDTO { Id = -1, UnitId = unit.Id, IsAdmin = true });
        Assert.Equal(3, admin.Count());

        // Removing X leaves only the Y link.
        Assert.False((await svc.DeleteUserModulesAsync(user.Id, [ids[0]])).Err);
        Assert.Equal(ids[1], db.AuthUserModules.AsNoTracking().Single(um => um.UserId == user.Id).ModuleId);
        // Removing the same link again reports Err.
        Assert.True((await svc.DeleteUserModulesAsync(user.Id, [ids[0]])).Err);
        // Adding modules to user -1, who does not exist, reports Err instead of throwing.
        Assert.True((await svc.AddModulesToUserAsync(-1, [ids[2]])).Err);
    }

    [Fact]
    public async Task Base_modules_and_their_translations_are_maintained()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IBaseModuleService>();
        int ro = Lang(db, "ro"), en = Lang(db, "en");

        // The tag keeps these base-module names apart from base modules made by other tests and
        // runs.
        var b1 = (await svc.AddBaseModule(new BaseModuleDTO { Name = "B1" + _tag })).Id;
        var b2 = (await svc.AddBaseModule(new BaseModuleDTO { Name = "B2" + _tag })).Id;
        var t1 = (await svc.AddBaseModuleTranslation(b1, new BaseModuleTranslationDTO { Name = "B1-ro", LanguageId = ro })).Id;
        var t2 = (await svc.AddBaseModuleTranslation(b1, new BaseModuleTranslationDTO { Name = "B1-en", LanguageId = en })).Id;
        // A translation for base module -1 reports Err, unlike the module translation case, which
        // throws.
        Assert.True((await svc.AddBaseModuleTranslation(-1, new BaseModuleTranslationDTO { Name = "x", LanguageId = ro })).Err);

        // The list is narrowed to b1 and b2 because the table holds base modules from other tests.
        // B1 has a Romanian translation and shows "B1-ro". B2 has none and falls back to its own
        // name.
        var all = (await svc.GetAllBaseModules(ro)).Where(b => b.Id == b1 || b.Id == b2).OrderBy(b => b.Id).Select(b => b.Name);
        Assert.Equal(["B1-ro", "B2" + _tag], all);
        // GetBaseModuleById returns the base module's own name, not a translation.
        Assert.Equal("B1" + _tag, (await svc.GetBaseModuleById(b1)).Name);

        Assert.False((await svc.EditBaseModule(b2, new BaseModuleDTO { Name = "B2b" })).Err);
        Assert.False((await svc.EditBaseModuleTranslation(t2, new BaseModuleTranslationDTO { Name = "B1-en2", LanguageId = en })).Err);
        Assert.False((await svc.DeleteBaseModuleTranslation(t1)).Err);
        // t1 was deleted, so the English translation edited to "B1-en2" is the only one left.
        Assert.Equal("B1-en2", Assert.Single(await svc.GetBaseModuleTranslations(b1)).Name);
        Assert.Equal("B2b", db.AuthBaseModules.AsNoTracking().Single(b => b.Id == b2).Name);
        Assert.True((await svc.EditBaseModule(-1, new BaseModuleDTO { Name = "x" })).Err);

        // Deleting b1 also removes its translation rows, as the next two checks show.
        Assert.False((await svc.DeleteBaseModule(b1)).Err);
        Assert.False(db.AuthBaseModules.AsNoTracking().Any(b => b.Id == b1));
        Assert.False(db.AuthBaseModulesTranslations.AsNoTracking().Any(t => t.BaseModuleId == b1));
        // A missing base module reads as null rather than throwing.
        Assert.Null(await svc.GetBaseModuleById(b1));
    }

    [Fact]
    public async Task Module_sync_gives_every_user_of_the_unit_every_module_once()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IModuleSyncService>();
        var unit = await NewUnit(db);
        var u1 = await NewUser(db, unit.Id, "S1");
        var u2 = await NewUser(db, unit.Id, "S2");
        // The modules and the one existing assignment are inserted directly through the context,
        // so the sync starts from a known state.
        var m1 = new AuthModule { UnitId = unit.Id, Name = "S1" };
        var m2 = new AuthModule { UnitId = unit.Id, Name = "S2" };
        db.AuthModules.AddRange(m1, m2);
        await db.SaveChangesAsync();
        db.AuthUserModules.Add(new AuthUserModule { UserId = u1.Id, ModuleId = m1.Id, UnitId = unit.Id });
        await db.SaveChangesAsync();

        // Two users times two modules gives four pairs. u1 already has m1, so the first sync
        // reports 3 assignments.
        var first = await svc.SyncModulesForUnitAsync(unit.Id);
        Assert.False(first.Err);
        Assert.Contains("3 assignment", first.Message);
        var pairs = db.AuthUserModules.AsNoTracking().Where(um => um.UnitId == unit.Id).Select(um => new { um.UserId, um.ModuleId }).ToList();
        // A Distinct count equal to the plain count shows no pair was written twice.
        Assert.Equal(4, pairs.Distinct().Count());
        Assert.Equal(4, pairs.Count);
        Assert.Contains(pairs, p => p.UserId == u2.Id && p.ModuleId == m2.Id);

        // A second sync has nothing to add and reports 0, leaving exactly four rows.
        Assert.Contains("0 assignment", (await svc.SyncModulesForUnitAsync(unit.Id)).Message);
        Assert.Equal(4, db.AuthUserModules.AsNoTracking().Count(um => um.UnitId == unit.Id));
        // An unknown unit reports Err.
        Assert.True((await svc.SyncModulesForUnitAsync(-1)).Err);
    }

    [Fact]
    public async Task Languages_are_listed_found_and_edited_and_currencies_listed_by_name()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<ILanguageService>();
        // The codes carry the tag so these languages can be found among the seeded ones.
        var l1 = new AuthLanguage { Name = "L1", Code = "a" + _tag, NativeName = "N1", Active = true };
        var l2 = new AuthLanguage { Name = "L2", Code = "b" + _tag, NativeName = "N2", Active = true };
        db.AuthLanguages.AddRange(l1, l2);
        await db.SaveChangesAsync();

        // An empty UserDTO still lists both the seeded "ro" and the languages added here.
        var codes = (await svc.GetAllLanguagesAsync(new UserDTO())).Select(l => l.Code).ToList();
        Assert.Contains("ro", codes);
        Assert.Contains(l2.Code, codes);
        Assert.Equal("N1", (await svc.GetLanguageByIdAsync(l1.Id, new UserDTO())).NativeName);
        Assert.Equal(l2.Id, (await svc.GetLanguageByCodeAsync(l2.Code)).Id);

        // The edit DTO sets no Name; the check below reads NativeName, Code, Active and Isocode.
        var edit = new LanguageDTO { NativeName = "N1b", Code = "c" + _tag, Active = false, IsDefault = 0, FlagUrl = "f", Isoname = "iso", Isocode = "ic", IsAccepted = true };
        Assert.False((await svc.EditAsync(l1.Id, edit, new UserDTO())).Err);
        var stored = db.AuthLanguages.AsNoTracking().Single(l => l.Id == l1.Id);
        Assert.Equal(("N1b", "c" + _tag, false, "ic"), (stored.NativeName, stored.Code, stored.Active.Value, stored.Isocode));
        // Editing language -1 reports Err.
        Assert.True((await svc.EditAsync(-1, edit, new UserDTO())).Err);

        // The currencies are added with "zz" first, so the order checked below comes from the
        // listing, not from insertion.
        db.AuthCurrencies.AddRange(new AuthCurrency { Code = "Z" + _tag, NativeName = "zz " + _tag }, new AuthCurrency { Code = "A" + _tag, NativeName = "aa " + _tag });
        await db.SaveChangesAsync();
        var names = (await scope.ServiceProvider.GetRequiredService<ICurrencyService>().GetAllCurrencies()).Select(c => c.NativeName).ToList();
        Assert.Contains("Euro", names);
        // GetAllCurrencies is expected to sort by native name: "aa" before "zz", and the seeded
        // "Euro" before "Leu românesc".
        Assert.True(names.IndexOf("aa " + _tag) < names.IndexOf("zz " + _tag));
        Assert.True(names.IndexOf("Euro") < names.IndexOf("Leu românesc"));
    }

    [Fact]
    public async Task Departments_with_leader_representative_and_users()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IDepartmentService>();
        var unit = await NewUnit(db);
        var leader = await NewUser(db, unit.Id, "Leader");
        var rep = await NewUser(db, unit.Id, "Rep");
        var other = await NewUser(db, unit.Id, "Other");
        // me is a plain user of the new unit; AddDepartment below ignores the unit argument for
        // it.
        var me = new UserDTO { Id = leader.Id, UnitId = unit.Id };

        // A super-admin caller places the department in the unit given as the last argument.
        var parent = (await svc.AddDepartment(new UserDTO { IsSuperAdmin = true }, new DepartmentDTO { Name = "Parent", Code = "P" }, unit.Id)).Id;
        // A user who is no super admin adds to their own unit, whatever unit is named.
        var child = (await svc.AddDepartment(me, new DepartmentDTO { Name = "Child", ParentId = parent, LeaderId = leader.Id }, -1)).Id;
        // The child lands in the caller's unit even though -1 was passed.
        Assert.Equal(unit.Id, db.AuthDepartments.AsNoTracking().Single(d => d.Id == child).UnitId);
        var listed = (await svc.GetAllDepartments(me, unit.Id)).Single(d => d.Id == child);
        // The listing resolves ParentName from the parent department and LeaderName from the
        // leader's person.
        Assert.Equal(("Parent", leader.Id, "Leader " + _tag), (listed.ParentName, listed.LeaderId.Value, listed.LeaderName));

        // Adds rep and other to the child.
        await svc.AddUsersToDepartment(child, [rep.Id, other.Id], me);
        // Three users are listed, so creating the child with a LeaderId also linked the leader as
        // a member.
        Assert.Equal(3, (await svc.GetAllDepartmentUsers(me, child)).Count());
        // The parent has no members, so all three users of the unit are outside it.
        Assert.Equal(3, (await svc.GetUsersNotInDepartment(me, parent)).Count());
        Assert.Empty(await svc.GetUsersNotInDepartment(me, child));

        // Moving the leadership to rep leaves exactly one row flagged IsLeader, and that row is
        // rep's; the former leader's flag is cleared.
        Assert.False((await svc.EditDepartment(child, new DepartmentDTO { UnitId = unit.Id, Name = "Child2", ParentId = parent, LeaderId = rep.Id })).Err);
        var links = db.AuthUserDepartments.AsNoTracking().Where(ud => ud.DepartmentId == child).ToList();
        Assert.Equal(rep.Id, links.Single(l => l.IsLeader == true).UserId);
        Assert.Equal(rep.Id, (await svc.GetDepartmentLeaderAsync(child)).Id);
        Assert.Equal("Rep " + _tag, (await svc.GetDepartmentById(child)).LeaderName);
        // The representative flag is set on a tracked entity and saved directly; the test uses no
        // service call for it.
        db.AuthUserDepartments.Single(ud => ud.DepartmentId == child && ud.UserId == other.Id).IsRepresentative = true;
        await db.SaveChangesAsync();
        Assert.Equal(other.Id, (await svc.GetADepartmentRepresentativeAsync(child)).Id);
        Assert.Equal(3, (await svc.GetAllUsersOfDepartment(child)).Count());
        // Editing department -1 reports Err.
        Assert.True((await svc.EditDepartment(-1, new DepartmentDTO())).Err);

        // A leader with no person record reads as no named leader.
        var bare = new AuthUser { UnitId = unit.Id, UserName = "Bare" + _tag, EmailAddress = "Bare" + _tag + "@test.ro" };
        // This user is saved without a person record.
        db.AuthUsers.Add(bare);
        await db.SaveChangesAsync();
        // With a leader who has no person, the department is created but its LeaderName reads
        // null.
        var led = (await svc.AddDepartment(me, new DepartmentDTO { Name = "Led", LeaderId = bare.Id }, -1)).Id;
        Assert.Null((await svc.GetDepartmentById(led)).LeaderName);
        Assert.False((await svc.DeleteDepartment(led)).Err);

        // Led is gone and the leader belongs to the child, so the parent is the only department
        // not yet his.
        Assert.Equal(parent, Assert.Single(await svc.GetDepartmentsNotForUser(me, leader.Id)).Id);
        Assert.False((await svc.AddDepartmentsToUser(leader.Id, [parent])).Err);
        Assert.True(db.AuthUserDepartments.AsNoTracking().Any(ud => ud.UserId == leader.Id && ud.DepartmentId == parent));
        Assert.False((await svc.DeleteUserDepartments([parent], leader.Id)).Err);
        Assert.False(db.AuthUserDepartments.AsNoTracking().Any(ud => ud.UserId == leader.Id && ud.DepartmentId == parent));
        // Removing the same link again reports Err.
        Assert.True((await svc.DeleteUserDepartments([parent], leader.Id)).Err);

        // Removing a user from one department keeps the user's other departments.
        await svc.AddUsersToDepartment(parent, [other.Id], me);
        // The user is in both the child and the parent; only the child link is removed.
        Assert.False((await svc.DeleteDepartmentUsers(child, [other.Id], me)).Err);
        Assert.Equal(parent, db.AuthUserDepartments.AsNoTracking().Single(ud => ud.UserId == other.Id).DepartmentId);
        // A second removal finds no link and reports Err.
        Assert.True((await svc.DeleteDepartmentUsers(child, [other.Id], me)).Err);
        // Deleting the child removes its user links as well as the department row.
        Assert.False((await svc.DeleteDepartment(child)).Err);
        Assert.False(db.AuthUserDepartments.AsNoTracking().Any(ud => ud.DepartmentId == child));
        Assert.False(db.AuthDepartments.AsNoTracking().Any(d => d.Id == child));

        Assert.False((await svc.AddDepartments([new DepartmentDTO { UnitId = unit.Id, Name = "D1" }, new DepartmentDTO { UnitId = unit.Id, Name = "D2" }])).Err);
        // Child and Led are deleted, so the selectbox lists the two new departments plus the
        // parent.
        Assert.Equal(["D1", "D2", "Parent"], (await svc.GetAllDepartmentsForParentSelectbox(me)).Select(d => d.Name).Order());
    }

    [Fact]
    public async Task Positions_and_their_users()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IPositionService>();
        var unit = await NewUnit(db);
        var user = await NewUser(db, unit.Id, "Pos");
        var me = new UserDTO { Id = user.Id, UnitId = unit.Id };

        var p1 = (await svc.AddPosition(me, new PositionDTO { Position = "Clerk" }, -1)).Id;
        // A super-admin caller uses the unit passed in.
        var p2 = (await svc.AddPosition(new UserDTO { IsSuperAdmin = true }, new PositionDTO { Position = "Head" }, unit.Id)).Id;
        Assert.Equal(unit.Id, db.AuthPositions.AsNoTracking().Single(p => p.Id == p1).UnitId);
        Assert.Equal(["Clerk", "Head"], (await svc.GetAllPositions(me, unit.Id)).Select(p => p.Position).Order());
        Assert.False((await svc.AddPositions([new PositionDTO { UnitId = unit.Id, Position = "Aide" }])).Err);

        Assert.False((await svc.EditPosition(p1, new PositionDTO { UnitId = unit.Id, Position = "Clerk2" })).Err);
        Assert.Equal("Clerk2", (await svc.GetPositionById(p1)).Position);
        Assert.Equal("Clerk2", db.AuthPositions.AsNoTracking().Single(p => p.Id == p1).Position);
        Assert.True((await svc.EditPosition(-1, new PositionDTO())).Err);

        Assert.False((await svc.AddPositionsToUser(user.Id, [p1, p2])).Err);
        // Re-adding p1 is not an error and adds no row, so the user keeps two links, both in the
        // unit.
        Assert.False((await svc.AddPositionsToUser(user.Id, [p1])).Err);
        Assert.Equal(2, db.AuthUserPositions.AsNoTracking().Count(up => up.UserId == user.Id && up.UnitId == unit.Id));
        // Aide was never assigned, so it is the only position not for the user.
        Assert.Equal("Aide", Assert.Single(await svc.GetPositionsNotForUser(me, user.Id)).Position);
        // An unknown user reports Err.
        Assert.True((await svc.AddPositionsToUser(-1, [p1])).Err);

        // Removing p1 leaves only the p2 link; repeating the removal reports Err.
        Assert.False((await svc.DeleteUserPositions([p1], user.Id)).Err);
        Assert.Equal(p2, db.AuthUserPositions.AsNoTracking().Single(up => up.UserId == user.Id).PositionId);
        Assert.True((await svc.DeleteUserPositions([p1], user.Id)).Err);

        // The user's remaining link goes with the position, and so does a default pointing at it.
        db.AuthUsers.Single(u => u.Id == user.Id).DefaultPositionId = p2;
        await db.SaveChangesAsync();
        // Deleting p2 removes the user's link to it and sets the user's DefaultPositionId back to
        // null.
        Assert.False((await svc.DeletePosition(p2)).Err);
        Assert.False(db.AuthPositions.AsNoTracking().Any(p => p.Id == p2));
        Assert.False(db.AuthUserPositions.AsNoTracking().Any(up => up.UserId == user.Id));
        Assert.Null(db.AuthUsers.AsNoTracking().Single(u => u.Id == user.Id).DefaultPositionId);
        // A second delete of the same position reports Err.
        Assert.True((await svc.DeletePosition(p2)).Err);
    }

    [Fact]
    public async Task Groups_and_membership_removal_touches_only_the_named_group()
    {
        var (scope, db) = Start();
        using var _ = scope;
        var svc = scope.ServiceProvider.GetRequiredService<IGroupService>();
        var unit = await NewUnit(db);
        var u1 = await NewUser(db, unit.Id, "G1");
        var u2 = await NewUser(db, unit.Id, "G2");
        var me = new UserDTO { Id = u1.Id, UnitId = unit.Id };

        // The plain caller's group goes into the caller's unit despite the -1.
        var g1 = (await svc.AddGroup(me, new GroupDTO { Name = "One" }, -1)).Id;
        var g2 = (await svc.AddGroup(new UserDTO { IsSuperAdmin = true }, new GroupDTO { Name = "Two" }, unit.Id)).Id;
        Assert.Equal(["One", "Two"], (await svc.GetAllGroups(me, unit.Id)).Select(g => g.Name).Order());

        await svc.AddUsersToGroup(g1, [u1.Id, u2.Id], me);
        // u1 is in both groups and u2 only in g1, so u2 is the single user outside g2.
        await svc.AddUsersToGroup(g2, [u1.Id], me);
        Assert.Equal(2, (await svc.GetAllGroupUsers(me, g1)).Count());
        Assert.Equal(u2.Id, Assert.Single(await svc.GetUsersNotInGroup(me, g2)).Id);

        // u1 leaves g1; the check below shows the g2 membership survives.
        Assert.False((await svc.DeleteGroupUsers(g1, [u1.Id], me)).Err);
        var links = db.AuthUserGroups.AsNoTracking().Where(ug => ug.UserId == u1.Id).Select(ug => ug.GroupId).ToList();
        Assert.Equal(g2, Assert.Single(links));
        // Removing a membership that no longer exists reports Err.
        Assert.True((await svc.DeleteGroupUsers(g1, [u1.Id], me)).Err);

        // Renames g2; an edit of group -1 reports Err.
        Assert.False((await svc.EditGroup(g2, new GroupDTO { UnitId = unit.Id, Name = "Two2" })).Err);
        Assert.Equal("Two2", (await svc.GetGroupById(g2)).Name);
        Assert.True((await svc.EditGroup(-1, new GroupDTO())).Err);
        // Deleting g2 removes its membership rows with it; a second delete reports Err.
        Assert.False((await svc.DeleteGroup(g2)).Err);
        Assert.False(db.AuthGroups.AsNoTracking().Any(g => g.Id == g2));
        Assert.False(db.AuthUserGroups.AsNoTracking().Any(ug => ug.GroupId == g2));
        Assert.True((await svc.DeleteGroup(g2)).Err);
    }
}
