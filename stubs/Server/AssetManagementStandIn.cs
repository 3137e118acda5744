// Stand-in for the asset-management service (AppSettings.PELVAVIOAssetManagementApiUrl / ASSETMANAGEMENT_URL):
// asset data by public token, and external incidents posted as multipart ("value" JSON + "files").
using System.Text.Json.Nodes;

namespace StandIns.Server;

public static class AssetManagementStandIn
{
    private static readonly Dictionary<string, JsonNode> Assets = new();
    private static readonly List<JsonObject> Incidents = new();

    public static void Reset()
    {
        lock (Assets) Assets.Clear();
        lock (Incidents) Incidents.Clear();
    }

    public static void Map(WebApplication app)
    {
        // Body: the asset data as the service answers it (any JSON object).
        app.MapPost("/_standin/assets/{publicAssetToken}", async (string publicAssetToken, HttpRequest request) =>
        {
            if (await Json.ReadAsync(request) is not JsonObject asset)
                return Results.BadRequest("the body must be a JSON object");
            lock (Assets)
                Assets[publicAssetToken] = asset;
            return Results.NoContent();
        });
        app.MapGet("/_standin/assets/incidents", () => Json.List(Incidents));

        app.MapGet("/assetExternalIncident/getAssetData/{publicAssetToken}", (string publicAssetToken) =>
        {
            lock (Assets)
                return Assets.TryGetValue(publicAssetToken, out var asset) ? Results.Json(asset.DeepClone()) : Results.NotFound();
        });

        app.MapPost("/assetExternalIncident/submitForm", async (HttpRequest request) =>
        {
            string sourceToken = request.Query["sourceToken"];
            if (string.IsNullOrWhiteSpace(sourceToken))
                return Results.BadRequest("sourceToken is required");
            if (!request.HasFormContentType)
                return Results.BadRequest("multipart/form-data expected");
            var form = await request.ReadFormAsync();
            JsonNode value;
            try
            {
                value = JsonNode.Parse(form["value"].ToString());
            }
            catch (System.Text.Json.JsonException)
            {
                value = null;
            }
            if (value is not JsonObject)
                return Results.BadRequest("the part \"value\" must hold the incident as a JSON object");

            var files = new JsonArray();
            foreach (var file in form.Files.GetFiles("files"))
                files.Add(new JsonObject { ["fileName"] = file.FileName, ["contentType"] = file.ContentType, ["size"] = file.Length });
            lock (Incidents)
            {
                var id = Incidents.Count + 1;
                Incidents.Add(new JsonObject
                {
                    ["id"] = id, ["sourceToken"] = sourceToken, ["receivedAt"] = DateTime.UtcNow, ["value"] = value, ["files"] = files
                });
                return Results.Json(new { id });
            }
        });
    }
}
