namespace MelviLin.Interfaces;

/// <summary>
/// A unit's credential for one API type, read either from the credentials table (Id set) or from
/// the legacy unit-configuration columns (FromLegacyColumns true, Id null).
/// </summary>
public sealed record UnitCredential(
    int? Id,
    int UnitId,
    string ApiType,
    bool IsEnabled,
    string Url,
    string LoginUrl,
    string ClientId,
    string ClientPassword,
    string ApiKey,
    string JsonSettings,
    bool FromLegacyColumns,
    int? BaseModuleId);
