/*
 * Declares a lookup of report types under a parent id, in a given language.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviLin.DTOs.DynamicReports;
using MelviLin.DTOs.DynamicReports.ReportType;

namespace MelviLin.Interfaces.Reports;

public interface IReportTypeService
{
    Task<List<UtilityDTO_Int>> GetReportTypes(int parentId, int languageId);
}
