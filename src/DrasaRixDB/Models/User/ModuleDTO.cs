/*
 * Builds module, module-translation and base-module shapes from entities. ModuleDTO copies the
 * module's fields and builds its base module from the loaded navigation when there is one. When a
 * language is asked for, it cuts the given translations down to one, and it records the ids of the
 * given URL tags. BaseModuleDTO picks its translated name on its own, and both translation DTOs
 * take the language entity only for its code.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class ModuleDTO
{
    public ModuleDTO()
    {
    }

    // Without a language every given translation is kept. With a language only the translation
    // in that language is kept: the module's own one first, else one of the other given
    // translations (the unit-1 template's, see UnitService.GetUnitById); Title and Description
    // come from it. Tags are the current user's URL tags of the module.
    public ModuleDTO(AuthModule module, IEnumerable<AuthModuleTranslation> translations, int? languageId = null,
        List<AuthModuleUrlTag> tags = null)
    {
        Id = module.Id;
        UnitId = module.UnitId;
        Name = module.Name;
        DashboardIcon = module.Icon;
        Url = module.Url;
        WebOrderIndex = module.WebOrderIndex;
        MobileOrderIndex = module.MobileOrderIndex;

        // A loaded BaseModule gets a translated name. When only the foreign key is known, the DTO
        // carries just the id and its Name stays null.
        if (module.BaseModule != null)
            BaseModule = new BaseModuleDTO(module.BaseModule, module.BaseModule.AuthBaseModulesTranslations, languageId);
        else if (module.BaseModuleId != null)
            BaseModule = new BaseModuleDTO { Id = module.BaseModuleId.Value };

        // Null entries are dropped and a null collection becomes empty, so the steps below never
        // meet null.
        var list = translations?.Where(t => t != null).ToList() ?? new List<AuthModuleTranslation>();
        if (languageId != null)
        {
            // Among the translations in the asked-for language, the module's own one sorts first.
            // For example, given a template translation for module 1 and one for module 7,
            // building module 7 keeps the second. OrderBy is stable, so among equal ranks the
            // given order decides.
            var chosen = list.Where(t => t.LanguageId == languageId)
                .OrderBy(t => t.ModuleId == module.Id ? 0 : 1)
                .FirstOrDefault();
            // When nothing matches the language, ModuleTranslations ends up empty and Title and
            // Description stay null.
            list = chosen == null ? new List<AuthModuleTranslation>() : new List<AuthModuleTranslation> { chosen };
            Title = chosen?.Title;
            Description = chosen?.Description;
        }
        // Each translation's Language navigation supplies its code; when that navigation is not
        // loaded, LanguageCode is null.
        ModuleTranslations = list.Select(t => new ModuleTranslationDTO(t, t.Language)).ToList();

        // Without tags, UrlTagIds keeps its initial empty list.
        if (tags != null)
            UrlTagIds = tags.Select(t => t.Id).ToList();
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Name { get; set; }

    public string DashboardIcon { get; set; }

    public string Url { get; set; }

    public int? WebOrderIndex { get; set; }

    public int? MobileOrderIndex { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public BaseModuleDTO BaseModule { get; set; }

    public List<ModuleTranslationDTO> ModuleTranslations { get; set; } = new List<ModuleTranslationDTO>();

    public List<int> UrlTagIds { get; set; } = new List<int>();
}

public class ModuleTranslationDTO
{
    public ModuleTranslationDTO()
    {
    }

    public ModuleTranslationDTO(AuthModuleTranslation translation, AuthLanguage language)
    {
        Id = translation.Id;
        ModuleId = translation.ModuleId;
        Title = translation.Title;
        Description = translation.Description;
        LanguageId = translation.LanguageId;
        LanguageCode = language?.Code;
    }

    public int Id { get; set; }

    public int ModuleId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public int? LanguageId { get; set; }

    public string LanguageCode { get; set; }
}

public class BaseModuleDTO
{
    public BaseModuleDTO()
    {
    }

    // The name is the translation in the given language when there is one.
    public BaseModuleDTO(AuthBaseModule baseModule, IEnumerable<AuthBaseModulesTranslation> translations, int? languageId)
    {
        Id = baseModule.Id;
        Name = baseModule.Name;
        if (languageId != null)
        {
            // Takes the first translation in that language. An empty or missing name leaves the
            // base module's own Name in place.
            var translated = translations?.FirstOrDefault(t => t != null && t.LanguageId == languageId)?.Name;
            if (!string.IsNullOrEmpty(translated))
                Name = translated;
        }
    }

    public int Id { get; set; }

    public string Name { get; set; }
}

public class BaseModuleTranslationDTO
{
    public BaseModuleTranslationDTO()
    {
    }

    /// <summary>
    /// Like ModuleTranslationDTO, a null language only leaves LanguageCode null.
    /// </summary>
    public BaseModuleTranslationDTO(AuthBaseModulesTranslation translation, AuthLanguage language)
    {
        Id = translation.Id;
        BaseModuleId = translation.BaseModuleId;
        Name = translation.Name;
        LanguageId = translation.LanguageId;
        LanguageCode = language?.Code;
    }

    public int Id { get; set; }

    public int BaseModuleId { get; set; }

    public string Name { get; set; }

    public int? LanguageId { get; set; }

    public string LanguageCode { get; set; }
}
