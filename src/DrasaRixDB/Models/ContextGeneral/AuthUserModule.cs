/*
 * Grants a module to a user within a unit; the user, module and unit ids are all nullable.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUserModule
{
    public int Id { get; set; }

    public int? UserId { get; set; }

    public int? ModuleId { get; set; }

    public int? UnitId { get; set; }

    public virtual AuthUser User { get; set; }

    public virtual AuthModule Module { get; set; }
}
