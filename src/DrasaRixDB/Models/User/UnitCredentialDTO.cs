namespace DrasaRixDB.Models.User;

// A unit's integration credential as listed to an administrator: secrets are masked.
public class UnitCredentialDTO
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public int ApiTypeId { get; set; }

    public string ApiTypeName { get; set; }

    public int? BaseModuleId { get; set; }

    public string BaseModuleName { get; set; }

    public bool IsEnabled { get; set; }

    public string Urlapi { get; set; }

    public string Urllogin { get; set; }

    public string ClientId { get; set; }

    public bool HasClientPassword { get; set; }

    public string ApiKeyMasked { get; set; }

    public string JsonSettings { get; set; }

    public string LoginRequestTemplate { get; set; }

    public string LoginResponseTemplate { get; set; }
}

// A credential to save. The type is given by id or by name; blank secrets keep the stored ones.
public class UnitCredentialSaveDTO
{
    public int UnitId { get; set; }

    public int? ApiTypeId { get; set; }

    public string ApiTypeName { get; set; }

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
}

public class UpsertApiKeyDTO
{
    public int UnitId { get; set; }

    public string ApiTypeName { get; set; }

    public string Key { get; set; }
}

// An id and a name: used for the API types and the base modules a credential can belong to.
public class ApiTypeDTO
{
    public int Id { get; set; }

    public string Name { get; set; }
}
