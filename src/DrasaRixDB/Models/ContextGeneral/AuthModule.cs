/*
 * A module of a unit, with a name, an icon, a URL, an optional base module and separate web and
 * mobile order indexes. It holds translations, user assignments and URL tags. The DTO constructor
 * maps DashboardIcon to Icon and takes BaseModuleId from the nested BaseModule.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthModule
{
    public AuthModule()
    {
    }

    public AuthModule(ModuleDTO dto)
    {
        UnitId = dto.UnitId;
        Name = dto.Name;
        Icon = dto.DashboardIcon;
        Url = dto.Url;
        // A DTO with no BaseModule gives a module with a null BaseModuleId rather than throwing.
        BaseModuleId = dto.BaseModule?.Id;
        WebOrderIndex = dto.WebOrderIndex;
        MobileOrderIndex = dto.MobileOrderIndex;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Name { get; set; }

    public string Icon { get; set; }

    public string Url { get; set; }

    public int? BaseModuleId { get; set; }

    /// <summary>
    /// The web and mobile orders are independent; either may be null.
    /// </summary>
    public int? WebOrderIndex { get; set; }

    public int? MobileOrderIndex { get; set; }

    public virtual AuthBaseModule BaseModule { get; set; }

    /// <summary>
    /// The collections start empty, so a new module can take translations, users and tags before it
    /// is saved.
    /// </summary>
    public virtual ICollection<AuthModuleTranslation> AuthModuleTranslations { get; set; } = new List<AuthModuleTranslation>();

    public virtual ICollection<AuthUserModule> AuthUserModules { get; set; } = new List<AuthUserModule>();

    public virtual ICollection<AuthModuleUrlTag> AuthModuleUrlTags { get; set; } = new List<AuthModuleUrlTag>();
}

// A user's own tag on a module URL.
public partial class AuthModuleUrlTag
{
    public int Id { get; set; }

    public int ModuleId { get; set; }

    public int? UserId { get; set; }
}
