// Stand-in for the outside APIs whose addresses come from a unit's API credentials (AuthApiCredential.Urlapi/Urllogin):
// the per-unit APIs and the tax module (ExternalServices), the bank-statement API (BudgetStatementService) and the
// person/company API (ImportPersonsService). All live under /extapi/: a login hands out a token, and the other paths
// answer, for a valid token, the data a test stored under that path.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIns.Server;

public static class ExternalApiStandIn
{
    private record Stored(byte[] Body, string ContentType, int Status);

    private static readonly Dictionary<string, Stored> Data = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> Accounts = new();
    private static readonly HashSet<string> Tokens = new();
    private static readonly List<JsonObject> Logins = new();
    private static readonly List<JsonObject> Requests = new();

    public static void Reset()
    {
        lock (Data) Data.Clear();
        lock (Accounts) Accounts.Clear();
        lock (Tokens) Tokens.Clear();
        lock (Logins) Logins.Clear();
        lock (Requests) Requests.Clear();
    }

    public static void Map(WebApplication app)
    {
        // ?path=<path under /extapi/, optionally with ?query>&status=<code, default 200>; the body (any content type) is the answer.
        app.MapPost("/_standin/extapi/data", async (HttpRequest request, string path, int? status) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            lock (Data)
                Data[Key(path)] = new Stored(buffer.ToArray(), request.ContentType ?? "application/json", status ?? 200);
            return Results.NoContent();
        });
        // Body {"username":..,"password":..}; once an account is registered, only registered accounts may log in.
        app.MapPost("/_standin/extapi/accounts", async (HttpRequest request) =>
        {
            var body = await Json.ReadAsync(request);
            var (username, password) = (body.Prop("username")?.Text(), body.Prop("password")?.Text());
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return Results.BadRequest("username and password are required");
            lock (Accounts)
                Accounts[username] = password;
            return Results.NoContent();
        });
        app.MapGet("/_standin/extapi/logins", () => Json.List(Logins));
        app.MapGet("/_standin/extapi/requests", () => Json.List(Requests));

        app.Map("/extapi/{**rest}", async (HttpContext context, string rest) =>
        {
            var request = context.Request;
            var path = (rest ?? "").Trim('/');
            if (HttpMethods.IsPost(request.Method) && path.Split('/')[^1].Equals("login", StringComparison.OrdinalIgnoreCase))
                return await Login(request, path);

            var token = request.Headers.Authorization.ToString().Trim().Trim('"');
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = token[7..].Trim().Trim('"');
            lock (Tokens)
            {
                if (!Tokens.Contains(token))
                    return Results.Json(new { error = "invalid or missing token" }, statusCode: 401);
            }

            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            lock (Requests)
            {
                Requests.Add(new JsonObject
                {
                    ["method"] = request.Method, ["path"] = path, ["query"] = request.QueryString.Value, ["authorization"] = request.Headers.Authorization.ToString(),
                    ["contentType"] = request.ContentType, ["body"] = body, ["receivedAt"] = DateTime.UtcNow
                });
            }

            Stored stored;
            lock (Data)
            {
                if (!Data.TryGetValue(path + request.QueryString.Value, out stored))
                    Data.TryGetValue(path, out stored);
            }
            if (stored == null)
                return Results.Json(new { error = $"nothing stored under {path}" }, statusCode: 404);
            context.Response.StatusCode = stored.Status;
            return Results.Bytes(stored.Body, stored.ContentType);
        });
    }

    private static string Key(string path)
    {
        path = (path ?? "").Trim().TrimStart('/');
        if (path.StartsWith("extapi/", StringComparison.OrdinalIgnoreCase))
            path = path["extapi/".Length..];
        var query = path.IndexOf('?');
        return query < 0 ? path.Trim('/') : path[..query].Trim('/') + path[query..];
    }

    // Any POST to a path ending in "login". The bank-statement API (".../api/Login") answers {Id, Value};
    // the others answer {token}. The user and password may come under the names the login templates use.
    private static async Task<IResult> Login(HttpRequest request, string path)
    {
        var body = await Json.ReadAsync(request);
        string Field(params string[] names) => names.Select(n => body.Prop(n)?.Text()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        var username = Field("username", "userName", "user", "login", "email", "clientId");
        var password = Field("password", "pass", "clientPassword", "clientSecret");
        var cui = Field("cui", "cif", "fiscalCode");
        lock (Logins)
            Logins.Add(new JsonObject { ["path"] = path, ["username"] = username, ["cui"] = cui, ["body"] = body?.DeepClone(), ["receivedAt"] = DateTime.UtcNow });

        if (username == null || password == null)
            return Results.Json(new { error = "username and password are required" }, statusCode: 400);
        lock (Accounts)
        {
            if (Accounts.Count > 0 && (!Accounts.TryGetValue(username, out var known) || known != password))
                return Results.Json(new { error = "invalid username or password" }, statusCode: 401);
        }

        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        int id;
        lock (Tokens)
        {
            Tokens.Add(token);
            id = Tokens.Count;
        }
        return path.EndsWith("api/login", StringComparison.OrdinalIgnoreCase)
            ? Results.Json(new JsonObject { ["Id"] = id, ["Value"] = token })
            : Results.Json(new JsonObject { ["token"] = token });
    }
}
