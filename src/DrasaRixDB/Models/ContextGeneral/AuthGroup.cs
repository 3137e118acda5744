/*
 * User groups of a unit and the rows that put users into them. The DTO constructor copies only
 * Name, so UnitId stays 0 until it is set.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthGroup
{
    public AuthGroup()
    {
    }

    public AuthGroup(GroupDTO dto)
    {
        Name = dto.Name;
    }

    public int Id { get; set; }

    public int UnitId { get; set; }

    public string Name { get; set; }
}

public partial class AuthUserGroup
{
    public int Id { get; set; }

    public int? GroupId { get; set; }

    public int? UserId { get; set; }

    public int? UnitId { get; set; }
}
