/*
 * Stores and reads dynamic report records through the auth database context. AddAsync inserts a
 * record, saves it and returns its id. GetByIdAsync loads one record with its Type and maps it to
 * a DTO, or returns null when no record matches.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.DynamicReports;
using MelviLin.Interfaces.Reports;

namespace MelviLin.Services.Reports;

public class DynamicReportsService : IDynamicReportsService
{
    private readonly IAuthApplicationDbContext _dbContext;

    public DynamicReportsService(IAuthApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    public async Task<int> AddAsync(AuthDynamicReport dynamicReport)
    {
        await _dbContext.AuthDynamicReports.AddAsync(dynamicReport);
        await _dbContext.Instance.SaveChangesAsync();

        // The id is read after the save, which is when EF Core writes back a key generated by the
        // store.
        return dynamicReport.Id;
    }

    public async Task<DynamicReportDto?> GetByIdAsync(int dynamicReportId)
    {
        var dynamicReportData = await _dbContext.AuthDynamicReports
            .Include(x => x.Type)
            .SingleOrDefaultAsync(x => x.Id == dynamicReportId);

        if (dynamicReportData == null)
            return null;

        return Mapper.ToDto(dynamicReportData);
    }
}
