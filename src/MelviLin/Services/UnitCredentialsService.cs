/*
 * Reads and writes a unit's integration credentials, each keyed by unit, API type name and
 * optional base module. Reads prefer a module-specific row, then the unit-level row, then values
 * mapped from the unit's older configuration record. Admin listings return masked secrets and an
 * empty list to users of other units. Writes validate input, then StageUpsertAsync finds or
 * creates the tracked row and applies the changes, and the caller saves them through the context's
 * Instance. StageUpsertAsync itself never saves, so other callers must call SaveChanges
 * themselves.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services
{
    /// <summary>
    /// Secretele integrarilor unitatii, din tabelele AuthApi* si AuthBaseModule,
    /// cu coalescenta AuthApiCredential → AuthUnitConfiguration → null.
    /// Scrierile sunt doar super-admin.
    /// </summary>
    public class UnitCredentialsService : IUnitCredentialsService
    {
        /// <summary>
        /// The single context used for every query and write here, so entities staged by
        /// StageUpsertAsync are the ones later saved through asp.Instance.
        /// </summary>
        private readonly IAuthApplicationDbContext asp;

        public UnitCredentialsService(IAuthApplicationDbContext db)
        {
            asp = db;
        }

        public Task<UnitCredential?> GetAsync(int unitId, string apiType, CancellationToken ct = default)
        {
            // Apelatorii fara modul primesc doar credentialul la nivel de unitate.
            return GetForModuleAsync(unitId, apiType, null, ct);
        }

        /// <summary>
        /// A module-specific row outranks the unit-level row. OrderBy on "BaseModuleId == null"
        /// puts false first. For unit 5 and module 3, rows with module 3 and with no module both
        /// match, and the module 3 row is returned. With a null baseModuleId only unit-level rows
        /// match. The type name is compared case-insensitively. A disabled row is still returned
        /// and stops the fallback.
        /// </summary>
        public async Task<UnitCredential?> GetForModuleAsync(int unitId, string apiType, int? baseModuleId, CancellationToken ct = default)
        {
            string lowered = apiType.ToLower();
            AuthApiCredential? credential = await asp.AuthApiCredentials
                .AsNoTracking()
                .Include(c => c.ApiType)
                .Where(c => c.UnitId == unitId
                         && c.ApiType.Name.ToLower() == lowered
                         && (c.BaseModuleId == null
                             || (baseModuleId != null && c.BaseModuleId == baseModuleId)))
                .OrderBy(c => c.BaseModuleId == null)
                .FirstOrDefaultAsync(ct);

            if (credential != null)
            {
                // The false argument separates rows read from the credential table from values
                // built by FromLegacy, which pass true.
                return new UnitCredential(
                    credential.Id,
                    credential.UnitId,
                    credential.ApiType.Name,
                    credential.IsEnabled,
                    credential.Urlapi,
                    credential.Urllogin,
                    credential.ClientId,
                    credential.ClientPassword,
                    credential.ApiKey,
                    credential.JsonSettings,
                    false,
                    credential.BaseModuleId);
            }

            // Reached only when no credential row exists for the unit and type. The older
            // configuration row is mapped per type name, or null is returned.
            AuthUnitConfiguration? unit = await asp.AuthUnitConfigurations
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.UnitId == unitId, ct);

            return unit == null ? null : FromLegacy(unit, apiType);
        }

        /// <summary>
        /// Returns null when no credential exists, JsonSettings is blank or the JSON does not
        /// parse. Property names match case-insensitively, so {"Model":"x"} and {"model":"x"} fill
        /// the same property.
        /// </summary>
        public async Task<T?> GetSettingsAsync<T>(int unitId, string apiType, int? baseModuleId = null, CancellationToken ct = default) where T : class
        {
            UnitCredential? credential = await GetForModuleAsync(unitId, apiType, baseModuleId, ct);
            if (string.IsNullOrWhiteSpace(credential?.JsonSettings))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<T>(credential.JsonSettings, JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public async Task<List<ApiTypeDTO>> GetApiTypesAsync()
        {
            return await asp.AuthApiTypes
                .AsNoTracking()
                .OrderBy(t => t.Name)
                .Select(t => new ApiTypeDTO { Id = t.Id, Name = t.Name })
                .ToListAsync();
        }

        public async Task<List<ApiTypeDTO>> GetBaseModulesAsync()
        {
            return await asp.AuthBaseModules
                .AsNoTracking()
                .OrderBy(m => m.Name)
                .Select(m => new ApiTypeDTO { Id = m.Id, Name = m.Name ?? "" })
                .ToListAsync();
        }

        /// <summary>
        /// A user who is not super-admin sees only their own unit, and any other unit gives an
        /// empty list rather than an error. Rows sort by type name, then unit-level before module
        /// rows (false before true), then module name.
        /// </summary>
        public async Task<List<UnitCredentialDTO>> GetByUnitIdAsync(int unitId, UserDTO currentUser)
        {
            if (!currentUser.IsSuperAdmin && currentUser.UnitId != unitId)
            {
                return new List<UnitCredentialDTO>();
            }

            List<AuthApiCredential> rows = await asp.AuthApiCredentials
                .AsNoTracking()
                .Include(c => c.ApiType)
                .Include(c => c.BaseModule)
                .Where(c => c.UnitId == unitId)
                .OrderBy(c => c.ApiType.Name)
                .ThenBy(c => c.BaseModuleId != null)
                .ThenBy(c => c.BaseModule!.Name)
                .ToListAsync();

            return rows.Select(ToMaskedDto).ToList();
        }

        /// <summary>
        /// Checks run in order: rights, unit id, unit existence, API type, module, JSON. The first
        /// failure returns an error response and nothing is staged.
        /// </summary>
        public async Task<ResponseDetailDTO> SaveAsync(UnitCredentialSaveDTO dto, UserDTO currentUser)
        {
            if (!currentUser.IsSuperAdmin)
            {
                return new ResponseDetailDTO("You are not super admin", true);
            }
            if (dto == null || dto.UnitId <= 0)
            {
                return new ResponseDetailDTO("UnitId invalid", true);
            }
            bool unitExists = await asp.AuthUnits.AnyAsync(u => u.Id == dto.UnitId);
            if (!unitExists)
            {
                return new ResponseDetailDTO("Unit not found", true);
            }
            // A positive ApiTypeId wins over ApiTypeName, as in FindApiTypeAsync.
            AuthApiType? apiType = await FindApiTypeAsync(dto.ApiTypeId, dto.ApiTypeName);
            if (apiType == null)
            {
                return new ResponseDetailDTO("ApiType not found", true);
            }
            // Zero or negative module ids become null, so the save targets the unit-level row.
            if (dto.BaseModuleId != null && dto.BaseModuleId <= 0)
            {
                dto.BaseModuleId = null;
            }
            if (dto.BaseModuleId != null
                && !await asp.AuthBaseModules.AnyAsync(m => m.Id == dto.BaseModuleId))
            {
                return new ResponseDetailDTO("BaseModule not found", true);
            }
            if (!string.IsNullOrWhiteSpace(dto.JsonSettings) && !IsValidJson(dto.JsonSettings))
            {
                return new ResponseDetailDTO("JsonSettings is not valid JSON", true);
            }

            // The resolved type's name is passed, so StageUpsertAsync finds the same type again.
            // It therefore returns a non-null entity here, which the later "entity!" relies on.
            AuthApiCredential? entity = await StageUpsertAsync(dto.UnitId, apiType.Name, c =>
            {
                c.IsEnabled = dto.IsEnabled;
                // Blank text fields are stored as null, so sending them empty clears them.
                c.Urlapi = NullIfEmpty(dto.Urlapi);
                c.Urllogin = NullIfEmpty(dto.Urllogin);
                c.ClientId = NullIfEmpty(dto.ClientId);
                c.JsonSettings = NullIfEmpty(dto.JsonSettings);
                c.LoginRequestTemplate = NullIfEmpty(dto.LoginRequestTemplate);
                c.LoginResponseTemplate = NullIfEmpty(dto.LoginResponseTemplate);
                // A blank ApiKey or ClientPassword keeps the stored secret. This lets a form
                // filled from the masked listing save without wiping secrets it never received.
                // The key is trimmed and the password is stored as sent.
                if (!string.IsNullOrWhiteSpace(dto.ApiKey))
                {
                    c.ApiKey = dto.ApiKey.Trim();
                }
                if (!string.IsNullOrWhiteSpace(dto.ClientPassword))
                {
                    c.ClientPassword = dto.ClientPassword;
                }
            }, dto.BaseModuleId);
            await asp.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Credential saved successfully", false, null, entity!.Id);
        }

        /// <summary>
        /// Changes only the enabled flag, leaving every other field as stored.
        /// </summary>
        public async Task<ResponseDetailDTO> SetEnabledAsync(int id, bool isEnabled, UserDTO currentUser)
        {
            if (!currentUser.IsSuperAdmin)
            {
                return new ResponseDetailDTO("You are not super admin", true);
            }
            AuthApiCredential? entity = await asp.AuthApiCredentials.FirstOrDefaultAsync(c => c.Id == id);
            if (entity == null)
            {
                return new ResponseDetailDTO("Credential not found", true);
            }
            entity.IsEnabled = isEnabled;
            await asp.Instance.SaveChangesAsync();
            return new ResponseDetailDTO(isEnabled ? "Credential enabled" : "Credential disabled", false, null, entity.Id);
        }

        /// <summary>
        /// Stage-only (fara SaveChanges): aplica o actiune pe tripletul (unitate, ApiType, modul)
        /// — la nivel de unitate cand baseModuleId e null, pe modul altfel — creand intrarea
        /// daca nu exista. Intoarce null cand API type-ul nu e cunoscut.
        /// </summary>
        public async Task<AuthApiCredential?> StageUpsertAsync(int unitId, string apiType, Action<AuthApiCredential> apply, int? baseModuleId = null)
        {
            AuthApiType? type = await FindApiTypeAsync(null, apiType);
            if (type == null)
            {
                return null;
            }

            // Tracked entities are searched first, so staging the same unit, type and module twice
            // before saving updates one entity instead of adding two.
            AuthApiCredential? entity = asp.AuthApiCredentials.Local.FirstOrDefault(c =>
                c.UnitId == unitId && c.ApiTypeId == type.Id && c.BaseModuleId == baseModuleId);
            if (entity == null)
            {
                entity = await asp.AuthApiCredentials.FirstOrDefaultAsync(c =>
                    c.UnitId == unitId && c.ApiTypeId == type.Id && c.BaseModuleId == baseModuleId);
            }
            if (entity == null)
            {
                // IsEnabled starts true, but apply runs right after and may overwrite it, as
                // SaveAsync does.
                entity = new AuthApiCredential { UnitId = unitId, ApiTypeId = type.Id, BaseModuleId = baseModuleId, IsEnabled = true };
                asp.AuthApiCredentials.Add(entity);
            }
            apply(entity);
            return entity;
        }

        /// <summary>
        /// A positive id is looked up alone, and if it finds nothing the name is not tried.
        /// Otherwise the trimmed name is matched case-insensitively, and a blank name gives null.
        /// </summary>
        private async Task<AuthApiType?> FindApiTypeAsync(int? id, string? name)
        {
            if (id != null && id > 0)
            {
                return await asp.AuthApiTypes.FirstOrDefaultAsync(t => t.Id == id);
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            string lowered = name.Trim().ToLower();
            return await asp.AuthApiTypes.FirstOrDefaultAsync(t => t.Name.ToLower() == lowered);
        }

        /// <summary>
        /// Maps the old per-unit fields for a few known type names, each only when its key field is
        /// non-blank. Any other name gives null. The result keeps the caller's spelling of apiType,
        /// has a null id and no module, and passes true where table rows pass false.
        /// </summary>
        private static UnitCredential? FromLegacy(AuthUnitConfiguration c, string apiType)
        {
            UnitCredential Legacy(bool enabled, string? key, string? url = null, string? clientId = null, string? json = null)
                => new UnitCredential(null, c.UnitId, apiType, enabled, url, null, clientId, null, key, json, true, null);

            switch (apiType.ToLower())
            {
                case "sendgrid" when !string.IsNullOrWhiteSpace(c.SendGridApiKey):
                    return Legacy(true, c.SendGridApiKey);
                case "optivoice" when !string.IsNullOrWhiteSpace(c.OptiVoiceApiKey):
                    return Legacy(true, c.OptiVoiceApiKey);
                case "netopia" when !string.IsNullOrWhiteSpace(c.NetopiaApiKey):
                    return Legacy(true, c.NetopiaApiKey);
                // Matches when either key is set. The secret key goes to the key slot and the site
                // key to the client id slot.
                case "captcha" when !string.IsNullOrWhiteSpace(c.CaptchaSiteApiKey) || !string.IsNullOrWhiteSpace(c.CaptchaSecretApiKey):
                    return Legacy(true, c.CaptchaSecretApiKey, null, c.CaptchaSiteApiKey);
                case "openai" when !string.IsNullOrWhiteSpace(c.OpenAiApiKey):
                    // The enabled flag comes from the stored flag, and a null flag counts as
                    // disabled. The settings JSON is built from the old fields, so
                    // GetSettingsAsync reads them like table settings.
                    return Legacy(c.OpenAiEnabled ?? false, c.OpenAiApiKey, null, null,
                        JsonSerializer.Serialize(new { model = c.OpenAiModel }));
                case "azureocr" when !string.IsNullOrWhiteSpace(c.AzureOcrKey):
                    return Legacy(c.AzureOcrEnabled ?? false, c.AzureOcrKey, c.AzureOcrEndpoint, null,
                        JsonSerializer.Serialize(new { useOcr = c.AzureOcrUseOcr ?? false }));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Expects ApiType and BaseModule to be loaded, and falls back to "" or null when they are
        /// not. The password is shown only as a present/absent flag and the API key in masked form.
        /// </summary>
        private static UnitCredentialDTO ToMaskedDto(AuthApiCredential c)
        {
            return new UnitCredentialDTO
            {
                Id = c.Id,
                UnitId = c.UnitId,
                ApiTypeId = c.ApiTypeId,
                ApiTypeName = c.ApiType?.Name ?? "",
                BaseModuleId = c.BaseModuleId,
                BaseModuleName = c.BaseModule?.Name,
                IsEnabled = c.IsEnabled,
                Urlapi = c.Urlapi,
                Urllogin = c.Urllogin,
                ClientId = c.ClientId,
                HasClientPassword = !string.IsNullOrEmpty(c.ClientPassword),
                ApiKeyMasked = Mask(c.ApiKey),
                JsonSettings = c.JsonSettings,
                LoginRequestTemplate = c.LoginRequestTemplate,
                LoginResponseTemplate = c.LoginResponseTemplate,
            };
        }

        /// <summary>
        /// Null or empty gives null. Up to 8 characters shows only the dots, so 8 characters give
        /// "••••". Longer secrets keep their last four: "abcdefghij" becomes "••••ghij".
        /// </summary>
        internal static string? Mask(string? secret)
        {
            if (string.IsNullOrEmpty(secret))
            {
                return null;
            }
            return secret.Length <= 8 ? "••••" : "••••" + secret[^4..];
        }

        /// <summary>
        /// Parsing is only a syntax check, and the document is disposed at once.
        /// </summary>
        private static bool IsValidJson(string json)
        {
            try
            {
                using JsonDocument _ = JsonDocument.Parse(json);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whitespace-only input becomes null, and other input is trimmed: "  x " becomes "x".
        /// </summary>
        private static string? NullIfEmpty(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }
}
