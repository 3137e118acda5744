// Stand-in for NETOPIA Payments' card API v2 (POST payment/card/start, at the URL a payment request carries). It starts
// orders and never pays them: a payment is only confirmed by the notification (IPN) a test sends to the program itself.
using System.Text.Json.Nodes;

namespace StandIns.Server;

public static class NetopiaStandIn
{
    private static readonly List<JsonObject> Orders = new();

    public static void Reset()
    {
        lock (Orders) Orders.Clear();
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/netopia/payment/card/start", async (HttpRequest request) =>
        {
            // The API key is the whole Authorization value, without a scheme.
            var apiKey = request.Headers.Authorization.ToString();
            if (string.IsNullOrWhiteSpace(apiKey))
                return Error(401, "401", "Invalid API Key", new JsonArray());

            // Field names are read without regard to case, as Netopia's own JSON reader does.
            var body = await Json.ReadAsync(request) as JsonObject;
            var order = body?.Prop("order") as JsonObject;
            var amount = order?.Prop("amount") is JsonValue a && a.TryGetValue<decimal>(out var value) ? value : 0;
            var currency = order?.Prop("currency")?.Text();
            var details = new JsonArray();
            void Require(string field, bool ok, string message)
            {
                if (!ok)
                    details.Add(new JsonObject { ["field"] = field, ["message"] = message });
            }
            Require("order", order != null, "order is required");
            Require("order.posSignature", order?.Prop("posSignature")?.Text() is { Length: > 0 }, "posSignature is required");
            Require("order.orderID", order?.Prop("orderID")?.Text() is { Length: > 0 }, "orderID is required");
            Require("order.amount", amount > 0, "amount must be greater than 0");
            Require("order.currency", currency is { Length: 3 }, "currency must be a 3-letter code");
            if (details.Count > 0)
                return Error(400, "99", "Invalid request", details);

            lock (Orders)
            {
                var ntpId = (100000 + Orders.Count + 1).ToString();
                var paymentUrl = $"{request.Scheme}://{request.Host}/netopia/ui/card?p={ntpId}";
                Orders.Add(new JsonObject
                {
                    ["ntpID"] = ntpId, ["status"] = 1, ["apiKey"] = apiKey, ["paymentURL"] = paymentUrl,
                    ["receivedAt"] = DateTime.UtcNow, ["request"] = body.DeepClone()
                });
                // Status 1: the order is started and waits for the card holder.
                return Results.Json(new JsonObject
                {
                    ["customerAction"] = new JsonObject(),
                    ["error"] = new JsonObject { ["code"] = "101", ["message"] = "Redirect user to payment page" },
                    ["payment"] = new JsonObject
                    {
                        ["method"] = "card", ["allowedMethods"] = new JsonArray("card"), ["ntpID"] = ntpId, ["status"] = 1,
                        ["amount"] = amount, ["currency"] = currency, ["paymentURL"] = paymentUrl
                    }
                });
            }
        });

        // The payment page the payer is sent to; it shows the order and takes no card.
        app.MapGet("/netopia/ui/card", (string p) =>
        {
            lock (Orders)
            {
                var order = Orders.FirstOrDefault(o => o["ntpID"].Text() == p);
                return order == null
                    ? Results.NotFound()
                    : Results.Json(new { ntpID = p, status = (int)order["status"], orderID = order["request"].Prop("order").Prop("orderID").Text() });
            }
        });
        app.MapGet("/_standin/netopia/orders", () => Json.List(Orders));
    }

    private static IResult Error(int status, string code, string message, JsonArray details) =>
        Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = details }, statusCode: status);
}
