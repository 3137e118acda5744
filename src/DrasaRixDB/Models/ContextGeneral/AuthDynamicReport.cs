/*
 * Holds dynamic reports, their types and per-language type names. A report points to an optional
 * type, and a type has an optional ParentId and a collection of translations. Each translation is
 * keyed by type id and language id and carries the translated Name.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthDynamicReport
{
    public int Id { get; set; }

    public int? TypeId { get; set; }

    public virtual AuthDynamicReportType Type { get; set; }
}

public partial class AuthDynamicReportType
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int? ParentId { get; set; }

    public virtual ICollection<AuthDynamicReportTypeTranslation> AuthDynamicReportTypeTranslations { get; set; } = new List<AuthDynamicReportTypeTranslation>();
}

public partial class AuthDynamicReportTypeTranslation
{
    public int Id { get; set; }

    public int DynamicReportTypeId { get; set; }

    public int LanguageId { get; set; }

    public string Name { get; set; }
}
