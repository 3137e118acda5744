/*
 * A unit that other tables reference through UnitId. It holds a name, contact data, branding, a
 * language and flags, and links to an optional company. It has single configuration, extra-option
 * and detail rows, and collections of modules, departments, positions and users.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUnit
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int? KronoUnitId { get; set; }

    public int? CompanyId { get; set; }

    public int LanguageId { get; set; }

    public string Uniqueidentifier { get; set; }

    /// <summary>
    /// Nullable, so null and false are distinct when filtering active units.
    /// </summary>
    public bool? IsActive { get; set; }

    public bool BaseUnit { get; set; }

    public bool IsWebView { get; set; }

    public string TelephoneNumber { get; set; }

    public string Email { get; set; }

    public string CustomLogo { get; set; }

    public string CustomIcon { get; set; }

    public string WebPage { get; set; }

    public virtual AuthCompany Company { get; set; }

    public virtual AuthLanguage Language { get; set; }

    public virtual AuthUnitConfiguration AuthUnitConfiguration { get; set; }

    public virtual AuthUnitExtraOption AuthUnitExtraOption { get; set; }

    public virtual AuthUnitDetail AuthUnitDetail { get; set; }

    /// <summary>
    /// The collections start empty, so a new unit can be filled before it is saved.
    /// </summary>
    public virtual ICollection<AuthModule> AuthModules { get; set; } = new List<AuthModule>();

    public virtual ICollection<AuthDepartment> AuthDepartments { get; set; } = new List<AuthDepartment>();

    public virtual ICollection<AuthPosition> AuthPositions { get; set; } = new List<AuthPosition>();

    public virtual ICollection<AuthUser> AuthUsers { get; set; } = new List<AuthUser>();
}
