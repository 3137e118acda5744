/*
 * A chain from a company's module option to its e-mail option and then to that option's OAuth2
 * provider. Each step is a nullable foreign key with a navigation, so readers must allow a null at
 * either link.
 */
namespace DrasaRixDB.Models.ContextGeneral;

// Per-company module options (e-mail sending settings), read by UnitService.GetAllUnitsNames.
public partial class AuthModuleGenericExtraOption
{
    public int Id { get; set; }

    public int CompanyId { get; set; }

    public int? OptionEmailId { get; set; }

    public virtual AuthOptionEmail OptionEmail { get; set; }
}

public partial class AuthOptionEmail
{
    public int Id { get; set; }

    public int? OAuth2ProviderId { get; set; }

    public virtual AuthOAuth2Provider OAuth2Provider { get; set; }
}

public partial class AuthOAuth2Provider
{
    public int Id { get; set; }

    public string Name { get; set; }
}
