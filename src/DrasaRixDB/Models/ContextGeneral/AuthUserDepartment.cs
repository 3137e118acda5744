/*
 * Assigns a user to a department within a unit and marks whether the user leads or represents it.
 * All keys and flags are nullable.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUserDepartment
{
    public int Id { get; set; }

    public int? UserId { get; set; }

    public int? DepartmentId { get; set; }

    public int? UnitId { get; set; }

    public bool? IsLeader { get; set; }

    public bool? IsRepresentative { get; set; }

    public virtual AuthUser User { get; set; }

    public virtual AuthDepartment Department { get; set; }
}
