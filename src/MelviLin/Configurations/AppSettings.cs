namespace MelviLin.Configurations;

/// <summary>
/// Bound from the "AppSettings" configuration section.
/// </summary>
public class AppSettings
{
    public JwtSettings JWT { get; set; } = new JwtSettings();

    public ProvisioningSettings Provisioning { get; set; } = new ProvisioningSettings();

    public DatabaseSettingsMongo DatabaseSettingsMongo { get; set; }

    public string ApiKeySendGrid { get; set; }

    public string SMSAPIKey { get; set; }

    public string PELVAVIOAssetManagementApiUrl { get; set; }

    /// <summary>
    /// Fiscal code (CIF) replacements sent to outside APIs instead of the stored one.
    /// </summary>
    public Dictionary<string, string> FiscalCodeOverrides { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public class JwtSettings
{
    public string Secret { get; set; }

    public string Issuer { get; set; }

    public string Audience { get; set; }
}

public class ProvisioningSettings
{
    public string WebAppBaseUrl { get; set; }
}
