using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

// A user as listed in a department; the person is loaded by the callers.
public class DepartmentUserDTO
{
    public DepartmentUserDTO()
    {
    }

    public DepartmentUserDTO(AuthUser user)
    {
        Id = user.Id;
        UserName = user.UserName;
        EmailAddress = user.EmailAddress;
        FirstName = user.Person?.FirstName;
        LastName = user.Person?.LastName;
    }

    public int Id { get; set; }

    public string UserName { get; set; }

    public string EmailAddress { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }
}
