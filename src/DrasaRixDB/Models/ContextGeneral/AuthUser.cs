/*
 * A user account of an optional unit, linked to a person, language, default department and default
 * position. It holds module, department and position assignments and refresh tokens. The Audited
 * attribute names Password and SecretKey2Fa as the masked members. LegacyUserId and LegacySource
 * keep identifiers from another source.
 */
using DrasaRixDB.Audit;

namespace DrasaRixDB.Models.ContextGeneral;

[Audited(Mask = ["Password", "SecretKey2Fa"])]
public partial class AuthUser
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public int? PersonId { get; set; }

    public string UserName { get; set; }

    public string EmailAddress { get; set; }

    public string Password { get; set; }

    public string SecretKey2Fa { get; set; }

    /// <summary>
    /// Free text; no values for it are defined here.
    /// </summary>
    public string Status { get; set; }

    public bool? IsActive { get; set; }

    /// <summary>
    /// The admin flags are nullable, so null and false read differently in permission checks.
    /// </summary>
    public bool? IsAdmin { get; set; }

    public bool? IsSuperAdmin { get; set; }

    /// <summary>
    /// Nullable like the other flags; it is read next to SecretKey2Fa.
    /// </summary>
    public bool? NotRequiredtoUse2Fa { get; set; }

    public int? LanguageId { get; set; }

    /// <summary>
    /// Both default keys are optional and back the DefaultDepartment and DefaultPosition
    /// navigations.
    /// </summary>
    public int? DefaultDepartmentId { get; set; }

    public int? DefaultPositionId { get; set; }

    public string ExternalId { get; set; }

    public string LegacyUserId { get; set; }

    public string LegacySource { get; set; }

    public virtual AuthUnit Unit { get; set; }

    public virtual AuthPerson Person { get; set; }

    public virtual AuthLanguage Language { get; set; }

    public virtual AuthDepartment DefaultDepartment { get; set; }

    public virtual AuthPosition DefaultPosition { get; set; }

    public virtual ICollection<AuthUserModule> AuthUserModules { get; set; } = new List<AuthUserModule>();

    public virtual ICollection<AuthUserDepartment> AuthUserDepartments { get; set; } = new List<AuthUserDepartment>();

    public virtual ICollection<AuthUserPosition> AuthUserPositions { get; set; } = new List<AuthUserPosition>();

    /// <summary>
    /// The collections start empty, so a new user can take assignments and tokens before saving.
    /// </summary>
    public virtual ICollection<AuthRefreshToken> AuthRefreshTokens { get; set; } = new List<AuthRefreshToken>();
}
