/*
 * Per-unit settings for the UI theme, API keys of outside services, and OpenAI and Azure OCR
 * switches, with create and update audit fields. The DTO constructor copies every mapped field
 * except Id. This includes the audit fields, so callers must fill them on the DTO.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

// Legacy per-unit settings. The table also holds the legacy column "LogoBase64", which is not
// mapped here (a shadow property only) and is read with raw SQL by UnitDetailsMigrationService.
public partial class AuthUnitConfiguration
{
    public AuthUnitConfiguration()
    {
    }

    public AuthUnitConfiguration(UnitConfigurationDTO dto)
    {
        // Id is left at 0; only the DTO's UnitId ties the row to its unit.
        UnitId = dto.UnitId;
        DevExtremeTheme = dto.DevExtremeTheme;
        OptiVoiceApiKey = dto.OptiVoiceApiKey;
        SendGridApiKey = dto.SendGridApiKey;
        CaptchaSiteApiKey = dto.CaptchaSiteApiKey;
        CaptchaSecretApiKey = dto.CaptchaSecretApiKey;
        NetopiaApiKey = dto.NetopiaApiKey;
        OpenAiEnabled = dto.OpenAiEnabled;
        OpenAiApiKey = dto.OpenAiApiKey;
        OpenAiModel = dto.OpenAiModel;
        AzureOcrEnabled = dto.AzureOcrEnabled;
        AzureOcrEndpoint = dto.AzureOcrEndpoint;
        AzureOcrKey = dto.AzureOcrKey;
        AzureOcrUseOcr = dto.AzureOcrUseOcr;
        CreatedAt = dto.CreatedAt;
        CreatedByUserId = dto.CreatedByUserId;
        UpdatedAt = dto.UpdatedAt;
        UpdatedByUserId = dto.UpdatedByUserId;
    }

    public int Id { get; set; }

    public int UnitId { get; set; }

    /// <summary>
    /// AuthUnitDetail also holds a DevExtremeTheme string.
    /// </summary>
    public string DevExtremeTheme { get; set; }

    public string OptiVoiceApiKey { get; set; }

    public string SendGridApiKey { get; set; }

    public string CaptchaSiteApiKey { get; set; }

    public string CaptchaSecretApiKey { get; set; }

    public string NetopiaApiKey { get; set; }

    /// <summary>
    /// Nullable, so null and false are distinct when deciding whether OpenAI is on.
    /// </summary>
    public bool? OpenAiEnabled { get; set; }

    public string OpenAiApiKey { get; set; }

    public string OpenAiModel { get; set; }

    /// <summary>
    /// The Azure OCR switch and AzureOcrUseOcr are both nullable booleans, read alongside the
    /// endpoint and key.
    /// </summary>
    public bool? AzureOcrEnabled { get; set; }

    public string AzureOcrEndpoint { get; set; }

    public string AzureOcrKey { get; set; }

    public bool? AzureOcrUseOcr { get; set; }

    /// <summary>
    /// Plain stored values; nothing in this class sets them.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    public int? CreatedByUserId { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public int? UpdatedByUserId { get; set; }
}
