namespace DrasaRixDB.Models.User.DTOs.Consumable;

public class ConsumableDTO
{
    public int Id { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public int? TypeId { get; set; }

    public int UnitId { get; set; }

    // Only Id and Name are filled.
    public CompanyDTO ProviderCompany { get; set; }

    public string Features { get; set; }

    public int? Warranty { get; set; }

    public int? Validity { get; set; }

    public int? AverageUsageDuration { get; set; }

    public decimal? EstimatedCost { get; set; }

    public int? MinimumStock { get; set; }

    public int? AssetId { get; set; }
}

// Filter of the mobile list: text on name or code, 1-based page.
public class ConsumableFilterDTO
{
    public string Value { get; set; }

    public int? Page { get; set; }

    public int? Limit { get; set; }

    public bool? OrderAsc { get; set; }
}
