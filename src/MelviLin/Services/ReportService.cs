/*
 * Stores, edits, deletes and lists report records for a unit through one injected application
 * context, and returns a fixed list of permission labels. Add, edit and delete report success as a
 * bool instead of throwing, because each catches every exception. Lookups go through the context's
 * report sets, while writes set an entity's state on the context's Instance and save at once.
 * Deletion removes the rows that hold a report's id before the report row, inside one transaction.
 * None of the methods await anything, so each runs synchronously and returns an already-completed
 * task.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Interfaces;
using MelviLin.Models;


namespace MelviLin.Services
{
    public class ReportService : IReportService
    {
        #region DI
        /// <summary>
        /// Context shared by every method: its sets are used for queries, and Instance is used for
        /// Entry, SaveChanges and transactions.
        /// </summary>
        private readonly IAuthApplicationDbContext _appContext = null;

        public ReportService(IAuthApplicationDbContext appContext)
        {
            _appContext = appContext;
        }

        #endregion
        /// <summary>
        /// Overwrites the report's UnitId with the given unit, so the caller's value is ignored,
        /// then inserts it with a synchronous save; any failure, such as a constraint violation,
        /// becomes false.
        /// </summary>
        public async Task<bool> AddReport(int unitId, AuthReportReport report)
        {
            try
            {
                report.UnitId = unitId;
                _appContext.Instance.Entry(report).State = EntityState.Added;
                _appContext.Instance.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public async Task<bool> DeleteReport(int reportId)
        {
            try
            {
                // Dependent rows go first: the connection string, then modules, then users, each
                // saved before the report itself is marked deleted, all in one transaction.
                using var transaction = _appContext.Instance.Database.BeginTransaction();
                var reportConnectionString = _appContext.AuthReportReportConnectionStrings.Where(x => x.IdReport == reportId).FirstOrDefault();
                if (reportConnectionString != null)
                {
                    _appContext.Instance.Entry(reportConnectionString).State = EntityState.Deleted;
                    _appContext.Instance.SaveChanges();
                }
                var reportModules = _appContext.AuthReportReportModules.Where(x => x.IdReport == reportId).ToList();
                foreach (var item in reportModules)
                {
                    _appContext.Instance.Entry(item).State = EntityState.Deleted;
                }
                // These Count checks skip a save when no rows matched, so a report without modules
                // or users still reaches its own deletion.
                if(reportModules.Count > 0)
                {
                    _appContext.Instance.SaveChanges();
                }

                var reportUsers = _appContext.AuthReportReportUsers.Where(x => x.IdReport == reportId).ToList();
                foreach (var item in reportUsers)
                {
                    _appContext.Instance.Entry(item).State = EntityState.Deleted;
                }
                if (reportUsers.Count > 0)
                {
                    _appContext.Instance.SaveChanges();
                }

                // Throws when the report does not exist, because a null entity reaches Entry; the
                // catch then returns false and the transaction rolls the dependent rows back.
                var report = _appContext.AuthReportReports.Where(x => x.Id == reportId).FirstOrDefault();
                _appContext.Instance.Entry(report).State = EntityState.Deleted;
                _appContext.Instance.SaveChanges();
                transaction.Commit();

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Marking the entity Modified makes the save write every mapped column from the passed
        /// object, so a partly filled report overwrites stored values; a missing row makes the save
        /// throw and the method return false.
        /// </summary>
        public async Task<bool> EditReport(AuthReportReport report)
        {
            try
            {
                _appContext.Instance.Entry(report).State = EntityState.Modified;
                _appContext.Instance.SaveChanges();
                return true;

            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Never returns null: an unknown id yields a new, unsaved AuthReportReport, so callers
        /// must check its fields to tell a miss from a hit.
        /// </summary>
        public async Task<AuthReportReport> GetReport(int reportId)
        {
            var results = _appContext.AuthReportReports.Where(x => x.Id == reportId).FirstOrDefault();
            return results ?? new AuthReportReport();
        }

        /// <summary>
        /// The unitId argument is not used; every unit gets the same four entries, numbered 1 to 4
        /// as Read, Create, Delete and Update.
        /// </summary>
        public async Task<IEnumerable<KeyValue>> GetReportPermision(int unitId)
        {
            var permisions = new List<KeyValue>()
            {
                new KeyValue(1, "Read"),
                new KeyValue(2, "Create"),
                new KeyValue(3, "Delete"),
                new KeyValue(4, "Update")
            };

            return permisions;
        }

        /// <summary>
        /// Returns every report whose UnitId matches, in database order, with no paging.
        /// </summary>
        public async Task<IEnumerable<AuthReportReport>> GetReports(int unitId)
        {
            var results = _appContext.AuthReportReports.Where(x => x.UnitId == unitId).ToList();
            return results ?? new List<AuthReportReport>(); ;
        }       
    }
}
