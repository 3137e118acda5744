/*
 * Role-based permissions. A role of a unit holds role-permission rows, each pairing the role with
 * a permission that has no UnitId. User-role rows give a role to a user.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthRole
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int UnitId { get; set; }

    public virtual ICollection<AuthRolePermission> AuthRolePermissions { get; set; } = new List<AuthRolePermission>();
}

public partial class AuthRolePermission
{
    /// <summary>
    /// This type has no Id of its own; a row is the pairing of RoleId with PermissionId.
    /// </summary>
    public int RoleId { get; set; }

    public int PermissionId { get; set; }

    public virtual AuthRole Role { get; set; }

    public virtual AuthPermission Permission { get; set; }
}

public partial class AuthPermission
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }
}

public partial class AuthUserRole
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int RoleId { get; set; }

    public virtual AuthRole Role { get; set; }
}
