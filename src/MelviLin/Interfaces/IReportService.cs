/*
 * Declares report management for a unit plus a report permission list as key/value pairs. Only
 * listing, adding and permissions take a unit id.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    public interface IReportService
    {
	    Task<IEnumerable<AuthReportReport>> GetReports(int unitId);

	    Task<AuthReportReport> GetReport(int reportId);

        Task<bool> AddReport(int unitId, AuthReportReport report);

	    Task<bool> EditReport(AuthReportReport report);
	    
        Task<bool> DeleteReport(int reportId);

        Task<IEnumerable<KeyValue>> GetReportPermision(int unitId);
    }
}
