/*
 * Localities of a unit, with county and settlement codes and names, an optional SirutaCode, a main
 * flag, a default zone and audit fields. Each locality holds its zones. AuthAdministrativeCounty
 * keeps county rows whose fields are all nullable.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUnitLocality
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public int CountyCode { get; set; }

    public string County { get; set; }

    public int SettlementCode { get; set; }

    public string Settlement { get; set; }

    public int? SirutaCode { get; set; }

    // Rank of the locality: "0", "I" ... "V".
    public string Rank { get; set; }

    public bool IsMain { get; set; }

    /// <summary>
    /// Plain text; it is not a key into AuthUnitLocalityZone.
    /// </summary>
    public string DefaultZone { get; set; }

    public DateTime? CreatedAt { get; set; }

    public int? CreatedByUserId { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public int? UpdatedByUserId { get; set; }

    /// <summary>
    /// Starts as an empty list, so zones can be added to a new locality before saving.
    /// </summary>
    public virtual ICollection<AuthUnitLocalityZone> AuthUnitLocalityZones { get; set; } = new List<AuthUnitLocalityZone>();
}

public partial class AuthUnitLocalityZone
{
    public int Id { get; set; }

    /// <summary>
    /// Ties the zone to its AuthUnitLocality by Id.
    /// </summary>
    public int UnitLocalityId { get; set; }

    public string Zone { get; set; }

    public string Description { get; set; }
}

// Legacy county/locality rows of a unit, copied into AuthUnitLocality by the migration.
public partial class AuthAdministrativeCounty
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    /// <summary>
    /// Nullable here, unlike the required CountyCode and SettlementCode of AuthUnitLocality, so
    /// copying must decide what to do with a null.
    /// </summary>
    public int? CountyCode { get; set; }

    public string County { get; set; }

    public int? SettlementCode { get; set; }

    public string Settlement { get; set; }
}
