/*
 * Keeps a unit's configuration in an AuthUnitDetail row and copies its theme and client-as-company
 * flag back onto the AuthUnitConfiguration and AuthUnitExtraOption rows. Reads build a
 * UnitDetailsDTO from that row, or from the legacy rows when it does not exist yet. Saving takes
 * three calls: ValidateAsync checks the request, StageSaveAsync changes tracked entities without
 * saving them, and RecordChangeAsync logs a storage provider change. Logo upload and removal are
 * separate: each checks permission and the Default/Dark rule and then saves the context at once.
 * Every query runs through the one injected context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services;

/// <summary>
/// Loads + saves the unit configuration and keeps the legacy columns in step.
/// </summary>
public class UnitDetailsService(
    DrasaRixDB.Models.IAuthApplicationDbContext db,
    IUnitCredentialsService credentials,
    ISecurityEventService securityEvents)
    : IUnitDetailsService
{
    /// <summary>
    /// The three fields hold the constructor's dependencies. ast is the database context that every
    /// query and change in this class goes through, and asu reads and stages the per-unit
    /// credentials.
    /// </summary>
    private DrasaRixDB.Models.IAuthApplicationDbContext ast = db;
    private IUnitCredentialsService asu = credentials;
    private ISecurityEventService asv = securityEvents;
    /// <summary>
    /// 1L &lt;&lt; 20 is 1,048,576 bytes. UploadLogoAsync compares file.Length against this before
    /// it reads the upload into memory.
    /// </summary>
    public const long MaxLogoBytes = 1L << 20;

    /// <summary>
    /// The keys include the leading dot because Path.GetExtension returns ".png". The comparer
    /// ignores case, so ".PNG" also maps to image/png, while ".gif" or a name with no extension is
    /// refused.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedLogoTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".svg"] = "image/svg+xml"
        };

    #region Load

    /// <inheritdoc />
    public async Task<UnitDetailsDTO?> GetByUnitIdAsync(int unitId, UserDTO currentUser)
    {
        // A user may only read the configuration of his own unit
        if (!currentUser.IsSuperAdmin && currentUser.UnitId != unitId)
            return null;

        // This can still return null when the unit has neither a details row nor an AuthUnit row.
        return await BuildDtoAsync(unitId);
    }

    /// <inheritdoc />
    public async Task<UnitDetailsDTO?> GetByUnitKeyAsync(string uniqueIdentifier)
    {
        int? unitId = await FindUnitIdAsync(uniqueIdentifier);
        // Null covers both a blank identifier and one that matches no unit.
        return unitId == null ? null : await BuildDtoAsync(unitId.Value);
    }

    /// <inheritdoc />
    public async Task<PublicUnitConfigurationDTO?> GetPublicByUnitKeyAsync(string uniqueIdentifier)
    {
        int? unitId = await FindUnitIdAsync(uniqueIdentifier);
        if (unitId == null) return null;

        UnitDetailsDTO details = await BuildDtoAsync(unitId.Value);
        // The credential is looked up under the "Captcha" name. Its ClientId is only exposed when
        // IsEnabled is exactly true, so a missing or disabled credential yields null.
        UnitCredential? captcha = await asu.GetAsync(unitId.Value, "Captcha");

        return new PublicUnitConfigurationDTO
        {
            Id = details.Id,
            UnitId = unitId.Value,
            DevExtremeTheme = details.DevExtremeTheme,

            // Only the site key is public. Never the secret, never the project
            CaptchaSiteApiKey = captcha?.IsEnabled == true ? captcha.ClientId : null,

            UseLogoInUi = details.UseLogoInUi,
            LogoVariants = details.LogoVariants
        };
    }

    /// <inheritdoc />
    public async Task<string?> GetThemeAsync(int unitId)
    {
        // The new theme column wins, the legacy one is the fallback
        string? theme = await ast.AuthUnitDetails.AsNoTracking()
            .Where(d => d.UnitId == unitId)
            .Select(d => d.DevExtremeTheme)
            .FirstOrDefaultAsync();

        // The legacy column is read only when the first query returns null, either because there
        // is no details row or because its theme is null. A details row with a null theme
        // therefore still shows the legacy theme.
        return theme ?? await ast.AuthUnitConfigurations.AsNoTracking()
            .Where(c => c.UnitId == unitId)
            .Select(c => c.DevExtremeTheme)
            .FirstOrDefaultAsync();
    }

    #endregion

    #region Save

    /// <inheritdoc />
    public async Task<ResponseDetailDTO?> ValidateAsync(int? existingUnitId, UnitDTO unitDto,
        UserDTO currentUser)
    {
        UnitDetailsDTO? requested = unitDto.UnitDetails;
        // Null here means both "nothing to check" and "passed", so a request without UnitDetails
        // always validates.
        if (requested == null) return null;

        // A blank provider becomes "Local", the same default StageSaveAsync writes and
        // CurrentProviderAsync falls back to. That keeps the comparison below consistent with what
        // will be stored.
        string requestedProvider = string.IsNullOrWhiteSpace(requested.FileStorageProvider)
            ? "Local"
            : requested.FileStorageProvider;

        if (!FileStorageProviders.IsValid(requestedProvider))
            return new ResponseDetailDTO(
                $"Unknown file storage provider '{requestedProvider}'",
                true, null, 0, "UnitDetails.InvalidStorageProvider");

        // The pattern only matches when the nullable id has a value, so a cleared sector is not
        // looked up.
        if (requested.SectorBugetarId is { } sectorId &&
            !await ast.CommonNomenclatorSectoareBugetares.AnyAsync(s => s.Id == sectorId))
            return new ResponseDetailDTO("Budget sector not found", true, null, 0,
                "UnitDetails.SectorNotFound");

        if (requested.PreferredBankId is { } bankId &&
            !await ast.AuthBanks.AnyAsync(b => b.Id == bankId))
            return new ResponseDetailDTO("Preferred bank not found", true, null, 0,
                "UnitDetails.BankNotFound");

        // Distinct is needed because the count of matching rows is compared with the list size.
        // For [3, 3, 5], two rows match; without Distinct, 2 would not equal 3 and the request
        // would fail.
        IReadOnlyList<int> sourceIds = (requested.BudgetSourceIds ?? []).Distinct().ToList();
        if (sourceIds.Count > 0 && await ast.CommonNomenclatorSurseFinantares
                .CountAsync(s => sourceIds.Contains(s.Id)) != sourceIds.Count)
            return new ResponseDetailDTO("One or more budget sources were not found", true, null, 0,
                "UnitDetails.SourceNotFound");

        // Changing the storage provider silently is forbidden: these are the files the
        // users see. Only a super admin may do it, and only after confirming it
        string? currentProvider = existingUnitId == null
            ? null
            : await CurrentProviderAsync(existingUnitId.Value);

        // currentProvider is null only for a new unit, so creating a unit never counts as a
        // change. An existing unit without a details row compares as "Local".
        bool providerChanged = currentProvider != null && currentProvider != requestedProvider;

        if (providerChanged)
        {
            if (!currentUser.IsSuperAdmin)
                return new ResponseDetailDTO(
                    "Only a super admin can change the file storage provider",
                    true, null, 0, "UnitDetails.StorageProviderForbidden");

            // The permission check runs first, so only a super admin ever sees this confirmation
            // status.
            if (!unitDto.ConfirmStorageProviderChange)
                return new ResponseDetailDTO(
                    $"Changing file storage from {currentProvider} to {requestedProvider} " +
                    "does not move existing files. Send ConfirmStorageProviderChange = true to continue.",
                    true, null, 0, "UnitDetails.StorageProviderChangeRequiresConfirmation")
                {
                    Status = "STORAGE_PROVIDER_CHANGE_REQUIRES_CONFIRMATION"
                };
        }

        // Azure needs a connection string and a container when it is first chosen
        if (requestedProvider == "Azure" && (existingUnitId == null || providerChanged))
        {
            // A connection string alone is not enough; both values must be non-blank to count as
            // supplied in this request.
            bool suppliedNow = !string.IsNullOrWhiteSpace(unitDto.AzureStorage?.ConnectionString) &&
                               !string.IsNullOrWhiteSpace(unitDto.AzureStorage?.Container);

            UnitCredential? existing = existingUnitId == null
                ? null
                : await asu.GetAsync(existingUnitId.Value, "AzureBlobStorage");

            // Without new values, a stored AzureBlobStorage credential is accepted only if it is
            // enabled and its ApiKey is not blank. For a new unit, existing is null, so the values
            // must come with the request.
            if (!suppliedNow && (existing?.IsEnabled != true || string.IsNullOrWhiteSpace(existing.ApiKey)))
                return new ResponseDetailDTO(
                    "Azure storage needs a connection string and a container",
                    true, null, 0, "UnitDetails.AzureStorageMissing");
        }

        // Null means the request may go on to StageSaveAsync, which repeats none of these checks.
        return null;
    }

    /// <inheritdoc />
    public async Task<UnitDetailsChange> StageSaveAsync(AuthUnit unit, UnitDTO unitDto,
        UserDTO currentUser)
    {
        // One local timestamp is used for the created and updated fields, so a seeded row gets
        // equal values.
        DateTime now = DateTime.Now;

        AuthUnitDetail? details = await ast.AuthUnitDetails
            .FirstOrDefaultAsync(d => d.UnitId == unit.Id);

        // This is read before any assignment, so it is the stored provider, or null when the unit
        // has no details row yet.
        string? oldProvider = details?.FileStorageProvider;

        // A unit saved before this module existed has no details row yet
        if (details == null)
        {
            // The seeded row starts with the legacy theme and flag and "Local". It is added to the
            // context here and written only when the caller saves.
            details = SeedFromLegacy(unit);
            details.CreatedAt = now;
            details.CreatedByUserId = currentUser.Id;
            ast.AuthUnitDetails.Add(details);
        }

        UnitDetailsDTO? requested = unitDto.UnitDetails;
        if (requested != null)
        {
            // With a UnitDetails body, every field is overwritten, so a null theme or null ids in
            // the request clear the stored values.
            details.DevExtremeTheme = requested.DevExtremeTheme;
            details.DefaultAddClientAsCompany = requested.DefaultAddClientAsCompany;
            details.FileStorageProvider = string.IsNullOrWhiteSpace(requested.FileStorageProvider)
                ? "Local"
                : requested.FileStorageProvider;
            details.UseLogoInUi = requested.UseLogoInUi;
            details.SectorBugetarId = requested.SectorBugetarId;
            details.PreferredBankId = requested.PreferredBankId;

            // This only stages the adds and removals on the context; the new list replaces the old
            // one.
            await SyncBudgetSourcesAsync(unit.Id, requested.BudgetSourceIds ?? []);
        }
        else if (unitDto.UnitConfiguration != null)
        {
            // The legacy body: mirror in, never clobber with the seeded defaults
            details.DevExtremeTheme = unitDto.UnitConfiguration.DevExtremeTheme;
            // When ExtraOptions is missing, the flag keeps its stored or seeded value, but the
            // theme above is taken as sent, even if null.
            if (unitDto.UnitConfiguration.ExtraOptions != null)
                details.DefaultAddClientAsCompany =
                    unitDto.UnitConfiguration.ExtraOptions.DefaultAddClientAsCompany;
        }

        details.UpdatedAt = now;
        details.UpdatedByUserId = currentUser.Id;

        // The connection string is a secret: write-only, like a login password
        if (!string.IsNullOrWhiteSpace(unitDto.AzureStorage?.ConnectionString) &&
            !string.IsNullOrWhiteSpace(unitDto.AzureStorage?.Container))
        {
            UnitAzureStorageDTO azure = unitDto.AzureStorage!;

            // The credential is written only when both values are present. Otherwise the stored
            // one is left untouched, so the secret never has to be sent back. JsonSettings becomes
            // {"container": ..., "basePath": ...}; basePath is not trimmed and may be null.
            await asu.StageUpsertAsync(unit.Id, "AzureBlobStorage", c =>
            {
                c.IsEnabled = true;
                c.ApiKey = azure.ConnectionString.Trim();
                c.JsonSettings = JsonSerializer.Serialize(
                    new { container = azure.Container.Trim(), basePath = azure.BasePath });
            });
        }

        // This runs last so the legacy rows get the final theme and flag, whichever body supplied
        // them.
        await MirrorToLegacyAsync(unit, details);

        // The result holds the old provider (null for a new row) and the new one, for the caller
        // to pass to RecordChangeAsync after saving.
        return new UnitDetailsChange(unit.Id, oldProvider, details.FileStorageProvider);
    }

    /// <inheritdoc />
    public async Task RecordChangeAsync(UnitDetailsChange change, UserDTO currentUser)
    {
        // Nothing is logged unless the change reports a provider switch.
        if (!change.StorageProviderChanged) return;

        await asv.RecordAsync(
            eventType: "UnitStorageProviderChanged",
            success: true,
            userId: currentUser.Id,
            unitId: change.UnitId,
            details: new
            {
                from = change.OldStorageProvider,
                to = change.NewStorageProvider
            });
    }

    #endregion

    #region Logo

    /// <inheritdoc />
    public async Task<UnitLogoFile?> GetLogoAsync(string uniqueIdentifier, string? variant)
    {
        int? unitId = await FindUnitIdAsync(uniqueIdentifier);
        if (unitId == null) return null;

        // An unknown or missing variant name is read as "Default" here, whereas the upload and
        // remove methods reject it.
        string wanted = UnitLogoVariants.Normalize(variant) ?? "Default";

        // A unit without the wanted variant falls back to its Default logo
        List<AuthUnitLogo> options = await ast.AuthUnitLogos.AsNoTracking()
            .Where(l => l.UnitId == unitId && (l.Variant == wanted || l.Variant == "Default"))
            .ToListAsync();

        // The wanted variant wins, with Default as the fallback. Asking for "Dark" when only
        // Default exists returns the Default logo, and its Variant field shows that.
        AuthUnitLogo? logo = options.FirstOrDefault(l => l.Variant == wanted) ??
                             options.FirstOrDefault(l => l.Variant == "Default");

        return logo == null
            ? null
            : new UnitLogoFile(logo.Content, logo.ContentType, logo.Variant, logo.UpdatedAt, logo.FileName);
    }

    /// <inheritdoc />
    public async Task<ResponseDetailDTO> UploadLogoAsync(int unitId, string? variant,
        IFormFile file, UserDTO currentUser)
    {
        // A user may only touch the logo of his own unit
        if (!currentUser.IsSuperAdmin && currentUser.UnitId != unitId)
            return new ResponseDetailDTO("Permission denied", true);

        string? canonical = UnitLogoVariants.Normalize(variant);
        if (canonical == null)
            return new ResponseDetailDTO($"Unknown logo variant '{variant}'", true, null, 0,
                "UnitDetails.InvalidLogoVariant");

        // The size and type checks below need a non-null file with content.
        if (file == null || file.Length == 0)
            return new ResponseDetailDTO("No file uploaded", true);

        if (file.Length > MaxLogoBytes)
            return new ResponseDetailDTO("The logo must be at most 1 MB", true, null, 0,
                "UnitDetails.LogoTooLarge");

        // A null file name becomes "", which has no extension and is refused by the lookup.
        string extension = Path.GetExtension(file.FileName ?? "");
        if (!AllowedLogoTypes.TryGetValue(extension, out string? contentType))
            return new ResponseDetailDTO("Only PNG, JPEG or SVG logos are allowed", true, null, 0,
                "UnitDetails.LogoInvalidType");

        // The unit is looked up only after the cheap, query-free checks have passed.
        if (!await ast.AuthUnits.AnyAsync(u => u.Id == unitId))
            return new ResponseDetailDTO("Unit not found", true);

        // A dark logo without a default one is a mess: nothing would fall back on it
        if (canonical == "Dark" &&
            !await ast.AuthUnitLogos.AnyAsync(l => l.UnitId == unitId && l.Variant == "Default"))
            return new ResponseDetailDTO("Upload the default logo before the dark variant", true, null, 0,
                "UnitDetails.LogoDefaultRequired");

        using MemoryStream memory = new();
        // The whole file is read into memory; the MaxLogoBytes check above bounds its size.
        await file.CopyToAsync(memory);
        byte[] bytes = memory.ToArray();

        // The extension is what the browser sends, not the content
        if (!LooksLike(contentType, bytes))
            return new ResponseDetailDTO("The file content does not match its type", true, null, 0,
                "UnitDetails.LogoInvalidType");

        // There is one row per unit and variant: an existing row is overwritten, otherwise a new
        // one is added.
        AuthUnitLogo? logo = await ast.AuthUnitLogos
            .FirstOrDefaultAsync(l => l.UnitId == unitId && l.Variant == canonical);

        if (logo == null)
        {
            logo = new AuthUnitLogo { UnitId = unitId, Variant = canonical };
            ast.AuthUnitLogos.Add(logo);
        }

        logo.Content = bytes;
        logo.ContentType = contentType;
        // Path.GetFileName keeps only the final part of the name the browser sent.
        logo.FileName = Path.GetFileName(file.FileName);
        logo.UpdatedAt = DateTime.Now;
        logo.UpdatedByUserId = currentUser.Id;

        // Unlike StageSaveAsync, the upload is saved here, so logo.Id is set for the response.
        await ast.Instance.SaveChangesAsync();
        return new ResponseDetailDTO("Logo saved successfully", false, null, logo.Id);
    }

    /// <inheritdoc />
    public async Task<ResponseDetailDTO> RemoveLogoAsync(int unitId, string? variant,
        UserDTO currentUser)
    {
        if (!currentUser.IsSuperAdmin && currentUser.UnitId != unitId)
            return new ResponseDetailDTO("Permission denied", true);

        string? canonical = UnitLogoVariants.Normalize(variant);
        if (canonical == null)
            return new ResponseDetailDTO($"Unknown logo variant '{variant}'", true, null, 0,
                "UnitDetails.InvalidLogoVariant");

        // All of the unit's logos are loaded once; the same list serves the lookup and the Dark
        // check below.
        List<AuthUnitLogo> all = await ast.AuthUnitLogos.Where(l => l.UnitId == unitId).ToListAsync();
        AuthUnitLogo? logo = all.FirstOrDefault(l => l.Variant == canonical);

        if (logo == null)
            return new ResponseDetailDTO("Logo not found", true);

        // Removing the default logo while a dark one exists would orphan the dark one
        if (canonical == "Default" && all.Any(l => l.Variant == "Dark"))
            return new ResponseDetailDTO(
                "Remove the dark variant first; it falls back to the default logo",
                true, null, 0, "UnitDetails.LogoDarkExists");

        // The removal is saved at once, like an upload.
        ast.AuthUnitLogos.Remove(logo);
        await ast.Instance.SaveChangesAsync();
        return new ResponseDetailDTO("Logo removed");
    }

    #endregion

    #region Helpers

    private async Task<UnitDetailsDTO?> BuildDtoAsync(int unitId)
    {
        AuthUnitDetail? details = await ast.AuthUnitDetails.AsNoTracking()
            .FirstOrDefaultAsync(d => d.UnitId == unitId);

        // No row yet: show the legacy values instead of an empty form
        if (details == null)
        {
            // Both Includes are needed because SeedFromLegacy reads these two navigations; without
            // them the seed would fall back to null and false.
            AuthUnit? unit = await ast.AuthUnits.AsNoTracking()
                .Include(u => u.AuthUnitConfiguration)
                .Include(u => u.AuthUnitExtraOption)
                .FirstOrDefaultAsync(u => u.Id == unitId);

            if (unit == null) return null;
            // The seeded row is never added to the context, so reading a unit does not create its
            // details row.
            details = SeedFromLegacy(unit);
        }

        // The ids are sorted so the DTO always lists them in the same order.
        List<int> sourceIds = await ast.AuthUnitBudgetSources.AsNoTracking()
            .Where(s => s.UnitId == unitId)
            .OrderBy(s => s.SursaFinantareId)
            .Select(s => s.SursaFinantareId)
            .ToListAsync();

        List<string> variants = await ast.AuthUnitLogos.AsNoTracking()
            .Where(l => l.UnitId == unitId)
            .Select(l => l.Variant)
            .ToListAsync();

        string? identifier = await ast.AuthUnits.AsNoTracking()
            .Where(u => u.Id == unitId)
            .Select(u => u.Uniqueidentifier)
            .FirstOrDefaultAsync();

        // Filtering UnitLogoVariants.All keeps its order and drops any stored variant it does not
        // list.
        return new UnitDetailsDTO(details, sourceIds,
            UnitLogoVariants.All.Where(variants.Contains))
        {
            UniqueIdentifier = identifier
        };
    }

    /// <summary>Builds a details row from what AuthUnit already knows.</summary>
    private static AuthUnitDetail SeedFromLegacy(AuthUnit unit) =>
        new()
        {
            UnitId = unit.Id,
            DevExtremeTheme = unit.AuthUnitConfiguration?.DevExtremeTheme,
            DefaultAddClientAsCompany = unit.AuthUnitExtraOption?.DefaultAddClientAsCompany ?? false,
            FileStorageProvider = "Local"
        };

    /// <summary>
    /// "Local" covers both a missing row and a null column, matching the default used on save.
    /// </summary>
    private async Task<string> CurrentProviderAsync(int unitId) =>
        await ast.AuthUnitDetails.AsNoTracking()
            .Where(d => d.UnitId == unitId)
            .Select(d => d.FileStorageProvider)
            .FirstOrDefaultAsync() ?? "Local";

    private async Task<int?> FindUnitIdAsync(string uniqueIdentifier)
    {
        // A blank identifier returns null without querying.
        if (string.IsNullOrWhiteSpace(uniqueIdentifier)) return null;

        return await ast.AuthUnits.AsNoTracking()
            .Where(u => u.Uniqueidentifier == uniqueIdentifier)
            .Select(u => (int?)u.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// This syncs by difference. With stored {1, 2} and wanted [2, 3, 3], it removes 1, keeps 2 and
    /// adds 3. Nothing is saved here.
    /// </summary>
    private async Task SyncBudgetSourcesAsync(int unitId, List<int> wantedIds)
    {
        HashSet<int> wanted = wantedIds.Distinct().ToHashSet();

        List<AuthUnitBudgetSource> existing = await ast.AuthUnitBudgetSources
            .Where(s => s.UnitId == unitId).ToListAsync();

        // Removed entries go, the rest stay
        ast.AuthUnitBudgetSources.RemoveRange(
            existing.Where(s => !wanted.Contains(s.SursaFinantareId)));

        // have includes the rows just removed, which is harmless because their ids are not in
        // wanted.
        HashSet<int> have = existing.Select(s => s.SursaFinantareId).ToHashSet();
        foreach (int id in wanted.Where(id => !have.Contains(id)))
            ast.AuthUnitBudgetSources.Add(new AuthUnitBudgetSource { UnitId = unitId, SursaFinantareId = id });
    }

    /// <summary>
    /// Copies the new values onto AuthUnitConfiguration and AuthUnitExtraOption.
    /// </summary>
    private async Task MirrorToLegacyAsync(AuthUnit unit, AuthUnitDetail details)
    {
        // The lookup goes from the navigation, to entities already tracked by the context, to the
        // database. Checking Local first finds a row added earlier but not yet saved, so a second
        // one is not created.
        AuthUnitConfiguration? configuration = unit.AuthUnitConfiguration ??
            ast.AuthUnitConfigurations.Local.FirstOrDefault(c => c.UnitId == unit.Id) ??
            await ast.AuthUnitConfigurations.FirstOrDefaultAsync(c => c.UnitId == unit.Id);

        if (configuration == null)
        {
            // A missing legacy row is created so both stores always end up with the same theme.
            configuration = new AuthUnitConfiguration
            {
                UnitId = unit.Id,
                CreatedAt = DateTime.Now
            };
            ast.AuthUnitConfigurations.Add(configuration);
        }

        configuration.DevExtremeTheme = details.DevExtremeTheme;

        // The same three-step lookup as above, for the extra-options row.
        AuthUnitExtraOption? legacy = unit.AuthUnitExtraOption ??
            ast.AuthUnitExtraOptions.Local.FirstOrDefault(e => e.UnitId == unit.Id) ??
            await ast.AuthUnitExtraOptions.FirstOrDefaultAsync(e => e.UnitId == unit.Id);

        if (legacy == null)
        {
            legacy = new AuthUnitExtraOption { UnitId = unit.Id };
            ast.AuthUnitExtraOptions.Add(legacy);
        }

        legacy.DefaultAddClientAsCompany = details.DefaultAddClientAsCompany;
    }

    /// <summary>Cheap check that the file bytes really belong to the claimed type.</summary>
    private static bool LooksLike(string contentType, byte[] bytes)
    {
        // Fewer than 4 bytes cannot be a PNG header or a JPEG marker
        if (bytes.Length < 4) return false;

        // The PNG check matches the standard 89 'P' 'N' 'G' signature. The JPEG check matches the
        // FF D8 start-of-image marker followed by the FF of the next marker.
        return contentType switch
        {
            "image/png" => bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47,
            "image/jpeg" => bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF,

            // SVG is text: look for the tag near the start; one that can run script is refused
            "image/svg+xml" => System.Text.Encoding.UTF8
                .GetString(bytes, 0, Math.Min(bytes.Length, 1024))
                .Contains("<svg", StringComparison.OrdinalIgnoreCase) && !CarriesScript(bytes),

            _ => false
        };
    }

    /// <summary>
    /// True when the SVG is not well-formed XML or holds a script, foreignObject or XHTML element,
    /// an on* event attribute or a javascript: value: the logo is served as an SVG image.
    /// </summary>
    private static bool CarriesScript(byte[] bytes)
    {
        // Any XmlException counts as carrying script, so an SVG that does not parse is refused.
        // DtdProcessing.Ignore skips a DOCTYPE instead of throwing on it.
        try
        {
            using MemoryStream stream = new(bytes);
            using System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream,
                new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore });

            // Whitespace and control characters are stripped from each attribute value before the
            // search. A value of "java script:" therefore becomes "javascript:" and is refused, as
            // is any attribute whose name starts with "on".
            return System.Xml.Linq.XDocument.Load(reader).Descendants().Any(e =>
                e.Name.LocalName.Equals("script", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("foreignObject", StringComparison.OrdinalIgnoreCase) ||
                e.Name.NamespaceName == "http://www.w3.org/1999/xhtml" ||
                e.Attributes().Any(a => a.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                    new string(a.Value.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray())
                        .Contains("javascript:", StringComparison.OrdinalIgnoreCase)));
        }
        catch (System.Xml.XmlException)
        {
            // Returning true makes LooksLike return false, so the upload gets the invalid-type
            // response.
            return true;
        }
    }

    #endregion
}
