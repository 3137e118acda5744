// Stand-in server for the outside services this machine cannot reach: MongoDB (wire protocol on 127.0.0.1:27017) and,
// over HTTPS on 127.0.0.1:443 and plain HTTP on 127.0.0.1:8090, ANAF, OptiVoice, SendGrid, Google OAuth + FCM,
// Netopia, the asset-management service, the per-unit / tax-module / bank-statement / person-company APIs and the
// authorization server's discovery (OpenIddict configuration document and key set).
// Routes are told apart by path; each part keeps what it is sent and lists it under /_standin/.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using StandIns.Server;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSingleton<MongoStandIn>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<MongoStandIn>());

// --certs DIR: ca.crt, server.crt and server.key made by stubs/start.sh; without it only plain HTTP is served.
var certs = builder.Configuration["certs"];
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, builder.Configuration.GetValue("HttpPort", 8090));
    if (!string.IsNullOrEmpty(certs))
    {
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.crt"), Path.Combine(certs, "server.key"));
        kestrel.Listen(IPAddress.Loopback, builder.Configuration.GetValue("HttpsPort", 443), listen => listen.UseHttps(certificate));
    }
});

var app = builder.Build();

AnafStandIn.Map(app);
OptiVoiceStandIn.Map(app);
SendGridStandIn.Map(app);
FcmStandIn.Map(app);
NetopiaStandIn.Map(app);
AssetManagementStandIn.Map(app);
ExternalApiStandIn.Map(app);
AuthorizationServerStandIn.Map(app);

app.MapPost("/_standin/reset", (MongoStandIn mongo) =>
{
    mongo.Reset();
    AnafStandIn.Reset();
    OptiVoiceStandIn.Reset();
    SendGridStandIn.Reset();
    FcmStandIn.Reset();
    NetopiaStandIn.Reset();
    AssetManagementStandIn.Reset();
    ExternalApiStandIn.Reset();
    return Results.NoContent();
});

app.Run();

namespace StandIns.Server
{
    public static class Json
    {
        // The body as JSON, or null when it is empty or not JSON.
        public static async Task<JsonNode> ReadAsync(HttpRequest request)
        {
            try
            {
                return await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // A property looked up without regard to case, as Newtonsoft and case-insensitive System.Text.Json read it.
        public static JsonNode Prop(this JsonNode node, string name) =>
            node is JsonObject obj ? obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;

        public static string Text(this JsonNode node) =>
            node is JsonValue value && value.GetValueKind() is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : null;

        // A snapshot of a stored list, taken under its lock.
        public static IResult List<T>(List<T> items)
        {
            lock (items)
                return Results.Json(items.ToList());
        }
    }
}
