using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;

namespace MelviLin.Services.Common;

public static class CompanyVatTypes
{
    /// <summary>
    /// Reconciles the company's VAT types with the DTO collection: an entry is added when
    /// the company gains it, removed when it doesn't have it anymore, and updated otherwise.
    /// Entries whose VAT type doesn't exist in the nomenclator are ignored.
    /// </summary>
    public static async Task SyncAsync(IAuthApplicationDbContext db, AuthCompany company, int? unitId,
        CompanyDTO companyDto)
    {
        // The whole VAT type nomenclator is loaded once so every DTO lookup below is an in-memory
        // dictionary hit.
        var vatTypes = await db.CommonVatTypes.Include(t => t.CommonVatexCodes)
            .ToDictionaryAsync(t => t.Id);

        // Non VAT payers, or a null DTO list, give an empty list, so step 1 removes every existing
        // entry. Unknown VAT type ids are dropped, and for a repeated id only the first DTO
        // counts.
        var vatTypeDtos = company.IsVatpayer == true && companyDto.VatTypes != null
            ? companyDto.VatTypes.Where(v => vatTypes.ContainsKey(v.VatTypeId))
                .GroupBy(v => v.VatTypeId)
                .Select(g => g.First()) // one row per VAT type
                .ToList()
            : new List<CompanyVatTypeDTO>();

        // Only the first DTO flagged as default wins; if none is flagged, no entry ends up
        // default.
        var defaultVatType = vatTypeDtos.FirstOrDefault(v => v.IsDefault)?.VatTypeId;

        // 1. remove the entries of the VAT types the company doesn't have anymore
        foreach (var entry in company.AuthCompanyVatTypes
                     .Where(v => vatTypeDtos.All(d => d.VatTypeId != v.VatTypeId))
                     .ToList())
        {
            db.AuthCompanyVatTypes.Remove(entry);
        }

        // 2. the rest: update or add the entries
        foreach (var vatTypeDto in vatTypeDtos)
        {
            // Safe indexer: the list was filtered to ids present in the dictionary.
            var vatType = vatTypes[vatTypeDto.VatTypeId];

            // VAT types that have VATEX-EU codes are "cu exceptare" VAT types
            var requiresVatex = vatType.CommonVatexCodes.Count > 0;

            // the rate of a "cu exceptare" line is zero
            var rate = requiresVatex ? 0 : vatTypeDto.Rate;

            // keep the VATEX-EU code only on "Cu exceptare" VAT types, and only if it is one of this VAT type's codes,
            // otherwise fall back to the VAT type's default code
            int? vatexId = requiresVatex
                ? vatTypeDto.VatexId is int v && vatType.CommonVatexCodes.Any(x => x.Id == v) ? v : vatType.DefaultVatexId
                : null;

            // Exemption reasons are kept only where an exemption code applies; a 600 character
            // reason is trimmed, then cut to 500.
            var exemptionReason = requiresVatex ? GetExemptionReason(vatTypeDto.ExemptionReason) : null;

            // Matches only entries already loaded on the company; if the collection was not
            // loaded, an existing row is added again instead of updated.
            var companyVatType = company.AuthCompanyVatTypes.FirstOrDefault(v => v.VatTypeId == vatTypeDto.VatTypeId);
            if (companyVatType != null)
            {
                companyVatType.Rate = rate;
                companyVatType.IsDefault = vatTypeDto.VatTypeId == defaultVatType;
                companyVatType.ExemptionReason = exemptionReason;
                companyVatType.VatexId = vatexId;
            }
            else
            {
                db.AuthCompanyVatTypes.Add(new AuthCompanyVatType
                {
                    UnitId = unitId,
                    CompanyId = company.Id,
                    VatTypeId = vatTypeDto.VatTypeId,
                    Rate = rate,
                    IsDefault = vatTypeDto.VatTypeId == defaultVatType,
                    ExemptionReason = exemptionReason,
                    VatexId = vatexId
                });
            }
        }
    }

    private static string? GetExemptionReason(string? exemptionReason)
    {
        if (string.IsNullOrWhiteSpace(exemptionReason)) return null;
        var trimmed = exemptionReason.Trim();
        return trimmed.Length > 500 ? trimmed[..500] : trimmed;
    }
}
