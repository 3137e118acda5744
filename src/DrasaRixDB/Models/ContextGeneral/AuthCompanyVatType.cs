/*
 * Assigns a VAT type to a company, optionally per unit. It carries an optional rate, exemption
 * reason and VatexId, an IsDefault flag, and navigations to the company and the common VAT type.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthCompanyVatType
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public int CompanyId { get; set; }

    public int VatTypeId { get; set; }

    public decimal? Rate { get; set; }

    public bool IsDefault { get; set; }

    public string ExemptionReason { get; set; }

    public int? VatexId { get; set; }

    public virtual AuthCompany Company { get; set; }

    public virtual CommonVatType VatType { get; set; }
}
