/*
 * A job position of a unit, with its name held in Position and the user assignments to it.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthPosition
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Position { get; set; }

    public virtual ICollection<AuthUserPosition> AuthUserPositions { get; set; } = new List<AuthUserPosition>();
}
