/*
 * Gives each user of a unit an assignment row for each module linked to that unit, adding only the
 * pairs not yet stored. The unit's modules and users come from one query and the unit's existing
 * pairs from another. The missing pairs are staged on the context and written with a single save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace DrasaRix.Services
{
    /// <summary>
    /// Ensures every user in a unit has a first-class module assignment
    /// for every module that unit is licensed to use.
    /// Safe to call multiple times — skips assignments that already exist.
    /// </summary>
    public class ModuleSyncService : IModuleSyncService
    {
        private readonly IAuthApplicationDbContext _db;
        private readonly ILogger<ModuleSyncService> _logger;

        public ModuleSyncService(
            IAuthApplicationDbContext db,
            ILogger<ModuleSyncService> logger)
        {
            _db     = db;
            _logger = logger;
        }

        /// <summary>
        /// Builds every module-by-user pair for the unit, so 3 modules and 4 users give 12
        /// candidates; if 5 of them exist, 7 rows are added and reported.
        /// </summary>
        public async Task<ResponseDetailDTO> SyncModulesForUnitAsync(int unitId)
        {
            // Load unit with both modules and users
            var unit = await _db.AuthUnits
                .Include(u => u.AuthModules)
                .Include(u => u.AuthUsers)
                .FirstOrDefaultAsync(u => u.Id == unitId);

            // An unknown unit returns the error-flagged response before anything is staged or
            // saved.
            if (unit is null)
                return new ResponseDetailDTO("Unit not found.", true);

            // Existing (UserId, ModuleId) pairs — avoid inserting duplicates
            var existing = await _db.AuthUserModules
                .Where(m => m.UnitId == unitId)
                .Select(m => new { m.UserId, m.ModuleId })
                .ToListAsync();

            // Only rows with this unit's id are loaded, so a pair stored under another unit does
            // not count here and is added again.
            var existingSet = existing
                .Select(m => (m.UserId, m.ModuleId))
                .ToHashSet();

            int inserted = 0;

            foreach (var module in unit.AuthModules)
                foreach (var user in unit.AuthUsers)
                {
                    // The casts give the key the same nullable element type as the set, so equal
                    // ids match.
                    var key = ((int?)user.Id, (int?)module.Id);
                    if (!existingSet.Contains(key))
                    {
                        _db.AuthUserModules.Add(new AuthUserModule
                        {
                            UserId   = user.Id,
                            ModuleId = module.Id,
                            UnitId   = unit.Id
                        });
                        // Recording the new key stops a repeated user or module in the loaded
                        // collections from staging a second row in the same run.
                        existingSet.Add(key);
                        inserted++;
                    }
                }

            // A run that finds nothing missing skips the save, and a repeat call reports 0 added.
            if (inserted > 0)
                await _db.Instance.SaveChangesAsync();

            _logger.LogInformation(
                "ModuleSyncService: unit {UnitId} — {Count} user-module assignments inserted.",
                unitId, inserted);

            return new ResponseDetailDTO(
                $"Sync complete. {inserted} assignment(s) added.");
        }
    }
}
