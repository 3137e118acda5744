/*
 * Declares per-tenant push sending, with the tenant given as a string unitId. Messages can go to a
 * topic, a single user or a general audience, and each send returns a string. It also stores a
 * tenant's FCM project id and raw service-account JSON.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelviLin.Interfaces.Common
{
    public interface IFcmSenderMultiTenant
    {
        Task<string> SendToTopicAsync(string unitId, string topic, string title, string body, IDictionary<string, string> data = null, CancellationToken ct = default);

        Task<string> SendToUserAsync(string unitId, string userId, string title, string body, IDictionary<string, string> data = null, CancellationToken ct = default);

        Task<string> SendToGeneralAsync(string unitId, string title, string body, string language = null, bool debug = false, IDictionary<string, string> data = null, CancellationToken ct = default);

        /// <summary>
        /// When omitted, environment defaults to Production, defaultLanguage to ro, and updatedBy
        /// to null.
        /// </summary>
        Task UpsertTenantFcmAsync(string unitId, string projectId, string rawServiceAccountJson, string environment = "Production", string defaultLanguage = "ro", string updatedBy = null, CancellationToken ct = default);
    }
}
