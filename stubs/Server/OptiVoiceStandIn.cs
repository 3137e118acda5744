// Stand-in for the OptiVoice SMS gateway (optivoice.ro): GET /sms/send.php?api_key=&phone=&message= as MessagingService sends it.
namespace StandIns.Server;

public class Sms
{
    public int Id { get; set; }
    public string ApiKey { get; set; }
    public string Phone { get; set; }
    public string Message { get; set; }
    public DateTime ReceivedAt { get; set; }
}

public static class OptiVoiceStandIn
{
    private static readonly List<Sms> Messages = new();

    public static void Reset()
    {
        lock (Messages) Messages.Clear();
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/sms/send.php", (HttpRequest request) =>
        {
            string key = request.Query["api_key"], phone = request.Query["phone"], message = request.Query["message"];
            if (string.IsNullOrEmpty(key))
                return Results.Text("ERROR: invalid api_key", statusCode: 401);
            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrEmpty(message))
                return Results.Text("ERROR: phone and message are required", statusCode: 400);
            lock (Messages)
            {
                // Nothing is sent to a phone; the message is only kept for the /_standin/sms
                // listing.
                var sms = new Sms { Id = Messages.Count + 1, ApiKey = key, Phone = phone, Message = message, ReceivedAt = DateTime.UtcNow };
                Messages.Add(sms);
                return Results.Text($"OK {sms.Id}");
            }
        });
        app.MapGet("/_standin/sms", () => Json.List(Messages));
    }
}
