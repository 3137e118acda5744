namespace MelviLin.DTOs.Lands;

public class LandDTO
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public string Name { get; set; }

    public string CadastralNumber { get; set; }

    public string ProvisionalCadastralNumber { get; set; }

    public string TopographicNumber { get; set; }

    public string LandBookNumber { get; set; }

    public string PropertyTitle { get; set; }

    public int? LandUseCategoryId { get; set; }

    public string LandUseCategoryCode { get; set; }

    public string LandUseCategoryName { get; set; }

    public decimal IntravilanSurfaceM2 { get; set; }

    public decimal ExtravilanSurfaceM2 { get; set; }

    /// <summary>Always the sum of the two parts; a value sent by the caller is ignored.</summary>
    public decimal TotalSurfaceM2 { get; set; }

    public int? QualityClass { get; set; }

    public decimal? Score { get; set; }

    public int? CountyCode { get; set; }

    public int? SettlementCode { get; set; }

    public int? AddressId { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public bool IsActive { get; set; }

    public int Version { get; set; }

    /// <summary>Owners of every year, newest year first.</summary>
    public List<LandOwnerDTO> Owners { get; set; } = new List<LandOwnerDTO>();
}

/// <summary>One owner of a land in one year: a person or a company.</summary>
public class LandOwnerDTO
{
    public int Id { get; set; }

    public int LandId { get; set; }

    public int? AuthPersonId { get; set; }

    public int? AuthCompanyId { get; set; }

    public string OwnerName { get; set; }

    /// <summary>Share of the land, above 0 and at most 1.</summary>
    public decimal ShareQuota { get; set; }

    public int Year { get; set; }
}

public class LandUseCategoryDTO
{
    public int Id { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public bool IsAgricultural { get; set; }

    public int DisplayOrder { get; set; }
}

/// <summary>Replaces the owners of a land for one year.</summary>
public class SetLandOwnersRequest
{
    public int LandId { get; set; }

    public int Year { get; set; }

    public List<SetLandOwnerItem> Owners { get; set; } = new List<SetLandOwnerItem>();
}

/// <summary>Exactly one of AuthPersonId and AuthCompanyId; the shares of a year add up to at most 1.</summary>
public class SetLandOwnerItem
{
    public int? AuthPersonId { get; set; }

    public int? AuthCompanyId { get; set; }

    public decimal ShareQuota { get; set; }
}
