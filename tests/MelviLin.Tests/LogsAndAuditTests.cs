/*
 * Integration tests that run against the host built by ProgramFactory; each test takes its
 * services from a new DI scope and checks what ends up stored. They cover request logs in MongoDB,
 * the action filter that logs API calls, the Entity Framework audit trail and its restore,
 * legacy-device migration, report definitions and types, Hangfire recurring jobs, and per-unit
 * view generation across PostgreSQL databases. Log entries are written in the background, so log
 * reads are polled through WaitFor. The databases are shared and never cleaned, so each test keys
 * its data and its asserts to a fresh tag, seeded units or random ids.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using Hangfire;
using Hangfire.Storage;
using MelviLin.Configurations;
using MelviLin.DTOs.Audit;
using MelviLin.DTOs.Lands;
using MelviLin.DTOs.Logging;
using MelviLin.Interfaces;
using MelviLin.Interfaces.Reports;
using MelviLin.Models;
using MelviLin.Services.ViewGeneration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Npgsql;
using PrivoNex.Services;

namespace MelviLin.Tests;

/// <summary>
/// Every test in the ProgramCollection gets the same ProgramFactory instance, and xUnit does not
/// run tests of one collection in parallel. Data from earlier tests stays in the shared stores,
/// which is why asserts filter by tag or by seeded unit instead of expecting empty tables.
/// </summary>
[Collection(nameof(ProgramCollection))]
public class LogsAndAuditTests(ProgramFactory factory)
{
    /// <summary>
    /// Returns the first 10 of the 32 hex digits of a new GUID in "N" format. Appending it to
    /// module names, codes and ids keeps this run's rows apart from older ones.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..10];

    // The log writers insert in the background: read until the entries are there.
    private static async Task<T> WaitFor<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // The loop calls read at most 51 times (i = 0 to 50), 100 ms apart, so it waits about five
        // seconds. On timeout it returns the last value instead of throwing, and the assert that
        // follows then fails and shows what was actually read.
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 50)
                return value;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Writes four entries: north and south for unitA under the lands module with object Land 10, a
    /// Save under the details module for unitA, and east for unitB with object 11. It then reads
    /// them back through the unit, filtered, paged and single-entry queries.
    /// </summary>
    [Fact]
    public async Task Log_entries_of_two_modules_and_units_are_listed_searched_and_read_back()
    {
        using var scope = factory.Services.CreateScope();
        var logs = scope.ServiceProvider.GetRequiredService<ILogService>();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        // The module names carry the tag, so these entries can be picked out of a store that also
        // holds entries from other runs.
        string tag = Tag(), lands = "Lands" + tag, details = "Unit_Details_" + tag;
        // unitA falls between 1,000,000 and 1,999,999, and unitB is the next id. These are used
        // only as log keys here, not as seeded units.
        int unitA = Random.Shared.Next(1_000_000, 2_000_000), unitB = unitA + 1;
        var userA = new UserDTO { Id = 7, UnitId = unitA, UserName = "ana" + tag };

        Assert.True(await logs.AddLog(new { Name = "north", Tag = tag }, "Lands", "AddLand", userA, lands, 10, "Land"));
        await Task.Delay(10); // stored times have millisecond precision: keep "newest first" unambiguous
        // With an HttpContext present, the entry takes its CorrelationId from TraceIdentifier and
        // its HttpMethod from the request. Clearing the context afterwards makes the next entries
        // record an empty method, which the assert below expects for AddLand.
        accessor.HttpContext = new DefaultHttpContext { TraceIdentifier = "corr-" + tag };
        accessor.HttpContext.Request.Method = "PUT";
        await logs.AddLog(new { Name = "south", Tag = tag }, "Lands", "EditLand", userA, lands, 10, "Land");
        accessor.HttpContext = null;
        await logs.AddLog(new { Theme = "dark", Tag = tag }, "UnitDetails", "Save", userA, details);
        await logs.AddLog(new { Name = "east", Tag = tag }, "Lands", "AddLand", new UserDTO { Id = 8, UnitId = unitB, UserName = "bob" + tag }, lands, 11, "Land");

        // Only "east" belongs to unitB, so exactly one entry should come back once the background
        // write lands.
        Assert.Single(await WaitFor(() => logs.GetUnitLogs(unitB, lands), l => l.Any()));
        // The module is asked for with the "_Log" suffix that names its Mongo collection, but the
        // entry reports the bare module name. GetUnitLogs(unitB, lands) above shows the bare form
        // is accepted as well.
        Assert.Equal(details, Assert.Single(await WaitFor(() => logs.GetUnitLogs(unitA, details + "_Log"), l => l.Any())).Module);
        // Unit, module, object id 10 and type Land narrow the results to north and south. The wait
        // ends once both are visible.
        var filtered = (await WaitFor(() => logs.GetLogsFiltered(unitA, lands, 10, "Land"), l => l.Count() == 2)).ToList();
        // The result is newest first: the PUT EditLand written under a context, then AddLand with
        // an empty method because no context was set.
        Assert.Equal(new[] { ("PUT", "EditLand"), ("", "AddLand") }, filtered.Select(l => (l.Log.HttpMethod, l.Log.Action)));
        // Without a module argument, the unit's entries from all modules come back. Keeping only
        // names ending in the tag removes entries from other tests, and Order() makes the check
        // independent of module order.
        Assert.Equal(new[] { lands, lands, details }, (await logs.GetUnitLogs(unitA)).Select(l => l.Module).Where(m => m.EndsWith(tag)).Order());

        // After EnsureIndexesAsync, the index names are read straight from the details collection,
        // using the same Mongo settings as the service. Assert.Subset needs every listed name to
        // be present and allows extra indexes.
        await logs.EnsureIndexesAsync();
        var settings = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.DatabaseSettingsMongo;
        var indexes = await new MongoClient(settings.ConnectionStringMongo).GetDatabase(settings.DatabaseNameMongo)
            .GetCollection<BsonDocument>(details + "_Log").Indexes.List().ToListAsync();
        Assert.Subset(indexes.Select(i => i["name"].AsString).ToHashSet(),
            new HashSet<string> { "idx_date", "idx_unit_date", "idx_user_date", "idx_object_date", "idx_correlation", "idx_text_search" });

        // Paged across modules, newest first.
        var first = await logs.SearchLogsAsync(new LogSearchFilter { Text = tag, PageSize = 3 }, 0, true);
        // Text = tag matches all four entries. With unit 0 and true the search spans every unit,
        // so page 1 holds 3 entries and page 2 holds the remaining 1 (4 = 3 + 1).
        var second = await logs.SearchLogsAsync(new LogSearchFilter { Text = tag, PageSize = 3, Page = 2 }, 0, true);
        var all = first.Items.Concat(second.Items).ToList();
        Assert.Equal((4, 3, 1), (first.TotalCount, first.Items.Count, second.Items.Count));
        // Four distinct ids across the two pages show that no entry appears on both pages.
        Assert.Equal(4, all.Select(e => e.Id).Distinct().Count());
        // Dates across the concatenated pages are already in descending order. This shows paging
        // keeps the newest-first order even though the entries come from two modules.
        Assert.Equal(all.Select(e => e.DateTimeAPICall).OrderDescending(), all.Select(e => e.DateTimeAPICall));

        // A unit user asking for another unit is kept to their own.
        var own = await logs.SearchLogsAsync(new LogSearchFilter { Text = tag, UnitId = unitB }, unitA, false);
        Assert.Equal(3, own.TotalCount);
        Assert.All(own.Items, e => Assert.Equal(unitA, e.UnitId));

        // The filter gives HttpMethod as "put" while the stored value is "PUT", so method matching
        // ignores case. Only the edit matches module, type, id and method together.
        var edit = Assert.Single((await logs.SearchLogsAsync(
            new LogSearchFilter { Module = lands, ObjectType = "Land", ObjectId = 10, HttpMethod = "put" }, 0, true)).Items);
        Assert.Equal(("corr-" + tag, "EditLand", "Lands", lands), (edit.CorrelationId, edit.Action, edit.Controller, edit.Module));

        // A unit-scoped search by the suffixed collection name finds the one Save entry, again
        // reported under the bare module name.
        var theme = Assert.Single((await logs.SearchLogsAsync(new LogSearchFilter { Module = details + "_Log" }, unitA, false)).Items);
        Assert.Equal(details, theme.Module);
        // The full entry includes RequestBody, the serialized payload. When unitB asks for an
        // entry of unitA, the result is null, not an error.
        Assert.Contains("dark", (await logs.GetLogEntryAsync(theme.Module, theme.Id, unitA, false)).RequestBody);
        Assert.Null(await logs.GetLogEntryAsync(theme.Module, theme.Id, unitB, false));

        // Page 26 at 200 per page would skip 5,000 entries. The service rejects this with
        // ArgumentException instead of returning an empty page.
        await Assert.ThrowsAsync<ArgumentException>(() => logs.SearchLogsAsync(new LogSearchFilter { Page = 26, PageSize = 200 }, unitA, false));
    }

    /// <summary>
    /// Runs LogActionFilter by hand around a fake POST, once for an inactive user and once for an
    /// active one. Only the active user's call should reach the "Api" log module.
    /// </summary>
    [Fact]
    public async Task Action_filter_logs_the_call_of_an_active_user_and_not_of_an_inactive_one()
    {
        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        // Both users are seeded in this scope. The second one is changed by the callback to
        // IsActive = false before it is stored.
        var active = await TestData.SeedUserAsync(services);
        var inactive = await TestData.SeedUserAsync(services, u => u.IsActive = false);
        var jwt = services.GetRequiredService<IJwtService>();

        // Builds the request the filter sees: a bearer token issued by IJwtService for the user, a
        // path, a query string and a JSON body. RequestServices points at this scope so the filter
        // resolves its services from it.
        async Task CallAsync(AuthUser user)
        {
            var http = new DefaultHttpContext { RequestServices = services };
            http.Request.Method = "POST";
            http.Request.Path = "/api/Lands";
            http.Request.QueryString = new QueryString("?draft=true");
            http.Request.Headers.Authorization = "Bearer " + await jwt.GenerateJwtToken(user, "127.0.0.1", 5);
            http.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"name\":\"Plot 7\"}"));
            http.Request.Body.Seek(0, SeekOrigin.End); // read by model binding before the filter runs
            // The RouteData and ActionDescriptor are empty. The asserts below show that controller
            // and object type come out as "Lands" anyway, so the filter derives them from the
            // path.
            var action = new ActionContext(http, new RouteData(), new ActionDescriptor());
            var filters = new List<IFilterMetadata>();
            // The next delegate stands in for the action and returns an ObjectResult with a
            // ResponseDetailDTO. Its 77 turns up as the entry's ObjectId, so the filter reads the
            // action's result after next completes.
            await new LogActionFilter("AddLand").OnActionExecutionAsync(
                new ActionExecutingContext(action, filters, new Dictionary<string, object>(), null),
                () => Task.FromResult(new ActionExecutedContext(action, filters, null) { Result = new ObjectResult(new ResponseDetailDTO("Land added.", false, null, 77)) }));
        }
        await CallAsync(inactive);
        await CallAsync(active);

        var logs = services.GetRequiredService<ILogService>();
        // Waits on the active user's entry in module "Api", searched within that user's unit with
        // the restricted flag.
        var page = await WaitFor(() => logs.SearchLogsAsync(new LogSearchFilter { Module = "Api", UserName = active.UserName }, active.UnitId.Value, false), p => p.TotalCount > 0);
        var entry = Assert.Single(page.Items);
        // The log holds the user id, method, path, query string, controller "Lands", object type,
        // the id 77 from the result, and the action name given to the filter's constructor.
        Assert.Equal((active.Id, "POST", "/api/Lands", "?draft=true", "Lands", "Lands", 77, "AddLand"),
            (entry.UserId.Value, entry.HttpMethod, entry.Route, entry.QueryParams, entry.Controller, entry.ObjectType, entry.ObjectId.Value, entry.Action));
        // The whole body is captured even though the stream was left at its end, so the filter
        // reads it from the start.
        Assert.Equal("{\"name\":\"Plot 7\"}", entry.RequestBody);
        // Even searching every unit, no "Api" entry exists for the inactive user.
        Assert.Equal(0, (await logs.SearchLogsAsync(new LogSearchFilter { Module = "Api", UserName = inactive.UserName }, 0, true)).TotalCount);
    }

    /// <summary>
    /// Adds a land and edits it twice under a fake request. It then finds the three audit rows
    /// through the land's category, and undoes the second edit with the restore service.
    /// </summary>
    [Fact]
    public async Task Land_edited_twice_is_found_under_its_category_and_restored_before_the_second_edit()
    {
        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        var user = await TestData.SeedUserAsync(services);
        int unitId = user.UnitId.Value;
        var db = services.GetRequiredService<IAuthApplicationDbContext>();
        // The code takes a fresh tag because categories are never removed between runs.
        var category = new AuthLandUseCategory { Code = "C" + Tag(), Name = "Arable", IsActive = true };
        db.AuthLandUseCategories.Add(category);
        await db.SaveChangesAsync();

        // The changes come from a request of this user.
        var accessor = services.GetRequiredService<IHttpContextAccessor>();
        var http = new DefaultHttpContext { TraceIdentifier = "trace-" + Tag() };
        // Items["User"] supplies the user id and unit that appear on the audit rows. The remote
        // IP, User-Agent, trace id, method and path are copied into the same rows (see the assert
        // on last).
        http.Items["User"] = new UserDTO { Id = user.Id, UnitId = unitId };
        http.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");
        http.Request.Headers.UserAgent = "field-app";
        http.Request.Method = "PUT";
        http.Request.Path = "/api/Lands";
        accessor.HttpContext = http;
        var lands = services.GetRequiredService<ILandService>();
        // Each land refers to the new category, which is what lets the category search with
        // IncludeChildren find its audit rows.
        LandDTO Land(string name) => new() { Name = name, LandUseCategoryId = category.Id, IntravilanSurfaceM2 = 100 };
        // This gives three audited changes: Insert "North", then Update to "Middle", then Update
        // to "South".
        int id = (await lands.AddLand(Land("North"), unitId)).Id;
        await lands.EditLand(id, Land("Middle"), unitId);
        await lands.EditLand(id, Land("South"), unitId);
        accessor.HttpContext = null;

        var audit = services.GetRequiredService<IAuditLogService>();
        // With IncludeChildren, the category's search returns the rows of the land that references
        // it, newest first. Every row carries the land's type and id, not the category's.
        var found = await audit.SearchAsync(new AuditLogFilter { EntityType = nameof(AuthLandUseCategory), EntityId = category.Id.ToString(), IncludeChildren = true });
        Assert.Equal(new[] { "Update", "Update", "Insert" }, found.Items.Select(e => e.Action));
        Assert.All(found.Items, e => Assert.Equal((nameof(AuthLand), id.ToString()), (e.EntityType, e.EntityId)));
        // Without IncludeChildren the same search finds nothing, because no row is recorded under
        // the category itself.
        Assert.Equal(0, (await audit.SearchAsync(new AuditLogFilter { EntityType = nameof(AuthLandUseCategory), EntityId = category.Id.ToString() })).TotalCount);
        // Items[0] is the newest row, the edit from Middle to South. It carries every request
        // field and the land's unit as EntityUnitId.
        var last = found.Items[0];
        Assert.Equal((user.Id, unitId, user.UserName, "10.1.2.3", "field-app", http.TraceIdentifier, "PUT", "/api/Lands", unitId),
            (last.UserId.Value, last.UnitId.Value, last.UserName, last.IpAddress, last.UserAgent, last.CorrelationId, last.RequestMethod, last.RequestPath, last.EntityUnitId.Value));
        Assert.Contains("\"Name\":\"South\"", last.NewValues);

        var restore = services.GetRequiredService<IAuditRestoreService>();
        // RestoreBeforeAuditId = last.Id asks for the state just before the second edit, so Name
        // should go back from South to Middle.
        var request = new AuditRestoreRequest { EntityType = nameof(AuthLand), EntityId = id.ToString(), RestoreBeforeAuditId = last.Id, IncludeChildren = true };
        // The preview lists one Update with the column change South to Middle and Applied false.
        // The database read that follows shows it wrote nothing.
        var preview = await restore.PreviewAsync(request, unitId);
        var operation = Assert.Single(preview.Operations);
        Assert.Equal(("Update", "South", "Middle", false), (operation.Action, operation.Columns["Name"].From, operation.Columns["Name"].To, preview.Applied));
        Assert.Equal("South", (await db.AuthLands.AsNoTracking().SingleAsync(l => l.Id == id)).Name);
        // Without a Reason the restore is refused with this message and the land keeps "South".
        Assert.Equal("A reason is required.", (await restore.RestoreAsync(request, unitId)).Message);

        request.Reason = "wrong name";
        // With a reason the restore is applied. Its own change is then the newest audit row of the
        // land, marked with SourceApp "AuditRestore" and carrying the reason.
        var restored = await restore.RestoreAsync(request, unitId);
        Assert.True(restored.Applied, restored.Message);
        Assert.Equal("Middle", (await db.AuthLands.AsNoTracking().SingleAsync(l => l.Id == id)).Name);
        var undo = (await audit.SearchAsync(new AuditLogFilter { EntityType = nameof(AuthLand), EntityId = id.ToString() })).Items[0];
        Assert.Equal(("Update", "AuditRestore", "wrong name"), (undo.Action, undo.SourceApp, undo.Reason));
    }

    /// <summary>
    /// A registered device proves a legacy user with an HMAC over a nonce it was issued. The proof
    /// earns a one-time setup token, and the token sets the user's password.
    /// </summary>
    [Fact]
    public async Task Legacy_device_proves_an_account_and_sets_its_password()
    {
        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        string legacyId = "L" + Tag();
        // The legacy id and source "kiosk" are how the migration calls below find the seeded user.
        var user = await TestData.SeedUserAsync(services, u => { u.LegacyUserId = legacyId; u.LegacySource = "kiosk"; });
        var db = services.GetRequiredService<IAuthApplicationDbContext>();
        // The device has its own secret and id and shares the user's unit. DeviceSecret is the
        // HMAC key in Sign.
        var device = new AuthMigrationDevice { DeviceId = "dev" + Tag(), DeviceSecret = "secret" + Tag(), IsActive = true, UnitId = user.UnitId };
        db.AuthMigrationDevices.Add(device);
        await db.SaveChangesAsync();
        var migration = services.GetRequiredService<IMigrationService>();
        async Task<bool> NeedsSetup() => (await migration.NeedsPasswordSetupAsync(device.DeviceId, legacyId, "kiosk")).NeedsPasswordSetup;

        // Before any proof, the account is not reported as needing password setup.
        Assert.False(await NeedsSetup());
        var nonce = await migration.IssueNonceAsync(device.DeviceId);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // HMAC-SHA256 keyed with the UTF-8 secret, over "legacyId|source|nonce|timestamp" in
        // UTF-8, encoded as Base64. The call with the device secret passing shows this is the
        // message the service checks.
        string Sign(string secret) => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{legacyId}|kiosk|{nonce.PlainNonce}|{now}")));
        var proof = new MigrationProofRequest { DeviceId = device.DeviceId, Timestamp = now, PlainNonce = nonce.PlainNonce, LegacyUserId = legacyId, LegacySource = "kiosk", SignatureHmac = Sign("other") };
        // A signature made with the wrong key is rejected with UnauthorizedAccessException. The
        // same nonce is accepted in the next call, so the refusal does not use it up.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => migration.ValidateProofAndIssueTokenAsync(proof));

        proof.SignatureHmac = Sign(device.DeviceSecret);
        var issued = await migration.ValidateProofAndIssueTokenAsync(proof);
        // The setup URL ends with the token, URI-escaped, as the token query value.
        Assert.Equal("http://127.0.0.1:4200/setup-password?token=" + Uri.EscapeDataString(issued.SetupToken), issued.SetupUrl);
        // Issuing a token marks the account as needing setup until the token is used.
        Assert.True(await NeedsSetup());
        var setup = new PasswordSetupRequest { SetupToken = issued.SetupToken, NewPassword = "Fresh#Pass2" };
        // The token works once. The second call with the same request returns false, and setup is
        // no longer pending.
        Assert.True(await migration.SetupPasswordAsync(setup));
        Assert.False(await migration.SetupPasswordAsync(setup));
        Assert.False(await NeedsSetup());

        // A new scope reads from the database rather than from the entities tracked by the first
        // context.
        using var check = factory.Services.CreateScope();
        var stored = check.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var saved = await stored.AuthUsers.SingleAsync(u => u.Id == user.Id);
        // The stored password verifies with ASP.NET Core Identity's PasswordHasher, so it is saved
        // in that hash format.
        Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher<AuthUser>().VerifyHashedPassword(saved, saved.Password, "Fresh#Pass2"));
        Assert.True((await stored.AuthPasswordSetupTokens.SingleAsync(t => t.UserId == user.Id)).Used);
        // Both the setup token and the device's nonce are marked Used. The nonce is keyed by the
        // device's numeric Id, not its DeviceId string.
        Assert.True((await stored.AuthMigrationNonces.SingleAsync(n => n.DeviceId == device.Id)).Used);
        // The newest audit row of the user is the password change. Both old and new values show
        // Password as "***".
        var change = (await services.GetRequiredService<IAuditLogService>().SearchAsync(new AuditLogFilter { EntityType = nameof(AuthUser), EntityId = user.Id.ToString() })).Items[0];
        Assert.Contains("\"Password\":\"***\"", change.OldValues);
        Assert.Contains("\"Password\":\"***\"", change.NewValues);

        // The refused proof was logged to the Migration module.
        var logs = services.GetRequiredService<ILogService>();
        // The earlier refused proof was written to the "Migration" log module, with "Invalid
        // signature." in its body. The search finds it by the device id text.
        var failures = await WaitFor(() => logs.SearchLogsAsync(new LogSearchFilter { Module = "Migration", Text = device.DeviceId }, 0, true), p => p.TotalCount > 0);
        var failure = Assert.Single(failures.Items);
        Assert.Equal(("MigrationService", "ValidateProofAndIssueTokenAsync", "MigrationError", "Migration"), (failure.Controller, failure.Action, failure.ObjectType, failure.Module));
        Assert.Contains("Invalid signature.", failure.RequestBody);
    }

    /// <summary>
    /// Adds a report for one unit, moves it to another, and deletes it along with its
    /// connection-string, module and user links.
    /// </summary>
    [Fact]
    public async Task Report_definition_is_added_moved_and_deleted_with_its_links()
    {
        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        int unitA = (await TestData.SeedUserAsync(services)).UnitId.Value, unitB = (await TestData.SeedUserAsync(services)).UnitId.Value;
        var reports = services.GetRequiredService<IReportService>();
        var db = services.GetRequiredService<IAuthApplicationDbContext>();

        // UnitId is set to unitB but AddReport is called with unitA. GetReports(unitA) finding the
        // report shows the unit argument decides where it belongs.
        var report = new AuthReportReport { UnitId = unitB };
        Assert.True(await reports.AddReport(unitA, report));
        Assert.Equal(report.Id, Assert.Single(await reports.GetReports(unitA)).Id);
        // Setting unitB again and saving with EditReport moves the report, which GetReport
        // confirms.
        report.UnitId = unitB;
        Assert.True(await reports.EditReport(report));
        Assert.Equal(unitB, (await reports.GetReport(report.Id)).UnitId);
        // The permissions for a unit come back as these four values in this order.
        Assert.Equal(new[] { "Read", "Create", "Delete", "Update" }, (await reports.GetReportPermision(unitA)).Select(p => p.Value));

        // One link row of each kind is added, so the delete must remove them too.
        db.AuthReportReportConnectionStrings.Add(new AuthReportReportConnectionString { IdReport = report.Id });
        db.AuthReportReportModules.Add(new AuthReportReportModule { IdReport = report.Id });
        db.AuthReportReportUsers.Add(new AuthReportReportUser { IdReport = report.Id });
        await db.SaveChangesAsync();
        // The first delete succeeds. The second returns false because the report is already gone.
        Assert.True(await reports.DeleteReport(report.Id));
        Assert.False(await reports.DeleteReport(report.Id));

        // A fresh scope confirms in the database that the report and all three kinds of link are
        // gone, and that unitB lists no reports.
        using var check = factory.Services.CreateScope();
        var stored = check.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        Assert.False(await stored.AuthReportReports.AnyAsync(r => r.Id == report.Id));
        Assert.False(await stored.AuthReportReportModules.AnyAsync(r => r.IdReport == report.Id)
                     || await stored.AuthReportReportUsers.AnyAsync(r => r.IdReport == report.Id)
                     || await stored.AuthReportReportConnectionStrings.AnyAsync(r => r.IdReport == report.Id));
        Assert.Empty(await check.ServiceProvider.GetRequiredService<IReportService>().GetReports(unitB));
    }

    /// <summary>
    /// A report saved with a new nested type is read back in another scope as a DTO whose TypeName
    /// and TypeParentId come from that type.
    /// </summary>
    [Fact]
    public async Task Dynamic_report_is_read_back_with_its_type()
    {
        using var scope = factory.Services.CreateScope();
        var dynamicReports = scope.ServiceProvider.GetRequiredService<IDynamicReportsService>();
        int parentId = Random.Shared.Next(1_000_000);
        int id = await dynamicReports.AddAsync(new AuthDynamicReport { Type = new AuthDynamicReportType { Name = "Budget", ParentId = parentId } });

        using var check = factory.Services.CreateScope();
        var dto = await check.ServiceProvider.GetRequiredService<IDynamicReportsService>().GetByIdAsync(id);
        Assert.Equal((id, "Budget", parentId), (dto.Id, dto.TypeName, dto.TypeParentId.Value));
        // An unknown id gives null rather than an exception.
        Assert.Null(await dynamicReports.GetByIdAsync(-1));
    }

    /// <summary>
    /// Two child types are added under a new parent. Only Alpha has a name for language 2, and Beta
    /// has one only for language 3.
    /// </summary>
    [Fact]
    public async Task Report_types_under_a_parent_are_named_in_the_asked_language()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var parent = new AuthDynamicReportType { Name = "Root " + Tag() };
        db.AuthDynamicReportTypes.Add(parent);
        await db.SaveChangesAsync();
        db.AuthDynamicReportTypes.Add(new AuthDynamicReportType { Name = "Beta", ParentId = parent.Id,
            AuthDynamicReportTypeTranslations = { new AuthDynamicReportTypeTranslation { LanguageId = 3, Name = "Beta (3)" } } });
        db.AuthDynamicReportTypes.Add(new AuthDynamicReportType { Name = "Alpha", ParentId = parent.Id,
            AuthDynamicReportTypeTranslations = { new AuthDynamicReportTypeTranslation { LanguageId = 2, Name = "Alfa" } } });
        await db.SaveChangesAsync();

        // Asking for language 2 gives Alpha's translation "Alfa" and Beta's own Name, because Beta
        // has no language-2 entry. Beta was saved first, so the expected order is not insertion
        // order.
        var types = await scope.ServiceProvider.GetRequiredService<IReportTypeService>().GetReportTypes(parent.Id, 2);
        Assert.Equal(new[] { "Alfa", "Beta" }, types.Select(t => t.Name));
    }

    /// <summary>
    /// Reads the recurring jobs from Hangfire's storage. Cron "00 06 * * *" runs at 06:00 every day
    /// and "30 03 * * *" at 03:30. The purge job is registered against the ISecurityEventService
    /// interface.
    /// </summary>
    [Fact]
    public void Daily_jobs_are_scheduled_at_start()
    {
        using var connection = factory.Services.GetRequiredService<JobStorage>().GetConnection();
        var jobs = connection.GetRecurringJobs().ToDictionary(j => j.Id);
        Assert.Equal(("00 06 * * *", typeof(ViewGenerationService), "GenerateViews"),
            (jobs["daily-view-generation"].Cron, jobs["daily-view-generation"].Job.Type, jobs["daily-view-generation"].Job.Method.Name));
        Assert.Equal(("30 03 * * *", typeof(ISecurityEventService), "PurgeOldEventsAsync"),
            (jobs["daily-security-events-purge"].Cron, jobs["daily-security-events-purge"].Job.Type, jobs["daily-security-events-purge"].Job.Method.Name));
    }

    /// <summary>
    /// Builds two module databases and an empty manager database on the test server. It then runs
    /// view generation through a host pointed at them and checks which per-unit views and foreign
    /// tables appear in the manager.
    /// </summary>
    [Fact]
    public async Task Views_of_a_module_database_are_made_per_unit_in_the_start_manager_database()
    {
        // Of copies the main connection string and swaps only the database, so all created
        // databases live on the same server.
        var main = new NpgsqlConnectionStringBuilder(ProgramFactory.ConnectionString);
        string Of(string database) => new NpgsqlConnectionStringBuilder(ProgramFactory.ConnectionString) { Database = database }.ConnectionString;
        string moduleDb = main.Database + "_module", moduleDb2 = main.Database + "_module2", managerDb = main.Database + "_manager";
        async Task RunAsync(string database, string sql)
        {
            await using var connection = new NpgsqlConnection(Of(database));
            await connection.OpenAsync();
            await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
        }
        // Each database is dropped and recreated from the "postgres" maintenance database. WITH
        // (FORCE) ends any open connections so the drop cannot fail on a leftover session.
        foreach (var database in new[] { moduleDb, moduleDb2, managerDb })
            await RunAsync("postgres", $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE); CREATE DATABASE \"{database}\"");
        // Module 1's orders uses quoted mixed-case columns including "UnitId". Its settings table
        // has no unit column.
        await RunAsync(moduleDb, @"CREATE TABLE orders (""Id"" int, ""UnitId"" int, ""Title"" varchar(50));
            CREATE TABLE settings (""Key"" text, ""Value"" text); INSERT INTO settings VALUES ('theme', 'dark')");
        // A second module has a table of the same name, with its unit column in lowercase.
        await RunAsync(moduleDb2, "CREATE TABLE orders (id int, unitid int, title varchar(50))");
        // Both databases are processed at once; the extension is created first so the two do not race for it.
        await RunAsync(managerDb, "CREATE EXTENSION postgres_fdw");

        // Units and base module ids are kept outside the scope because the view generation below
        // runs on a separate host.
        AuthUnit unitA, unitB, unitC;
        int baseModuleId, baseModuleId2;
        using (var scope = factory.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var db = services.GetRequiredService<IAuthApplicationDbContext>();
            unitA = (await TestData.SeedUserAsync(services)).Unit;
            unitB = (await TestData.SeedUserAsync(services)).Unit;
            unitC = (await TestData.SeedUserAsync(services)).Unit;
            // Units A and B get a module on the first base module, and unit C gets one on the
            // second. Unit A has no module on base 2.
            var baseModule = new AuthBaseModule { Name = "orders-" + Tag() };
            var baseModule2 = new AuthBaseModule { Name = "orders2-" + Tag() };
            db.AuthBaseModules.AddRange(baseModule, baseModule2);
            await db.SaveChangesAsync();
            (baseModuleId, baseModuleId2) = (baseModule.Id, baseModule2.Id);
            db.AuthModules.AddRange(new AuthModule { UnitId = unitA.Id, Name = "Orders", BaseModuleId = baseModuleId },
                new AuthModule { UnitId = unitB.Id, Name = "Orders", BaseModuleId = baseModuleId },
                new AuthModule { UnitId = unitC.Id, Name = "Orders 2", BaseModuleId = baseModuleId2 });
            await db.SaveChangesAsync();
        }
        // Module 1 has two rows of unit A and one of unit B. Module 2 has one row of unit C and
        // one of unit A, and A's row there should appear in no view.
        await RunAsync(moduleDb, $@"INSERT INTO orders VALUES (1, {unitA.Id}, 'first of A'), (2, {unitB.Id}, 'first of B'), (3, {unitA.Id}, 'second of A')");
        await RunAsync(moduleDb2, $@"INSERT INTO orders VALUES (1, {unitC.Id}, 'first of C'), (2, {unitA.Id}, 'module 2 of A')");

        // WithWebHostBuilder derives a host with these settings. Entry 0 is the main database with
        // BaseModuleId 0, and entries 1 and 2 tie each module database to its base module id.
        using var program = factory.WithWebHostBuilder(builder => builder
            .UseSetting("StartManagerDatabasesSettings:StartManagerDBConnectionString", Of(managerDb))
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:0:Name", "DrasaRix")
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:0:ConnectionString", ProgramFactory.ConnectionString)
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:0:BaseModuleId", "0")
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:1:Name", "Orders")
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:1:ConnectionString", Of(moduleDb))
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:1:BaseModuleId", baseModuleId.ToString())
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:2:Name", "Orders 2")
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:2:ConnectionString", Of(moduleDb2))
            .UseSetting("StartManagerDatabasesSettings:StartManagerDatabases:2:BaseModuleId", baseModuleId2.ToString()));
        // The service is resolved directly and GenerateViews runs once, rather than waiting for
        // the daily job.
        using (var scope = program.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ViewGenerationService>().GenerateViews();

        await using var manager = new NpgsqlConnection(Of(managerDb));
        await manager.OpenAsync();
        async Task<List<string>> ReadAsync(string sql)
        {
            var rows = new List<string>();
            await using var reader = await new NpgsqlCommand(sql, manager).ExecuteReaderAsync();
            while (await reader.ReadAsync())
                rows.Add(reader.GetString(0));
            return rows;
        }
        // View names use the first 8 characters of each unit's Uniqueidentifier, as in
        // orders_<prefix>_view.
        string a = unitA.Uniqueidentifier[..8], b = unitB.Uniqueidentifier[..8], c = unitC.Uniqueidentifier[..8];
        // The manager database starts empty, so the public views must be exactly these five. There
        // are orders views for A and B from module 1 and for C from module 2, and settings views
        // only for A and B, the units on base module 1.
        Assert.Equal(new[] { $"orders_{a}_view", $"orders_{b}_view", $"orders_{c}_view", $"settings_{a}_view", $"settings_{b}_view" }.Order(),
            (await ReadAsync("SELECT table_name::text FROM information_schema.views WHERE table_schema = 'public'")).Order());
        // Unit A's view keeps only its two rows from module 1 and keeps the quoted "Title" column
        // name.
        Assert.Equal(new[] { "first of A", "second of A" }, await ReadAsync($"SELECT \"Title\" FROM \"orders_{a}_view\" ORDER BY \"Id\""));
        // Module 2's lowercase unitid column also filters per unit: C's view holds only its own
        // row.
        Assert.Equal(new[] { "first of C" }, await ReadAsync($"SELECT title FROM \"orders_{c}_view\""));
        // settings has no unit column, so unit B's view holds all its rows.
        Assert.Equal(new[] { "dark" }, await ReadAsync($"SELECT \"Value\" FROM \"settings_{b}_view\""));
        // The DrasaRix entry's own tables come over as foreign tables too.
        Assert.Contains("fk_auth_users", await ReadAsync("SELECT foreign_table_name::text FROM information_schema.foreign_tables"));
    }
}
