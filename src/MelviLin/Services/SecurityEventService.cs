/*
 * Builds security event rows from the current HTTP request and writes them to the database, pages
 * through stored events with optional filters, and deletes events older than a year. Each public
 * method resolves its own context from a new DI scope and disposes it before returning, so calls
 * share no database state. Failed recording is logged and never reaches the caller, while search
 * and purge let exceptions propagate. Attempted usernames are stored only as a normalized SHA-256
 * hex digest, and only when no user id is known.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.Paging;
using MelviLin.DTOs.Security;
using MelviLin.Interfaces;
using MelviLin.Services.Common;

namespace MelviLin.Services;

/// <summary>
/// Records security events from a singleton context using a scoped DbContext
/// per write, so it can run inside fire-and-forget tasks. Also searches the
/// recorded history for the admin-facing viewer.
/// </summary>
public class SecurityEventService : ISecurityEventService
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// HttpContext is null outside a request, such as in background work, so request-derived fields
    /// then become null.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<SecurityEventService> _logger;
    /// <summary>
    /// Upper bound in characters for the stored User-Agent header; longer values are cut to their
    /// first 500 characters.
    /// </summary>
    private const int MaxUserAgentLength = 500;

    public SecurityEventService(
        IServiceScopeFactory scopeFactory,
        IHttpContextAccessor httpContextAccessor,
        ILogger<SecurityEventService> logger)
    {
        _scopeFactory = scopeFactory;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Swallows every exception after logging it, so a failed audit write never breaks the
    /// operation being audited.
    /// </summary>
    public async Task RecordAsync(
        string eventType,
        bool success,
        int? userId,
        int? unitId = null,
        string? attemptedUsername = null,
        object? details = null,
        string? ipAddress = null)
    {
        try
        {
            var httpContext = _httpContextAccessor.HttpContext;

            // An absent header gives an empty string rather than null, which the initializer below
            // turns into null.
            var userAgent = httpContext?.Request.Headers.UserAgent.ToString();
            if (userAgent != null && userAgent.Length > MaxUserAgentLength)
                userAgent = userAgent[..MaxUserAgentLength];

            // An explicit ipAddress wins over the connection's remote address. A username hash is
            // stored only for an anonymous attempt: a call with userId 5 and username "bob" stores
            // no hash. Details are stored as serialized JSON text.
            var securityEvent = new AuthSecurityEvent
            {
                EventType = eventType,
                Success = success,
                UserId = userId,
                UnitId = unitId,
                IpAddress = string.IsNullOrWhiteSpace(ipAddress) ? httpContext?.Connection.RemoteIpAddress?.ToString() : ipAddress,
                UserAgent = string.IsNullOrWhiteSpace(userAgent) ? null : userAgent,
                UsernameHash = !userId.HasValue && !string.IsNullOrWhiteSpace(attemptedUsername)
                    ? HashUsername(attemptedUsername)
                    : null,
                CorrelationId = httpContext?.TraceIdentifier,
                Details = details == null ? null : JsonConvert.SerializeObject(details),
                CreatedAt = DateTime.UtcNow
            };

            // Fire-and-forget tasks must not reuse the request's DbContext
            // (already disposed) nor the singleton's context, so write through
            // a scoped context from a fresh scope.
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            dbContext.AuthSecurityEvents.Add(securityEvent);
            await dbContext.Instance.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record security event {EventType}", eventType);
        }
    }

    /// <summary>
    /// Filters combine with AND, and any filter left null or blank is skipped.
    /// </summary>
    public async Task<PagedResult<SecurityEventDTO>> SearchAsync(SecurityEventFilter filter)
    {
        // Out-of-range paging is corrected, not rejected: Page 0 and PageSize 500 become page 1
        // with 200 rows, so Skip is 0.
        var page = Math.Max(filter.Page, 1);
        var pageSize = Math.Clamp(filter.PageSize, 1, 200);

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var query = dbContext.AuthSecurityEvents.AsNoTracking().AsQueryable();

        if (filter.UserId.HasValue)
            query = query.Where(e => e.UserId == filter.UserId);

        if (!string.IsNullOrWhiteSpace(filter.UserName))
        {
            // Backslash is escaped first so the escapes added for % and _ are not doubled; "a_b"
            // becomes "%a\_b%", matching a literal underscore anywhere in the name,
            // case-insensitively.
            var pattern = "%" + filter.UserName.Trim()
                .Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            query = query.Where(e => e.User != null && EF.Functions.ILike(e.User.UserName, pattern));
        }

        if (filter.UnitId.HasValue)
            query = query.Where(e => e.UnitId == filter.UnitId);

        if (filter.EventTypes is { Count: > 0 })
            query = query.Where(e => filter.EventTypes.Contains(e.EventType));

        if (filter.Success.HasValue)
            query = query.Where(e => e.Success == filter.Success);

        if (!string.IsNullOrWhiteSpace(filter.IpAddress))
            query = query.Where(e => e.IpAddress == filter.IpAddress);

        if (!string.IsNullOrWhiteSpace(filter.CorrelationId))
            query = query.Where(e => e.CorrelationId == filter.CorrelationId);

        // Both bounds are inclusive, and each one is applied only when given.
        var from = filter.From?.AsUtc();
        var to = filter.To?.AsUtc();
        if (from.HasValue)
            query = query.Where(e => e.CreatedAt >= from);
        if (to.HasValue)
            query = query.Where(e => e.CreatedAt <= to);

        // The total counts all matching rows before Skip and Take, so it reflects the whole result
        // set, not just this page.
        var total = await query.LongCountAsync();
        // Id breaks ties between equal timestamps, which keeps page boundaries stable across
        // repeated queries.
        var items = await query
            .OrderByDescending(e => e.CreatedAt)
            .ThenByDescending(e => e.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(e => new SecurityEventDTO
            {
                Id = e.Id,
                UserId = e.UserId,
                UserName = e.User != null ? e.User.UserName : null,
                UnitId = e.UnitId,
                EventType = e.EventType,
                Success = e.Success,
                IpAddress = e.IpAddress,
                UserAgent = e.UserAgent,
                CorrelationId = e.CorrelationId,
                Details = e.Details,
                CreatedAt = e.CreatedAt
            })
            .ToListAsync();

        return new PagedResult<SecurityEventDTO>
        {
            Items = items,
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        };
    }

    public async Task PurgeOldEventsAsync()
    {
        // Deletes rows more than 365 days older than the current UTC time with one set-based
        // DELETE; no rows are loaded, and failures reach the caller.
        var cutoff = DateTime.UtcNow.AddDays(-365);

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var deleted = await dbContext.AuthSecurityEvents
            .Where(e => e.CreatedAt < cutoff)
            .ExecuteDeleteAsync();

        _logger.LogInformation("Purged {Count} security events older than {Cutoff:u}", deleted, cutoff);
    }

    /// <summary>
    /// Irreversible fingerprint of a username, so repeated failed logins for
    /// the same (possibly mistyped) account can be correlated without storing
    /// the raw value.
    /// </summary>
    private static string HashUsername(string username)
    {
        // Trimming and lower-casing first makes " Alice" and "alice" hash alike; the result is 64
        // lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(username.Trim().ToLowerInvariant()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
