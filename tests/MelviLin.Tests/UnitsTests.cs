/*
 * Integration tests for the unit services of the running host, each running in its own DI scope
 * against the shared database. Every test first calls SeedAsync, which runs the program's data
 * init, ensures a template unit 1 and a super-admin user, and adds a fresh base module. Units are
 * then created through AddUnitAndCompanyAsync with names made unique by Tag, so tests never
 * collide on shared data. Results are checked through the services and through the context, after
 * clearing the change tracker or with AsNoTracking, so the stored rows are what is compared.
 */
using System.Text;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using MelviLin.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MelviLin.Tests;

// Nomenclature sample used: Cluj (12) with Cluj-Napoca 54984 and Florești 57715, Iași (22) with Iași 95079.
[Collection(nameof(ProgramCollection))]
public class UnitsTests(ProgramFactory factory)
{
    // Its Id is a stored user's (the audit rows refer to it), set by SeedAsync.
    private static readonly UserDTO SuperAdmin = new() { IsSuperAdmin = true };
    /// <summary>
    /// Content the logo services accept for a .png upload. The same bytes padded past 1 MB are
    /// refused for size alone.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

    /// <summary>
    /// Ten hex characters of a new GUID, used as suffixes so the names, CIFs and e-mails of each
    /// test's rows do not clash with rows left by other tests or earlier runs.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Builds a locality request whose first zone becomes DefaultZone, or null when no zone is
    /// given. Each zone gets a description built from its name.
    /// </summary>
    private static UnitLocalityDTO Locality(int county, int settlement, bool main, string rank = "I", params string[] zones) =>
        new() { CountyCode = county, SettlementCode = settlement, IsMain = main, Rank = rank, DefaultZone = zones.FirstOrDefault(),
            Zones = zones.Select(z => new UnitLocalityZoneDTO { Zone = z, Description = "zone " + z }).ToList() };

    /// <summary>
    /// Builds a request for an active unit whose company name, CIF ("RO" + name), e-mail and theme
    /// ("dark-" + name) all derive from name, so assertions can check them from the name alone. It
    /// carries one address, one module on the given base module with the given translations, and
    /// local file storage. localities may be null, as several tests pass.
    /// </summary>
    private static UnitDTO NewUnit(string name, int baseModuleId, List<UnitLocalityDTO> localities, params ModuleTranslationDTO[] translations) => new()
    {
        IsActive = true,
        Company = new CompanyDTO
        {
            Name = name, Cif = "RO" + name, EmailAddress = name + "@example.ro",
            Addresses = new List<AddressDTO> { new() { Country = "Romania", County = "Cluj", Settlement = "Cluj-Napoca", Street = "Strada Memorandumului", Number = "28" } }
        },
        Modules = new List<ModuleDTO> { new() { Name = "Registratura", Url = "/reg", BaseModule = new BaseModuleDTO { Id = baseModuleId }, ModuleTranslations = translations.ToList() } },
        UnitDetails = new UnitDetailsDTO { DevExtremeTheme = "dark-" + name, FileStorageProvider = "Local" },
        Localities = localities
    };

    // Languages and API types through the program's own data init; unit 1 (the template) and a base module of this run.
    private static async Task<int> SeedAsync(IServiceProvider services)
    {
        var db = services.GetRequiredService<IAuthApplicationDbContext>();
        services.GetRequiredService<IAuthDataInit>().Init(services.GetRequiredService<IOptions<AppSettings>>().Value.JWT.Secret);
        // Unit 1 is created once per database and then kept. New units copy template modules from
        // it, and the names list returns it without a company.
        if (!await db.AuthUnits.AnyAsync(u => u.Id == 1))
        {
            // The explicit Id 1 bypasses the identity sequence. Without the setval step below, the
            // next generated Id could be 1 again and the insert would fail on the key.
            db.AuthUnits.Add(new AuthUnit { Id = 1, Name = "Template", IsActive = true, LanguageId = 1, Uniqueidentifier = Guid.NewGuid().ToString("N") });
            await db.Instance.SaveChangesAsync();
            // setval to MAX("Id") makes the next generated Id MAX + 1. For example, with only unit
            // 1 stored, the next unit gets Id 2. The table name is quoted because it contains a
            // dot.
            await db.Instance.Database.ExecuteSqlRawAsync("SELECT setval(pg_get_serial_sequence('\"auth.units\"', 'Id'), (SELECT MAX(\"Id\") FROM \"auth.units\"))");
        }
        // Looked up by name, so repeated seeds across tests share one admin row instead of adding
        // one each time.
        var admin = await db.AuthUsers.FirstOrDefaultAsync(u => u.UserName == "units-superadmin");
        if (admin == null)
        {
            admin = new AuthUser { UserName = "units-superadmin", IsActive = true, IsSuperAdmin = true };
            db.AuthUsers.Add(admin);
        }
        // A new base module on every call, named with Tag, so each test's modules and credentials
        // hang off a base module no other test uses.
        var baseModule = new AuthBaseModule { Name = "base-" + Tag() };
        db.AuthBaseModules.Add(baseModule);
        // One save covers the admin, when new, and the base module, giving both their generated
        // Ids before they are read.
        await db.Instance.SaveChangesAsync();
        // Every seed writes the same stored admin's Id into the shared static, so the value stays
        // consistent whichever test seeds first.
        SuperAdmin.Id = admin.Id;
        return baseModule.Id;
    }

