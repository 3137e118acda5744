/*
 * Creates, reads, edits and deletes consumable records, always scoped to a unit. Each lookup
 * matches on both the consumable Id and the UnitId, so a record belonging to another unit behaves
 * as if it did not exist. Writes change the AuthConsumables set and are persisted through the
 * context's Instance.SaveChangesAsync. GetAllConsumables and GetConsumableList return queries that
 * have not yet run, while GetConsumablesForMobile loads its matches into memory before sorting and
 * paging them. The read methods turn each entity into a ConsumableDTO with a nested CompanyDTO for
 * the provider.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs.Consumable;
using MelviLin.Interfaces;

namespace MelviLin.Services
{
    public class ConsumablesService : IConsumablesService
    {
        /// <summary>
        /// Injected context shared by every method: records are read and changed through
        /// AuthConsumables and saved through Instance.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;

        public ConsumablesService(IAuthApplicationDbContext db)
        {
            _db = db;
        }


        /// <summary>
        /// Returns false, and saves nothing, when no record matches both consumableId and unitId,
        /// so an Id from another unit cannot be deleted here.
        /// </summary>
        public async Task<bool> DeleteConsumable(int consumableId, int unitId)
        {
            var consumable = _db.AuthConsumables.FirstOrDefault(c => c.Id == consumableId && c.UnitId == unitId);
            if (consumable == null)
            {
                return false;
            }

            // Remove only marks the entity for deletion; the row is removed by the save that
            // follows.
            _db.AuthConsumables.Remove(consumable);

            await _db.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// The DTO's own UnitId and Id are ignored: the unit comes from the argument and the key is
        /// generated on save. A provider company that is null or has an Id of 0 or less is stored
        /// as null (Id 0 gives null, Id 5 gives 5), and an AssetId of 0 is stored as null.
        /// </summary>
        public async Task<int> AddConsumable(ConsumableDTO consumable, int unitId)
        {
            // Crear una nueva instancia de AuthConsumable y asignar propiedades manualmente
            var newConsumable = new AuthConsumable
            {
                Code = consumable.Code,
                Name = consumable.Name,
                TypeId = consumable.TypeId,
                UnitId = unitId,
                ProviderCompanyId = consumable.ProviderCompany?.Id > 0 ? consumable.ProviderCompany?.Id : null,
                Features = consumable.Features,
                Warranty = consumable.Warranty,
                Validity = consumable.Validity,
                AverageUsageDuration = consumable.AverageUsageDuration,
                EstimatedCost = consumable.EstimatedCost,
                MinimumStock = consumable.MinimumStock,
                AssetId = consumable.AssetId == 0 ? null : consumable.AssetId
            };
            _db.AuthConsumables.Add(newConsumable);
            await _db.Instance.SaveChangesAsync();
            // The generated Id is read only after SaveChangesAsync has written it back to the
            // entity.
            return newConsumable.Id;
        }

        /// <summary>
        /// Returns a deferred query that runs when the caller enumerates it. Unlike the other
        /// reads, the provider's CompanyDTO gets only Name, so its Id keeps its default value.
        /// </summary>
        public IQueryable<ConsumableDTO> GetAllConsumables(int unitId)
        {
            return _db.AuthConsumables
                .Where(c => c.UnitId == unitId)
                .Include(c => c.ProviderCompany)
                .Select(c => new ConsumableDTO
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    TypeId = c.TypeId,
                    UnitId = unitId, // Asignar el unitId aquí
                    ProviderCompany = c.ProviderCompany != null
                        ? new CompanyDTO
                        {
                            Name = c.ProviderCompany.Name
                        }
                        : null,
                    Features = c.Features, // Asegurar que las características se asignen
                    Warranty = c.Warranty,
                    Validity = c.Validity,
                    AverageUsageDuration = c.AverageUsageDuration,
                    EstimatedCost = c.EstimatedCost,
                    MinimumStock = c.MinimumStock
                });
        }

        /// <summary>
        /// An assetId of 0 turns off the asset filter: assetId 0 returns every consumable of the
        /// unit, while assetId 7 returns only those whose AssetId is 7. Like GetAllConsumables,
        /// this returns an unexecuted query.
        /// </summary>
        public IQueryable<ConsumableDTO> GetConsumableList(int assetId, int unitId)
        {
            return _db.AuthConsumables
                .Where(c => c.UnitId == unitId && (assetId == 0 || c.AssetId == assetId))// Filtrar por unitId aquí
                .Include(x => x.ProviderCompany)
                .Select(c => new ConsumableDTO
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    TypeId = c.TypeId,
                    UnitId = unitId, // Asignar el unitId aquí
                    ProviderCompany = c.ProviderCompany != null
                        ? new CompanyDTO
                        {
                            Id = c.ProviderCompany.Id,
                            Name = c.ProviderCompany.Name
                        }
                        : null,
                    Features = c.Features, // Asegurar que las características se asignen
                    Warranty = c.Warranty,
                    Validity = c.Validity,
                    AverageUsageDuration = c.AverageUsageDuration,
                    EstimatedCost = c.EstimatedCost,
                    MinimumStock = c.MinimumStock
                });
        }

        /// <summary>
        /// Loads the entity together with its provider, then copies it into a DTO. Returns null
        /// when the Id does not exist or belongs to a different unit.
        /// </summary>
        public async Task<ConsumableDTO?> GetConsumableById(int consumableId, int unitId)
        {
            var consumable = await _db.AuthConsumables
                .Include(c => c.ProviderCompany)
                .FirstOrDefaultAsync(c => c.Id == consumableId && c.UnitId == unitId);

            if (consumable != null)
            {
                return new ConsumableDTO
                {
                    Id = consumable.Id,
                    Code = consumable.Code,
                    Name = consumable.Name,
                    TypeId = consumable.TypeId,
                    UnitId = unitId, // Asignar el unitId aquí
                    ProviderCompany = consumable.ProviderCompany != null
                        ? new CompanyDTO
                        {
                            Id = consumable.ProviderCompany.Id,
                            Name = consumable.ProviderCompany.Name
                        }
                        : null,
                    Features = consumable.Features, // Asegurar que las características se asignen
                    Warranty = consumable.Warranty,
                    Validity = consumable.Validity,
                    AverageUsageDuration = consumable.AverageUsageDuration,
                    EstimatedCost = consumable.EstimatedCost,
                    MinimumStock = consumable.MinimumStock
                };
            }

            return null;
        }

        /// <summary>
        /// Looks the record up by the DTO's Id within unitId and returns false without saving if
        /// there is no match. UnitId and AssetId are left unchanged.
        /// </summary>
        public async Task<bool> EditConsumable(ConsumableDTO consumable, int unitId)
        {
            var existingConsumable = await _db.AuthConsumables.FirstOrDefaultAsync(c => c.Id == consumable.Id && c.UnitId == unitId);
            if (existingConsumable != null)
            {
                existingConsumable.Code = consumable.Code;
                existingConsumable.Name = consumable.Name;
                existingConsumable.TypeId = consumable.TypeId;
                // As in AddConsumable, a missing company or an Id of zero or less is stored as null.
                existingConsumable.ProviderCompanyId = consumable.ProviderCompany?.Id > 0 ? consumable.ProviderCompany?.Id : null;
                existingConsumable.Features = consumable.Features; // Asegurar que las características se actualicen
                existingConsumable.Warranty = consumable.Warranty;
                existingConsumable.Validity = consumable.Validity;
                existingConsumable.AverageUsageDuration = consumable.AverageUsageDuration;
                existingConsumable.EstimatedCost = consumable.EstimatedCost;
                existingConsumable.MinimumStock = consumable.MinimumStock;

                // Relies on the entity loaded above being tracked by the context, so the assigned
                // properties are written by this save.
                await _db.Instance.SaveChangesAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null filters.Value disables the text search. Otherwise a record matches when its Name
        /// or Code contains the value, compared after lowercasing both sides. ToListAsync runs the
        /// query, so every match is loaded before sorting and paging happen in memory.
        /// </summary>
        public async Task<List<ConsumableDTO>> GetConsumablesForMobile(int unitId, ConsumableFilterDTO filters)
        {
            var consumables = await _db.AuthConsumables
                .Where(c => c.UnitId == unitId && (filters.Value == null || c.Name.ToLower().Contains(filters.Value.ToLower()) || c.Code.ToLower().Contains(filters.Value.ToLower())))
                .Include(c => c.ProviderCompany)
                .Select(c => new ConsumableDTO
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    TypeId = c.TypeId,
                    UnitId = unitId, // Asignar el unitId aquí
                    ProviderCompany = c.ProviderCompany != null
                        ? new CompanyDTO
                        {
                            Id = c.ProviderCompany.Id,
                            Name = c.ProviderCompany.Name
                        }
                        : null,
                    Features = c.Features, // Asegurar que las características se asignen
                    Warranty = c.Warranty,
                    Validity = c.Validity,
                    AverageUsageDuration = c.AverageUsageDuration,
                    EstimatedCost = c.EstimatedCost,
                    MinimumStock = c.MinimumStock
                })
                .ToListAsync();

            // The whole list is sorted by Id before it is cut into pages.
            if (filters.OrderAsc.HasValue)
            {
                // When OrderAsc is null, the list keeps the order in which the database returned
                // it.
                consumables = filters.OrderAsc.Value ?
                    consumables.OrderBy(a => a.Id).ToList() :
                    consumables.OrderByDescending(a => a.Id).ToList();
            }

            // Paging applies only when both Page and Limit are set, and pages start at 1: Page 3
            // with Limit 10 skips 20 items and takes up to 10. Page 0 gives a negative skip count,
            // which Skip treats as zero.
            if (filters.Page.HasValue && filters.Limit.HasValue)
            {
                consumables = consumables.Skip((filters.Page.Value - 1) * filters.Limit.Value)
                                         .Take(filters.Limit.Value).ToList();
            }

            // May be empty when nothing matches or the requested page lies past the end of the
            // list.
            return consumables;
        }
    }
}
