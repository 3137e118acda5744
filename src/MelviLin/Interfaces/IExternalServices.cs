/*
 * Declares outbound integrations for a unit: request forwarding, token retrieval, raw data reads
 * for a stored API credential, and tax-module calls. GetDataFromApi takes the credential plus a
 * token string of the kind GetToken returns. Every tax-module method takes a CancellationToken
 * that defaults to none.
 */
using Microsoft.AspNetCore.Http;

using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.TaxModule;

namespace MelviLin.Interfaces
{
    public interface IExternalServices
    {
        Task ForwardAsync(HttpContext context, string path, CancellationToken ct);

        Task<string> GetToken(int unitId, AuthApiCredential authApiCredential);

        Task<string> GetDataFromApi(
            AuthApiCredential authApiCredential, 
            string token);

        Task<List<TaxModuleNoDebitTaxDto>> GetTaxModuleNoDebitTaxesAsync(
            int unitId,
            CancellationToken ct = default);

        Task<TaxModulePaymentConfigDto> GetTaxModulePaymentConfigurationAsync(
            int unitId,
            CancellationToken ct = default);

        Task<TaxModulePaymentOperationResult> ConfirmTaxModulePaymentAsync(
            int unitId,
            TaxModulePaymentRequestDto payment,
            CancellationToken ct = default);

        /// <summary>
        /// Both payer lookups take a cnp string and return a raw response rather than a typed DTO.
        /// </summary>
        Task<TaxModuleRawResponse> GetTaxModulePayerDeclarationsAsync(
            int unitId,
            string cnp,
            CancellationToken ct = default);

        Task<TaxModuleRawResponse> SearchTaxModulePayerAsync(
            int unitId,
            string cnp,
            bool concatTaxName,
            CancellationToken ct = default);
    }
}
