/*
 * Declares adding an AuthDynamicReport, which returns an int, and reading a DynamicReportDto by
 * id.
 */
using System.Threading.Tasks;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.DynamicReports;

namespace MelviLin.Interfaces.Reports;

public interface IDynamicReportsService
{
    Task<int> AddAsync(AuthDynamicReport dynamicReport);

    Task<DynamicReportDto> GetByIdAsync(int dynamicReportId);
}
