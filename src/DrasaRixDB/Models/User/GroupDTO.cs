/*
 * Maps a group entity to a flat id, unit and name shape, and a user entity to the user fields
 * shown in a group's list. The parameterless constructors let serializers build empty instances.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class GroupDTO
{
    public GroupDTO()
    {
    }

    public GroupDTO(AuthGroup group)
    {
        Id = group.Id;
        UnitId = group.UnitId;
        Name = group.Name;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Name { get; set; }
}

// A user as listed in a group; the person is loaded by the callers.
public class GroupUserDTO
{
    public GroupUserDTO()
    {
    }

    public GroupUserDTO(AuthUser user)
    {
        Id = user.Id;
        UserName = user.UserName;
        EmailAddress = user.EmailAddress;
        // Person is read with ?., so a user loaded without its person gets null names instead of
        // an exception.
        FirstName = user.Person?.FirstName;
        LastName = user.Person?.LastName;
    }

    public int Id { get; set; }

    public string UserName { get; set; }

    public string EmailAddress { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }
}
