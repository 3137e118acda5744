using DrasaRixDB.Models.ContextGeneral;

namespace MelviLin.DTOs.DynamicReports;

public class DynamicReportDto
{
    public int Id { get; set; }

    public int? TypeId { get; set; }

    public string TypeName { get; set; }

    public int? TypeParentId { get; set; }
}

public static class Mapper
{
    /// <summary>Expects the Type navigation to be loaded; without it the type fields stay null.</summary>
    public static DynamicReportDto ToDto(AuthDynamicReport report) => report == null
        ? null
        : new DynamicReportDto
        {
            Id = report.Id,
            TypeId = report.Type?.Id,
            TypeName = report.Type?.Name,
            TypeParentId = report.Type?.ParentId
        };
}
