/*
 * Searches audit entries by AuditLogFilter, returning one page and the total number of matches.
 */
using MelviLin.DTOs.Audit;
using MelviLin.DTOs.Paging;

namespace MelviLin.Interfaces;

public interface IAuditLogService
{
    Task<PagedResult<AuditLogDTO>> SearchAsync(AuditLogFilter filter);
}
