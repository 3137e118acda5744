// In the entities' namespace, like DepartmentDTO (UserService.async.cs.cs and IPositionService
// share only DrasaRixDB.Models.ContextGeneral).
namespace DrasaRixDB.Models.ContextGeneral;

public class PositionDTO
{
    public PositionDTO()
    {
    }

    public PositionDTO(AuthPosition position)
    {
        Id = position.Id;
        UnitId = position.UnitId;
        Position = position.Position;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Position { get; set; }
}
