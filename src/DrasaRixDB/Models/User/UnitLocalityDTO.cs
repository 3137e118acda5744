/*
 * Maps an AuthUnitLocality and its zones into transfer shapes. The locality constructor copies the
 * locality's fields and builds each zone entry through UnitLocalityZoneDTO's own constructor, so
 * the two mappings stay separate.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class UnitLocalityDTO
{
    public UnitLocalityDTO()
    {
    }

    /// <summary>
    /// locality must not be null because each field is read from it.
    /// </summary>
    public UnitLocalityDTO(AuthUnitLocality locality)
    {
        CountyCode = locality.CountyCode;
        County = locality.County;
        SettlementCode = locality.SettlementCode;
        Settlement = locality.Settlement;
        SirutaCode = locality.SirutaCode;
        Rank = locality.Rank;
        IsMain = locality.IsMain;
        DefaultZone = locality.DefaultZone;
        // A null AuthUnitLocalityZones gives an empty list, so Zones is never null after this
        // constructor. Select keeps the source order of the zones.
        Zones = locality.AuthUnitLocalityZones?.Select(z => new UnitLocalityZoneDTO(z)).ToList()
            ?? new List<UnitLocalityZoneDTO>();
    }

    public int CountyCode { get; set; }

    public string County { get; set; }

    public int SettlementCode { get; set; }

    public string Settlement { get; set; }

    public int? SirutaCode { get; set; }

    // "0", "I" ... "V".
    public string Rank { get; set; }

    public bool IsMain { get; set; }

    /// <summary>
    /// Copied as it is and not checked against the codes in Zones.
    /// </summary>
    public string DefaultZone { get; set; }

    public List<UnitLocalityZoneDTO> Zones { get; set; }
}

public class UnitLocalityZoneDTO
{
    public UnitLocalityZoneDTO()
    {
    }

    /// <summary>
    /// zone must not be null; only Zone and Description are copied.
    /// </summary>
    public UnitLocalityZoneDTO(AuthUnitLocalityZone zone)
    {
        Zone = zone.Zone;
        Description = zone.Description;
    }

    // "A" ... "D".
    public string Zone { get; set; }

    public string Description { get; set; }
}
