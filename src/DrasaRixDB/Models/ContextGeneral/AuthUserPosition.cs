/*
 * Assigns a position to a user within a unit, with nullable keys and navigations to both.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUserPosition
{
    public int Id { get; set; }

    public int? UserId { get; set; }

    public int? PositionId { get; set; }

    public int? UnitId { get; set; }

    public virtual AuthUser User { get; set; }

    public virtual AuthPosition Position { get; set; }
}
