using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Interfaces.Common;
using MelviLin.Models.Netopia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviLin.Tests;

// Netopia, FCM, SendGrid and OptiVoice are played by the stand-in server; what it received is read back from its /_standin lists.
[Collection(nameof(ProgramCollection))]
public class PaymentsAndMessagesTests(ProgramFactory factory)
{
    /// <summary>
    /// The order-start URL is handed to the service inside the account data; the server then lists
    /// each order it received under netopia/orders.
    /// </summary>
    private const string NetopiaUrl = "http://127.0.0.1:8090/netopia/payment/card/start";

    /// <summary>
    /// Ten hex digits taken from a new GUID. Filtering the server lists by equality or
    /// EndsWith(tag) then keeps only the entries this test produced.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Reads one of the server's received-request lists: for example, StandIn("fcm/messages")
    /// fetches /_standin/fcm/messages as a JSON array. Callers filter the result by their own tag.
    /// </summary>
    private static async Task<JsonArray> StandIn(string list)
    {
        using var http = new HttpClient();
        return await http.GetFromJsonAsync<JsonArray>("http://127.0.0.1:8090/_standin/" + list);
    }

    /// <summary>
    /// The account key, POS signature, description, order data and payer e-mail all carry the tag,
    /// so the order the server receives can be matched back to this call. The validation test
    /// passes amount 0 to get an error back.
    /// </summary>
    private static NetopiaPaymentRequest PaymentRequest(string tag, decimal amount) => new()
    {
        NetopiaAccountData = new NetopiaAccountData { Url = NetopiaUrl, AuthenticationKey = "key-" + tag, PosSignature = "POS-" + tag },
        NetopiaRequest = new NetopiaRequest
        {
            Config = new Config { NotifyUrl = "https://portal.test/ipn", RedirectUrl = "https://portal.test/back", Language = "ro" },
            Payment = new Payment { Options = new Options { Installments = 1 }, Instrument = new Instrument { Type = "card" } },
            Order = new Order
            {
                Description = "Tax " + tag, Amount = amount, Currency = "RON", Data = new() { ["tag"] = tag },
                Billing = new Billing { Email = $"payer.{tag}@mail.test", Phone = "0722000111", FirstName = "Ana", LastName = "Pop", Country = 642, CountryName = "Romania", City = "Cluj" }
            }
        }
    };

    [Fact]
    public async Task Netopia_payment_is_recorded_unpaid_and_only_its_paid_confirmation_marks_it_paid()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var netopia = scope.ServiceProvider.GetRequiredService<INetopiaService>();
        // GetUnitId maps a unit's Uniqueidentifier to its numeric Id; the unknown-key case is
        // checked at the end of the test.
        var unit = (await TestData.SeedUserAsync(scope.ServiceProvider)).Unit;
        string tag = Tag(), orderId = "order-" + tag;

        Assert.Equal(unit.Id, netopia.GetUnitId(unit.Uniqueidentifier));
        var response = await netopia.AddPayment(PaymentRequest(tag, 125.50m), unit.Id, orderId, null);

        // NtpId is the server-assigned transaction id as a string. The payment row keeps it as the
        // integer TranzactionId, hence the int.Parse below.
        var ntpId = response.Payment.NtpId;
        Assert.Equal(1, response.Payment.Status);
        // The server's copy of the order shows that the account key and POS signature were sent,
        // and that the service put orderId into the request's Order.
        var order = (await StandIn("netopia/orders")).Single(o => (string)o["ntpID"] == ntpId);
        Assert.Equal("key-" + tag, (string)order["apiKey"]);
        Assert.Equal("POS-" + tag, (string)order["request"]["Order"]["PosSignature"]);
        Assert.Equal(orderId, (string)order["request"]["Order"]["OrderId"]);

        var payment = await db.AuthNetopiaPayments.AsNoTracking().SingleAsync(p => p.OrderId == orderId);
        // A new payment is stored unpaid, with the unit, transaction id, amount and currency of
        // the request.
        Assert.Equal((unit.Id, int.Parse(ntpId), 125.50m, "RON", false), (payment.UnitId, payment.TranzactionId, payment.Value, payment.Currency, payment.IsPayed));
        var payer = await db.AuthNetopiaPaymentPayers.AsNoTracking().SingleAsync(p => p.IdNetopiaPayment == payment.Id);
        Assert.Equal(($"payer.{tag}@mail.test", "642", "Cluj"), (payer.Email, payer.Country, payer.City));
        Assert.Equal(payment.Id, (await db.AuthNetopiaPaymentLogs.AsNoTracking().SingleAsync(l => l.OrderId == orderId)).IdNetopiaPayment);