    /// <summary>
    /// A failed create fails the test with the service's own message. Otherwise the new unit's Id
    /// from the result is returned.
    /// </summary>
    private static async Task<int> CreateAsync(IServiceProvider services, UnitDTO dto)
    {
        var result = await services.GetRequiredService<IUnitService>().AddUnitAndCompanyAsync(dto, SuperAdmin, 1);
        Assert.False(result.Err, result.Message);
        return result.Id;
    }

    /// <summary>
    /// Wraps the whole array, from offset 0, as a form field named "file" with the given file name.
    /// </summary>
    private static IFormFile File(byte[] content, string name) => new FormFile(new MemoryStream(content), 0, content.Length, "file", name);

    [Fact]
    public async Task AddUnitAndCompanyAsync_stores_two_units_with_company_template_modules_details_and_localities()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var baseId = await SeedAsync(scope.ServiceProvider);
        string a = "A" + Tag(), b = "B" + Tag();

        var unitA = await CreateAsync(scope.ServiceProvider, NewUnit(a, baseId,
            new List<UnitLocalityDTO> { Locality(12, 54984, true, "I", "a", "B"), Locality(12, 57715, false, "IV") },
            new ModuleTranslationDTO { LanguageId = 1, Title = "A-ro" }));
        // The template gets this base module after unit A has one: unit B must still copy from unit 1.
        var template = new AuthModule { UnitId = 1, Name = "Template", BaseModuleId = baseId };
        template.AuthModuleTranslations.Add(new AuthModuleTranslation { LanguageId = 1, Title = "Template-ro", Description = "t" });
        template.AuthModuleTranslations.Add(new AuthModuleTranslation { LanguageId = 2, Title = "Template-en", Description = "t" });
        db.AuthModules.Add(template);
        await db.Instance.SaveChangesAsync();
        // Unit B passes no translations, so its one module's translations can only come from the
        // template's two, as checked below.
        var unitB = await CreateAsync(scope.ServiceProvider, NewUnit(b, baseId, new List<UnitLocalityDTO> { Locality(22, 95079, true, "II") }));

        // Clearing the tracker makes the query load rows from the database instead of returning
        // entities the services still track.
        db.Instance.ChangeTracker.Clear();
        var units = await db.AuthUnits.Include(u => u.Company).ThenInclude(c => c.AuthCompanyLocations).ThenInclude(l => l.Address)
            .Include(u => u.AuthModules).ThenInclude(m => m.AuthModuleTranslations).Include(u => u.AuthUnitDetail)
            .Where(u => u.Id == unitA || u.Id == unitB).ToDictionaryAsync(u => u.Id);
        Assert.Equal("RO" + a, units[unitA].Company.Cif);
        Assert.Equal(unitA, units[unitA].Company.UnitId);
        Assert.Equal("Strada Memorandumului", Assert.Single(units[unitA].Company.AuthCompanyLocations).Address.Street);
        // Unit A keeps only its own translation, because the template module was added after unit
        // A was created.
        Assert.Equal(new[] { "A-ro" }, Assert.Single(units[unitA].AuthModules).AuthModuleTranslations.Select(t => t.Title));
        // Sorting the titles makes the check independent of load order.
        Assert.Equal(new[] { "Template-en", "Template-ro" }, Assert.Single(units[unitB].AuthModules).AuthModuleTranslations.Select(t => t.Title).OrderBy(t => t));
        Assert.Equal("dark-" + b, units[unitB].AuthUnitDetail.DevExtremeTheme);

