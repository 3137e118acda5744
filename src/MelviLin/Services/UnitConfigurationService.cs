/*
 * Manages per-unit configuration records. It reads them as DTOs, lets a super admin add or
 * overwrite them, uploads a unit's logo and saves API keys. Reads and edits go straight to the
 * AuthUnitConfigurations set of the shared db context. Public lookup by unit key, theme reads and
 * logo storage are passed to IUnitDetailsService. An API key upsert first stages a credential
 * through IUnitCredentialsService and then writes an AuthApiKeys row. The add, edit and upsert
 * methods check currentUser.IsSuperAdmin first and report refusal as an error ResponseDetailDTO
 * rather than throwing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services;

public class UnitConfigurationService : IUnitConfigurationService
{
    /// <summary>
    /// The context is both queried through its sets and saved through its Instance, so every write
    /// below is persisted by Instance.SaveChangesAsync.
    /// </summary>
    private readonly IAuthApplicationDbContext _db;
    private readonly IUnitDetailsService _unitDetails;
    private readonly IUnitCredentialsService _credentials;

    
    public UnitConfigurationService(IAuthApplicationDbContext db, IUnitDetailsService unitDetails, IUnitCredentialsService credentials)
    {
        _db = db;
        _unitDetails = unitDetails;
        _credentials = credentials;
    }

    /// <summary>
    /// Every row is loaded into memory, but the Select is deferred. The DTOs are built only when
    /// the caller enumerates the result, and again on each enumeration.
    /// </summary>
    public async Task<IEnumerable<UnitConfigurationDTO>> GetAllUnitConfigurationsAsync(UserDTO currentUser)
    {
        var existingUnitConfigurations = await _db.AuthUnitConfigurations.ToListAsync();
        return existingUnitConfigurations.Select(x =>
        {
            return new UnitConfigurationDTO(x);
        });
    }

    public async Task<UnitConfigurationDTO> GetUnitConfigurationByUnitIdAsync(int unitId, UserDTO currentUser)
    {
        // The first row with this UnitId is taken with no ordering. When no row matches, null is
        // handed to the DTO constructor.
        var unitConfiguration = await _db.AuthUnitConfigurations.FirstOrDefaultAsync(x => x.UnitId == unitId);
            
        return new UnitConfigurationDTO(unitConfiguration);
    }

    
    public async Task<UnitConfigurationDTO> GetUnitConfigurationByUnitConfigurationIdAsync(int unitConfigurationId, UserDTO currentUser)
    {
        // As above, a missing id passes null to the DTO constructor.
        var unitConfiguration = await _db.AuthUnitConfigurations.FirstOrDefaultAsync(uc => uc.Id == unitConfigurationId);
        return new UnitConfigurationDTO(unitConfiguration);
    }

    /// <summary>
    /// Get unit configuration by unique identifier.
    /// </summary>
    public Task<PublicUnitConfigurationDTO> GetUnitConfigurationByUnitKeyAsync(string uniqueIdentifier)
    {
        // No user is involved here, so the result is whatever public shape the details service
        // returns for the key.
        return _unitDetails.GetPublicByUnitKeyAsync(uniqueIdentifier);
    }


    /// <summary>
    /// Returns only the theme for a unit.
    /// </summary>
    public Task<string?> GetUnitDevExtremeThemeAsync(int unitId)
    {
        return _unitDetails.GetThemeAsync(unitId);
    }

    public async Task<ResponseDetailDTO> AddUnitConfigurationAsync(UnitConfigurationDTO unitConfigurationDto, UserDTO currentUser)
    {
        
        if (!currentUser.IsSuperAdmin)
        {
            return new ResponseDetailDTO("You are not super admin", true);
        }

        // The entity's field values come entirely from the DTO through its constructor.
        var unitConfiguration = new AuthUnitConfiguration(unitConfigurationDto);
        _db.AuthUnitConfigurations.Add(unitConfiguration);
        await _db.Instance.SaveChangesAsync();
        return new ResponseDetailDTO("UnitConfiguration added successfully");
    }

    public async Task<ResponseDetailDTO> EditUnitConfigurationAsync(int id, UnitConfigurationDTO unitConfigurationDto, UserDTO currentUser)
    {
        // FindSystemTimeZoneById throws if the host doesn't know this id. It runs before the try
        // below, so that exception reaches the caller.
        TimeZoneInfo destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById("E. Europe Standard Time");
        // UpdatedAt holds that zone's wall-clock time, not UTC. For example, 10:00 UTC in summer,
        // when the zone is UTC+3, is stored as 13:00.
        DateTime currentTimeInDestinationZone = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, destinationTimeZone);

        if (!currentUser.IsSuperAdmin)
        {
            return new ResponseDetailDTO("You are not super admin", true);
        }

        // FindAsync looks up by primary key and returns a tracked entity, so the assignments below
        // are saved without re-attaching it.
        var existingUnitConfiguration = await _db.AuthUnitConfigurations.FindAsync(id);
        if (existingUnitConfiguration == null)
        {
            return new ResponseDetailDTO("UnitConfiguration not found", true);
        }
        // A failed save inside this block is returned as an error response carrying the exception
        // message.
        try
        {
            existingUnitConfiguration.DevExtremeTheme = unitConfigurationDto.DevExtremeTheme;
            existingUnitConfiguration.OptiVoiceApiKey = unitConfigurationDto.OptiVoiceApiKey;
            existingUnitConfiguration.SendGridApiKey = unitConfigurationDto.SendGridApiKey;
            existingUnitConfiguration.CaptchaSiteApiKey = unitConfigurationDto.CaptchaSiteApiKey;
            existingUnitConfiguration.CaptchaSecretApiKey = unitConfigurationDto.CaptchaSecretApiKey;
            existingUnitConfiguration.NetopiaApiKey = unitConfigurationDto.NetopiaApiKey;
            existingUnitConfiguration.OpenAiEnabled = unitConfigurationDto.OpenAiEnabled;
            existingUnitConfiguration.OpenAiApiKey = unitConfigurationDto.OpenAiApiKey;
            existingUnitConfiguration.OpenAiModel = unitConfigurationDto.OpenAiModel;
            existingUnitConfiguration.AzureOcrEnabled = unitConfigurationDto.AzureOcrEnabled;
            existingUnitConfiguration.AzureOcrEndpoint = unitConfigurationDto.AzureOcrEndpoint;
            existingUnitConfiguration.AzureOcrKey = unitConfigurationDto.AzureOcrKey;
            existingUnitConfiguration.AzureOcrUseOcr = unitConfigurationDto.AzureOcrUseOcr;
            // The DTO acts as a full replacement for these fields, CreatedByUserId included.
            // Whatever the DTO holds overwrites the stored value.
            existingUnitConfiguration.CreatedByUserId = unitConfigurationDto.CreatedByUserId;
            existingUnitConfiguration.UpdatedAt = currentTimeInDestinationZone;
            existingUnitConfiguration.UpdatedByUserId = unitConfigurationDto.UpdatedByUserId;
            // Explicitly mark entity as modified
            _db.Instance.Entry(existingUnitConfiguration).State = EntityState.Modified;

            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("UnitConfiguration edited successfully");
        }
        catch (Exception e)
        {
            return new ResponseDetailDTO($"Error occurred: {e.Message}", true);
        }
    }

    public async Task<ResponseDetailDTO> UploadLogoAsync(int unitConfigurationId, IFormFile logo)
    {
        // Only the stored UnitId is used. It is passed to the details service with a UserDTO whose
        // only set field is that UnitId, and the logo is filed under the name "Default".
        var existingUnitConfiguration = await _db.AuthUnitConfigurations.FirstOrDefaultAsync(uc => uc.Id == unitConfigurationId);
        if (existingUnitConfiguration == null)
        {
            return new ResponseDetailDTO("UnitConfiguration not found", true);
        }

        // The LogoBase64 column is no longer mapped: the logo is the unit's Default logo.
        return await _unitDetails.UploadLogoAsync(existingUnitConfiguration.UnitId, "Default", logo,
            new UserDTO { UnitId = existingUnitConfiguration.UnitId });
    }

    /// <summary>
    /// The whole upload is buffered in memory before encoding. Base64 output is about 4/3 of the
    /// input, so a 300 KB image becomes roughly 400 KB of text.
    /// </summary>
    private async Task<string> ConvertImageToBase64(IFormFile logo)
    {
        using var memoryStream = new MemoryStream();
        await logo.CopyToAsync(memoryStream);
        return Convert.ToBase64String(memoryStream.ToArray());
    }

    /// <summary>
    /// The checks run in order and each returns at once, so only the first problem found is
    /// reported.
    /// </summary>
    public async Task<ResponseDetailDTO> UpsertApiKeyAsync(UpsertApiKeyDTO? dto, UserDTO currentUser)
    {
        if (!currentUser.IsSuperAdmin)
        {
            return new ResponseDetailDTO("You are not super admin", true);
        }

        if (dto == null)
        {
            return new ResponseDetailDTO("Request invalid", true);
        }

        if (dto.UnitId <= 0)
        {
            return new ResponseDetailDTO("UnitId invalid", true);
        }

        if (string.IsNullOrWhiteSpace(dto.ApiTypeName))
        {
            return new ResponseDetailDTO("ApiTypeName is required", true);
        }

        if (string.IsNullOrWhiteSpace(dto.Key))
        {
            return new ResponseDetailDTO("Key is required", true);
        }

        // The name is trimmed before lookup, so "  Mail " matches a stored Name of "Mail". The
        // staged credential then uses the stored spelling.
        var apiTypeName = dto.ApiTypeName.Trim();
        var apiType = await _db.AuthApiTypes.FirstOrDefaultAsync(x => x.Name == apiTypeName);
        if (apiType == null)
        {
            return new ResponseDetailDTO("ApiType not found", true);
        }

        // Stage a pending per-unit credential.
        await _credentials.StageUpsertAsync(dto.UnitId, apiType.Name, c => c.ApiKey = dto.Key.Trim());

        // The first row for this unit and type is updated, or a new one is added when none exists.
        // Repeating a call with the same pair therefore overwrites the key rather than adding
        // another row.
        var existingApiKey = await _db.AuthApiKeys.FirstOrDefaultAsync(x =>
            x.UnitId == dto.UnitId && x.ApiTypeId == apiType.Id);

        if (existingApiKey == null)
        {
            _db.AuthApiKeys.Add(new AuthApiKey
            {
                UnitId = dto.UnitId,
                ApiTypeId = apiType.Id,
                Key = dto.Key.Trim()
            });
        }
        else
        {
            // Blank keys were rejected above, so the trimmed key here is never empty.
            existingApiKey.Key = dto.Key.Trim();
            _db.Instance.Entry(existingApiKey).State = EntityState.Modified;
        }

        // One save commits either the insert or the update.
        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("ApiKey saved successfully");
    }
}
