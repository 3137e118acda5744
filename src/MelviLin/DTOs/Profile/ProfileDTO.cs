/*
 * Carries a user's own profile and security overview. ProfileDTO holds identity, language, admin
 * flags, two-factor state and role names. SecuritySummaryDTO combines the current and previous
 * logins, recent failed attempts with their counts, the lock time, the last password change and
 * the active sessions, built from SecurityEventDTO and SessionDTO entries.
 * ChangeOwnPasswordRequest carries the current password, the new one and its confirmation.
 */
using MelviLin.DTOs.Security;

namespace MelviLin.DTOs.Profile;

public class ProfileDTO
{
    public int Id { get; set; }

    public string UserName { get; set; }

    public string EmailAddress { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string PhoneNumber { get; set; }

    public int? UnitId { get; set; }

    public int? LanguageId { get; set; }

    public string LanguageCode { get; set; }

    public bool IsAdmin { get; set; }

    public bool IsSuperAdmin { get; set; }

    public bool TwoFactorEnabled { get; set; }

    public bool TwoFactorNotRequired { get; set; }

    /// <summary>
    /// Starts empty, so Roles is not null unless it is set to null.
    /// </summary>
    public List<string> Roles { get; set; } = new List<string>();

    public DateTime? LastPasswordChange { get; set; }
}

public class SecuritySummaryDTO
{
    public SecurityEventDTO CurrentLogin { get; set; }

    public SecurityEventDTO PreviousLogin { get; set; }

    /// <summary>
    /// Starts empty, so a summary with no failed attempts still gives an empty list.
    /// </summary>
    public List<SecurityEventDTO> RecentFailedAttempts { get; set; } = new List<SecurityEventDTO>();

    public int FailedSincePreviousLogin { get; set; }

    public int FailedLast30Days { get; set; }

    public DateTime? LockedUntil { get; set; }

    public DateTime? LastPasswordChange { get; set; }

    /// <summary>
    /// Starts empty, like RecentFailedAttempts.
    /// </summary>
    public List<SessionDTO> ActiveSessions { get; set; } = new List<SessionDTO>();
}

public class SessionDTO
{
    public int Id { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime ExpiresAt { get; set; }

    public string IpAddress { get; set; }

    public string Location { get; set; }

    public bool IsCurrent { get; set; }
}

public class ChangeOwnPasswordRequest
{
    public string CurrentPassword { get; set; }

    public string NewPassword { get; set; }

    public string ConfirmPassword { get; set; }
}