        var localities = await db.AuthUnitLocalities.Include(l => l.AuthUnitLocalityZones).Where(l => l.UnitId == unitA).OrderBy(l => l.SettlementCode).ToListAsync();
        // Sorted by settlement code, 54984 before 57715, so Cluj-Napoca comes first. The names and
        // county are filled from the nomenclature, since the request gave only codes.
        Assert.Equal(new[] { "Cluj-Napoca", "Florești" }, localities.Select(l => l.Settlement));
        Assert.Equal("Cluj", localities[0].County);
        Assert.Equal(54984, localities[0].SirutaCode);
        Assert.True(localities[0].IsMain);
        // The request gave default zone "a" and zones "a" and "B". Both the default and the zones
        // come back upper-cased.
        Assert.Equal("A", localities[0].DefaultZone);
        Assert.Equal(new[] { "A", "B" }, localities[0].AuthUnitLocalityZones.Select(z => z.Zone).OrderBy(z => z));
        Assert.Equal("Iași", (await db.AuthUnitLocalities.SingleAsync(l => l.UnitId == unitB)).Settlement);
    }

    [Fact]
    public async Task AddUnitAndCompanyAsync_rejects_an_unknown_locality_and_stores_nothing()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var baseId = await SeedAsync(scope.ServiceProvider);
        var name = "X" + Tag();

        // Settlement 999999 is not in the nomenclature for county 12.
        var result = await scope.ServiceProvider.GetRequiredService<IUnitService>().AddUnitAndCompanyAsync(
            NewUnit(name, baseId, new List<UnitLocalityDTO> { Locality(12, 999999, true) }), SuperAdmin, 1);

        Assert.True(result.Err);
        Assert.Equal("UnitLocalities.NotInNomenclature", result.Title);
        // No company with this name exists afterwards, so a rejected locality leaves no partial
        // unit or company behind.
        Assert.False(await db.AuthCompanies.AnyAsync(c => c.Name == name));
    }

    [Fact]
    public async Task Unit_reads_return_company_addresses_modules_details_localities_and_configuration()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var units = scope.ServiceProvider.GetRequiredService<IUnitService>();
        var baseId = await SeedAsync(scope.ServiceProvider);
        string a = "R" + Tag(), b = "S" + Tag();
        // The non-main locality is listed first here, yet the read below returns Cluj-Napoca
        // before Florești, so the returned order does not follow the request.
        var unitA = await CreateAsync(scope.ServiceProvider, NewUnit(a, baseId,
            new List<UnitLocalityDTO> { Locality(12, 57715, false, "IV"), Locality(12, 54984, true) }, new ModuleTranslationDTO { LanguageId = 1, Title = "A-ro" }));
        var unitB = await CreateAsync(scope.ServiceProvider, NewUnit(b, baseId, new List<UnitLocalityDTO> { Locality(22, 95079, true) }));
        // The unit's unique identifier serves as the key for the by-key reads.
        var key = (await db.AuthUnits.FindAsync(unitA)).Uniqueidentifier;
        // GetAllUnitsNames reads each unit's company e-mail options.
        db.Instance.Add(new AuthModuleGenericExtraOption { CompanyId = (await db.AuthUnits.FindAsync(unitA)).CompanyId.Value });
        await db.Instance.SaveChangesAsync();
        // A user of unit A without super-admin rights, used to check that reads stay within its
        // own unit.
        var userOfA = new UserDTO { Id = 2, UnitId = unitA };

        var unit = await units.GetUnitById(unitA, userOfA, 1);
        Assert.Equal(a, unit.Company.Name);
        Assert.Equal("Cluj-Napoca", Assert.Single(unit.Company.Addresses).Settlement);
        Assert.Equal("A-ro", Assert.Single(unit.Modules).Title);
        Assert.Equal("dark-" + a, unit.UnitDetails.DevExtremeTheme);
        Assert.Equal("dark-" + a, unit.UnitConfiguration.DevExtremeTheme);
        Assert.Equal(new[] { "Cluj-Napoca", "Florești" }, unit.Localities.Select(l => l.Settlement));
        // A unit outside the user's own unit reads as null rather than as an error.
        Assert.Null(await units.GetUnitById(unitB, userOfA, 1));

        Assert.Equal(unitA, (await units.GetUnitByUniqueIdentifier(key)).Id);
        Assert.Equal(unitB, (await units.GetUnitByCompanyNameAsync(b, SuperAdmin)).Id);
        Assert.Equal(b, await units.GetUnitCompanyNameAsync(unitB, SuperAdmin));
        Assert.Contains(await units.GetAllUnits(SuperAdmin, 1), u => u.Id == unitB && u.Company.Cif == "RO" + b);
        // For this user the list holds only unit A, while the super admin's list includes unit B.
        Assert.Equal(unitA, Assert.Single(await units.GetAllUnits(userOfA, 1)).Id);
        var names = Assert.Single(await units.GetAllUnitsNames(userOfA));
        Assert.Equal("RO" + a, names.Company.TIN);
        // The options row added above for unit A's company is what makes ExtraOptions non-null.
        Assert.NotNull(names.Company.ExtraOptions);
        // Unit B has no e-mail options row and the template unit 1 no company.
        var allNames = (await units.GetAllUnitsNames(SuperAdmin)).ToDictionary(n => n.Id);
        Assert.Null(allNames[unitB].Company.ExtraOptions);
        Assert.Null(allNames[1].Company);
        // The configuration read by unit Id carries the theme set through the unit details on
        // creation.
        Assert.Equal("dark-" + b, (await units.GetUnitConfigurationByUnitIdAsync(unitB, SuperAdmin)).DevExtremeTheme);
        Assert.Equal(unitA, (await units.GetUnitConfigurationByUniqueIdentifierAsync(key)).UnitId);
    }

    [Fact]
    public async Task EditAsync_saves_company_sets_and_localities_and_audits_a_confirmed_storage_change()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var units = scope.ServiceProvider.GetRequiredService<IUnitService>();
        var baseId = await SeedAsync(scope.ServiceProvider);
        var name = "E" + Tag();
        var id = await CreateAsync(scope.ServiceProvider, NewUnit(name, baseId, new List<UnitLocalityDTO> { Locality(12, 54984, true) }));

        // Edits start from the DTO the service itself returns, so fields that are not changed
        // round-trip unchanged.
        var dto = await units.GetUnitById(id, SuperAdmin, 1);
        dto.Company.Name = name + "-renamed";
        dto.Departments.Add(new DepartmentDTO { Name = "Contabilitate", Code = "CTB" });
        dto.Departments.Add(new DepartmentDTO { Name = "Juridic", Code = "JUR" });
        dto.Positions.Add(new PositionDTO { Position = "Referent" });
        dto.Positions.Add(new PositionDTO { Position = "Consilier" });
        // A module with Id -1 is added alongside the existing one, and both are stored after the
        // edit.
        dto.Modules.Add(new ModuleDTO { Id = -1, Name = "Nou", Url = "/nou" });
        // The main locality moves from Cluj-Napoca to 55268, which the check below shows is Turda.
        dto.Localities = new List<UnitLocalityDTO> { Locality(12, 54984, false), Locality(12, 55268, true, "II") };
        dto.UnitDetails.FileStorageProvider = "Azure";
        dto.AzureStorage = new UnitAzureStorageDTO { ConnectionString = "UseDevelopmentStorage=true", Container = "files" };

        // The first call only reports that the provider change needs confirmation. The same DTO is
        // then sent again with ConfirmStorageProviderChange set.
        var refused = await units.EditAsync(id, dto, SuperAdmin);
        Assert.Equal("STORAGE_PROVIDER_CHANGE_REQUIRES_CONFIRMATION", refused.Status);

        dto.ConfirmStorageProviderChange = true;
        var result = await units.EditAsync(id, dto, SuperAdmin);

        Assert.False(result.Err, result.Message);
        db.Instance.ChangeTracker.Clear();
        var stored = await db.AuthUnits.Include(u => u.Company).Include(u => u.AuthModules).Include(u => u.AuthDepartments)
            .Include(u => u.AuthPositions).Include(u => u.AuthUnitDetail).SingleAsync(u => u.Id == id);
        Assert.Equal(name + "-renamed", stored.Company.Name);
        Assert.Equal(new[] { "Nou", "Registratura" }, stored.AuthModules.Select(m => m.Name).OrderBy(n => n));
        Assert.Equal(new[] { "CTB", "JUR" }, stored.AuthDepartments.Select(d => d.Code).OrderBy(c => c));
        Assert.Equal(new[] { "Consilier", "Referent" }, stored.AuthPositions.Select(p => p.Position).OrderBy(p => p));
        Assert.Equal("Azure", stored.AuthUnitDetail.FileStorageProvider);
        Assert.Equal("Turda", (await db.AuthUnitLocalities.SingleAsync(l => l.UnitId == id && l.IsMain)).Settlement);
        // The connection string is stored as the API key of the unit's AzureBlobStorage
        // credential.
        Assert.Equal("UseDevelopmentStorage=true", (await db.AuthApiCredentials.SingleAsync(c => c.UnitId == id && c.ApiType.Name == "AzureBlobStorage")).ApiKey);
        // The security event's Details text holds the JSON pair "to":"Azure", which records the
        // new provider.
        Assert.Contains("\"to\":\"Azure\"", (await db.AuthSecurityEvents.SingleAsync(e => e.UnitId == id && e.EventType == "UnitStorageProviderChanged")).Details);
    }

    [Fact]
    public async Task DisableUnit_deactivates_a_unit_and_reports_an_unknown_one_as_an_error()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var units = scope.ServiceProvider.GetRequiredService<IUnitService>();
        // With null localities the unit is created without any.
        var id = await CreateAsync(scope.ServiceProvider, NewUnit("D" + Tag(), await SeedAsync(scope.ServiceProvider), null));

        var result = await units.DisableUnit(id, SuperAdmin);
        // int.MaxValue serves as an Id that no unit has.
        var unknown = await units.DisableUnit(int.MaxValue, SuperAdmin);

        Assert.False(result.Err);
        // AsNoTracking reads the stored flag rather than an entity the service may still track.
        Assert.False((await db.AuthUnits.AsNoTracking().SingleAsync(u => u.Id == id)).IsActive);
        Assert.True(unknown.Err);
        Assert.Equal("Unit not found", unknown.Message);
    }

    [Fact]
    public async Task SyncUnitAddressesAsync_updates_adds_and_removes_the_company_addresses()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var units = scope.ServiceProvider.GetRequiredService<IUnitService>();
        var dto = NewUnit("Y" + Tag(), await SeedAsync(scope.ServiceProvider), null);
        // A second address gives the sync below one address to remove.
        dto.Company.Addresses.Add(new AddressDTO { Settlement = "Dej", Street = "Strada Unirii" });
        var id = await CreateAsync(scope.ServiceProvider, dto);
        // The kept address carries its stored Id, which lets the sync update it in place. Its
        // number changes from 28 to 30.
        var kept = (await units.GetUnitById(id, SuperAdmin, 1)).Company.Addresses.Single(a => a.Settlement == "Cluj-Napoca");
        kept.Number = "30";

        // The list holds the changed kept address and a new Turda address, and leaves out Dej.
        // That means one update, one insert and one delete.
        var result = await units.SyncUnitAddressesAsync(id, new List<AddressDTO> { kept, new() { Settlement = "Turda", Street = "Piața Republicii" } }, SuperAdmin);

        Assert.False(result.Err, result.Message);
        db.Instance.ChangeTracker.Clear();
        var addresses = await db.AuthCompanyLocations.Where(l => l.UnitId == id).Select(l => l.Address).OrderBy(a => a.Settlement).ToListAsync();
        Assert.Equal(new[] { "Cluj-Napoca", "Turda" }, addresses.Select(a => a.Settlement));
        Assert.Equal("30", addresses[0].Number);
        // The same Id shows the address was updated rather than deleted and inserted again.
        Assert.Equal(kept.Id, addresses[0].Id);

        // Turda is still used by a bank, so removing it fails the last save: the address added before it is undone too.
        db.AuthBanks.Add(new AuthBank { Name = "Banca " + id, AddressId = addresses[1].Id });
        // Saved through the context, so the bank row exists in the database before the next sync
        // tries to remove Turda.
        await db.SaveChangesAsync();
        db.Instance.ChangeTracker.Clear();
        // This sync would add Sibiu and remove Turda, and the whole call reports an error.
        Assert.True((await units.SyncUnitAddressesAsync(id, new List<AddressDTO> { kept, new() { Settlement = "Sibiu", Street = "Strada Ocnei" } }, SuperAdmin)).Err);
        db.Instance.ChangeTracker.Clear();
        // EditAsync handles the addresses the same way and fails the same way with Brașov.
        var edit = await units.GetUnitById(id, SuperAdmin, 1);
        edit.Company.Addresses = new List<AddressDTO> { kept, new() { Settlement = "Brașov", Street = "Strada Lungă" } };
        Assert.True((await units.EditAsync(id, edit, SuperAdmin)).Err);
        db.Instance.ChangeTracker.Clear();
        // Neither Sibiu nor Brașov remains, so each failed call also undid its insert.
        Assert.False(await db.AuthAddresses.AnyAsync(a => a.UnitId == id && (a.Settlement == "Sibiu" || a.Settlement == "Brașov")));
    }

    [Fact]
    public async Task UnitDetails_reads_by_id_key_theme_and_public_configuration_without_secrets()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var details = scope.ServiceProvider.GetRequiredService<IUnitDetailsService>();
        var name = "P" + Tag();
        var id = await CreateAsync(scope.ServiceProvider, NewUnit(name, await SeedAsync(scope.ServiceProvider), null));
        var key = (await db.AuthUnits.FindAsync(id)).Uniqueidentifier;
        // A captcha credential gives the public view a site key to show.
        await scope.ServiceProvider.GetRequiredService<IUnitCredentialsService>().SaveAsync(
            new UnitCredentialSaveDTO { UnitId = id, ApiTypeName = "Captcha", IsEnabled = true, ClientId = "site-key", ApiKey = "secret-key" }, SuperAdmin);

        Assert.Equal("dark-" + name, (await details.GetByUnitIdAsync(id, SuperAdmin)).DevExtremeTheme);
        // A non-admin user of unit 1 gets null for another unit's details.
        Assert.Null(await details.GetByUnitIdAsync(id, new UserDTO { Id = 3, UnitId = 1 }));
        Assert.Equal(key, (await details.GetByUnitKeyAsync(key)).UniqueIdentifier);
        Assert.Equal("dark-" + name, await details.GetThemeAsync(id));
        // The public view exposes the credential's client id as the captcha site key.
        var shown = await details.GetPublicByUnitKeyAsync(key);
        Assert.Equal("site-key", shown.CaptchaSiteApiKey);
        Assert.Equal(id, shown.UnitId);
    }

    [Fact]
    public async Task Logos_are_uploaded_read_and_removed_and_a_logo_over_1_MB_is_refused()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var details = scope.ServiceProvider.GetRequiredService<IUnitDetailsService>();
        var id = await CreateAsync(scope.ServiceProvider, NewUnit("L" + Tag(), await SeedAsync(scope.ServiceProvider), null));
        var key = (await db.AuthUnits.FindAsync(id)).Uniqueidentifier;
        // (1 << 20) + 1 = 1,048,577 bytes, one byte over 1 MB. The Png bytes are copied to its
        // start, so only the size differs from a valid upload.
        var tooLarge = new byte[(1 << 20) + 1];
        Png.CopyTo(tooLarge, 0);

        // All three uploads come before any valid logo: one too large, one a dark variant while no
        // default exists, and one SVG text under a .png name.
        var big = await details.UploadLogoAsync(id, "Default", File(tooLarge, "big.png"), SuperAdmin);
        var darkFirst = await details.UploadLogoAsync(id, "Dark", File(Png, "dark.png"), SuperAdmin);
        var notPng = await details.UploadLogoAsync(id, "Default", File(Encoding.UTF8.GetBytes("<svg></svg>"), "logo.png"), SuperAdmin);
        Assert.Equal("UnitDetails.LogoTooLarge", big.Title);
        Assert.Equal("UnitDetails.LogoDefaultRequired", darkFirst.Title);
        Assert.Equal("UnitDetails.LogoInvalidType", notPng.Title);
        // None of the rejected uploads stored a row.
        Assert.False(await db.AuthUnitLogos.AnyAsync(l => l.UnitId == id));

        // Lower-case "default" is accepted, and the listing below names the variant "Default".
        Assert.False((await details.UploadLogoAsync(id, "default", File(Png, "logo.png"), SuperAdmin)).Err);
        var svg = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><svg xmlns=\"http://www.w3.org/2000/svg\"/>");
        Assert.False((await details.UploadLogoAsync(id, "Dark", File(svg, "dark.svg"), SuperAdmin)).Err);
        Assert.Equal("image/svg+xml", (await details.GetLogoAsync(key, "dark")).ContentType);
        // A null variant reads the default logo.
        Assert.Equal(Png, (await details.GetLogoAsync(key, null)).Content);
        Assert.Equal(new[] { "Default", "Dark" }, (await details.GetByUnitIdAsync(id, SuperAdmin)).LogoVariants);

        // Removing the default is refused while a dark logo still exists.
        Assert.Equal("UnitDetails.LogoDarkExists", (await details.RemoveLogoAsync(id, "Default", SuperAdmin)).Title);
        Assert.False((await details.RemoveLogoAsync(id, "Dark", SuperAdmin)).Err);
        // With the dark logo gone, a request for Dark falls back to the default logo.
        Assert.Equal("Default", (await details.GetLogoAsync(key, "Dark")).Variant);
        Assert.Equal("Default", (await db.AuthUnitLogos.SingleAsync(l => l.UnitId == id)).Variant);
    }

    /// <summary>
    /// Target type for GetSettingsAsync. Only Model is read back, and its value comes from the
    /// legacy model column.
    /// </summary>
    private class OpenAiSettings
    {
        public string Model { get; set; }
    }

    [Fact]
    public async Task Credentials_resolve_module_then_unit_then_legacy_columns_and_are_listed_masked()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var credentials = scope.ServiceProvider.GetRequiredService<IUnitCredentialsService>();
        var baseId = await SeedAsync(scope.ServiceProvider);
        var id = await CreateAsync(scope.ServiceProvider, NewUnit("C" + Tag(), baseId, null));
        // AddUnitAndCompanyAsync has already created this legacy configuration row. Its columns
        // are the last fallback when no credential exists.
        var legacy = await db.AuthUnitConfigurations.SingleAsync(c => c.UnitId == id);
        legacy.SendGridApiKey = "legacy-sendgrid";
        legacy.OpenAiApiKey = "legacy-openai";
        legacy.OpenAiModel = "gpt-legacy";
        await db.Instance.SaveChangesAsync();

        // The type name is given in lower case here and in another case below. Reads by "SendGrid"
        // find both.
        var unitLevel = await credentials.SaveAsync(new UnitCredentialSaveDTO { UnitId = id, ApiTypeName = "sendgrid", IsEnabled = true, ApiKey = "unit-key-123456" }, SuperAdmin);
        // A second credential of the same type, tied to the base module.
        await credentials.SaveAsync(new UnitCredentialSaveDTO { UnitId = id, ApiTypeName = "SendGrid", BaseModuleId = baseId, IsEnabled = true, ApiKey = "mod-key" }, SuperAdmin);
        Assert.False(unitLevel.Err, unitLevel.Message);

        // For that base module the module-level key wins over the unit-level one.
        Assert.Equal("mod-key", (await credentials.GetForModuleAsync(id, "SendGrid", baseId)).ApiKey);
        // Without a base module the unit-level key is returned.
        Assert.Equal("unit-key-123456", (await credentials.GetAsync(id, "SendGrid")).ApiKey);
        // No credential of this type was saved, so the value comes from the legacy columns and is
        // flagged as such.
        var fromLegacy = await credentials.GetAsync(id, "OpenAI");
        Assert.True(fromLegacy.FromLegacyColumns);
        Assert.Equal("gpt-legacy", (await credentials.GetSettingsAsync<OpenAiSettings>(id, "OpenAI")).Model);

        var listed = await credentials.GetByUnitIdAsync(id, SuperAdmin);
        // The unit-level key "unit-key-123456" shows only its last four characters after four
        // dots. The seven-character "mod-key" shows the dots alone.
        Assert.Equal(new[] { "••••3456", "••••" }, listed.Select(c => c.ApiKeyMasked));
        // A non-admin of another unit gets an empty list.
        Assert.Empty(await credentials.GetByUnitIdAsync(id, new UserDTO { Id = 3, UnitId = 1 }));
        // SetEnabledAsync takes the credential Id that SaveAsync returned.
        Assert.False((await credentials.SetEnabledAsync(unitLevel.Id, false, SuperAdmin)).Err);
        Assert.False((await db.AuthApiCredentials.AsNoTracking().SingleAsync(c => c.Id == unitLevel.Id)).IsEnabled);
        Assert.Contains(await credentials.GetApiTypesAsync(), t => t.Name == "AzureBlobStorage");
        Assert.Contains(await credentials.GetBaseModulesAsync(), m => m.Id == baseId);
    }

    [Fact]
    public async Task UnitConfiguration_adds_edits_reads_stores_the_logo_and_upserts_an_api_key()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var configurations = scope.ServiceProvider.GetRequiredService<IUnitConfigurationService>();
        await SeedAsync(scope.ServiceProvider);
        // A legacy unit: no details, no configuration yet.
        var unit = new AuthUnit { Name = "legacy", IsActive = true, LanguageId = 1, Uniqueidentifier = Guid.NewGuid().ToString("N") };
        db.AuthUnits.Add(unit);
        await db.Instance.SaveChangesAsync();

        // Adding a configuration succeeds for a unit that has none.
        Assert.False((await configurations.AddUnitConfigurationAsync(new UnitConfigurationDTO { UnitId = unit.Id, DevExtremeTheme = "light" }, SuperAdmin)).Err);
        var added = await configurations.GetUnitConfigurationByUnitIdAsync(unit.Id, SuperAdmin);
        // Editing and uploading the logo take the configuration's Id, not the unit's.
        var edited = await configurations.EditUnitConfigurationAsync(added.Id, new UnitConfigurationDTO { DevExtremeTheme = "contrast", NetopiaApiKey = "np" }, SuperAdmin);
        var logo = await configurations.UploadLogoAsync(added.Id, File(Png, "logo.png"));
        // The key is sent with surrounding spaces, and both tables checked below store it trimmed.
        var apiKey = await configurations.UpsertApiKeyAsync(new UpsertApiKeyDTO { UnitId = unit.Id, ApiTypeName = "Netopia", Key = " new-key " }, SuperAdmin);

        Assert.False(edited.Err, edited.Message);
        Assert.False(logo.Err, logo.Message);
        Assert.False(apiKey.Err, apiKey.Message);
        db.Instance.ChangeTracker.Clear();
        Assert.Equal("np", (await configurations.GetUnitConfigurationByUnitConfigurationIdAsync(added.Id, SuperAdmin)).NetopiaApiKey);
        Assert.Contains(await configurations.GetAllUnitConfigurationsAsync(SuperAdmin), c => c.Id == added.Id);
        Assert.Equal("contrast", await configurations.GetUnitDevExtremeThemeAsync(unit.Id));
        // The logo uploaded through the configuration service appears as the Default variant in
        // the unit details view.
        Assert.Equal(new[] { "Default" }, (await configurations.GetUnitConfigurationByUnitKeyAsync(unit.Uniqueidentifier)).LogoVariants);
        Assert.Equal(Png, (await db.AuthUnitLogos.SingleAsync(l => l.UnitId == unit.Id)).Content);
        Assert.Equal("new-key", (await db.AuthApiKeys.SingleAsync(k => k.UnitId == unit.Id)).Key);
        // The upsert writes the same key to the API key table and to the credentials table.
        Assert.Equal("new-key", (await db.AuthApiCredentials.SingleAsync(c => c.UnitId == unit.Id)).ApiKey);
    }

    [Fact]
    public async Task Localities_are_validated_synced_and_read_by_unit_key()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var localities = scope.ServiceProvider.GetRequiredService<IUnitLocalitiesService>();
        var id = await CreateAsync(scope.ServiceProvider, NewUnit("T" + Tag(), await SeedAsync(scope.ServiceProvider),
            new List<UnitLocalityDTO> { Locality(12, 54984, true, "I", "A", "B"), Locality(12, 55268, false) }));
        var key = (await db.AuthUnits.FindAsync(id)).Uniqueidentifier;

        // No locality in this list is marked main.
        Assert.Equal("UnitLocalities.MainRequired", localities.Validate(new List<UnitLocalityDTO> { Locality(12, 54984, false) }).Title);
        // Default zone C is not among this locality's zones, which are empty here.
        Assert.Equal("UnitLocalities.InvalidDefaultZone", localities.Validate(new List<UnitLocalityDTO> { new() { CountyCode = 12, SettlementCode = 54984, IsMain = true, Rank = "I", DefaultZone = "C" } }).Title);
        // County 99 with settlement 54984 is not a pair in the nomenclature.
        Assert.Equal("UnitLocalities.NotInNomenclature", localities.Validate(new List<UnitLocalityDTO> { Locality(99, 54984, true) }).Title);

        // The main locality moves to Iași, Cluj-Napoca keeps only zone b, and 55268 is left out.
        var wanted = new List<UnitLocalityDTO> { Locality(12, 54984, false, "I", "b"), Locality(22, 95079, true, "II", "D") };
        // Validate returns null when the list passes every check.
        Assert.Null(localities.Validate(wanted));
        await localities.SyncAsync(id, wanted, SuperAdmin);

        var read = await localities.GetByUnitKeyAsync(key);
        // Iași's code 95079 is higher than Cluj-Napoca's 54984, yet Iași comes first, so the main
        // locality is read first.
        Assert.Equal(new[] { "Iași", "Cluj-Napoca" }, read.Select(l => l.Settlement));
        Assert.Equal("D", read[0].DefaultZone);
        // Cluj-Napoca's earlier zones A and B are replaced by B alone, upper-cased.
        Assert.Equal(new[] { "B" }, read[1].Zones.Select(z => z.Zone));
        // Two rows remain: the 55268 locality was deleted, not kept.
        Assert.Equal(2, await db.AuthUnitLocalities.CountAsync(l => l.UnitId == id));
        // An unknown key returns null rather than an empty list.
        Assert.Null(await localities.GetByUnitKeyAsync("no-such-unit"));
    }

    [Fact]
    public async Task Migration_copies_legacy_details_logo_secrets_api_keys_and_localities_once()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var migration = scope.ServiceProvider.GetRequiredService<IUnitDetailsMigrationService>();
        await SeedAsync(scope.ServiceProvider);
        var unit = new AuthUnit { Name = "legacy", IsActive = true, LanguageId = 1, Uniqueidentifier = Guid.NewGuid().ToString("N") };
        db.AuthUnits.Add(unit);
        await db.Instance.SaveChangesAsync();
        var configuration = new AuthUnitConfiguration { UnitId = unit.Id, DevExtremeTheme = "legacy-theme", SendGridApiKey = "sg-legacy" };
        db.AuthUnitConfigurations.Add(configuration);
        // LogoBase64 is set through the change tracker by property name. The value is a data URI
        // wrapping the Png bytes in base64.
        db.Instance.Entry(configuration).Property("LogoBase64").CurrentValue = "data:image/png;base64," + Convert.ToBase64String(Png);
        db.AuthApiKeys.Add(new AuthApiKey { UnitId = unit.Id, ApiTypeId = (await db.AuthApiTypes.SingleAsync(t => t.Name == "OptiVoice")).Id, Key = "ov-key" });
        // An old-style county row, which the migration turns into a unit locality.
        db.AuthAdministrativeCounties.Add(new AuthAdministrativeCounty { UnitId = unit.Id, CountyCode = 12, County = "Cluj", SettlementCode = 54984, Settlement = "Cluj-Napoca" });
        await db.Instance.SaveChangesAsync();

        // Run twice to check that each item is copied only once.
        var first = await migration.MigrateLegacyAsync(SuperAdmin);
        var second = await migration.MigrateLegacyAsync(SuperAdmin);

        // The counts are checked as at least 1 because the first run also migrates other units
        // found in the shared database.
        Assert.True(first.UnitDetailsCreated >= 1 && first.LogosCopied >= 1 && first.CredentialsCreated >= 1 && first.ApiKeysCopied >= 1 && first.LocalitiesCopied >= 1);
        // The warning about a missing main locality names this unit's Id.
        Assert.Contains(first.Warnings, w => w.Contains("no main locality") && w.Contains(unit.Id.ToString()));
        // The second run copies nothing, so every counter is zero.
        Assert.Equal(0, second.UnitDetailsCreated + second.LogosCopied + second.CredentialsCreated + second.ApiKeysCopied + second.LocalitiesCopied);
        db.Instance.ChangeTracker.Clear();
        Assert.Equal("legacy-theme", (await db.AuthUnitDetails.SingleAsync(d => d.UnitId == unit.Id)).DevExtremeTheme);
        Assert.Equal(Png, (await db.AuthUnitLogos.SingleAsync(l => l.UnitId == unit.Id)).Content);
        var copied = await db.AuthApiCredentials.Include(c => c.ApiType).Where(c => c.UnitId == unit.Id).ToDictionaryAsync(c => c.ApiType.Name, c => c.ApiKey);
        // Both the legacy column key and the old API key row become credentials, keyed by type
        // name.
        Assert.Equal(new Dictionary<string, string> { ["SendGrid"] = "sg-legacy", ["OptiVoice"] = "ov-key" }, copied);
        Assert.Equal("Cluj-Napoca", (await db.AuthUnitLocalities.SingleAsync(l => l.UnitId == unit.Id)).Settlement);
        // A non-admin caller gets this single warning, and no migration runs.
        Assert.Equal("Only a super admin can run this.", Assert.Single((await migration.MigrateLegacyAsync(new UserDTO { Id = 3, UnitId = unit.Id })).Warnings));
    }
}
