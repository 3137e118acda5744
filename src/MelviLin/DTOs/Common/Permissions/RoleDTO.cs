namespace MelviLin.DTOs.Common.Permissions;

public class RoleDTO
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int UnitId { get; set; }
}

public class PermissionDTO
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>True when the permission is granted to the role it is listed with.</summary>
    public bool Active { get; set; }
}

public class RolePermissionsDTO
{
    public RoleDTO Role { get; set; }

    public List<PermissionDTO> Permissions { get; set; } = new List<PermissionDTO>();
}

/// <summary>A user's role name with the names of its permissions.</summary>
public class RolePermissionsSimplifiedDTO
{
    public string RoleName { get; set; }

    public List<string> Permissions { get; set; } = new List<string>();
}

public class UserRoleDTO
{
    public int UserId { get; set; }

    public int UnitId { get; set; }

    public RoleDTO Role { get; set; }
}

/// <summary>An active user of a unit with the role assigned to it (null when none).</summary>
public class UserApplicationRole
{
    public int UserId { get; set; }

    public string UserName { get; set; }

    public string UserEmail { get; set; }

    public int? UnitId { get; set; }

    public RolePermissionsDTO RolePermissions { get; set; }
}
