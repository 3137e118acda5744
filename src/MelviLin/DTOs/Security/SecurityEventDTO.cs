namespace MelviLin.DTOs.Security;

public class SecurityEventDTO
{
    public long Id { get; set; }

    public int? UserId { get; set; }

    public string UserName { get; set; }

    public int? UnitId { get; set; }

    public string EventType { get; set; }

    public bool Success { get; set; }

    public string IpAddress { get; set; }

    public string UserAgent { get; set; }

    public string CorrelationId { get; set; }

    /// <summary>The event details as JSON text.</summary>
    public string Details { get; set; }

    public DateTime CreatedAt { get; set; }
}

public class SecurityEventFilter
{
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 50;

    public int? UserId { get; set; }

    public string UserName { get; set; }

    public int? UnitId { get; set; }

    public List<string> EventTypes { get; set; } = new List<string>();

    public bool? Success { get; set; }

    public string IpAddress { get; set; }

    public string CorrelationId { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }
}

/// <summary>
/// Groups of the event-type names that the services record.
/// </summary>
public static class SecurityEventTypes
{
    /// <summary>Sign-in attempts that were refused.</summary>
    public static readonly IReadOnlyList<string> FailedLoginTypes = new[]
    {
        "LoginPasswordFailed",
        "Login2FAFailed",
        "LoginPinFailed",
        "LoginBlockedLocked",
        "LoginBlockedInactive"
    };

    /// <summary>Successful password changes: by the user, by an admin, or through a reset.</summary>
    public static readonly IReadOnlyList<string> PasswordChangeTypes = new[]
    {
        "PasswordChanged",
        "PasswordResetCompleted"
    };
}
