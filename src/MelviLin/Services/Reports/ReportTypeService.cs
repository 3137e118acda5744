/*
 * Lists the report types directly under one parent as id and name pairs for a picker. Each name is
 * the translation for the requested language when one exists, and the base Name otherwise. The
 * whole query runs in the database through ToListAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.DynamicReports.ReportType;
using MelviLin.Interfaces.Reports;

namespace MelviLin.Services.Reports
{
    class ReportTypeService : IReportTypeService
    {
        private readonly IAuthApplicationDbContext _authDbContext;

        public ReportTypeService(IAuthApplicationDbContext authDbContext)
        {
            _authDbContext = authDbContext;
        }

        public async Task<List<UtilityDTO_Int>> GetReportTypes(int parentId, int languageId)
        {
            // Rows are sorted by the untranslated Name, so translated names may not come out in
            // alphabetical order. For example, with languageId 2, a type that has a language 2
            // translation shows that text, and one without it shows its Name. If several
            // translations share the language, First picks one of them in no set order.
            return await _authDbContext.AuthDynamicReportTypes
                .Include(rt => rt.AuthDynamicReportTypeTranslations)
                .Where(rt => rt.ParentId == parentId)
                .OrderBy(rt => rt.Name)
                .Select(rt => new UtilityDTO_Int
                {
                    Id = rt.Id,
                    Name = rt.AuthDynamicReportTypeTranslations
                                .FirstOrDefault(t => t.LanguageId == languageId) != null
                            ? rt.AuthDynamicReportTypeTranslations
                                .First(t => t.LanguageId == languageId).Name
                            : rt.Name
                })
                .ToListAsync();
        }
    }
}
