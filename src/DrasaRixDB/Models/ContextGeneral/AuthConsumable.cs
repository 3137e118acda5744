/*
 * A consumable item of a unit, with a code, a name and optional type, supplier company and asset
 * ids. It also holds optional numeric values for warranty, validity, average usage duration,
 * estimated cost and minimum stock.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthConsumable
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public int? TypeId { get; set; }

    /// <summary>
    /// Foreign key behind ProviderCompany; it is null when no provider company is recorded.
    /// </summary>
    public int? ProviderCompanyId { get; set; }

    public string Features { get; set; }

    public int? Warranty { get; set; }

    public int? Validity { get; set; }

    public int? AverageUsageDuration { get; set; }

    public decimal? EstimatedCost { get; set; }

    public int? MinimumStock { get; set; }

    public int? AssetId { get; set; }

    public virtual AuthCompany ProviderCompany { get; set; }
}
