/*
 * UserDTO holds a user's identity and admin flags, and FullUserDTO adds the profile and the user's
 * module, department and position links. The FullUserDTO entity constructor copies the scalar
 * fields, wraps each related entity in its own DTO and skips null entries.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class UserDTO
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string UserName { get; set; }

    public bool IsAdmin { get; set; }

    public bool IsSuperAdmin { get; set; }
}

// Derives from UserDTO: the middleware stores what IUserService.GetById returns in
// HttpContext.Items["User"], and the attributes and proxies cast that to UserDTO.
public class FullUserDTO : UserDTO
{
    public FullUserDTO()
    {
    }

    public FullUserDTO(AuthUser user, AuthPerson person, List<AuthAddress> addresses, List<AuthModule> modules,
        List<AuthDepartment> departments, List<AuthPosition> positions, AuthLanguage language = null,
        AuthDepartment defaultDepartment = null, AuthPosition defaultPosition = null)
    {
        Id = user.Id;
        UnitId = user.UnitId;
        UserName = user.UserName;
        EmailAddress = user.EmailAddress;
        isActive = user.IsActive;
        // Only a flag that is true gives true here, so a null flag reads as false.
        IsAdmin = user.IsAdmin == true;
        IsSuperAdmin = user.IsSuperAdmin == true;
        NotRequiredtoUse2Fa = user.NotRequiredtoUse2Fa;
        ExternalId = user.ExternalId;
        LanguageId = user.LanguageId;
        DefaultDepartmentId = user.DefaultDepartmentId;
        DefaultPositionId = user.DefaultPositionId;

        // Without a person, Person stays null and the addresses are not used.
        if (person != null)
            Person = new PersonDTO(person, addresses);
        // A null list becomes an empty one, so a DTO built here never has null lists. EditUser
        // reads a null list as "keep the current links".
        Modules = modules?.Where(m => m != null).Select(m => new ModuleDTO(m, m.AuthModuleTranslations)).ToList()
            ?? new List<ModuleDTO>();
        // These DepartmentDTOs get no lookup, so ParentName stays unset.
        Departments = departments?.Where(d => d != null).Select(d => new DepartmentDTO(d)).ToList()
            ?? new List<DepartmentDTO>();
        Positions = positions?.Where(p => p != null).Select(p => new PositionDTO(p)).ToList()
            ?? new List<PositionDTO>();
        if (language != null)
            Language = new LanguageDTO(language);
        // The default department and position are given as separate entities and are not looked up
        // in the lists.
        if (defaultDepartment != null)
            DefaultDepartment = new DepartmentDTO(defaultDepartment);
        if (defaultPosition != null)
            DefaultPosition = new PositionDTO(defaultPosition);
    }

    public string EmailAddress { get; set; }

    // Only set by callers that create a user; never copied from the stored hash.
    public string Password { get; set; }

    public bool? isActive { get; set; }

    public bool? NotRequiredtoUse2Fa { get; set; }

    public string ExternalId { get; set; }

    public int? LanguageId { get; set; }

    public int? DefaultDepartmentId { get; set; }

    public int? DefaultPositionId { get; set; }

    /// <summary>
    /// The entity constructor does not set this.
    /// </summary>
    public DateTime? LockedUntil { get; set; }

    public PersonDTO Person { get; set; }

    // For EditUser a null list keeps the user's current links and an empty one removes them,
    // so these lists are not initialised.
    public List<ModuleDTO> Modules { get; set; }

    public List<DepartmentDTO> Departments { get; set; }

    public List<PositionDTO> Positions { get; set; }

    public LanguageDTO Language { get; set; }

    public DepartmentDTO DefaultDepartment { get; set; }

    public PositionDTO DefaultPosition { get; set; }
}
