/*
 * Report rows of a unit and three child tables keyed by IdReport, for the report's connection
 * strings, modules and users. Only the keys are mapped here.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthReportReport
{
    public int Id { get; set; }

    public int UnitId { get; set; }
}

public partial class AuthReportReportConnectionString
{
    public int Id { get; set; }

    public int IdReport { get; set; }
}

public partial class AuthReportReportModule
{
    public int Id { get; set; }

    public int IdReport { get; set; }
}

public partial class AuthReportReportUser
{
    public int Id { get; set; }

    public int IdReport { get; set; }
}
