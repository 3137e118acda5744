/*
 * Declares recording security events, paged searching and purging old events. RecordAsync needs
 * only the event type, success flag and nullable user id; the other parameters default to null.
 */
using MelviLin.DTOs.Paging;
using MelviLin.DTOs.Security;

namespace MelviLin.Interfaces
{
    public interface ISecurityEventService
    {
        Task RecordAsync(
            string eventType,
            bool success,
            int? userId,
            int? unitId = null,
            string attemptedUsername = null,
            object details = null,
            string ipAddress = null);

        Task<PagedResult<SecurityEventDTO>> SearchAsync(SecurityEventFilter filter);

        Task PurgeOldEventsAsync();
    }
}
