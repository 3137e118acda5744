/*
 * Searches audit log records one page at a time, applying the optional filters in an
 * AuditLogFilter and returning a PagedResult that also carries the total match count. Each call
 * opens its own DI scope to get a database context, then builds a no-tracking query step by step,
 * counts it and fetches one ordered page projected into DTOs. User names are resolved through the
 * user table in both directions: a name filter becomes a list of user ids before the main query
 * runs, and after paging the page's user ids are mapped back to names in one lookup.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.Audit;
using MelviLin.DTOs.Paging;
using MelviLin.Interfaces;
using MelviLin.Services.Common;

namespace MelviLin.Services.Audit;

public class AuditLogService : IAuditLogService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public AuditLogService(
        IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<PagedResult<AuditLogDTO>> SearchAsync(AuditLogFilter filter)
    {
        // A page below 1 becomes 1, and the page size is held to 1..200, so Skip is never
        // negative. For example, PageSize 500 gives 200 and PageSize 0 gives 1.
        var page = Math.Max(filter.Page, 1);
        var pageSize = Math.Clamp(filter.PageSize, 1, 200);

        // The scope, and the context taken from it, live only for this call and are disposed when
        // it returns.
        using var scope = _scopeFactory.CreateScope();
        var _context = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();

        var query = _context.AuthAuditLogs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.EntityType))
        {
            var type = filter.EntityType.Trim();

            if (!string.IsNullOrWhiteSpace(filter.EntityId))
            {
                var id = filter.EntityId.Trim();

                if (filter.IncludeChildren)
                {
                    // Builds a one-element JSON array such as [{"EntityType":"Order","EntityId":"42"}],
                    // so the JSON containment check matches any record whose Parents array holds that
                    // exact type/id pair; property names must match the stored keys.
                    var parent = JsonConvert.SerializeObject(new[] { new { EntityType = type, EntityId = id } });
                    // Matches the entity's own records or any record that lists it among its
                    // parents.
                    query = query.Where(e => (e.EntityType == type && e.EntityId == id)
                                          || EF.Functions.JsonContains(e.Parents, parent));
                }
                else
                {
                    query = query.Where(e => e.EntityType == type && e.EntityId == id);
                }
            }
            else
            {
                // A type alone matches every record of that type; an id given without a type is
                // ignored.
                query = query.Where(e => e.EntityType == type);
            }
        }

        if (filter.UserId.HasValue)
            query = query.Where(e => e.UserId == filter.UserId);

        // Name → ids anticipados
        List<int?>? userIds = null;
        if (!string.IsNullOrWhiteSpace(filter.UserName))
        {
            // The backslash is escaped first so that the escapes added for % and _ are not
            // doubled. The pattern then matches the name as a literal, case-insensitive substring,
            // so a_b becomes %a\_b%.
            var escaped = filter.UserName.Trim()
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            var pattern = $"%{escaped}%";
            userIds = await _context.AuthUsers.AsNoTracking()
                .Where(u => u.UserName != null
                         && EF.Functions.ILike(u.UserName, pattern))
                .Select(u => (int?)u.Id)
                .ToListAsync();

            // If no user name matches, the id list is empty and the search returns no records.
            query = query.Where(e => userIds.Contains(e.UserId));
        }

        if (!string.IsNullOrWhiteSpace(filter.SourceApp))
            query = query.Where(e => e.SourceApp == filter.SourceApp);

        if (!string.IsNullOrWhiteSpace(filter.Action))
            query = query.Where(e => e.Action == filter.Action);

        if (filter.EntityUnitId.HasValue)
            query = query.Where(e => e.EntityUnitId == filter.EntityUnitId);

        var from = filter.From?.AsUtc();
        var to = filter.To?.AsUtc();
        // Both date bounds are inclusive, and either may be left out.
        if (from.HasValue) query = query.Where(e => e.CreatedAt >= from);
        if (to.HasValue) query = query.Where(e => e.CreatedAt <= to);

        // The count runs on the fully filtered query before paging, so it covers every match and
        // not just this page.
        var total = await query.LongCountAsync();

        // Records are ordered newest first, with Id breaking ties between equal timestamps so that
        // page boundaries stay stable. For example, page 3 with size 50 skips 100 rows.
        var items = await query
            .OrderByDescending(e => e.CreatedAt)
            .ThenByDescending(e => e.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(e => new AuditLogDTO
            {
                Id = e.Id,
                CreatedAt = e.CreatedAt,
                EntityType = e.EntityType,
                EntityId = e.EntityId,
                Action = e.Action,
                EntityUnitId = e.EntityUnitId,
                UserId = e.UserId,
                UnitId = e.UnitId,
                SourceApp = e.SourceApp,
                SourceChannel = e.SourceChannel,
                IpAddress = e.IpAddress,
                UserAgent = e.UserAgent,
                CorrelationId = e.CorrelationId,
                RequestMethod = e.RequestMethod,
                RequestPath = e.RequestPath,
                Reason = e.Reason,
                Parents = e.Parents,
                ChangedColumns = e.ChangedColumns,
                OldValues = e.OldValues,
                NewValues = e.NewValues,
            })
            .ToListAsync();

        // Resolución de UserId → UserName en una sola consulta
        var actorIds = items.Where(i => i.UserId.HasValue)
                         .Select(i => i.UserId!.Value)
                         .Distinct()
                         .ToList();
        // Skipped when no row on the page has a user id.
        if (actorIds.Count > 0)
        {
            var users = await _context.AuthUsers.AsNoTracking()
                .Where(u => actorIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.UserName);
            // Records whose user id has no matching user row get no name assigned.
            foreach (var item in items)
                if (item.UserId.HasValue && users.TryGetValue(item.UserId.Value, out var name))
                    item.UserName = name;
        }

        // Page and PageSize return the clamped values that were actually used, not the raw filter
        // values.
        return new PagedResult<AuditLogDTO>
        {
            Items = items,
            TotalCount = total,
            Page = page,
            PageSize = pageSize,
        };
    }
}
