/*
 * Integration tests that resolve the program's services from ProgramFactory inside DI scopes, seed
 * a fresh unit through the database context, call one service, and then check both the returned
 * values and the stored rows. Outside HTTP services are played by the StandIn server. Account
 * registers a login there, Store preloads a canned response for a path, and Received reads back
 * the requests and logins it recorded. Incoming builds a DefaultHttpContext that the proxy
 * services can be called with directly, and Answer reads back what they wrote. Every test makes
 * its own unit and random suffixes because the database and the StandIn server are shared across
 * tests.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs.Consumable;
using DrasaRixDB.Models.User.DTOs.ExternalIncident;
using MelviLin.DTOs.Lands;
using MelviLin.DTOs.TaxModule;
using MelviLin.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviLin.Tests;

// Buildings, land, consumables, external asset incidents, the per-unit API proxy with the tax module, and the
// bank-statement proxy. The outside servers are played by the stand-in server (stubs/start.sh) on 127.0.0.1:8090.
[Collection(nameof(ProgramCollection))]
public class AssetsAndExternalApisTests(ProgramFactory factory)
{
    /// <summary>
    /// Base address of the StandIn server; credentials built by the tests point their Urlapi and
    /// Urllogin under its /extapi/ path, so proxied calls land on recorded, canned endpoints.
    /// </summary>
    private const string StandInUrl = "http://127.0.0.1:8090";
    /// <summary>
    /// One static client serves all tests for the StandIn control endpoints under /_standin/, which
    /// seed accounts and data and read back what was received.
    /// </summary>
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri(StandInUrl) };

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and the first 10 are kept. This keeps
    /// names, paths and accounts from clashing with earlier rows and recordings in the shared
    /// database and StandIn server.
    /// </summary>
    private static string Suffix() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Creates an active unit with its own active company and returns the unit Id and the company
    /// Cif. The Cif is "RO" plus an 8-digit number, because Next has an exclusive upper bound.
    /// Later tests compare the StandIn's recorded "cui" against this Cif.
    /// </summary>
    private static async Task<(int UnitId, string Cif)> NewUnit(IAuthApplicationDbContext db)
    {
        var cif = "RO" + Random.Shared.Next(10_000_000, 99_999_999);
        // Reuses any existing language row, so repeated calls do not add a language each time. A
        // new one is made only when the table is empty.
        var language = await db.AuthLanguages.FirstOrDefaultAsync() ?? new AuthLanguage { Name = "Romanian", Code = "ro" };
        var unit = new AuthUnit { Name = "Assets " + cif, Language = language, IsActive = true, Company = new AuthCompany { Name = "Primaria " + cif, Cif = cif, IsActive = true } };
        db.AuthUnits.Add(unit);
        // SaveChangesAsync fills unit.Id, which is read back right after.
        await db.SaveChangesAsync();
        return (unit.Id, cif);
    }

    /// <summary>
    /// Adds an enabled API credential for the unit. The API type is found by name or created. The
    /// login templates carry {{username}}, {{password}} and {{cui}} placeholders, and the response
    /// template marks where the token is read from. The password defaults to "secret", the same
    /// value Account registers, so passing "wrong" produces a refused login.
    /// </summary>
    private static async Task<AuthApiCredential> NewCredential(IAuthApplicationDbContext db, int unitId, string apiType, string urlApi, string urlLogin,
        string user, string password = "secret", string jsonSettings = null)
    {
        // Looking the type up first lets tests that use the same type name share one row, which
        // matters for the fixed bank-statement type name.
        var type = await db.AuthApiTypes.FirstOrDefaultAsync(t => t.Name == apiType) ?? new AuthApiType { Name = apiType };
        var credential = new AuthApiCredential
        {
            UnitId = unitId, ApiType = type, IsEnabled = true, Urlapi = urlApi, Urllogin = urlLogin, ClientId = user, ClientPassword = password,
            JsonSettings = jsonSettings,
            LoginRequestTemplate = "{\"username\":\"{{username}}\",\"password\":\"{{password}}\",\"cui\":\"{{cui}}\"}",
            LoginResponseTemplate = "{\"token\":\"{{token}}\"}"
        };
        db.AuthApiCredentials.Add(credential);
        // Saving here gives the credential its Id and makes it visible to services resolved later
        // in the same scope.
        await db.SaveChangesAsync();
        return credential;
    }

    /// <summary>
    /// Registers username with password "secret" on the StandIn server. EnsureSuccessStatusCode
    /// makes a failed setup throw at once instead of surfacing later as a confusing assertion.
    /// </summary>
    private static async Task Account(string user) =>
        (await StandIn.PostAsJsonAsync("/_standin/extapi/accounts", new { username = user, password = "secret" })).EnsureSuccessStatusCode();

    /// <summary>
    /// Stores a canned body and status that the StandIn server returns for path. The path is
    /// escaped because it contains slashes, and for the tax test also digits in braces-free form.
    /// </summary>
    private static async Task Store(string path, string json, int status = 200) =>
        (await StandIn.PostAsync($"/_standin/extapi/data?path={Uri.EscapeDataString(path)}&status={status}",
            new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    // What the stand-in received (requests or logins) under paths that start with prefix.
    private static async Task<List<JsonNode>> Received(string list, string prefix) =>
        JsonNode.Parse(await StandIn.GetStringAsync($"/_standin/extapi/{list}")).AsArray()
            .Where(r => ((string)r["path"]).StartsWith(prefix)).ToList();

    /// <summary>
    /// Builds a request context for the proxy services. The unit is given only through the UserDTO
    /// placed under Items["User"], so passing another unitId selects another unit's credential.
    /// </summary>
    private static DefaultHttpContext Incoming(int unitId, string method, string query = "", string body = null)
    {
        var context = new DefaultHttpContext();
        context.Items["User"] = new UserDTO { Id = 1, UnitId = unitId };
        context.Request.Method = method;
        context.Request.QueryString = new QueryString(query);
        // A body and a JSON content type are attached only when a body is given, so GET requests
        // go out without one.
        if (body != null)
        {
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            context.Request.ContentType = "application/json";
        }
        // The default response body cannot be read back, so it is swapped for a MemoryStream that
        // Answer casts and reads.
        context.Response.Body = new MemoryStream();
        return context;
    }

    /// <summary>
    /// Works only for contexts made by Incoming, because of the cast. ToArray returns every byte
    /// written, whatever the stream position is.
    /// </summary>
    private static string Answer(HttpContext context) => Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());

    [Fact]
    public async Task Building_is_added_with_its_address_then_edited_and_deactivated()
    {
        // Declared outside the scopes so the values survive into the later scopes, each of which
        // gets a fresh DbContext.
        int unitId;
        AuthBuildingDTO added;
        using (var scope = factory.Services.CreateScope())
        {
            unitId = (await NewUnit(scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>())).UnitId;
            // The address is sent with Id 987654. The assertions below expect a newly created
            // address with another Id, so a client-supplied address Id is not used for an insert.
            added = await scope.ServiceProvider.GetRequiredService<IBuildingsService>().AddBuilding(unitId, new AuthBuildingDTO
            {
                IsActive = true, Address = new AddressDTO { Id = 987654, Settlement = "Cluj-Napoca", Street = "Strada Horea", Number = "3" }
            });
        }
        Assert.True(added.Id > 0 && added.IdAddress > 0);
        Assert.NotEqual(987654, added.IdAddress);

        // A new scope means the edit and the deletes run against a context that is not tracking
        // the added entities.
        using (var scope = factory.Services.CreateScope())
        {
            var buildings = scope.ServiceProvider.GetRequiredService<IBuildingsService>();
            var edited = await buildings.EditBuilding(new AuthBuildingDTO
            {
                Id = added.Id, UnitId = unitId, IdAddress = added.IdAddress,
                Address = new AddressDTO { Id = added.IdAddress.Value, Settlement = "Cluj-Napoca", Street = "Strada Motilor", Number = "10" }
            });
            Assert.Equal(added.Id, edited.Id);
            // Deleting an existing building gives true and an unknown Id (-1) gives false. The
            // check in the next scope shows the row remains with IsActive false, so this is a soft
            // delete.
            Assert.True(await buildings.DeleteBuilding(added.Id));
            Assert.False(await buildings.DeleteBuilding(-1));
        }

        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            var building = await db.AuthCommunBuildings.AsNoTracking().SingleAsync(b => b.Id == added.Id);
            var address = await db.AuthAddresses.AsNoTracking().SingleAsync(a => a.Id == building.IdAddress);
            Assert.Equal((unitId, false), (building.UnitId, building.IsActive));
            // The address was edited in place: it is found through the building's IdAddress,
            // carries the new street and number, and is stamped with the unit.
            Assert.Equal((unitId, "Strada Motilor", "10"), (address.UnitId, address.Street, address.Number));
        }
    }

    /// <summary>
    /// Adds two parcels, sets owners per year, and checks ordering, derived totals, versioning,
    /// soft delete and the stored owner rows.
    /// </summary>
    [Fact]
    public async Task Two_parcels_keep_their_owners_per_year()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var lands = scope.ServiceProvider.GetRequiredService<ILandService>();
        var (unitId, _) = await NewUnit(db);
        var s = Suffix();
        var person = new AuthPerson { UnitId = unitId, FirstName = "Ion", LastName = "Pop" };
        var company = new AuthCompany { UnitId = unitId, Name = "Agro " + s };
        var category = new AuthLandUseCategory { Code = "A" + s, Name = "Arabil " + s, IsAgricultural = true, DisplayOrder = 1, IsActive = true };
        db.AuthPersons.Add(person);
        db.AuthCompanies.Add(company);
        db.AuthLandUseCategories.Add(category);
        await db.SaveChangesAsync();

        // TotalSurfaceM2 = 1 is ignored. The test expects 1200 + 800 = 2000, and the cadastral
        // number " 50012 " is stored trimmed as "50012".
        var first = await lands.AddLand(new LandDTO
        {
            Name = "Parcela B", CadastralNumber = " 50012 ", LandUseCategoryId = category.Id, IntravilanSurfaceM2 = 1200, ExtravilanSurfaceM2 = 800, TotalSurfaceM2 = 1
        }, unitId);
        var second = await lands.AddLand(new LandDTO { Name = "Parcela A", CadastralNumber = "50013", ExtravilanSurfaceM2 = 500 }, unitId);
        Assert.False(first.Err || second.Err);

        // Local helper that wraps owners into a request for one land and year.
        SetLandOwnersRequest Owners(int landId, int year, params SetLandOwnerItem[] owners) => new() { LandId = landId, Year = year, Owners = owners.ToList() };
        // Year 2023 gets two half shares, one held by a person and one by a company, which adds up
        // to exactly 1.
        Assert.False((await lands.SetOwners(Owners(first.Id, 2023,
            new SetLandOwnerItem { AuthPersonId = person.Id, ShareQuota = 0.5m }, new SetLandOwnerItem { AuthCompanyId = company.Id, ShareQuota = 0.5m }), unitId)).Err);
        Assert.False((await lands.SetOwners(Owners(first.Id, 2024, new SetLandOwnerItem { AuthCompanyId = company.Id, ShareQuota = 0.3m }), unitId)).Err);
        // Setting a year again replaces that year only.
        Assert.False((await lands.SetOwners(Owners(first.Id, 2024, new SetLandOwnerItem { AuthPersonId = person.Id, ShareQuota = 1m }), unitId)).Err);
        // The second parcel gets a single company owner for 2024, so the first parcel's owner
        // changes below cannot be mixed up with it.
        Assert.False((await lands.SetOwners(Owners(second.Id, 2024, new SetLandOwnerItem { AuthCompanyId = company.Id, ShareQuota = 1m }), unitId)).Err);

        var all = (await lands.GetAllLands(unitId)).ToList();
        // Lands come back ordered by name, so "Parcela A" comes first although it was added
        // second.
        Assert.Equal(new[] { "Parcela A", "Parcela B" }, all.Select(l => l.Name));
        // all[1] is the first parcel: total 2000, trimmed cadastral number, category name
        // resolved, and Version 1 because it has not been edited.
        Assert.Equal((2000m, "50012", "Arabil " + s, 1), (all[1].TotalSurfaceM2, all[1].CadastralNumber, all[1].LandUseCategoryName, all[1].Version));
        // Owners are listed by year, newest first. The 2024 company share of 0.3 is gone because
        // it was replaced, while both 2023 rows remain.
        Assert.Equal(new[] { (2024, "Ion Pop", 1m), (2023, "Ion Pop", 0.5m), (2023, "Agro " + s, 0.5m) },
            all[1].Owners.Select(o => (o.Year, o.OwnerName, o.ShareQuota)));
        Assert.Equal(("Agro " + s, 2024), (all[0].Owners.Single().OwnerName, all[0].Owners.Single().Year));
        // The lookup trims its argument, so " 50013" finds the second parcel.
        Assert.Equal(second.Id, (await lands.GetLandByCadastralNumber(" 50013", unitId)).Id);
        Assert.Contains(await lands.GetLandUseCategories(), c => c.Id == category.Id && c.Code == "A" + s);

        // Editing the second parcel recomputes its total as 100 + 500 = 600 and raises Version to
        // 2, as the stored rows below show.
        Assert.False((await lands.EditLand(second.Id, new LandDTO { Name = "Parcela A", CadastralNumber = "50013", IntravilanSurfaceM2 = 100, ExtravilanSurfaceM2 = 500 }, unitId)).Err);
        // After the soft delete the parcel drops out of GetAllLands and out of the cadastral
        // lookup. GetLandById still returns it, with IsActive false.
        Assert.False((await lands.SoftDeleteLand(first.Id, unitId)).Err);
        Assert.Equal(new[] { second.Id }, (await lands.GetAllLands(unitId)).Select(l => l.Id));
        Assert.Null(await lands.GetLandByCadastralNumber("50012", unitId));
        Assert.False((await lands.GetLandById(first.Id, unitId)).IsActive);

        var stored = await db.AuthLands.AsNoTracking().Where(l => l.UnitId == unitId).OrderBy(l => l.Name).ToListAsync();
        // Ordered by name: the edited parcel (600, Version 2, active) and the soft-deleted one
        // (2000, Version 2, inactive). This shows the soft delete also raises Version.
        Assert.Equal(new[] { (600m, 2, true), (2000m, 2, false) }, stored.Select(l => (l.TotalSurfaceM2, l.Version, l.IsActive)));
        var owners = await db.AuthLandOwners.AsNoTracking().Where(o => o.LandId == first.Id).OrderBy(o => o.Year).ThenBy(o => o.Id).ToListAsync();
        // Rows ordered by year then Id. The company row has a null AuthPersonId, and the 2024 year
        // holds only the replacing person row.
        Assert.Equal(new (int, int?, decimal)[] { (2023, person.Id, 0.5m), (2023, null, 0.5m), (2024, person.Id, 1m) },
            owners.Select(o => (o.Year, o.AuthPersonId, o.ShareQuota)));
        Assert.All(owners, o => Assert.Equal(unitId, o.UnitId));
    }

    /// <summary>
    /// Each refused call must leave the stored land and its owner unchanged, which is checked at
    /// the end.
    /// </summary>
    [Fact]
    public async Task Land_checks_refuse_bad_owners_and_surfaces_and_keep_what_is_stored()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var lands = scope.ServiceProvider.GetRequiredService<ILandService>();
        var (unitId, _) = await NewUnit(db);
        var (otherUnitId, _) = await NewUnit(db);
        var person = new AuthPerson { UnitId = unitId, FirstName = "Ana", LastName = "Rus" };
        var stranger = new AuthPerson { UnitId = otherUnitId, FirstName = "Dan", LastName = "Vlad" };
        db.AuthPersons.AddRange(person, stranger);
        await db.SaveChangesAsync();
        // Only the intravilan surface is given, so the stored total is 10.
        var landId = (await lands.AddLand(new LandDTO { Name = "Parcela", IntravilanSurfaceM2 = 10 }, unitId)).Id;
        Assert.False((await lands.SetOwners(new SetLandOwnersRequest { LandId = landId, Year = 2024, Owners = { new() { AuthPersonId = person.Id, ShareQuota = 1m } } }, unitId)).Err);

        // Asserts that the call failed and returns its message, so each case below compares just
        // the text.
        async Task<string> Refused(params SetLandOwnerItem[] owners)
        {
            var result = await lands.SetOwners(new SetLandOwnersRequest { LandId = landId, Year = 2024, Owners = owners.ToList() }, unitId);
            Assert.True(result.Err);
            return result.Message;
        }
        // 0.6 + 0.6 = 1.2, which is over the limit of 1, even though both shares name the same
        // person.
        Assert.Equal("The share quotas add up to more than 1.",
            await Refused(new SetLandOwnerItem { AuthPersonId = person.Id, ShareQuota = 0.6m }, new SetLandOwnerItem { AuthPersonId = person.Id, ShareQuota = 0.6m }));
        // The person exists but belongs to the other unit, so the unit is checked as well as the
        // Id.
        Assert.Equal("An owner was not found in this unit.", await Refused(new SetLandOwnerItem { AuthPersonId = stranger.Id, ShareQuota = 0.5m }));
        // An item with neither person nor company is refused.
        Assert.Equal("Each owner must be exactly one of a person and a company.", await Refused(new SetLandOwnerItem { ShareQuota = 0.5m }));
        // From the other unit the land is not found. The empty owner list shows this is reported
        // before any owner checks.
        Assert.Equal("Land not found.", (await lands.SetOwners(new SetLandOwnersRequest { LandId = landId, Year = 2024 }, otherUnitId)).Message);

        Assert.Equal("Surfaces cannot be negative.", (await lands.AddLand(new LandDTO { Name = "Minus", ExtravilanSurfaceM2 = -1 }, unitId)).Message);
        Assert.Equal("Unknown land use category.", (await lands.EditLand(landId, new LandDTO { Name = "X", LandUseCategoryId = -5 }, unitId)).Message);
        Assert.Equal("Land not found.", (await lands.EditLand(landId, new LandDTO { Name = "X" }, otherUnitId)).Message);

        // After all refusals: the name is unchanged, Version is still 1, the total is still 10,
        // and the single owner row is still the full share set earlier.
        var land = await db.AuthLands.AsNoTracking().SingleAsync(l => l.UnitId == unitId);
        Assert.Equal(("Parcela", 1, 10m), (land.Name, land.Version, land.TotalSurfaceM2));
        var owner = await db.AuthLandOwners.AsNoTracking().SingleAsync(o => o.LandId == landId);
        Assert.Equal((person.Id, 1m), (owner.AuthPersonId, owner.ShareQuota));
    }

    /// <summary>
    /// Adds four consumables to one unit and checks search paging, asset lookup, unit scoping on
    /// edit, read and delete, and the stored values.
    /// </summary>
    [Fact]
    public async Task Consumables_are_kept_and_the_mobile_list_is_sorted_before_it_is_paged()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var consumables = scope.ServiceProvider.GetRequiredService<IConsumablesService>();
        var (unitId, _) = await NewUnit(db);
        var (otherUnitId, _) = await NewUnit(db);
        var provider = new AuthCompany { UnitId = unitId, Name = "Furnizor " + Suffix() };
        db.AuthCompanies.Add(provider);
        await db.SaveChangesAsync();

        var ids = new List<int>();
        // i = 1 links the provider, while i = 2 and 3 send company Id 0. Assets: 77 for i = 1 and
        // 2, and 0 for i = 3. Costs are 10, 20 and 30.
        for (int i = 1; i <= 3; i++)
        {
            ids.Add(await consumables.AddConsumable(new ConsumableDTO
            {
                Code = "TN-" + i, Name = "Toner " + i, ProviderCompany = new CompanyDTO { Id = i == 1 ? provider.Id : 0 }, AssetId = i == 3 ? 0 : 77, EstimatedCost = 10 * i
            }, unitId));
        }
        // An item whose name does not contain "toner", so it is left out of the filtered list but
        // counted by GetAllConsumables.
        await consumables.AddConsumable(new ConsumableDTO { Code = "HA-1", Name = "Hartie" }, unitId);

        // The search is case-insensitive, since "toner" matches "Toner". Descending order with
        // Limit 2 gives page 1 = the last two added and page 2 = the first, which shows the
        // ordering happens before paging.
        var filter = new ConsumableFilterDTO { Value = "toner", Page = 1, Limit = 2, OrderAsc = false };
        Assert.Equal(new[] { ids[2], ids[1] }, (await consumables.GetConsumablesForMobile(unitId, filter)).Select(c => c.Id));
        filter.Page = 2;
        Assert.Equal(new[] { ids[0] }, (await consumables.GetConsumablesForMobile(unitId, filter)).Select(c => c.Id));
        // Only the two items added with asset 77 are returned. The test sorts the Ids because the
        // method's order is not fixed.
        Assert.Equal(new[] { ids[0], ids[1] }, consumables.GetConsumableList(77, unitId).Select(c => c.Id).OrderBy(id => id));
        Assert.Equal(4, consumables.GetAllConsumables(unitId).Count());

        // This edit sends no AssetId and no provider. The stored row below keeps asset 77 and has
        // no provider, and MinimumStock becomes 5.
        Assert.True(await consumables.EditConsumable(new ConsumableDTO { Id = ids[0], Code = "TN-1", Name = "Toner negru", MinimumStock = 5 }, unitId));
        // The same Id seen from another unit is refused and returns false.
        Assert.False(await consumables.EditConsumable(new ConsumableDTO { Id = ids[0], Name = "Alt" }, otherUnitId));
        // A company without an Id, as GetAllConsumables gives it, is stored as no company.
        Assert.True(await consumables.EditConsumable(new ConsumableDTO { Id = ids[2], Code = "TN-3", Name = "Toner 3", ProviderCompany = new CompanyDTO { Name = provider.Name } }, unitId));
        Assert.Null(await consumables.GetConsumableById(ids[0], otherUnitId));
        // The provider linked at creation is gone after the edit that sent no ProviderCompany.
        Assert.Equal(("Toner negru", (CompanyDTO)null), ((await consumables.GetConsumableById(ids[0], unitId)).Name, (await consumables.GetConsumableById(ids[0], unitId)).ProviderCompany));
        Assert.True(await consumables.DeleteConsumable(ids[1], unitId));
        // A second delete of the same Id returns false.
        Assert.False(await consumables.DeleteConsumable(ids[1], unitId));

        // The deleted item is absent from this query even though it filters only by unit and code
        // prefix. The third item sent asset 0 and is stored with a null AssetId.
        var stored = await db.AuthConsumables.AsNoTracking().Where(c => c.UnitId == unitId && c.Code.StartsWith("TN")).OrderBy(c => c.Id).ToListAsync();
        Assert.Equal(new (int, string, int?, int?, int?)[] { (ids[0], "Toner negru", null, 77, 5), (ids[2], "Toner 3", null, null, null) },
            stored.Select(c => (c.Id, c.Name, c.ProviderCompanyId, c.AssetId, c.MinimumStock)));
    }

    /// <summary>
    /// Seeds asset data for a token on the StandIn server, reads it back through the service, then
    /// submits an incident with two files and checks what arrived there.
    /// </summary>
    [Fact]
    public async Task Asset_data_is_read_and_an_incident_with_files_is_submitted_to_asset_management()
    {
        var token = "asset-" + Suffix();
        (await StandIn.PostAsJsonAsync($"/_standin/assets/{token}", new { assetId = 42, name = "Lift B2", location = new { floor = 2 } })).EnsureSuccessStatusCode();
        using var scope = factory.Services.CreateScope();
        var incidents = scope.ServiceProvider.GetRequiredService<IExternalIncidentService>();

        var asset = await incidents.GetAssetData(token);
        // Data holds JsonElement values, so nested fields are read with GetProperty and GetInt32.
        Assert.Equal(("Lift B2", 2), (asset.Data["name"].GetString(), asset.Data["location"].GetProperty("floor").GetInt32()));
        // An unknown token yields null rather than an exception.
        Assert.Null(await incidents.GetAssetData("missing-" + token));

        // Headers must be set before ContentType, because FormFile stores the content type in its
        // headers. text.Length equals the byte count here only because the texts are ASCII.
        IFormFile File(string name, string type, string text) =>
            new FormFile(new MemoryStream(Encoding.UTF8.GetBytes(text)), 0, text.Length, "files", name) { Headers = new HeaderDictionary(), ContentType = type };
        var incident = new ExternalIncidentForAssetDTO { Data = { ["description"] = JsonSerializer.SerializeToElement("Usa blocata") } };
        var files = new List<IFormFile> { File("usa.jpg", "image/jpeg", "jpeg-bytes"), File("nota.txt", "text/plain", "etaj 2") };

        // Submitting with an empty token returns false.
        Assert.True(await incidents.SubmitExternalIncident(token, files, incident));
        Assert.False(await incidents.SubmitExternalIncident("", files, incident));

        // Recorded incidents are matched by sourceToken, since other runs may have left incidents
        // on the shared server.
        var received = JsonNode.Parse(await StandIn.GetStringAsync("/_standin/assets/incidents")).AsArray()
            .Single(i => (string)i["sourceToken"] == token);
        Assert.Equal("Usa blocata", (string)received["value"]["description"]);
        // The sizes are the UTF-8 byte counts: "jpeg-bytes" is 10 and "etaj 2" is 6.
        Assert.Equal(new[] { ("usa.jpg", "image/jpeg", 10L), ("nota.txt", "text/plain", 6L) },
            received["files"].AsArray().Select(f => ((string)f["fileName"], (string)f["contentType"], (long)f["size"])));
    }

    [Fact]
    public async Task Client_of_an_incident_is_found_by_contact_phone_or_email()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var incidents = scope.ServiceProvider.GetRequiredService<IExternalIncidentService>();
        var (unitId, cif) = await NewUnit(db);
        var s = Suffix();
        var company = new AuthCompany { UnitId = unitId, Name = "Client SRL " + s };
        // The phone number is "0740" plus the first 6 suffix characters, so only this run's
        // contact matches.
        var contact = new AuthPerson { UnitId = unitId, FirstName = "Maria", LastName = "Ene", PhoneNumber = "0740" + s[..6] };
        var single = new AuthPerson { UnitId = unitId, FirstName = "Vlad", LastName = "Dinu", EmailAddress = $"vlad.{s}@mail.test" };
        // Adding the link row also inserts the new company and person it references.
        db.AuthCompanyContactPeople.Add(new AuthCompanyContactPerson { Company = company, Person = contact, UnitId = unitId });
        db.AuthPersons.Add(single);
        await db.SaveChangesAsync();
        // The clients need company.Id and single.Id, which exist only after the first save.
        var companyClient = new AuthClient { UnitId = unitId, CompanyId = company.Id, IsCompany = true, Name = company.Name };
        var personClient = new AuthClient { UnitId = unitId, PersonId = single.Id, IsCompany = false, Name = "Vlad Dinu" };
        db.AuthClients.AddRange(companyClient, personClient);
        await db.SaveChangesAsync();

        // The phone is padded with spaces and still matches. It belongs to a company's contact
        // person, so the client found is the company (IsInternalClient false) and the responsible
        // person is that contact.
        var byPhone = await incidents.FindClientByContactInfo(unitId, $" {contact.PhoneNumber} ");
        Assert.Equal((false, companyClient.Id, company.Name, contact.Id, "Maria Ene"),
            (byPhone.IsInternalClient, (int?)byPhone.Client.id, byPhone.Client.name, byPhone.ClientResponsible.id, byPhone.ClientResponsible.name));
        // An email that belongs directly to a person client gives IsInternalClient true, with that
        // person as the responsible.
        var byEmail = await incidents.FindClientByContactInfo(unitId, single.EmailAddress);
        Assert.Equal((true, personClient.Id, single.Id), (byEmail.IsInternalClient, (int?)byEmail.Client.id, byEmail.ClientResponsible.id));
        // The same email looked up under a unit Id with no data gives null, so the search is
        // scoped by unit.
        Assert.Null(await incidents.FindClientByContactInfo(unitId + 100000, single.EmailAddress));
        // The name returned is the unit's company name ("Primaria " + cif), not the unit's own
        // "Assets ..." name.
        Assert.Equal((unitId, "Primaria " + cif), ((await incidents.GetSimpleUnit(unitId)).Id, (await incidents.GetSimpleUnit(unitId)).Name));
    }

    [Fact]
    public async Task Forward_logs_in_and_relays_a_GET_and_a_POST_in_one_scope()
    {
        var api = "fwd-" + Suffix();
        await Account(api);
        // The canned answers are stored under the account's prefix. The orders path answers 201 so
        // that a relayed non-200 status can be checked.
        await Store($"{api}/v1/items", "[{\"id\":1,\"name\":\"Item\"}]");
        await Store($"{api}/v1/orders", "{\"created\":true}", 201);
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var (unitId, cif) = await NewUnit(db);
        // The API type name is "Billing-" plus the account, and Urlapi ends in a slash. The
        // forwarded paths below begin with this type name in other letter cases.
        var credential = await NewCredential(db, unitId, "Billing-" + api, $"{StandInUrl}/extapi/{api}/", $"{StandInUrl}/extapi/{api}/login", api);
        var external = scope.ServiceProvider.GetRequiredService<IExternalServices>();

        var get = Incoming(unitId, "GET", "?page=2");
        // "/BILLING-..." with leading and trailing slashes still selects the "Billing-..."
        // credential. The recorded path is "{api}/v1/items", so the first segment is dropped and
        // the rest is appended to Urlapi.
        await external.ForwardAsync(get, $"/BILLING-{api}/v1/items/", CancellationToken.None);
        Assert.Equal((200, "[{\"id\":1,\"name\":\"Item\"}]"), (get.Response.StatusCode, Answer(get)));

        var post = Incoming(unitId, "POST", body: "{\"qty\":3}");
        // A lowercase type name without a leading slash is accepted too. The 201 status and the
        // body are copied to the response.
        await external.ForwardAsync(post, $"billing-{api}/v1/orders", CancellationToken.None);
        Assert.Equal((201, "{\"created\":true}"), (post.Response.StatusCode, Answer(post)));

        var requests = await Received("requests", api + "/");
        // The GET keeps its query string and sends no body. The POST carries its JSON body
        // unchanged.
        Assert.Equal(new[] { ("GET", $"{api}/v1/items", "?page=2", ""), ("POST", $"{api}/v1/orders", "", "{\"qty\":3}") },
            requests.Select(r => ((string)r["method"], (string)r["path"], (string)r["query"] ?? "", (string)r["body"])));
        Assert.All(requests, r => Assert.StartsWith("Bearer ", (string)r["authorization"]));
        var logins = await Received("logins", $"{api}/login");
        // One login per forward, each with the account as username and the unit's Cif as cui. This
        // shows the token was not reused between the two calls in one scope.
        Assert.Equal(new[] { (api, cif), (api, cif) }, logins.Select(l => ((string)l["username"], (string)l["cui"])));

        // GetToken and GetDataFromApi: the settings are posted to Urlapi with the raw token.
        credential.Urlapi = $"{StandInUrl}/extapi/{api}/v1/items";
        // With Urlapi pointing at the items path, the settings JSON becomes the POST body, as the
        // next assertions show.
        credential.JsonSettings = "{\"from\":\"2024-01-01\"}";
        var token = await external.GetToken(unitId, credential);
        Assert.Equal("[{\"id\":1,\"name\":\"Item\"}]", await external.GetDataFromApi(credential, token));
        var last = (await Received("requests", api + "/")).Last();
        // The Authorization header is the raw token, without the "Bearer " prefix that
        // ForwardAsync adds.
        Assert.Equal(("POST", token, "{\"from\":\"2024-01-01\"}"), ((string)last["method"], (string)last["authorization"], (string)last["body"]));

        credential.ClientPassword = "wrong";
        // A refused login makes GetToken return an empty string rather than throw.
        Assert.Equal("", await external.GetToken(unitId, credential));
    }

    [Fact]
    public async Task Tax_module_lists_taxes_confirms_a_payment_and_reads_the_payer()
    {
        var tax = "tax-" + Suffix();
        await Account(tax);
        // The value only has to match between the stored paths, the request DTO and the recorded
        // body.
        const string cnp = "1800101123456";
        await Store($"{tax}/taxes/nodebit", "[{\"taxa\":\"T01\",\"denumire\":\"Salubrizare\",\"iban\":\"RO49TREZ1234\",\"suma\":120.5}]");
        await Store($"{tax}/payments", "{\"ok\":true}");
        await Store($"{tax}/payers/{cnp}/declarations", "{\"declarations\":[1,2]}");
        await Store($"{tax}/payers/{cnp}", "{\"name\":\"Ion Pop\"}");
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var (unitId, _) = await NewUnit(db);
        // The settings use a URL with a leading slash and one without, and a {cnp} and a {CNP}
        // placeholder. The recorded paths below show that both placeholder spellings are filled
        // and the slash is dropped. Urllogin is just "login", yet logins are recorded under
        // "{tax}/login".
        await NewCredential(db, unitId, "TaxModule-" + tax, $"{StandInUrl}/extapi/{tax}/", "login", tax, jsonSettings:
            "{\"NoDebitTaxUrl\":\"taxes/nodebit\",\"ConfirmPaymentUrl\":\"/payments\",\"PayerDeclarationsUrl\":\"payers/{cnp}/declarations\"," +
            "\"SearchPayerUrl\":\"payers/{CNP}\",\"PaymentProfileId\":7,\"PaymentOrderType\":2}");
        var external = scope.ServiceProvider.GetRequiredService<IExternalServices>();

        var taxes = await external.GetTaxModuleNoDebitTaxesAsync(unitId);
        // The JSON keys taxa, denumire, iban and suma map to TaxCode, Name, TaxBankAccount and
        // Amount.
        Assert.Equal(("T01", "Salubrizare", "RO49TREZ1234", 120.5m), (taxes.Single().TaxCode, taxes.Single().Name, taxes.Single().TaxBankAccount, taxes.Single().Amount));
        var config = await external.GetTaxModulePaymentConfigurationAsync(unitId);
        // Reading the payment configuration needs only JsonSettings: PaymentProfileId 7 and
        // PaymentOrderType 2, with ConfirmPaymentUrl present.
        Assert.Equal((true, (int?)7, (int?)2), (config.IsConfirmPaymentConfigured, config.PaymentProfileId, config.PaymentOrderType));
        var paid = await external.ConfirmTaxModulePaymentAsync(unitId, new TaxModulePaymentRequestDto { Cnp = cnp, TaxCode = "T01", Amount = 120.5m, OrderId = "ORD-" + tax });
        Assert.Equal((true, "{\"ok\":true}"), (paid.IsSuccess, paid.Response));
        var declarations = await external.GetTaxModulePayerDeclarationsAsync(unitId, cnp);
        Assert.Equal((200, "{\"declarations\":[1,2]}"), (declarations.StatusCode, declarations.Body));
        // Passing true adds "?concatTaxName=true" to the payer search, as checked at requests[3].
        var payer = await external.SearchTaxModulePayerAsync(unitId, cnp, true);
        Assert.Equal((200, "{\"name\":\"Ion Pop\"}"), (payer.StatusCode, payer.Body));

        var requests = await Received("requests", tax + "/");
        Assert.Equal(new[] { ("GET", "taxes/nodebit"), ("POST", "payments"), ("GET", $"payers/{cnp}/declarations"), ("GET", $"payers/{cnp}") },
            requests.Select(r => ((string)r["method"], ((string)r["path"])[(tax.Length + 1)..])));
        Assert.Equal("?concatTaxName=true", (string)requests[3]["query"]);
        var payment = JsonNode.Parse((string)requests[1]["body"]);
        // The payment body uses the DTO's PascalCase property names.
        Assert.Equal((cnp, "ORD-" + tax, 120.5m), ((string)payment["Cnp"], (string)payment["OrderId"], (decimal)payment["Amount"]));
        // Five service calls but four logins: the payment configuration read above made no login.
        Assert.Equal(4, (await Received("logins", $"{tax}/login")).Count);
    }

    [Fact]
    public async Task Tax_module_reports_a_missing_configuration_and_a_refused_login()
    {
        var tax = "tax-" + Suffix();
        await Account(tax);
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        // This unit has no tax-module credential at all.
        var (bareUnitId, _) = await NewUnit(db);
        var (unitId, _) = await NewUnit(db);
        await NewCredential(db, unitId, "TaxModule-" + tax, $"{StandInUrl}/extapi/{tax}/", "login", tax, password: "wrong",
            jsonSettings: "{\"SearchPayerUrl\":\"payers/{cnp}\"}");
        var external = scope.ServiceProvider.GetRequiredService<IExternalServices>();

        var missing = await external.GetTaxModulePayerDeclarationsAsync(bareUnitId, "1");
        // Without a credential the call reports IsConfigured false and status 404.
        Assert.Equal((false, 404), (missing.IsConfigured, missing.StatusCode));
        Assert.False((await external.ConfirmTaxModulePaymentAsync(bareUnitId, new TaxModulePaymentRequestDto())).IsConfigured);
        // The no-debit list is simply empty when nothing is configured.
        Assert.Empty(await external.GetTaxModuleNoDebitTaxesAsync(bareUnitId));
        // The credential exists but JsonSettings lacks PayerDeclarationsUrl, so an error names the
        // missing key. The single login counted below shows this case makes no login.
        Assert.Equal("Endpointul nu este configurat în JsonSettings (PayerDeclarationsUrl).",
            (await external.GetTaxModulePayerDeclarationsAsync(unitId, "1")).ErrorMessage);

        var refused = await external.SearchTaxModulePayerAsync(unitId, "1", false);
        // A refused login yields 502 with its own message, while IsConfigured stays true.
        Assert.Equal((true, 502, "Autentificarea în modulul de taxe a eșuat."), (refused.IsConfigured, refused.StatusCode, refused.ErrorMessage));
        Assert.Single(await Received("logins", $"{tax}/login"));
        // No request reached the tax API, because the call stops after the failed login.
        Assert.Empty(await Received("requests", tax + "/"));
    }

    [Fact]
    public async Task Bank_statements_go_through_the_unit_PELVAVIOExtrase_credential()
    {
        var bank = "bank-" + Suffix();
        await Account(bank);
        // Stored under "api/", which the service places between Urlapi and the forwarded path.
        await Store($"{bank}/api/statements/5", "{\"lines\":3}");
        int unitId;
        string cif;
        DefaultHttpContext get;
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            (unitId, cif) = await NewUnit(db);
            // Urllogin is null. The recorded logins go to "{bank}/api/Login", so the login address
            // is built from Urlapi.
            await NewCredential(db, unitId, "PELVAVIOExtrase", $"{StandInUrl}/extapi/{bank}/", null, bank);
            get = Incoming(unitId, "GET", "?y=2024");
            // "/statements/5/" is trimmed and forwarded as "api/statements/5", with the query
            // string kept.
            await scope.ServiceProvider.GetRequiredService<IBudgetStatementService>().ForwardAsync(get, "/statements/5/", CancellationToken.None);
        }
        Assert.Equal((200, "{\"lines\":3}"), (get.Response.StatusCode, Answer(get)));

        // A path that climbs out of api/ is refused before anything is forwarded.
        var climb = Incoming(unitId, "GET");
        // Both an encoded and a plain ".." segment appear in the path. The call answers 400 with
        // an empty body.
        using (var scope = factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IBudgetStatementService>().ForwardAsync(climb, "statements/%2e%2e/../secret", CancellationToken.None);
        Assert.Equal((400, ""), (climb.Response.StatusCode, Answer(climb)));

        // Exactly one request was relayed, so the climbing path never reached the bank API.
        var request = Assert.Single(await Received("requests", bank + "/"));
        Assert.Equal(($"{bank}/api/statements/5", "?y=2024"), ((string)request["path"], (string)request["query"]));
        Assert.StartsWith("Bearer ", (string)request["authorization"]);
        var logins = await Received("logins", bank + "/");
        // Both logins carry this unit's Cif, one from the first forward and one from the climb. So
        // the climb was refused after logging in but before sending a request.
        Assert.Equal(new[] { ($"{bank}/api/Login", bank, cif), ($"{bank}/api/Login", bank, cif) },
            logins.Select(l => ((string)l["path"], (string)l["username"], (string)l["cui"])));

        // A refused login is answered 502, not an empty 200.
        DefaultHttpContext refused;
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            var (otherUnitId, _) = await NewUnit(db);
            // Another unit with the same account but the wrong password, so its login is refused.
            await NewCredential(db, otherUnitId, "PELVAVIOExtrase", $"{StandInUrl}/extapi/{bank}/", null, bank, password: "wrong");
            refused = Incoming(otherUnitId, "GET");
            await scope.ServiceProvider.GetRequiredService<IBudgetStatementService>().ForwardAsync(refused, "/statements/5/", CancellationToken.None);
        }
        // The refused login gives status 502 with an empty body.
        Assert.Equal((502, ""), (refused.Response.StatusCode, Answer(refused)));
    }
}
