/*
 * A base module and its names per language; the collection starts as an empty list, so
 * translations can be added to a new module without a null check.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthBaseModule
{
    public int Id { get; set; }

    public string Name { get; set; }

    public virtual ICollection<AuthBaseModulesTranslation> AuthBaseModulesTranslations { get; set; } = new List<AuthBaseModulesTranslation>();
}

public partial class AuthBaseModulesTranslation
{
    public int Id { get; set; }

    public int BaseModuleId { get; set; }

    public string Name { get; set; }

    public int? LanguageId { get; set; }

    public virtual AuthBaseModule BaseModule { get; set; }

    public virtual AuthLanguage Language { get; set; }
}
