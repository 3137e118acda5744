/*
 * An entry in the security event log, with an event type, a success flag, client IP and user
 * agent, a correlation id and details. UserId and UnitId are nullable, and the user name appears
 * only as a hash.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthSecurityEvent
{
    public long Id { get; set; }

    public int? UserId { get; set; }

    public int? UnitId { get; set; }

    public string EventType { get; set; }

    public bool Success { get; set; }

    public string IpAddress { get; set; }

    public string UserAgent { get; set; }

    public string UsernameHash { get; set; }

    public string CorrelationId { get; set; }

    public string Details { get; set; }

    public DateTime CreatedAt { get; set; }

    public virtual AuthUser User { get; set; }
}