        // The stand-in numbers its orders from 100001 again after a restart: older rows of this database may hold the same id.
        await db.AuthNetopiaPayments.Where(p => p.TranzactionId == payment.TranzactionId && p.OrderId != orderId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.TranzactionId, (int?)null));

        // A Rejected confirmation is acknowledged with ErrorCode 0 but leaves IsPayed false.
        var rejected = new NetopiaResponse { Payment = new PaymentResponse { NtpId = ntpId, Status = (int)NetopiaPaymentStatus.Rejected } };
        Assert.Equal(0, (await netopia.ConfirmPayment(rejected)).ErrorCode);
        Assert.False((await db.AuthNetopiaPayments.AsNoTracking().SingleAsync(p => p.Id == payment.Id)).IsPayed);

        // The test treats Status 3 with error code "00" as the paid confirmation. Afterwards the
        // single log row of the order keeps that code, the message and the serialized
        // confirmation.
        var paid = new NetopiaResponse { Error = new ErrorResponse { Code = "00", Message = "Approved" }, Payment = new PaymentResponse { NtpId = ntpId, Status = 3 } };
        Assert.Equal(0, (await netopia.ConfirmPayment(paid)).ErrorCode);
        Assert.True((await db.AuthNetopiaPayments.AsNoTracking().SingleAsync(p => p.Id == payment.Id)).IsPayed);
        var log = await db.AuthNetopiaPaymentLogs.AsNoTracking().SingleAsync(l => l.OrderId == orderId);
        Assert.Equal(("00", "Approved"), (log.ErrorCode, log.ErrorMessage));
        Assert.Contains("\"Status\":3", log.JsonConfirm);

        // A confirmation for an NtpId that no payment holds is answered with ErrorCode 1, and an
        // unknown unit key maps to -1.
        Assert.Equal(1, (await netopia.ConfirmPayment(new NetopiaResponse { Payment = new PaymentResponse { NtpId = "999999999", Status = 3 } })).ErrorCode);
        Assert.Equal(-1, netopia.GetUnitId("no-such-unit-" + tag));
    }

    [Fact]
    public async Task Netopia_validation_error_is_reported_with_its_own_code_and_records_no_payment()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var unit = (await TestData.SeedUserAsync(scope.ServiceProvider)).Unit;
        string orderId = "order-" + Tag();

        // Amount 0 makes the server refuse the order; the response then carries the server's own
        // code and message and no Payment.
        var response = await scope.ServiceProvider.GetRequiredService<INetopiaService>().AddPayment(PaymentRequest(Tag(), 0m), unit.Id, orderId, null);

        Assert.Equal(("99", "Invalid request"), (response.Error.Code, response.Error.Message));
        Assert.Null(response.Payment);
        // Only a log row is written, and it has no payment to point to.
        var log = await db.AuthNetopiaPaymentLogs.AsNoTracking().SingleAsync(l => l.OrderId == orderId);
        Assert.Equal(("99", "Invalid request", (int?)null), (log.ErrorCode, log.ErrorMessage, log.IdNetopiaPayment));
        Assert.False(await db.AuthNetopiaPayments.AnyAsync(p => p.OrderId == orderId));
    }

    /// <summary>
    /// Serializes a Google service-account JSON around a newly generated 2048-bit RSA key exported
    /// as PKCS#8 PEM. The client_email tells accounts apart, because the server reports which
    /// account each FCM message was sent with.
    /// </summary>
    private static string ServiceAccount(string project, string email)
    {
        using var rsa = RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = project, ["private_key_id"] = "k1", ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = email, ["client_id"] = "1", ["token_uri"] = "https://oauth2.googleapis.com/token"
        });
    }

    [Fact]
    public async Task Fcm_sends_to_topic_user_and_general_topics_with_each_units_own_service_account()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var fcm = scope.ServiceProvider.GetRequiredService<IFcmSenderMultiTenant>();
        string unitA = (await TestData.SeedUserAsync(scope.ServiceProvider)).UnitId.ToString();
        string unitB = (await TestData.SeedUserAsync(scope.ServiceProvider)).UnitId.ToString();
        string tag = Tag(), projectA = "pa-" + tag, projectB = "pb-" + tag;
        // Unit A gives only updatedBy, so the stored row shows the defaults: Production, ro and
        // active.
        await fcm.UpsertTenantFcmAsync(unitA, projectA, ServiceAccount(projectA, $"a1@{projectA}.iam.gserviceaccount.com"), updatedBy: "pay");
        // Unit B passes environment and language explicitly; they decide its general topic below.
        await fcm.UpsertTenantFcmAsync(unitB, projectB, ServiceAccount(projectB, $"b@{projectB}.iam.gserviceaccount.com"), "Development", "en");
        var stored = await db.AuthFcmServiceAccountCredentials.AsNoTracking().SingleAsync(c => c.UnitId == unitA);
        Assert.Equal((projectA, "Production", "ro", true, "pay"), (stored.ProjectId, stored.Environment, stored.DefaultLanguage, stored.Active, stored.UpdatedBy));

        // Each send returns a message name, and these are compared in order with the names the
        // server assigned.
        var ids = new List<string>
        {
            await fcm.SendToTopicAsync(unitA, "news", "Title " + tag, "Body", new Dictionary<string, string> { ["tag"] = tag }),
            await fcm.SendToUserAsync(unitB, "42", "User " + tag, "Body"),
            await fcm.SendToGeneralAsync(unitA, "General " + tag, "Body", "EN"),
            await fcm.SendToGeneralAsync(unitB, "Debug " + tag, "Body"),
        };
        // A new service account for unit A replaces the one its sender was built with.
        await fcm.UpsertTenantFcmAsync(unitA, projectA, ServiceAccount(projectA, $"a2@{projectA}.iam.gserviceaccount.com"));
        // This send is expected to go out under account a2.
        ids.Add(await fcm.SendToTopicAsync(unitA, "news", "Rotated " + tag, "Body"));

        // Project ids end with the tag, so this filter keeps only this test's messages, in send
        // order.
        var kept = (await StandIn("fcm/messages")).Where(m => ((string)m["project"]).EndsWith(tag)).ToList();
        Assert.Equal(ids, kept.Select(m => (string)m["name"]));
        // A plain topic keeps its name and a user id becomes user_<id>. SendToGeneral with "EN"
        // gives general_en, while unit B's general send with no language gives debug_en, matching
        // its Development and en settings.
        Assert.Equal(new[] { "news", "user_42", "general_en", "debug_en", "news" }, kept.Select(m => (string)m["message"]["topic"]));
        // The local part of each sending account's e-mail: a1 for A before the rotation, b for B,
        // and a2 for A after it.
        Assert.Equal(new[] { "a1", "b", "a1", "b", "a2" }, kept.Select(m => ((string)m["serviceAccount"]).Split('@')[0]));
        Assert.Equal(("Title " + tag, tag), ((string)kept[0]["message"]["notification"]["title"], (string)kept[0]["message"]["data"]["tag"]));

        // Waits until count sessions stand blocked on the credential table (or one of the tasks ends). Asked outside
        // any open transaction, which would keep showing its first look at pg_stat_activity.
        async Task Blocked(int count, IEnumerable<Task> tasks)
        {
            // Counts sessions of this database that wait on a lock while running a query naming
            // the credential table, polling every 50 ms. The scalar column is called "Value"
            // because EF Core's SqlQueryRaw of a plain type reads that column.
            while (!tasks.Any(t => t.IsCompleted) && await db.Instance.Database.SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM pg_stat_activity " +
                       "WHERE datname = current_database() AND wait_event_type = 'Lock' AND query LIKE '%fcmServiceAccountCredentials%'").SingleAsync() < count)
                await Task.Delay(50);
        }

        // A first save of unit C's account that meets another first save still open fails, and says so.
        string unitC = (await TestData.SeedUserAsync(scope.ServiceProvider)).UnitId.ToString();
        string projectC = "pc-" + tag, accountC = ServiceAccount(projectC, $"c@{projectC}.iam.gserviceaccount.com");
        using (var other = factory.Services.CreateScope())
        using (var saving = factory.Services.CreateScope())
        {
            var otherDb = other.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            // This transaction inserts unit C's credential row and keeps it uncommitted, so the
            // upsert from the other scope has to wait on the same unit.
            await using var open = await otherDb.Instance.Database.BeginTransactionAsync();
            otherDb.AuthFcmServiceAccountCredentials.Add(new AuthFcmServiceAccountCredential { UnitId = unitC, ProjectId = projectC, CredentialsCiphertext = accountC, Active = true });
            await otherDb.SaveChangesAsync();
            // Started without await, so it can sit blocked while this scope commits.
            var upsert = saving.ServiceProvider.GetRequiredService<IFcmSenderMultiTenant>().UpsertTenantFcmAsync(unitC, projectC, accountC);
            // The commit comes only after the upsert is seen waiting; committing earlier would not
            // make the two first saves meet.
            await Blocked(1, [upsert]);
            await open.CommitAsync();
            // Once the first insert commits, the waiting first save ends in a DbUpdateException.
            await Assert.ThrowsAsync<DbUpdateException>(() => upsert);
        }

        // First sends for unit C from sixteen request scopes at once (their reads held by a table lock, then let go
        // together) all go out.
        var scopes = Enumerable.Range(0, 16).Select(_ => factory.Services.CreateScope()).ToList();
        List<Task<string>> sends;
        using (var gate = factory.Services.CreateScope())
        {
            var gateDb = gate.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            await using var held = await gateDb.Instance.Database.BeginTransactionAsync();
            // LOCK TABLE with no mode takes ACCESS EXCLUSIVE, which blocks even plain reads, so
            // each send stops at its credential lookup.
            await gateDb.Instance.Database.ExecuteSqlRawAsync("LOCK TABLE \"auth.fcmServiceAccountCredentials\"");
            sends = scopes.Select(s => s.ServiceProvider.GetRequiredService<IFcmSenderMultiTenant>().SendToTopicAsync(unitC, "news", "C " + tag, "Body")).ToList();
            // All sixteen sends must be waiting before the commit releases them together.
            await Blocked(16, sends);
            await held.CommitAsync();
        }
        // Sixteen distinct message names show that every send went out.
        Assert.Equal(16, (await Task.WhenAll(sends)).Distinct().Count());
        scopes.ForEach(s => s.Dispose());

        string noCredential = (await TestData.SeedUserAsync(scope.ServiceProvider)).UnitId.ToString();
        // A unit with no saved credential makes the send throw this exception.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => fcm.SendToTopicAsync(noCredential, "news", "T", "B"));
        Assert.Equal($"No active FCM credentials found for UnitId='{noCredential}'.", error.Message);
    }

    /// <summary>
    /// Seeds two users, each with a unit, and saves an enabled apiType credential for each unit
    /// with key "A"+tag or "B"+tag, acting as that unit's super admin. A failed save stops the test
    /// with its message.
    /// </summary>
    private static async Task<(AuthUser A, AuthUser B)> UnitsWithCredentialsAsync(IServiceProvider services, string apiType, string tag)
    {
        var a = await TestData.SeedUserAsync(services);
        var b = await TestData.SeedUserAsync(services);
        var credentials = services.GetRequiredService<IUnitCredentialsService>();
        foreach (var (user, key) in new[] { (a, "A" + tag), (b, "B" + tag) })
        {
            var saved = await credentials.SaveAsync(new UnitCredentialSaveDTO { UnitId = user.Unit.Id, ApiTypeName = apiType, IsEnabled = true, ApiKey = key },
                new UserDTO { Id = user.Id, UnitId = user.Unit.Id, IsSuperAdmin = true });
            Assert.False(saved.Err, saved.Message);
        }
        return (a, b);
    }

    /// <summary>
    /// Builds a single-recipient mail with a text body and an HTML body; tests vary only the
    /// subject, whose tag suffix picks the mail out of the server's list.
    /// </summary>
    private static SendGrid.Helpers.Mail.SendGridMessage Mail(string subject) =>
        SendGrid.Helpers.Mail.MailHelper.CreateSingleEmail(new("no-reply@portal.test", "Portal"), new("someone@mail.test"), subject, "Text body", "<p>Html body</p>");

    [Fact]
    public async Task Email_goes_through_SendGrid_with_the_global_key_or_each_units_own_key()
    {
        using var scope = factory.Services.CreateScope();
        var messaging = scope.ServiceProvider.GetRequiredService<IMessagingService>();
        string tag = Tag();
        var (a, b) = await UnitsWithCredentialsAsync(scope.ServiceProvider, "SendGrid", tag);

        // SendEmail uses the program's global key; the two per-unit calls use each unit's saved
        // SendGrid key.
        await messaging.SendEmail(Mail("Global " + tag));
        await messaging.SendEmailUsingUnitConfiguration(Mail("Unit A " + tag), a.Unit.Id, new UserDTO { Id = a.Id });
        await messaging.SendEmailUsingUnitConfiguration(Mail("Unit B " + tag), b.Unit.Id, new UserDTO { Id = b.Id });

        // Reads the subject from the first personalization, or "" where there is none, so entries
        // without one are filtered out.
        string Subject(JsonNode m) => (string)m["message"]["personalizations"]?[0]?["subject"] ?? "";
        var kept = (await StandIn("sendgrid/messages")).Where(m => Subject(m).EndsWith(tag)).ToList();
        // [..^tag.Length] strips the tag, so "Unit A " + tag becomes "Unit A ".
        Assert.Equal(new[] { "Global ", "Unit A ", "Unit B " }, kept.Select(m => Subject(m)[..^tag.Length]));
        // The keys the server saw, in order: the configured global key, then unit A's key, then
        // unit B's key.
        Assert.Equal(new[] { "SG.local-stand-in-key", "A" + tag, "B" + tag }, kept.Select(m => (string)m["apiKey"]));
        Assert.Equal("someone@mail.test", (string)kept[1]["message"]["personalizations"][0]["to"][0]["email"]);

        var none = await TestData.SeedUserAsync(scope.ServiceProvider);
        // A unit with no SendGrid credential is refused with this message.
        var error = await Assert.ThrowsAsync<Exception>(() => messaging.SendEmailUsingUnitConfiguration(Mail("None " + tag), none.Unit.Id, new UserDTO { Id = none.Id }));
        Assert.Equal("Please configure a SMTP address for this unit.", error.Message);

        // A mail SendGrid refuses (no valid recipient address) is reported, not taken as sent.
        var unaddressed = Mail("Refused " + tag);
        // Dropping the @ leaves no valid recipient, and the server answers 400. Both the global
        // call and the per-unit call must report this as an exception.
        unaddressed.Personalizations[0].Tos[0].Email = "someone.mail.test";
        Assert.StartsWith("SendGrid refused the e-mail: 400", (await Assert.ThrowsAsync<Exception>(() => messaging.SendEmail(unaddressed))).Message);
        Assert.StartsWith("SendGrid refused the e-mail: 400",
            (await Assert.ThrowsAsync<Exception>(() => messaging.SendEmailUsingUnitConfiguration(unaddressed, a.Unit.Id, new UserDTO { Id = a.Id }))).Message);
    }

    [Fact]
    public async Task Sms_goes_through_OptiVoice_with_the_global_key_or_each_units_own_key()
    {
        using var scope = factory.Services.CreateScope();
        var messaging = scope.ServiceProvider.GetRequiredService<IMessagingService>();
        string tag = Tag();
        var (a, b) = await UnitsWithCredentialsAsync(scope.ServiceProvider, "OptiVoice", tag);

        // Each call returns the HTTP response the program got back from the SMS server.
        var answers = new[]
        {
            await messaging.SendSMSOptivoice("+40722000111", "Global & ăîș " + tag),
            await messaging.SendSmsUsingUnitConfiguration("0722000222", "Unit A " + tag, a.Unit.Id, new UserDTO { Id = a.Id }),
            await messaging.SendSmsUsingUnitConfiguration("0722000333", "Unit B " + tag, b.Unit.Id, new UserDTO { Id = b.Id }),
        };

        var kept = (await StandIn("sms")).Where(m => ((string)m["message"]).EndsWith(tag)).ToList();
        Assert.Equal(answers.Select(r => (int)r.StatusCode), new[] { 200, 200, 200 });
        // Each response body is "OK " followed by the id the server gave that SMS, so the bodies
        // tie the responses to the listed messages in send order.
        Assert.Equal(await Task.WhenAll(answers.Select(r => r.Content.ReadAsStringAsync())), kept.Select(m => "OK " + (int)m["id"]));
        // Phone numbers are passed on as given, with or without the +40 prefix.
        Assert.Equal(new[] { "+40722000111", "0722000222", "0722000333" }, kept.Select(m => (string)m["phone"]));
        Assert.Equal(new[] { "local-stand-in-key", "A" + tag, "B" + tag }, kept.Select(m => (string)m["apiKey"]));
        // The global message, with its ampersand and diacritics, must arrive unchanged.
        Assert.Equal("Global & ăîș " + tag, (string)kept[0]["message"]);

        var none = await TestData.SeedUserAsync(scope.ServiceProvider);
        // A unit with no OptiVoice credential is refused with this message.
        var error = await Assert.ThrowsAsync<Exception>(() => messaging.SendSmsUsingUnitConfiguration("0722000444", "None " + tag, none.Unit.Id, new UserDTO { Id = none.Id }));
        Assert.Equal("Please configure an SMS (OptiVoice) key for this unit.", error.Message);
    }
}
