// Stand-in for ANAF's VAT-payer web service (webservicesp.anaf.ro, PlatitorTvaRest v9): answers from the companies
// a test registered through POST /_standin/anaf/companies.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace StandIns.Server;

public class AnafCompany
{
    [JsonPropertyName("cui")] public JsonElement Cui { get; set; }
    [JsonPropertyName("denumire")] public string Denumire { get; set; }
    [JsonPropertyName("adresa")] public string Adresa { get; set; }
    [JsonPropertyName("nrRegCom")] public string NrRegCom { get; set; }
    [JsonPropertyName("cod_CAEN")] public string CodCaen { get; set; }
    [JsonPropertyName("stare_inregistrare")] public string StareInregistrare { get; set; }
    [JsonPropertyName("data_inregistrare")] public string DataInregistrare { get; set; }
    [JsonPropertyName("forma_juridica")] public string FormaJuridica { get; set; }
    [JsonPropertyName("telefon")] public string Telefon { get; set; }
    [JsonPropertyName("codPostal")] public string CodPostal { get; set; }
    [JsonPropertyName("scpTVA")] public bool ScpTva { get; set; }
    [JsonPropertyName("statusInactivi")] public bool StatusInactivi { get; set; }
    [JsonPropertyName("dataInactivare")] public string DataInactivare { get; set; }
    [JsonPropertyName("dataRadiere")] public string DataRadiere { get; set; }
    [JsonPropertyName("sdenumire_Judet")] public string Judet { get; set; }
    [JsonPropertyName("sdenumire_Localitate")] public string Localitate { get; set; }
    [JsonPropertyName("sdenumire_Strada")] public string Strada { get; set; }
    [JsonPropertyName("snumar_Strada")] public string NumarStrada { get; set; }
    [JsonPropertyName("sdetalii_Adresa")] public string DetaliiAdresa { get; set; }
    [JsonPropertyName("scod_Postal")] public string CodPostalSediu { get; set; }
}

public static class AnafStandIn
{
    private static readonly Dictionary<long, AnafCompany> Companies = new();
    private static readonly List<JsonObject> Requests = new();
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public static void Reset()
    {
        lock (Companies) Companies.Clear();
        lock (Requests) Requests.Clear();
    }

    public static void Map(WebApplication app)
    {
        // Body: one company or an array of them, with the flat field names of AnafCompany; "cui" as a number or "RO…" text.
        app.MapPost("/_standin/anaf/companies", async (HttpRequest request) =>
        {
            List<AnafCompany> companies;
            try
            {
                using var doc = await JsonDocument.ParseAsync(request.Body);
                companies = doc.RootElement.ValueKind == JsonValueKind.Array
                    ? doc.RootElement.Deserialize<List<AnafCompany>>(ReadOptions)
                    : new List<AnafCompany> { doc.RootElement.Deserialize<AnafCompany>(ReadOptions) };
            }
            catch (JsonException e)
            {
                return Results.BadRequest(e.Message);
            }
            lock (Companies)
            {
                foreach (var company in companies)
                {
                    var cui = ParseCui(company.Cui);
                    if (cui == null)
                        return Results.BadRequest("cui must be a positive number, optionally prefixed by RO");
                    Companies[cui.Value] = company;
                }
            }
            return Results.Ok(new { added = companies.Count });
        });
        app.MapGet("/_standin/anaf/requests", () => Json.List(Requests));

        app.MapPost("/api/PlatitorTvaRest/v9/tva", async (HttpRequest request) =>
        {
            var body = await Json.ReadAsync(request);
            if (body is not JsonArray items || items.Count == 0)
                return Fail("Lista de CUI-uri trebuie sa fie un tablou JSON nevid");
            if (items.Count > 100)
                return Fail("Numarul maxim de CUI-uri intr-o interogare este 100");
            var asked = new List<(long Cui, string Date)>();
            foreach (var item in items)
            {
                var cui = item.Prop("cui");
                var date = item.Prop("data")?.Text();
                if (cui is not JsonValue value || value.GetValueKind() != JsonValueKind.Number || !value.TryGetValue<long>(out var number) || number <= 0)
                    return Fail("cui trebuie sa fie un numar pozitiv");
                if (date == null || !DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    return Fail("data trebuie sa fie in formatul AAAA-LL-ZZ");
                asked.Add((number, date));
            }
            lock (Requests)
                Requests.Add(new JsonObject { ["receivedAt"] = DateTime.UtcNow, ["body"] = body.DeepClone() });

            var found = new JsonArray();
            var notFound = new JsonArray();
            lock (Companies)
            {
                foreach (var (cui, date) in asked)
                {
                    // Every found entry is built from the company as it was registered, whatever
                    // date was asked, with an empty VAT period list and empty reactivation and
                    // publication dates; ANAF answers with the company's state on the asked date.
                    if (Companies.TryGetValue(cui, out var c))
                        found.Add(Found(cui, date, c));
                    else
                        notFound.Add(cui);
                }
            }
            return Results.Json(new JsonObject { ["cod"] = 200, ["message"] = "SUCCESS", ["found"] = found, ["notFound"] = notFound });
        });
    }

    private static IResult Fail(string message) =>
        Results.Json(new JsonObject { ["cod"] = 400, ["message"] = message }, statusCode: 400);

    private static long? ParseCui(JsonElement cui)
    {
        if (cui.ValueKind == JsonValueKind.Number && cui.TryGetInt64(out var n) && n > 0)
            return n;
        var text = cui.ValueKind == JsonValueKind.String ? cui.GetString().Replace(" ", "").ToUpperInvariant() : null;
        if (text != null && text.StartsWith("RO"))
            text = text[2..];
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0 ? n : null;
    }

    // The parts of ANAF's "found" entry that a VAT-payer answer carries for the given day.
    private static JsonObject Found(long cui, string date, AnafCompany c) => new()
    {
        ["date_generale"] = new JsonObject
        {
            ["cui"] = cui, ["data"] = date, ["denumire"] = c.Denumire ?? "", ["adresa"] = c.Adresa ?? "", ["nrRegCom"] = c.NrRegCom ?? "",
            ["telefon"] = c.Telefon ?? "", ["codPostal"] = c.CodPostal ?? "", ["stare_inregistrare"] = c.StareInregistrare ?? "",
            ["data_inregistrare"] = c.DataInregistrare ?? "", ["cod_CAEN"] = c.CodCaen ?? "", ["forma_juridica"] = c.FormaJuridica ?? ""
        },
        ["inregistrare_scop_Tva"] = new JsonObject { ["scpTVA"] = c.ScpTva, ["perioade_TVA"] = new JsonArray() },
        ["stare_inactiv"] = new JsonObject
        {
            ["dataInactivare"] = c.DataInactivare ?? "", ["dataReactivare"] = "", ["dataPublicare"] = "",
            ["dataRadiere"] = c.DataRadiere ?? "", ["statusInactivi"] = c.StatusInactivi
        },
        ["adresa_sediu_social"] = new JsonObject
        {
            ["sdenumire_Strada"] = c.Strada ?? "", ["snumar_Strada"] = c.NumarStrada ?? "", ["sdenumire_Localitate"] = c.Localitate ?? "",
            ["sdenumire_Judet"] = c.Judet ?? "", ["sdetalii_Adresa"] = c.DetaliiAdresa ?? "", ["scod_Postal"] = c.CodPostalSediu ?? ""
        }
    };
}
