// Stand-in for Google's OAuth 2.0 token endpoint (the token_uri of a service-account JSON, oauth2.googleapis.com/token)
// and Firebase Cloud Messaging's HTTP v1 send (fcm.googleapis.com), as FirebaseAdmin 3.x with Google.Apis.Auth calls them.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns.Server;

public static class FcmStandIn
{
    private record AccessToken(string ServiceAccount, string Scope, DateTime ExpiresAt);

    private static readonly Dictionary<string, AccessToken> Tokens = new();
    private static readonly List<JsonObject> Messages = new();

    public static void Reset()
    {
        lock (Tokens) Tokens.Clear();
        lock (Messages) Messages.Clear();
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return OAuthError("invalid_request", "The body must be application/x-www-form-urlencoded");
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer")
                return OAuthError("unsupported_grant_type", $"Invalid grant_type: {form["grant_type"]}");
            var claims = ReadAssertion(form["assertion"], $"{request.Scheme}://{request.Host}{request.Path}", out var problem);
            if (claims == null)
                return OAuthError("invalid_grant", "Invalid JWT: " + problem);

            // An assertion with a target_audience but no scope still gets an access token here,
            // stored with an empty scope so the send route answers it 403; Google answers such a
            // grant with an id_token instead.
            var token = "ya29." + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            lock (Tokens)
                Tokens[token] = new AccessToken(claims["iss"].Text(), claims["scope"]?.Text() ?? "", DateTime.UtcNow.AddHours(1));
            return Results.Json(new { access_token = token, expires_in = 3599, token_type = "Bearer" });
        });

        app.MapPost("/v1/projects/{project}/messages:send", async (string project, HttpRequest request) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            AccessToken token = null;
            lock (Tokens)
            {
                if (authorization.StartsWith("Bearer ", StringComparison.Ordinal))
                    Tokens.TryGetValue(authorization[7..], out token);
            }
            if (token == null || token.ExpiresAt < DateTime.UtcNow)
                return FcmError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.");
            if (!token.Scope.Split(' ').Any(s => s is "https://www.googleapis.com/auth/cloud-platform" or "https://www.googleapis.com/auth/firebase.messaging"))
                return FcmError(403, "PERMISSION_DENIED", "Request had insufficient authentication scopes.");

            var body = await Json.ReadAsync(request) as JsonObject;
            if (body?["message"] is not JsonObject message)
                return FcmError(400, "INVALID_ARGUMENT", "Request contains an invalid argument.");
            // Any non-empty token, topic or condition is accepted and nothing else in the message
            // is checked; FCM also rejects unknown or unregistered device tokens and malformed
            // message fields, which this stub never does.
            var targets = new[] { "token", "topic", "condition" }.Count(t => message[t]?.Text() is { Length: > 0 });
            if (targets != 1)
                return FcmError(400, "INVALID_ARGUMENT", "Exactly one of token, topic or condition must be specified.");
            var validateOnly = body["validate_only"] is JsonValue v && v.GetValueKind() == JsonValueKind.True;

            lock (Messages)
            {
                // A validate-only send is answered, as FCM does, with a fake id and delivers nothing.
                var name = $"projects/{project}/messages/{(validateOnly ? "fake_message_id" : $"0:{Messages.Count + 1}")}";
                Messages.Add(new JsonObject
                {
                    ["name"] = name, ["project"] = project, ["serviceAccount"] = token.ServiceAccount, ["validateOnly"] = validateOnly,
                    ["receivedAt"] = DateTime.UtcNow, ["message"] = message.DeepClone()
                });
                return Results.Json(new { name });
            }
        });
        app.MapGet("/_standin/fcm/messages", () => Json.List(Messages));
    }

    // The checks Google makes on a JWT-bearer grant that can be made without the account's public key:
    // an RS256 JWT from a service account, addressed to this token URL, with a scope, valid now and for at most an hour.
    private static JsonObject ReadAssertion(string assertion, string audience, out string problem)
    {
        problem = null;
        var parts = (assertion ?? "").Split('.');
        JsonObject header, claims;
        byte[] signature;
        try
        {
            if (parts.Length != 3)
                throw new FormatException();
            header = JsonNode.Parse(Base64Url.DecodeFromChars(parts[0])) as JsonObject;
            claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            problem = "not a signed JWT";
            return null;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var iat = claims?["iat"] is JsonValue i && i.TryGetValue<long>(out var issued) ? issued : (long?)null;
        var exp = claims?["exp"] is JsonValue e2 && e2.TryGetValue<long>(out var expires) ? expires : (long?)null;
        if (header?["alg"]?.Text() != "RS256" || signature.Length < 128)
            problem = "the assertion must be signed with RS256";
        else if (claims["iss"]?.Text() is not { Length: > 0 })
            problem = "iss (the service account e-mail) is missing";
        else if (claims["aud"]?.Text() != audience)
            problem = $"aud must be {audience}";
        else if (claims["scope"]?.Text() is not { Length: > 0 } && claims["target_audience"]?.Text() is not { Length: > 0 })
            problem = "scope is missing";
        else if (iat == null || exp == null || exp - iat > 3600 || iat > now + 300 || exp < now - 300)
            problem = "iat/exp must be present, at most one hour apart and valid now";
        return problem == null ? claims : null;
    }

    private static IResult OAuthError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    private static IResult FcmError(int code, string status, string message) =>
        Results.Json(new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code, ["message"] = message, ["status"] = status,
                ["details"] = new JsonArray(new JsonObject
                {
                    ["@type"] = "type.googleapis.com/google.firebase.fcm.v1.FcmError", ["errorCode"] = status
                })
            }
        }, statusCode: code);
}
