/*
 * Three shapes for a unit's settings. UnitConfigurationDTO copies a configuration row's fields,
 * service keys included, and stays at its defaults when the row is null. UnitExtraOptionsDTO does
 * the same for the extra-options row. PublicUnitConfigurationDTO holds only the theme, the
 * site-side captcha key and the logo settings; it has no constructor from an entity, so callers
 * fill it themselves.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

// The legacy per-unit settings (AuthUnitConfiguration).
public class UnitConfigurationDTO
{
    public UnitConfigurationDTO()
    {
    }

    // Callers pass null when the unit has no configuration row; the DTO then stays empty.
    public UnitConfigurationDTO(AuthUnitConfiguration configuration)
    {
        // Returning early leaves Id and UnitId at 0 and every other field null or false; that is
        // how a missing row looks to callers.
        if (configuration == null)
            return;

        Id = configuration.Id;
        UnitId = configuration.UnitId;
        DevExtremeTheme = configuration.DevExtremeTheme;
        OptiVoiceApiKey = configuration.OptiVoiceApiKey;
        SendGridApiKey = configuration.SendGridApiKey;
        CaptchaSiteApiKey = configuration.CaptchaSiteApiKey;
        CaptchaSecretApiKey = configuration.CaptchaSecretApiKey;
        NetopiaApiKey = configuration.NetopiaApiKey;
        OpenAiEnabled = configuration.OpenAiEnabled;
        OpenAiApiKey = configuration.OpenAiApiKey;
        OpenAiModel = configuration.OpenAiModel;
        AzureOcrEnabled = configuration.AzureOcrEnabled;
        AzureOcrEndpoint = configuration.AzureOcrEndpoint;
        AzureOcrKey = configuration.AzureOcrKey;
        AzureOcrUseOcr = configuration.AzureOcrUseOcr;
        CreatedAt = configuration.CreatedAt;
        CreatedByUserId = configuration.CreatedByUserId;
        UpdatedAt = configuration.UpdatedAt;
        UpdatedByUserId = configuration.UpdatedByUserId;
    }

    public int Id { get; set; }

    public int UnitId { get; set; }

    public string DevExtremeTheme { get; set; }

    public string OptiVoiceApiKey { get; set; }

    public string SendGridApiKey { get; set; }

    public string CaptchaSiteApiKey { get; set; }

    public string CaptchaSecretApiKey { get; set; }

    public string NetopiaApiKey { get; set; }

    public bool? OpenAiEnabled { get; set; }

    public string OpenAiApiKey { get; set; }

    public string OpenAiModel { get; set; }

    public bool? AzureOcrEnabled { get; set; }

    public string AzureOcrEndpoint { get; set; }

    public string AzureOcrKey { get; set; }

    public bool? AzureOcrUseOcr { get; set; }

    public DateTime? CreatedAt { get; set; }

    public int? CreatedByUserId { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public int? UpdatedByUserId { get; set; }

    /// <summary>
    /// Neither constructor sets ExtraOptions, so callers attach it themselves.
    /// </summary>
    public UnitExtraOptionsDTO ExtraOptions { get; set; }
}

public class UnitExtraOptionsDTO
{
    public UnitExtraOptionsDTO()
    {
    }

    // Null when the unit has no extra-options row.
    public UnitExtraOptionsDTO(AuthUnitExtraOption options)
    {
        // With a null row, DefaultAddClientAsCompany stays false.
        if (options == null)
            return;

        DefaultAddClientAsCompany = options.DefaultAddClientAsCompany;
    }

    public bool DefaultAddClientAsCompany { get; set; }
}

// What an anonymous page may know about a unit: never a secret.
public class PublicUnitConfigurationDTO
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public string DevExtremeTheme { get; set; }

    /// <summary>
    /// Of the key fields in UnitConfigurationDTO, only the captcha site key is repeated here.
    /// </summary>
    public string CaptchaSiteApiKey { get; set; }

    public bool UseLogoInUi { get; set; }

    /// <summary>
    /// Has no initialiser, so it is null until a caller sets it.
    /// </summary>
    public List<string> LogoVariants { get; set; }
}
