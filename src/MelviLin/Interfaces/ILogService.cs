using System.Collections.Generic;
using System.Threading.Tasks;

using DrasaRixDB.Models.User;

using MelviLin.DTOs.Logging;
using MelviLin.DTOs.Paging;
using MelviLin.Models.Logging;

namespace MelviLin.Interfaces
{
    /// <summary>
    /// Per-module audit log, searchable by unit, module and object.
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// objectId 0 and an empty type are the defaults when no specific object applies.
        /// </summary>
        Task<bool> AddLog(object logObject, string controller, string method, UserDTO user, string module, int objectId = 0, string objectTyps = "");

        Task<IEnumerable<LogModule>> GetUnitLogs(int unitId, string moduleName = "");

        Task<IEnumerable<LogModule>> GetLogsFiltered(
            int unitId,
            string moduleName,
            int objectId,
            string objectType);

        /// <summary>
        /// Caută pe toate modulele cu filtre și paginare
        /// </summary>
        Task<PagedResult<LogEntryDTO>> SearchLogsAsync(
            LogSearchFilter filter,
            int unitId,
            bool isSuperAdmin);

        /// <summary>
        /// Detalii complete pentru o intrare
        /// </summary>
        Task<LogEntryDTO> GetLogEntryAsync(
            string module,
            string id,
            int unitId,
            bool isSuperAdmin);

       /// <summary>
       /// Verifică și creează indexurile dacă nu există
       /// </summary>
       Task EnsureIndexesAsync();
    }
}
