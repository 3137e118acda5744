// Stand-in for SendGrid's v3 mail API (api.sendgrid.com): POST /v3/mail/send with a Bearer API key, as the SendGrid
// package's SendGridClient sends it; the messages are kept so a test can read what was mailed.
using System.Text.Json.Nodes;

namespace StandIns.Server;

public static class SendGridStandIn
{
    private static readonly List<JsonObject> Messages = new();

    public static void Reset()
    {
        lock (Messages) Messages.Clear();
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/v3/mail/send", async (HttpContext context) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            // Any non-empty Bearer token is accepted here, whereas SendGrid itself answers 401 to
            // a key it does not know.
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7)
                return Errors(401, (null, "The provided authorization grant is invalid, expired, or revoked"));
            var message = await Json.ReadAsync(context.Request) as JsonObject;
            var errors = Validate(message);
            if (errors.Length > 0)
                return Errors(400, errors);

            var id = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The message is only stored and never delivered, unlike SendGrid, which sends it;
            // tests read it from the listing route.
            lock (Messages)
                Messages.Add(new JsonObject { ["id"] = id, ["apiKey"] = authorization[7..], ["receivedAt"] = DateTime.UtcNow, ["message"] = message });
            context.Response.Headers["X-Message-Id"] = id;
            return Results.StatusCode(202);
        });
        app.MapGet("/_standin/sendgrid/messages", () => Json.List(Messages));
    }

    // The checks SendGrid makes on a send: recipients, sender, subject and content (a template stands in for the last two).
    private static (string Field, string Message)[] Validate(JsonObject message)
    {
        if (message == null)
            return new[] { ((string)null, "Bad Request") };
        var errors = new List<(string, string)>();
        var personalizations = message["personalizations"] as JsonArray;
        var hasTemplate = message["template_id"]?.Text() is { Length: > 0 };
        if (personalizations == null || personalizations.Count == 0)
            errors.Add(("personalizations", "The personalizations field is required and must have at least one personalization."));
        for (var i = 0; i < (personalizations?.Count ?? 0); i++)
        {
            if (personalizations[i]?["to"] is not JsonArray to || to.Count == 0 || to.Any(t => t?["email"]?.Text() is not { } email || !email.Contains('@')))
                errors.Add(($"personalizations.{i}.to", "The to array is required for all personalization objects, and must have at least one email object with a valid email address."));
        }
        if (message["from"]?["email"]?.Text() is not { } from || !from.Contains('@'))
            errors.Add(("from", "The from object must be provided for every email send. It is an object that requires the email parameter, but may also contain a name parameter."));
        var subjectEverywhere = personalizations != null && personalizations.All(p => p?["subject"]?.Text() is { Length: > 0 });
        if (!hasTemplate && message["subject"]?.Text() is not { Length: > 0 } && !subjectEverywhere)
            errors.Add(("subject", "The subject is required. You can get around this requirement if you use a template with a subject defined or if every personalization has a subject defined."));
        if (!hasTemplate && (message["content"] is not JsonArray content || content.Count == 0 ||
                             content.Any(c => c?["type"]?.Text() is not { Length: > 0 } || c?["value"]?.Text() is not { Length: > 0 })))
            errors.Add(("content", "Unless a valid template_id is provided, the content parameter is required. There must be at least one defined content block."));
        return errors.ToArray();
    }

    private static IResult Errors(int status, params (string Field, string Message)[] errors) =>
        Results.Json(new { errors = errors.Select(e => new { message = e.Message, field = e.Field, help = (string)null }) }, statusCode: status);
}
