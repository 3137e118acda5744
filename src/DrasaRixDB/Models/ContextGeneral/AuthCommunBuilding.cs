/*
 * Building entity of a unit, linked to an address by IdAddress; Map overwrites every field from an
 * AuthBuildingDTO, Id included, so the object then stands for the DTO's row.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthCommunBuilding
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public int? IdAddress { get; set; }

    public bool? IsActive { get; set; }

    public void Map(AuthBuildingDTO dto)
    {
        Id = dto.Id;
        UnitId = dto.UnitId;
        IdAddress = dto.IdAddress;
        IsActive = dto.IsActive;
    }
}
