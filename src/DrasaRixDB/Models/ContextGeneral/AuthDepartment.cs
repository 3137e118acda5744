/*
 * A department of a unit, with a code, a name, an e-mail address, an optional ParentId and the
 * user assignments to it. The DTO constructor copies the unit, text fields and ParentId, but not
 * Id.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthDepartment
{
    public AuthDepartment()
    {
    }

    public AuthDepartment(DepartmentDTO dto)
    {
        UnitId = dto.UnitId;
        Name = dto.Name;
        Code = dto.Code;
        EmailAddress = dto.EmailAddress;
        ParentId = dto.ParentId;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Name { get; set; }

    public string Code { get; set; }

    public string EmailAddress { get; set; }

    public int? ParentId { get; set; }

    /// <summary>
    /// Starts as an empty list, so user assignments can be added to a new department before it is
    /// saved.
    /// </summary>
    public virtual ICollection<AuthUserDepartment> AuthUserDepartments { get; set; } = new List<AuthUserDepartment>();
}
