namespace MelviLin.DTOs.DynamicReports.ReportType;

/// <summary>An id with a display name.</summary>
public class UtilityDTO_Int
{
    public int Id { get; set; }

    public string Name { get; set; }
}
