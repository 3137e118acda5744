/*
 * An audited land parcel of a unit, with cadastral, topographic and land-book identifiers,
 * surfaces in square metres, an optional land-use category, quality data and owners.
 * AuthLandUseCategory is the lookup for categories, and AuthLandOwner records each owner's share
 * for a given year. Only AuthLand carries [Audited] and the DatabaseEntity base; the lookup and
 * owner rows have neither.
 */
using DrasaRixDB.Audit;

namespace DrasaRixDB.Models.ContextGeneral;

[Audited]
public partial class AuthLand : DatabaseEntity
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

    public decimal IntravilanSurfaceM2 { get; set; }

    public decimal ExtravilanSurfaceM2 { get; set; }

    /// <summary>
    /// A stored value; this class does not derive it from the intravilan and extravilan surfaces.
    /// </summary>
    public decimal TotalSurfaceM2 { get; set; }

    public int? QualityClass { get; set; }

    public decimal? Score { get; set; }

    public int? CountyCode { get; set; }

    public int? SettlementCode { get; set; }

    public int? AddressId { get; set; }

    // Set by the database on insert.
    public DateTime? CreatedAt { get; set; }

    public bool IsActive { get; set; }

    public virtual AuthLandUseCategory LandUseCategory { get; set; }

    /// <summary>
    /// Starts as an empty list, so owners can be attached to a new parcel before saving.
    /// </summary>
    public virtual ICollection<AuthLandOwner> AuthLandOwners { get; set; } = new List<AuthLandOwner>();
}

public partial class AuthLandUseCategory
{
    public int Id { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public bool IsAgricultural { get; set; }

    /// <summary>
    /// Used to order categories when they are shown.
    /// </summary>
    public int DisplayOrder { get; set; }

    public bool IsActive { get; set; }
}

public partial class AuthLandOwner
{
    public int Id { get; set; }

    public int LandId { get; set; }

    /// <summary>
    /// The owner is referenced through AuthPersonId or AuthCompanyId; both keys are nullable.
    /// </summary>
    public int? AuthPersonId { get; set; }

    public int? AuthCompanyId { get; set; }

    public decimal ShareQuota { get; set; }

    /// <summary>
    /// Year lets the same parcel keep separate ownership rows for different years.
    /// </summary>
    public int Year { get; set; }

    public int UnitId { get; set; }
}
