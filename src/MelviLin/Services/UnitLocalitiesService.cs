using Microsoft.EntityFrameworkCore;
using DrasaRix.Services;
using MelviLin.Interfaces;
using MelviLin.Models;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;

namespace MelviLin.Services;

/// <summary>
/// The localities of a unit (<see cref="AuthUnitLocality"/>) with their ranks and configured
/// zones. County and locality names and SIRUTA codes come from the territorial nomenclature.
/// </summary>
public class UnitLocalitiesService : IUnitLocalitiesService
{
    private readonly IAuthApplicationDbContext _dbContext;
    private readonly StreetNomenclatureService _nomenclature;

    public UnitLocalitiesService(IAuthApplicationDbContext db, StreetNomenclatureService nomenclature)
    {
        _dbContext = db;
        _nomenclature = nomenclature;
    }

    /// <summary>
    /// The localities of a unit, the main one first and the rest alphabetically.
    ///
    /// A non super admin only reads localities of their own unit.
    /// </summary>
    public async Task<List<UnitLocalityDTO>> GetByUnitIdAsync(int unitId, UserDTO currentUser)
    {
        // A request for another unit yields an empty list rather than an error, so the caller
        // cannot tell it apart from a unit with no localities.
        if (!currentUser.IsSuperAdmin && currentUser.UnitId != unitId)
            return new List<UnitLocalityDTO>();

        return await LoadAsync(unitId);
    }

    public async Task<List<UnitLocalityDTO>?> GetByUnitKeyAsync(string uniqueIdentifier)
    {
        if (string.IsNullOrWhiteSpace(uniqueIdentifier))
            return null;

        var unitId = await _dbContext.AuthUnits
            .AsNoTracking()
            .Where(u => u.Uniqueidentifier == uniqueIdentifier)
            .Select(u => (int?)u.Id)
            .FirstOrDefaultAsync();

        // Null means the unit key is unknown, whereas an empty list means a known unit with no
        // localities.
        return unitId == null ? null : await LoadAsync(unitId.Value);
    }

    /// <summary>
    /// Validates a list of localities: duplicated (county, locality) pairs, zero or more than
    /// one main locality, unusable ranks or zones, a default zone that is not among the
    /// locality's zones, and a locality that is not in the nomenclature.
    ///
    /// Returns <c>null</c> when there is nothing wrong.
    /// </summary>
    public ResponseDetailDTO? Validate(List<UnitLocalityDTO> localities)
    {
        // An empty list passes, and syncing it removes every locality of the unit.
        if (localities.Count == 0)
            return null;

        // A locality can be listed only once, since it is the unique key of the entry.
        var duplicate = localities.GroupBy(l => (l.CountyCode, l.SettlementCode))
                                  .FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
            return Error($"Locality {duplicate.Key.SettlementCode} (county {duplicate.Key.CountyCode}) is listed more than once",
                         "UnitLocalities.Duplicate");

        // One and only one locality marks where a unit officially resides.
        if (localities.Count(l => l.IsMain) != 1)
            return Error("Exactly one locality must be marked as the main locality (reședință)",
                         "UnitLocalities.MainRequired");

        foreach (var locality in localities)
        {
            var localityLabel = $"Locality {locality.SettlementCode} (county {locality.CountyCode})";

            if (!UnitLocalityRanks.IsValid(locality.Rank))
                return Error($"{localityLabel}: rank must be between 0 and V", "UnitLocalities.InvalidRank");

            // Normalize before comparing, so a zone sent in lower case matches the stored one.
            var zones = (locality.Zones ?? new List<UnitLocalityZoneDTO>())
                .Select(z => UnitLocalityZones.Normalize(z.Zone))
                .ToList();

            if (zones.Any(z => z == null))
                return Error($"{localityLabel}: zones must be A, B, C or D", "UnitLocalities.InvalidZone");

            // Compared after normalization, so "a" and "A" count as the same zone.
            if (zones.Distinct().Count() != zones.Count)
                return Error($"{localityLabel}: a zone is listed more than once", "UnitLocalities.DuplicateZone");

            // A blank default zone is allowed and means the locality has none.
            if (!string.IsNullOrWhiteSpace(locality.DefaultZone) &&
                !zones.Contains(UnitLocalityZones.Normalize(locality.DefaultZone)))
                return Error($"{localityLabel}: the default zone must be one of the locality's zones",
                             "UnitLocalities.InvalidDefaultZone");
        }

        // A locality that is not in the selected county's nomenclature is not found here.
        var nomenclature = LookUpNomenclature(localities);
        var unknown = localities.FirstOrDefault(l =>
            !nomenclature.TryGetValue((l.CountyCode, l.SettlementCode), out _));
        if (unknown != null)
            return Error($"Locality {unknown.SettlementCode} (county {unknown.CountyCode}) is not in the nomenclature",
                         "UnitLocalities.NotInNomenclature");

        return null;
    }

