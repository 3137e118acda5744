/*
 * Entities for a unit's access to external APIs: a credential with its endpoints, login templates
 * and JSON settings, the API type it belongs to, and stand-alone API keys. The Audited attribute
 * marks ClientPassword and ApiKey as masked in the audit log.
 */
using DrasaRixDB.Audit;

namespace DrasaRixDB.Models.ContextGeneral;

[Audited(Mask = ["ClientPassword", "ApiKey"])]
public partial class AuthApiCredential
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public int ApiTypeId { get; set; }

    public int? BaseModuleId { get; set; }

    public bool IsEnabled { get; set; }

    public string Urlapi { get; set; }

    public string Urllogin { get; set; }

    public string ClientId { get; set; }

    public string ClientPassword { get; set; }

    public string ApiKey { get; set; }

    public string JsonSettings { get; set; }

    public string LoginRequestTemplate { get; set; }

    public string LoginResponseTemplate { get; set; }

    public virtual AuthApiType ApiType { get; set; }

    public virtual AuthBaseModule BaseModule { get; set; }
}

public partial class AuthApiType
{
    public int Id { get; set; }

    public string Name { get; set; }
}

public partial class AuthApiKey
{
    public int Id { get; set; }

    /// <summary>
    /// Unlike a credential, a key may have no unit or API type.
    /// </summary>
    public int? UnitId { get; set; }

    public int? ApiTypeId { get; set; }

    public string Key { get; set; }

    public virtual AuthApiType ApiType { get; set; }
}
