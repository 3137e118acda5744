// In the entities' namespace: BuildingsService imports only DrasaRixDB.Models and
// DrasaRixDB.Models.ContextGeneral.
namespace DrasaRixDB.Models.ContextGeneral;

/// <summary>
/// Building row for transfer; the constructor copies only ids and the active flag, so Address stays
/// null until a caller sets it.
/// </summary>
public class AuthBuildingDTO
{
    public AuthBuildingDTO()
    {
    }

    public AuthBuildingDTO(AuthCommunBuilding building)
    {
        Id = building.Id;
        UnitId = building.UnitId;
        IdAddress = building.IdAddress;
        IsActive = building.IsActive;
    }

    public int Id { get; set; }

    public int UnitId { get; set; }

    /// <summary>
    /// IdAddress may be null, in which case no Address applies.
    /// </summary>
    public int? IdAddress { get; set; }

    public bool? IsActive { get; set; }

    public AddressDTO Address { get; set; }
}
