/*
 * Reads and maintains land records, their use categories and their yearly owner lists, always
 * scoped to one unit ID passed in by the caller. Every query and write goes through the injected
 * context. Reads load lands with their category and owner rows, then ToDtos resolves owner names
 * in two batched lookups. Writes first check their input and return a ResponseDetailDTO carrying a
 * message, an error flag and, on success, the land's ID. Edits and deactivation bump Version and
 * UpdatedAt, while SetOwners replaces one year's owners inside a transaction.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.Lands;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services
{
    public class LandService : ILandService
    {
        /// <summary>
        /// Shared by every method; Instance is used wherever SaveChangesAsync or Database access is
        /// needed, while the sets are queried directly.
        /// </summary>
        private IAuthApplicationDbContext asg;

        public LandService(IAuthApplicationDbContext db)
        {
            this.asg = db;
        }
        public async Task<IEnumerable<LandDTO>> GetAllLands(int unitId)
        {
            // Only active lands of the unit are listed, sorted by name with Id as a tiebreaker so
            // equal names keep a stable order.
            var cat = await this.asg.AuthLands
                .AsNoTracking()
                .Where(l => l.UnitId == unitId && l.IsActive)
                .Include(l => l.LandUseCategory)
                .Include(l => l.AuthLandOwners)
                .OrderBy(l => l.Name)
                .ThenBy(l => l.Id)
                .ToListAsync();

            return await ToDtos(cat);
        }

        public async Task<LandDTO?> GetLandById(int id, int unitId)
        {
            // Unlike the list and cadastral lookups, this does not filter on IsActive, so a
            // deactivated land is still returned by ID.
            var land = await this.asg.AuthLands
                .AsNoTracking()
                .Include(l => l.LandUseCategory)
                .Include(l => l.AuthLandOwners)
                .FirstOrDefaultAsync(l => l.Id == id && l.UnitId == unitId);

            if (land == null)
            {
                return null;
            }

            var variable = await this.ToDtos(new[] { land });

            return variable.Single();
        }

        public async Task<LandDTO?> GetLandByCadastralNumber(string cadastralNumber, int unitId)
        {
            // Apply stores trimmed values, so trimming here lets input like " 1234 " match a
            // stored "1234".
            var number = cadastralNumber.Trim();

            var land = await this.asg.AuthLands
                .AsNoTracking()
                .Include(l => l.LandUseCategory)
                .Include(l => l.AuthLandOwners)
                .FirstOrDefaultAsync(l => l.UnitId == unitId && l.IsActive && l.CadastralNumber == number);

            if (land == null)
            {
                return null;
            }

            var variable = await this.ToDtos(new[] { land });

            return variable.Single();
        }

        public async Task<IEnumerable<LandUseCategoryDTO>> GetLandUseCategories()
        {
            var dto = await this.asg.AuthLandUseCategories
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.DisplayOrder)
                .ThenBy(c => c.Code)
                .Select(c => new LandUseCategoryDTO
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    IsAgricultural = c.IsAgricultural,
                    DisplayOrder = c.DisplayOrder,
                })
                .ToListAsync();

            return dto;
        }

        public async Task<ResponseDetailDTO> AddLand(LandDTO land, int unitId)
        {
            var error = Validate(land);
            if (error != null)
            {
                return new ResponseDetailDTO(error, true);
            }

            // A null category is allowed; a set one must exist, though its IsActive flag is not
            // checked.
            if (land.LandUseCategoryId.HasValue && !await this.asg.AuthLandUseCategories.AnyAsync(c => c.Id == land.LandUseCategoryId))
            {
                return new ResponseDetailDTO("Unknown land use category.", true);
            }

            // New lands start active at Version 1; EditLand and SoftDeleteLand raise Version by
            // one on each save.
            var entity = new AuthLand
            {
                UnitId = unitId,
                IsActive = true,
                Version = 1
            };
            Apply(entity, land);

            this.asg.AuthLands.Add(entity);
            await this.asg.Instance.SaveChangesAsync();

            // EF Core fills entity.Id from the database during SaveChangesAsync, so the generated
            // key is available here.
            return new ResponseDetailDTO("Land added.", false, null, entity.Id);
        }

        public async Task<ResponseDetailDTO> EditLand(int id, LandDTO land, int unitId)
        {
            // Input is checked before the database lookup, so invalid input is reported even for
            // an ID that does not exist.
            var error = Validate(land);
            if (error != null)
            {
                return new ResponseDetailDTO(error, true);
            }

            // Loaded with tracking, unlike the reads, so the changes made by Apply are written by
            // SaveChangesAsync.
            var entity = await this.asg.AuthLands.FirstOrDefaultAsync(l => l.Id == id && l.UnitId == unitId);

            if (entity == null)
            {
                return new ResponseDetailDTO("Land not found.", true);
            }

            if (land.LandUseCategoryId.HasValue && !await this.asg.AuthLandUseCategories.AnyAsync(c => c.Id == land.LandUseCategoryId))
            {
                return new ResponseDetailDTO("Unknown land use category.", true);
            }

            Apply(entity, land);
            entity.UpdatedAt = DateTime.UtcNow;

            entity.Version++;

            await asg.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Land updated.", false, null, entity.Id);
        }

        public async Task<ResponseDetailDTO> SoftDeleteLand(int id, int unitId)
        {
            // There is no IsActive check, so deactivating an already inactive land still succeeds
            // and raises Version and UpdatedAt again.
            var entity = await this.asg.AuthLands.FirstOrDefaultAsync(l => l.Id == id && l.UnitId == unitId);
            if (entity == null)
            {
                return new ResponseDetailDTO("Land not found.", true);
            }

            entity.IsActive = false;
            entity.UpdatedAt = DateTime.UtcNow;
            entity.Version++;

            await asg.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Land deactivated.", false, null, entity.Id);
        }

        private static string? Validate(LandDTO land)
        {
            if (land.IntravilanSurfaceM2 < 0 || land.ExtravilanSurfaceM2 < 0)
            {
                return "Surfaces cannot be negative.";
            }

            // The "is < 0" pattern is false for null, so missing quality class or score values
            // pass and only negative ones are rejected.
            if ((land.QualityClass is < 0) || (land.Score is < 0))
            {
                return "Quality class and score cannot be negative.";
            }

            return null;
        }

        private static void Apply(AuthLand entity, LandDTO land)
        {
            entity.Name = Trim(land.Name);
            entity.CadastralNumber = Trim(land.CadastralNumber);
            entity.ProvisionalCadastralNumber = Trim(land.ProvisionalCadastralNumber);
            entity.TopographicNumber = Trim(land.TopographicNumber);
            entity.LandBookNumber = Trim(land.LandBookNumber);
            entity.PropertyTitle = Trim(land.PropertyTitle);
            entity.LandUseCategoryId = land.LandUseCategoryId;
            entity.IntravilanSurfaceM2 = land.IntravilanSurfaceM2;
            entity.ExtravilanSurfaceM2 = land.ExtravilanSurfaceM2;
            // The total is always derived here rather than taken from the DTO, for example 1200
            // plus 3800 stores 5000, whatever TotalSurfaceM2 the caller sent.
            entity.TotalSurfaceM2 = land.IntravilanSurfaceM2 + land.ExtravilanSurfaceM2;
            entity.QualityClass = land.QualityClass;
            entity.Score = land.Score;
            entity.CountyCode = land.CountyCode;
            entity.SettlementCode = land.SettlementCode;
            entity.AddressId = land.AddressId;
        }

        /// <summary>
        /// Blank or whitespace-only text is stored as null rather than as an empty string, so "   "
        /// becomes null and " A1 " becomes "A1".
        /// </summary>
        private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private async Task<List<LandDTO>> ToDtos(IEnumerable<AuthLand> lands)
        {
            var list = lands.ToList();

            // Owners of all years on all given lands are gathered so that names are fetched in two
            // queries in total, instead of one query per owner.
            var owners = list.SelectMany(l => l.AuthLandOwners).ToList();
            var personIds = owners.Where(o => o.AuthPersonId.HasValue).Select(o => o.AuthPersonId!.Value).Distinct().ToList();
            var companyIds = owners.Where(o => o.AuthCompanyId.HasValue).Select(o => o.AuthCompanyId!.Value).Distinct().ToList();

            // Names are built as first plus space plus last, then trimmed, so an empty last name
            // leaves no trailing space.
            var people = await this.asg.AuthPersons
                .AsNoTracking()
                .Where(p => personIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => (p.FirstName + " " + p.LastName).Trim());

            var companies = await this.asg.AuthCompanies
                .AsNoTracking()
                .Where(c => companyIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);

            return list.Select(l => new LandDTO
            {
                Id = l.Id,
                UnitId = l.UnitId,
                Name = l.Name,
                CadastralNumber = l.CadastralNumber,
                ProvisionalCadastralNumber = l.ProvisionalCadastralNumber,
                TopographicNumber = l.TopographicNumber,
                LandBookNumber = l.LandBookNumber,
                PropertyTitle = l.PropertyTitle,
                LandUseCategoryId = l.LandUseCategoryId,
                LandUseCategoryCode = l.LandUseCategory?.Code,
                LandUseCategoryName = l.LandUseCategory?.Name,
                IntravilanSurfaceM2 = l.IntravilanSurfaceM2,
                ExtravilanSurfaceM2 = l.ExtravilanSurfaceM2,
                TotalSurfaceM2 = l.TotalSurfaceM2,
                QualityClass = l.QualityClass,
                Score = l.Score,
                CountyCode = l.CountyCode,
                SettlementCode = l.SettlementCode,
                AddressId = l.AddressId,
                CreatedAt = l.CreatedAt,
                UpdatedAt = l.UpdatedAt,
                IsActive = l.IsActive,
                Version = l.Version,
                Owners = l.AuthLandOwners
                .OrderByDescending(o => o.Year)
                .ThenBy(o => o.Id)
                .Select(o => new LandOwnerDTO
                {
                    Id = o.Id,
                    LandId = o.LandId,
                    AuthPersonId = o.AuthPersonId,
                    AuthCompanyId = o.AuthCompanyId,
                    // person name if there is, otherwise the company one, otherwise null
                    OwnerName = o.AuthPersonId.HasValue ? people.GetValueOrDefault(o.AuthPersonId!.Value)
                    : o.AuthCompanyId.HasValue ? companies.GetValueOrDefault(o.AuthCompanyId!.Value)
                    : null,
                    ShareQuota = o.ShareQuota,
                    Year = o.Year
                })
                .ToList()
            }).ToList();
        }

        public async Task<ResponseDetailDTO> SetOwners(SetLandOwnersRequest request, int unitId)
        {
            // Years 1900 through 2200 inclusive are accepted.
            if (request.Year is < 1900 or > 2200)
            {
                return new ResponseDetailDTO("Invalid year.", true);
            }

            foreach (var o in request.Owners)
            {
                // Comparing the two null checks rejects both cases at once: neither ID set gives
                // true == true, both set gives false == false.
                if ((o.AuthPersonId == null) == (o.AuthCompanyId == null))
                {
                    return new ResponseDetailDTO("Each owner must be exactly one of a person and a company.", true);
                }

                if (o.ShareQuota <= 0 || o.ShareQuota > 1)
                {
                    return new ResponseDetailDTO("The share quota must be greater than 0 and at most 1.", true);
                }
            }

            // The combined quota may not exceed 1, for example 0.5 + 0.3 + 0.25 = 1.05 is
            // rejected. An empty owner list passes every check and clears that year's owners.
            if (request.Owners.Sum(o => o.ShareQuota) > 1)
            {
                return new ResponseDetailDTO("The share quotas add up to more than 1.", true);
            }

            // The land must belong to the unit but may be inactive.
            var land = await asg.AuthLands.AsNoTracking().FirstOrDefaultAsync(l => l.Id == request.LandId && l.UnitId == unitId);
            if (land == null)
            {
                return new ResponseDetailDTO("Land not found.", true);
            }

            var personIds = request.Owners.Where(o => o.AuthPersonId != null).Select(o => o.AuthPersonId!.Value).Distinct().ToList();
            var companyIds = request.Owners.Where(o => o.AuthCompanyId != null).Select(o => o.AuthCompanyId!.Value).Distinct().ToList();
            // The counts are compared with distinct IDs, so an ID given twice is checked once, and
            // each request entry still adds its own row below. A count below the number of
            // distinct IDs means some ID is missing or belongs to another unit.
            bool ownersValid = await this.asg.AuthPersons.CountAsync(p => personIds.Contains(p.Id) && p.UnitId == unitId) == personIds.Count
                && await this.asg.AuthCompanies.CountAsync(c => companyIds.Contains(c.Id) && c.UnitId == unitId) == companyIds.Count;
            if (!ownersValid)
            {
                return new ResponseDetailDTO("An owner was not found in this unit.", true);
            }

            // The transaction is opened inside the execution strategy so that a retrying strategy
            // can rerun the whole delete-and-insert block; EF Core does not allow a user
            // transaction outside it when retries are enabled.
            await this.asg.Instance.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var transaction = await this.asg.Instance.Database.BeginTransactionAsync();

                // Only rows for this land and year are removed, so owner lists for other years
                // stay unchanged.
                var existing = await asg.AuthLandOwners.Where(o => o.LandId == request.LandId && o.Year == request.Year).ToListAsync();
                asg.AuthLandOwners.RemoveRange(existing);

                foreach (var owner in request.Owners)
                {
                    asg.AuthLandOwners.Add(new AuthLandOwner
                    {
                        LandId = request.LandId,
                        AuthPersonId = owner.AuthPersonId,
                        AuthCompanyId = owner.AuthCompanyId,
                        ShareQuota = owner.ShareQuota,
                        Year = request.Year,
                        UnitId = unitId
                    });
                }

                // Removals and inserts are saved together and committed once. If anything throws
                // first, disposing the uncommitted transaction rolls it back, leaving the previous
                // owners in place.
                await this.asg.Instance.SaveChangesAsync();
                await transaction.CommitAsync();
            });

            return new ResponseDetailDTO("Owners saved.", false, null, request.LandId);
        }

    }
}
