/*
 * Builds a user's profile and security summary from the auth database context, and lets the user
 * end one of their own sessions. GetProfileAsync and GetSecuritySummaryAsync both call
 * GetLastPasswordChangeAsync. The summary maps event rows to DTOs through ToDto.
 * RevokeSessionAsync deletes a stored token row, saves, and only then records a "SessionRevoked"
 * event through the security event service.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.Profile;
using MelviLin.DTOs.Security;
using MelviLin.Interfaces;
using MelviLin.Results;

namespace MelviLin.Services;

// Read-only/limited user self-service. Writes only RevokeSessionAsync; history is reconstructed
// from AuthSecurityEvent. Session activity is read from AuthStoredJwt rows.
public class ProfileService : IProfileService
{
    private IAuthApplicationDbContext context;
    private ISecurityEventService securityEvents;

    /// <summary>
    /// RecentFailedCount caps the list of failed attempts in the summary. FailedWindowDays sets the
    /// span for FailedLast30Days and is the fallback start when there is no previous login.
    /// </summary>
    private const int RecentFailedCount = 10;
    private const int FailedWindowDays = 30;

    public ProfileService(IAuthApplicationDbContext db, ISecurityEventService securityEvents)
    {
        context = db;
        this.securityEvents = securityEvents;
    }

    public async Task<Result<ProfileDTO>> GetProfileAsync(int userId)
    {
        var user = await context.AuthUsers.AsNoTracking()
            .Include(u => u.Person)
            .Include(u => u.Language)
            .FirstOrDefaultAsync(u => u.Id == userId);
        // A missing user gives a NotFound failure. Otherwise the ProfileDTO returned at the end is
        // implicitly converted to a successful result.
        if (user == null)
            return Result.Failure<ProfileDTO>(Error.NotFound("Profile.UserNotFound", "The user could not be found"));

        // Roles come from a separate query that selects only role names, so a user without roles
        // gets an empty list.
        var roles = await context.AuthUserRoles
            .Where(r => r.UserId == userId)
            .Select(r => r.Role.Name)
            .ToListAsync();

        // Nullable admin and 2FA flags read as false when null. LastPasswordChange is null when no
        // successful password-change event exists.
        var profile = new ProfileDTO
        {
            Id = user.Id,
            UserName = user.UserName,
            EmailAddress = user.EmailAddress,
            FirstName = user.Person?.FirstName,
            LastName = user.Person?.LastName,
            PhoneNumber = user.Person?.PhoneNumber,
            UnitId = user.UnitId,
            LanguageId = user.LanguageId,
            LanguageCode = user.Language?.Code,
            IsAdmin = user.IsAdmin ?? false,
            IsSuperAdmin = user.IsSuperAdmin ?? false,
            // "Not enabled" = there is no secret at all OR still Pending2FA (never finished enrolment).
            TwoFactorEnabled = user.SecretKey2Fa != null && user.Status != "Pending2FA",
            TwoFactorNotRequired = user.NotRequiredtoUse2Fa ?? false,
            Roles = roles,
            LastPasswordChange = await GetLastPasswordChangeAsync(userId)
        };

        return profile;
    }

    public async Task<SecuritySummaryDTO> GetSecuritySummaryAsync(int userId, string? currentToken)
    {
        // This is a deferred query filtered to the user. Each query built on it below runs as its
        // own database round trip.
        var events = context.AuthSecurityEvents.AsNoTracking().Where(e => e.UserId == userId);

        // Two most recent successful logins: the first is the current session, the second is
        // "your previous login".
        var logins = (await events.Where(e => e.EventType == "LoginSuccess")
            .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
            .Take(2)
            .ToListAsync())
            .Select(ToDto)
            .ToList();

        var failedTypes = SecurityEventTypes.FailedLoginTypes;
        var failedQuery = events.Where(e => failedTypes.Contains(e.EventType));
        // Id breaks ties between events with equal CreatedAt, so the order is stable. ToDto runs
        // in memory after ToListAsync, not in SQL.
        var recentFailed = (await failedQuery
            .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
            .Take(RecentFailedCount)
            .ToListAsync())
            .Select(ToDto)
            .ToList();

        var windowStart = DateTime.UtcNow.AddDays(-FailedWindowDays);
        var previousLogin = logins.Count > 1 ? logins[1] : null;
        // Suppose the previous login was three days ago: FailedSincePreviousLogin then counts
        // failures from those three days. With fewer than two logins it uses the 30-day window, so
        // both counts match.
        var sinceStart = previousLogin?.CreatedAt ?? windowStart;

        var lockedUntil = await context.AuthLoginAttempts
            .Where(a => a.UserId == userId && a.LockedUntil > DateTime.UtcNow)
            .Select(a => a.LockedUntil)
            .FirstOrDefaultAsync();

        // Only unexpired tokens count as active sessions, newest first. IsCurrent compares the raw
        // token string, and a null currentToken marks no session as current.
        var sessions = await context.AuthStoredJwts.AsNoTracking()
            .Where(j => j.UserId == userId && j.ExpireDate > DateTime.UtcNow)
            .OrderByDescending(j => j.CreationDate)
            .Select(j => new SessionDTO
            {
                Id = j.Id,
                CreatedAt = j.CreationDate,
                ExpiresAt = j.ExpireDate,
                IpAddress = j.IpAddress,
                Location = j.Location,
                IsCurrent = currentToken != null && j.Token == currentToken
            })
            .ToListAsync();

        // Both failure counts use a strict greater-than against their start time.
        var summary = new SecuritySummaryDTO
        {
            CurrentLogin = logins.FirstOrDefault(),
            PreviousLogin = previousLogin,
            RecentFailedAttempts = recentFailed,
            FailedSincePreviousLogin = await failedQuery.CountAsync(e => e.CreatedAt > sinceStart),
            FailedLast30Days = await failedQuery.CountAsync(e => e.CreatedAt > windowStart),
            LockedUntil = lockedUntil,
            LastPasswordChange = await GetLastPasswordChangeAsync(userId),
            ActiveSessions = sessions
        };

        return summary;
    }

    // Deleting the stored token row retires the session.
    public async Task<Result> RevokeSessionAsync(int userId, int sessionId)
    {
        // Matching on both Id and UserId means a session id owned by another user returns
        // NotFound.
        var session = await context.AuthStoredJwts.FirstOrDefaultAsync(j => j.Id == sessionId && j.UserId == userId);
        if (session == null)
            return Error.NotFound("Profile.SessionNotFound", "The session could not be found");

        // The unit id is read only for the event record. It falls back to the default when the
        // user row is absent.
        var unitId = await context.AuthUsers.Where(u => u.Id == userId).Select(u => u.UnitId).FirstOrDefaultAsync();

        context.AuthStoredJwts.Remove(session);
        // Saving before recording means the event is written only after the deletion is stored. If
        // the save throws, no event is written.
        await context.Instance.SaveChangesAsync();

        // The IP address comes from the removed entity, which is still in memory after deletion.
        await securityEvents.RecordAsync(
            "SessionRevoked",
            true,
            userId,
            unitId,
            null,
            new { id = sessionId, ip = session.IpAddress },
            null);

        return Result.Success();
    }

    private async Task<DateTime?> GetLastPasswordChangeAsync(int userId)
    {
        // Only successful events of the password-change types count. The cast to DateTime? makes
        // an empty result null rather than DateTime.MinValue.
        var types = SecurityEventTypes.PasswordChangeTypes;
        return await context.AuthSecurityEvents.AsNoTracking()
            .Where(e => e.UserId == userId && e.Success && types.Contains(e.EventType))
            .OrderByDescending(e => e.CreatedAt)
            .Select(e => (DateTime?)e.CreatedAt)
            .FirstOrDefaultAsync();
    }

    private static SecurityEventDTO ToDto(AuthSecurityEvent e) => new()
    {
        Id = e.Id,
        UserId = e.UserId,
        UnitId = e.UnitId,
        EventType = e.EventType,
        Success = e.Success,
        IpAddress = e.IpAddress,
        UserAgent = e.UserAgent,
        CorrelationId = e.CorrelationId,
        Details = e.Details,
        CreatedAt = e.CreatedAt
    };
}