    /// <summary>
    /// Replaces all localities of a unit with the given ones, matching existing localities by
    /// (county, locality code).
    /// </summary>
    public async Task SyncAsync(int unitId, List<UnitLocalityDTO> localities, UserDTO currentUser)
    {
        // Local time, shared by every row created or updated in this call.
        var now = DateTime.Now;
        var nomenclatureRows = LookUpNomenclature(localities);

        var existing = await _dbContext.AuthUnitLocalities
            .Include(l => l.AuthUnitLocalityZones)
            .Where(l => l.UnitId == unitId)
            .ToListAsync();

        // The main and default zone flags are cleared and saved before the ones in the request
        // are applied.
        if (existing.Any(l => l.DefaultZone != null || l.IsMain))
        {
            existing.ForEach(l =>
            {
                l.DefaultZone = null;
                l.IsMain = false;
            });

            await _dbContext.Instance.SaveChangesAsync();
        }

        // ToDictionary throws on a repeated (county, locality) pair, so Validate must run before
        // this method; it rejects duplicates first.
        var wanted = localities.ToDictionary(l => (l.CountyCode, l.SettlementCode));

        // Not in the request anymore, so no longer part of the unit.
        foreach (var removed in existing.Where(l => !wanted.ContainsKey((l.CountyCode, l.SettlementCode))))
        {
            _dbContext.AuthUnitLocalityZones.RemoveRange(removed.AuthUnitLocalityZones);
            _dbContext.AuthUnitLocalities.Remove(removed);
        }

        var existingByKey = existing.ToDictionary(l => (l.CountyCode, l.SettlementCode));

        var synced = new List<(AuthUnitLocality entity, UnitLocalityDTO dto)>();
        foreach (var dto in localities)
        {
            if (!existingByKey.TryGetValue((dto.CountyCode, dto.SettlementCode), out var entity))
            {
                entity = new AuthUnitLocality
                {
                    UnitId = unitId,
                    CountyCode = dto.CountyCode,
                    SettlementCode = dto.SettlementCode,
                    CreatedAt = now,
                    CreatedByUserId = currentUser.Id
                };

                _dbContext.AuthUnitLocalities.Add(entity);
            }

            // The county and locality names and SIRUTA code are taken from the nomenclature.
            if (nomenclatureRows.TryGetValue((dto.CountyCode, dto.SettlementCode), out var nomenclatureRow))
            {
                entity.County = nomenclatureRow.County;
                entity.Settlement = nomenclatureRow.Settlement;
                entity.SirutaCode = nomenclatureRow.SirutaCode;
            }

            entity.Rank = dto.Rank;
            entity.UpdatedAt = now;
            entity.UpdatedByUserId = currentUser.Id;

            SyncZones(entity, dto.Zones ?? new List<UnitLocalityZoneDTO>());
            synced.Add((entity, dto));
        }

        // The localities are saved first; the main and default zone flags are applied afterwards.
        await _dbContext.Instance.SaveChangesAsync();

        // Applied only after the rows and their zones are saved, so a default zone always points
        // at a zone row that already exists in the store.
        foreach (var (entity, dto) in synced)
        {
            entity.IsMain = dto.IsMain;
            entity.DefaultZone = UnitLocalityZones.Normalize(dto.DefaultZone);
        }

        await _dbContext.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Replaces the zones of one locality with the ones in the request.
    /// </summary>
    private void SyncZones(AuthUnitLocality entity, List<UnitLocalityZoneDTO> zones)
    {
        // Stored in upper case, so an 'A' sent in lower case updates the existing row instead
        // of adding a duplicate.
        var wanted = zones.ToDictionary(
            z => UnitLocalityZones.Normalize(z.Zone)!,
            z => z.Description);

        // A zone not configured anymore, so it is removed from the locality.
        foreach (var removed in entity.AuthUnitLocalityZones.Where(z => !wanted.ContainsKey(z.Zone)).ToList())
        {
            // Removed from both the navigation collection and the set, so the later lookup by zone
            // no longer finds it and the row is deleted rather than only detached.
            entity.AuthUnitLocalityZones.Remove(removed);
            _dbContext.AuthUnitLocalityZones.Remove(removed);
        }

        foreach (var (zone, description) in wanted)
        {
            var existingZone = entity.AuthUnitLocalityZones.FirstOrDefault(z => z.Zone == zone);
            if (existingZone == null)
            {
                entity.AuthUnitLocalityZones.Add(new AuthUnitLocalityZone
                {
                    Zone = zone,
                    Description = NullIfEmpty(description)
                });

                continue;
            }

            existingZone.Description = NullIfEmpty(description);
        }
    }

    private async Task<List<UnitLocalityDTO>> LoadAsync(int unitId)
    {
        var localities = await _dbContext.AuthUnitLocalities
            .AsNoTracking()
            .Include(l => l.AuthUnitLocalityZones)
            .Where(l => l.UnitId == unitId)
            .OrderByDescending(l => l.IsMain)
            .ThenBy(l => l.Settlement)
            .ToListAsync();

        // The main locality comes first because true sorts after false and the order is
        // descending; ties are by settlement name.
        return localities.Select(l => new UnitLocalityDTO(l)).ToList();
    }

    /// <summary>
    /// County and locality names and SIRUTA code of a locality as found in the territorial
    /// nomenclature.
    /// </summary>
    private sealed record NomenclatureLocality(string County, string Settlement, int? SirutaCode);

    /// <summary>
    /// Looks up each requested locality in its county's nomenclature, keyed by (county code,
    /// locality code).
    ///
    /// A locality absent from its county's file, an unknown county or a missing nomenclature
    /// file simply leaves the locality out of the result.
    /// </summary>
    private Dictionary<(int, int), NomenclatureLocality> LookUpNomenclature(List<UnitLocalityDTO> localities)
    {
        var result = new Dictionary<(int, int), NomenclatureLocality>();
        // The county list is read once per call and shared by every group below.
        var counties = _nomenclature.ExtrageNomJudete().rand ?? new List<StreetNomenclatureService.RandJudet>();

        foreach (var group in localities.GroupBy(l => l.CountyCode))
        {
            var countyName = counties.FirstOrDefault(c => c.COD == group.Key)?.DENUMIRE;
            // A county code not in the county list is skipped the same way.
            if (countyName == null)
                continue;

            List<StreetNomenclatureService.RandLocalitate> settlements;
            try
            {
                settlements = _nomenclature.ExtrageNomLocalitati(group.Key.ToString(), false).rand
                              ?? new List<StreetNomenclatureService.RandLocalitate>();
            }
            catch (FileNotFoundException)
            {
                continue;
            }

            foreach (var locality in group)
            {
                var row = settlements.FirstOrDefault(s => s.COD == locality.SettlementCode);
                if (row == null)
                    continue;

                // COD_SIRUTA is a long; zero or negative means no code, and a value above
                // int.MaxValue cannot fit the column, so both are stored as null instead of being
                // truncated by the cast.
                int? sirutaCode = row.COD_SIRUTA <= 0L || row.COD_SIRUTA > int.MaxValue
                    ? null
                    : (int)row.COD_SIRUTA;

                result[(group.Key, locality.SettlementCode)] =
                    new NomenclatureLocality(countyName, row.DENUMIRE, sirutaCode);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a ResponseDetailDTO describing a validation error.
    /// </summary>
    private static ResponseDetailDTO Error(string message, string title)
        => new ResponseDetailDTO(message, true, null, 0, title);

    /// <summary>
    /// Trims the value, or returns null when it is empty or whitespace.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }
}
