/*
 * Audited per-unit details: theme, a default for adding clients as companies, file storage
 * provider, logo use, optional budget sector and preferred bank, and create and update audit
 * fields. AuthUnitExtraOption also holds DefaultAddClientAsCompany.
 */
using DrasaRixDB.Audit;

namespace DrasaRixDB.Models.ContextGeneral;

[Audited]
public partial class AuthUnitDetail
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public string DevExtremeTheme { get; set; }

    public bool DefaultAddClientAsCompany { get; set; }

    public string FileStorageProvider { get; set; }

    public bool UseLogoInUi { get; set; }

    public int? SectorBugetarId { get; set; }

    public int? PreferredBankId { get; set; }

    public DateTime? CreatedAt { get; set; }

    public int? CreatedByUserId { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public int? UpdatedByUserId { get; set; }
}
