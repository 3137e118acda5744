/*
 * Serves budget templates together with their rows and each row's formula terms, all read and
 * written through the injected context. Every operation on a row or a formula first resolves the
 * owning template and runs the read check, then the write check. Failures come back as
 * ResponseDetailDTO values rather than exceptions, and reads return null when the parent is
 * missing or hidden. Add is the only multi-step write. Inside one transaction it closes older
 * open-ended templates, inserts the new one and can clone a standard template's rows and formulas
 * into it.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services;

// The budget templates (Sabloane buget) used by accounting.
//
// A Sablon is either a standard one (UnitId == null), visible everywhere, or owned by one
// unit. A unit sees its own templates plus the standard ones; only its own can be edited,
// and the standard ones only by a superadmin.
//
// Templates are versioned by their [DataValabilDeLa, DataValabilPanaLa] window rather than
// overwritten in place: adding an open-ended template closes the same owner's earlier
// open-ended ones on the day before it starts. A unit's new template can start as a copy
// of the standard template valid on its start date.
public class SablonBugetService(IAuthApplicationDbContext db) : ISablonBugetService
{
    /// <summary>
    /// One shared response for every permission failure, so all writes report it with the same
    /// code.
    /// </summary>
    private static readonly ResponseDetailDTO Forbidden = new(
    "Not allowed to modify this template", true, null, 0, "Sablon.Forbidden");

    private IAuthApplicationDbContext _db = db;

    /// <summary>
    /// Standard templates are readable by everyone, but CanWrite below lets only a superadmin
    /// change them. The explicit non-null test stops a caller whose UnitId is null from matching a
    /// standard template.
    /// </summary>
    private static bool CanRead(CommonSabloaneBuget s, ContabilitateCaller c)
    => c.IsSuperAdmin || s.UnitId == null || s.UnitId == c.UnitId;

    private static bool CanWrite(CommonSabloaneBuget s, ContabilitateCaller c)
    => c.IsSuperAdmin || (s.UnitId != null && s.UnitId == c.UnitId);

    /// <summary>
    /// Superadmins see every unit's templates, and others see their own plus the standard ones.
    /// GetById and the standard-only branch of GetList build on this query.
    /// </summary>
    public IQueryable<SablonBugetDTO> Query(ContabilitateCaller caller)
    => from s in _db.CommonSabloaneBugets.AsNoTracking()
           where caller.IsSuperAdmin || s.UnitId == null || s.UnitId == caller.UnitId
           orderby s.DataValabilDeLa descending
           select new SablonBugetDTO
           {
               Id = s.Id,
               Denumire = s.Denumire,
               UnitId = s.UnitId,
               IsStandard = s.UnitId == null,
               DataValabilDeLa = s.DataValabilDeLa,
               DataValabilPanaLa = s.DataValabilPanaLa
           };

    // standardOnly -> the standard templates, every year (superadmin only)
    // otherwise    -> the standard and the caller's unit templates valid in the given year
    //                 (the current year by default), narrowed down by SablonEffective.
    public async Task<List<SablonBugetDTO>> GetList(ContabilitateCaller caller, int? year,
        bool standardOnly)
    {
        // With standardOnly set, a non-superadmin gets an empty list rather than an error. The
        // superadmin's list is re-sorted oldest first, which replaces the newest-first order of
        // Query.
        if (standardOnly)
        {
            if (!caller.IsSuperAdmin) return [];
            return await Query(caller).Where(s => s.IsStandard).OrderBy(s => s.DataValabilDeLa)
                                      .ToListAsync();
        }

        // The year becomes a full calendar window so that templates overlapping any part of it
        // qualify.
        int y = year ?? DateTime.Today.Year;
        DateOnly from = new(y, 1, 1), to = new(y, 12, 31);

        // Overlap test: the template starts on or before the last day of the year and either has
        // no end or ends on or after its first day. An open-ended template that started in an
        // earlier year is therefore still a candidate.
        List<SablonBugetDTO> all = await _db.CommonSabloaneBugets.AsNoTracking()
            .Where(s => (s.UnitId == null || s.UnitId == caller.UnitId)
                && s.DataValabilDeLa <= to
                && (s.DataValabilPanaLa == null || s.DataValabilPanaLa >= from))
            .Select(s => new SablonBugetDTO
            {
                Id = s.Id,
                Denumire = s.Denumire,
                UnitId = s.UnitId,
                IsStandard = s.UnitId == null,
                DataValabilDeLa = s.DataValabilDeLa,
                DataValabilPanaLa = s.DataValabilPanaLa
            })
            .ToListAsync();
        // All overlapping candidates for year y go to SablonEffective.Select, and its result is
        // what the caller receives.
        return SablonEffective.Select(all, y);
    }

    public async Task<SablonBugetDTO?> GetById(int id, ContabilitateCaller caller)
    => await Query(caller).FirstOrDefaultAsync(s => s.Id == id);

    public async Task<ResponseDetailDTO> Add(SablonBugetDTO dto, ContabilitateCaller caller)
    {
        ResponseDetailDTO? outsider = Forbidden;  // standard for a non-superadmin
        if (dto.IsStandard && !caller.IsSuperAdmin)
            return outsider;

        // A standard template gets no owner; any other is owned by the caller's unit, never by a
        // unit named in the DTO.
        int? unitId = dto.IsStandard ? null : (int?)caller.UnitId;
        // A UnitId of zero or less means no unit is selected, and a unit template cannot be
        // created then.
        if (!dto.IsStandard && caller.UnitId <= 0)
            return ContabilitateRules.Fail("Select a unit first", "Sablon.UnitRequired");

        // The name (required, up to 200 characters) and the validity window are checked before
        // anything is read or written.
        ResponseDetailDTO? bad = ContabilitateRules.First(
            ContabilitateRules.Length(dto.Denumire, 200, "denumire", required: true),
            ValidateDates(dto.DataValabilDeLa, dto.DataValabilPanaLa));
        if (bad != null) return bad;

        CommonSabloaneBuget s = new()
        {
            Denumire = dto.Denumire?.Trim() ?? "",
            UnitId = unitId,
            DataValabilDeLa = dto.DataValabilDeLa,
            DataValabilPanaLa = dto.DataValabilPanaLa
        };

        // A unit's template may start as a copy of the standard template valid on its
        // start date.
        CommonSabloaneBuget? source = null;
        // CopyStandard is honoured only for unit templates; for a standard template it is ignored.
        if (dto.CopyStandard && !dto.IsStandard)
        {
            DateOnly start = s.DataValabilDeLa;
            // The source is read untracked because only its Id is used later, by
            // CopyRowsAndFormulas.
            source = await _db.CommonSabloaneBugets
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.UnitId == null
                    && x.DataValabilDeLa <= start
                    && (x.DataValabilPanaLa == null || x.DataValabilPanaLa >= start));
            // This failure happens before the transaction begins, so nothing has been written.
            if (source == null)
                return ContabilitateRules.Fail("No standard template is valid on the start date, so there is nothing to copy",
                    "Sablon.NoStandardToCopy");
        }

        // One transaction, so the closed predecessors, the new Sablon and its copied rows
        // and formulas are committed all together or not at all.
        IDbContextTransaction tx = await ((IDbContext)_db).Instance.Database.BeginTransactionAsync();
        try
        {
            // Only a template without an end date closes others; a bounded one is inserted
            // alongside whatever exists.
            if (s.DataValabilPanaLa == null)
            {
                // an open-ended template closes the same owner's open-ended templates that
                // started earlier, on the day before it opens
                DateOnly start = s.DataValabilDeLa;
                // A template starting on the first of a month closes its predecessors on the last
                // day of the previous month.
                DateOnly close = start.AddDays(-1);
                // The same owner means the same unit, or the standard set when unitId is null. A
                // predecessor starting on the same day as the new template is left open.
                List<CommonSabloaneBuget> open = await _db.CommonSabloaneBugets
                    .Where(x => x.UnitId == unitId
                        && x.DataValabilPanaLa == null
                        && x.DataValabilDeLa < start)
                    .ToListAsync();

                foreach (CommonSabloaneBuget o in open)
                    o.DataValabilPanaLa = close;

                // The closures are saved only when there is something to close. Because this
                // happens inside the transaction, a later failure rolls them back.
                if (open.Count > 0)
                    await ((IDbContext)_db).Instance.SaveChangesAsync();
            }

            _db.CommonSabloaneBugets.Add(s);
            // This save assigns s.Id, which the copy and the success response both need.
            await ((IDbContext)_db).Instance.SaveChangesAsync();

            if (source != null)
                await CopyRowsAndFormulas(source.Id, s.Id);

            await tx.CommitAsync();
            return new ResponseDetailDTO("Sablon added successfully", false, null, s.Id, null);
        }
        catch (Exception e)
        {
            await tx.RollbackAsync();
            // drop the Sablon / rows / formulas that never committed; the existing templates
            // are unchanged either way
            ((IDbContext)_db).Instance.ChangeTracker.Clear();
            // The exception is turned into an error response, so callers never see it thrown.
            return ContabilitateDb.ToResponse(e);
        }
        finally
        {
            // Runs after either the commit or the rollback, so the transaction is always released.
            await tx.DisposeAsync();
        }
    }

    // Copy a Sablon's rows into a new one, ids re-mapped. Formulas cannot be copied blind - a
    // term's CommonSabloaneBugetRanduriReferitId points at a row's id, and that id is
    // different in the copy - so the mapping oldRowId -> newRowId is kept while the rows go
    // in and used when the formulas are copied.
    private async Task CopyRowsAndFormulas(int sourceSablonId, int targetSablonId)
    {
        // Rows are read untracked and in Ordine order; each one is re-added below as a new entity.
        List<CommonSabloaneBugetRanduri> rows = await _db.CommonSabloaneBugetRanduris
            .AsNoTracking()
            .Where(r => r.CommonSabloaneBugetId == sourceSablonId)
            .OrderBy(r => r.Ordine)
            .ToListAsync();

        // Keyed by source row id; the value is the new entity, whose Id is filled in by the save
        // that follows.
        Dictionary<int, CommonSabloaneBugetRanduri> copies = [];

        foreach (CommonSabloaneBugetRanduri r in rows)
        {
            CommonSabloaneBugetRanduri copy = new()
            {
                CommonSabloaneBugetId = targetSablonId,
                Cod = r.Cod,
                Denumire = r.Denumire,
                Denumiri = r.Denumiri,
                Tip = r.Tip,
                Ordine = r.Ordine
            };
            _db.CommonSabloaneBugetRanduris.Add(copy);
            // Example: source rows 10 and 11 become copies that the save numbers, say, 57 and 58.
            // The map then holds 10→57 and 11→58.
            copies[r.Id] = copy;
        }

        await ((IDbContext)_db).Instance.SaveChangesAsync();   // ids now exist for the mapping

        // A list of source ids for Contains, so all their formulas are fetched in one query.
        List<int> sourceRowIds = [.. copies.Keys];
        List<CommonSabloaneBugetFormule> formulas = await _db.CommonSabloaneBugetFormules
            .AsNoTracking()
            .Where(f => sourceRowIds.Contains(f.CommonSabloaneBugetRanduriId))
            .ToListAsync();

        // Both ends of each term are remapped. With the map above, a term on row 11 that
        // references row 10 becomes a term on row 58 that references row 57. A capitol term keeps
        // a null reference.
        foreach (CommonSabloaneBugetFormule f in formulas)
            _db.CommonSabloaneBugetFormules.Add(new CommonSabloaneBugetFormule
            {
                CommonSabloaneBugetRanduriId = copies[f.CommonSabloaneBugetRanduriId].Id,
                Semn = f.Semn,
                Capitol = f.Capitol,
                CommonSabloaneBugetRanduriReferitId =
                    f.CommonSabloaneBugetRanduriReferitId is int ref_id
                        ? copies[ref_id].Id
                        : null
            });

        // This is the second save of the copy. It runs inside Add's transaction, so rows without
        // their formulas are never committed.
        await ((IDbContext)_db).Instance.SaveChangesAsync();
    }

    public async Task<ResponseDetailDTO> Edit(int id, SablonBugetDTO dto, ContabilitateCaller caller)
    {
        // Loaded tracked, so the field changes below are picked up by the save.
        CommonSabloaneBuget? s = await _db.CommonSabloaneBugets.FindAsync(id);
        // A template the caller may not read gets the same answer as a missing one, so other
        // units' templates look absent.
        if (s == null || !CanRead(s, caller))
            return new ResponseDetailDTO("Sablon not found", true);
        if (!CanWrite(s, caller))
            return Forbidden;

        ResponseDetailDTO? bad = ContabilitateRules.First(
                ContabilitateRules.Length(dto.Denumire, 200, "denumire", required: true),
                ValidateDates(dto.DataValabilDeLa, dto.DataValabilPanaLa));
        if (bad != null)
            return bad;

        // Only the name and the window change. The owner is never edited here, and other
        // templates' windows are left as they are.
        s.Denumire = dto.Denumire?.Trim() ?? "";
        s.DataValabilDeLa = dto.DataValabilDeLa;
        s.DataValabilPanaLa = dto.DataValabilPanaLa;
        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Sablon updated successfully", id);
    }

    public async Task<ResponseDetailDTO> Delete(int id, ContabilitateCaller caller)
    {
        CommonSabloaneBuget? s = await _db.CommonSabloaneBugets.FindAsync(id);
        if (s == null || !CanRead(s, caller))
            return new ResponseDetailDTO("Sablon not found", true);
        if (!CanWrite(s, caller))
            return Forbidden;

        // The template is removed through the tracked entity, and the deletion is written by
        // SaveAsync.
        _db.CommonSabloaneBugets.Remove(s);
        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Sablon deleted successfully", 0);
    }

    public async Task<List<SablonRandDTO>?> GetRanduri(int sablonId, ContabilitateCaller caller)
    {
        CommonSabloaneBuget? s = await _db.CommonSabloaneBugets.AsNoTracking()
        .FirstOrDefaultAsync(x => x.Id == sablonId);
        // Returns null rather than an empty list, so a caller can tell a missing or hidden
        // template from one with no rows.
        if (s == null || !CanRead(s, caller))
            return null;

        return await _db.CommonSabloaneBugetRanduris.AsNoTracking()
            .Where(r => r.CommonSabloaneBugetId == sablonId)
            .OrderBy(r => r.Ordine)
            .Select(r => new SablonRandDTO
            {
                Id = r.Id,
                SablonId = r.CommonSabloaneBugetId,
                Cod = r.Cod,
                Denumire = r.Denumire,
                Denumiri = r.Denumiri,
                Tip = r.Tip,
                Ordine = r.Ordine
            })
            .ToListAsync();
    }

    public async Task<ResponseDetailDTO> AddRand(SablonRandDTO dto, ContabilitateCaller caller)
    {
        // The template id comes from the DTO only here; MapRand never touches the parent, so an
        // edit cannot move a row to another template.
        CommonSabloaneBuget? s = await _db.CommonSabloaneBugets.FindAsync(dto.SablonId);
        if (s == null || !CanRead(s, caller))
            return new ResponseDetailDTO("Sablon not found", true);
        if (!CanWrite(s, caller))
            return Forbidden;

        ResponseDetailDTO? bad = ValidateRand(dto);
        if (bad != null)
            return bad;

        CommonSabloaneBugetRanduri rand = new() { CommonSabloaneBugetId = dto.SablonId };
        MapRand(dto, rand);
        _db.CommonSabloaneBugetRanduris.Add(rand);

        // Zero is passed as the id because the row has none yet; on success the id produced by the
        // save is copied into the response.
        ResponseDetailDTO r = await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Rand added successfully", 0);
        if (!r.Err) r.Id = rand.Id;
        return r;
    }

    public async Task<ResponseDetailDTO> EditRand(int id, SablonRandDTO dto, ContabilitateCaller caller)
    {
        (CommonSabloaneBugetRanduri? rand, ResponseDetailDTO? fail) = await LoadRandForWrite(id, caller);
        // LoadRandForWrite always returns an error whenever it returns no row, so fail is not null
        // here.
        if (rand == null)
            return fail!;

        ResponseDetailDTO? bad = ValidateRand(dto);
        if (bad != null)
            return bad;

        MapRand(dto, rand);
        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Rand updated successfully", id);
    }

    public async Task<ResponseDetailDTO> DeleteRand(int id, ContabilitateCaller caller)
    {
        (CommonSabloaneBugetRanduri? rand, ResponseDetailDTO? fail) = await LoadRandForWrite(id, caller);
        if (rand == null)
            return fail!;

        _db.CommonSabloaneBugetRanduris.Remove(rand);
        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Rand deleted successfully", 0);
    }

    public async Task<List<SablonFormulaDTO>?> GetFormule(int randId, ContabilitateCaller caller)
    {
        // The parent template is loaded with the row because the read check needs its UnitId.
        CommonSabloaneBugetRanduri? rand = await _db.CommonSabloaneBugetRanduris
            .AsNoTracking().Include(x => x.CommonSabloaneBuget)
            .FirstOrDefaultAsync(x => x.Id == randId);
        if (rand == null || !CanRead(rand.CommonSabloaneBuget, caller))
            return null;

        // Terms come back ordered by Id, that is, in the order they were stored.
        return await _db.CommonSabloaneBugetFormules.AsNoTracking()
            .Where(f => f.CommonSabloaneBugetRanduriId == randId)
            .OrderBy(f => f.Id)
            .Select(f => new SablonFormulaDTO
            {
                Id = f.Id,
                RandId = f.CommonSabloaneBugetRanduriId,
                Semn = f.Semn,
                Capitol = f.Capitol,
                RandReferitId = f.CommonSabloaneBugetRanduriReferitId
            })
            .ToListAsync();
    }

    public async Task<ResponseDetailDTO> AddFormula(SablonFormulaDTO dto, ContabilitateCaller caller)
    {
        (CommonSabloaneBugetRanduri? rand, ResponseDetailDTO? fail) = await LoadRandForWrite(dto.RandId, caller);
        if (rand == null)
            return fail!;

        // The database check runs only when the static checks pass, because ?? evaluates its right
        // side only on null.
        ResponseDetailDTO? bad = ValidateFormula(dto) ?? await ValidateRandReferit(dto, rand);
        if (bad != null)
            return bad;

        CommonSabloaneBugetFormule f = new() { CommonSabloaneBugetRanduriId = dto.RandId };
        MapFormula(dto, f);
        _db.CommonSabloaneBugetFormules.Add(f);

        ResponseDetailDTO r = await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Formula added successfully", 0);
        if (!r.Err) r.Id = f.Id;
        return r;
    }

    public async Task<ResponseDetailDTO> EditFormula(int id, SablonFormulaDTO dto, ContabilitateCaller caller)
    {
        CommonSabloaneBugetFormule? f = await _db.CommonSabloaneBugetFormules.FindAsync(id);
        if (f == null)
            return new ResponseDetailDTO("Formula not found", true);

        (CommonSabloaneBugetRanduri? rand, ResponseDetailDTO? fail) = await LoadRandForWrite(f.CommonSabloaneBugetRanduriId, caller);
        if (rand == null)
            return fail!;

        // Pinning RandId to the stored row means the self-reference check in ValidateFormula
        // compares against the row the term really belongs to.
        dto.RandId = f.CommonSabloaneBugetRanduriId;   // RandId is not editable
        ResponseDetailDTO? bad = ValidateFormula(dto) ?? await ValidateRandReferit(dto, rand);
        if (bad != null)
            return bad;

        MapFormula(dto, f);
        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Formula updated successfully", id);
    }

    public async Task<ResponseDetailDTO> DeleteFormula(int id, ContabilitateCaller caller)
    {
        // A missing formula is reported before any permission check. An existing one is then
        // checked through its row's template.
        CommonSabloaneBugetFormule? f = await _db.CommonSabloaneBugetFormules.FindAsync(id);
        if (f == null)
            return new ResponseDetailDTO("Formula not found", true);

        (CommonSabloaneBugetRanduri? rand, ResponseDetailDTO? fail) = await LoadRandForWrite(f.CommonSabloaneBugetRanduriId, caller);
        if (rand == null)
            return fail!;

        _db.CommonSabloaneBugetFormules.Remove(f);
        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Formula deleted successfully", 0);
    }

    // ---- shared logic ---------------------------------------------------------------------

    // Loads a row the caller may edit, checked through its template.
    private async Task<(CommonSabloaneBugetRanduri? Rand, ResponseDetailDTO? Error)> LoadRandForWrite(
        int randId, ContabilitateCaller caller)
    {
        // Loaded tracked, not AsNoTracking, because EditRand, DeleteRand and the formula writes
        // modify or remove this row or attach to it.
        CommonSabloaneBugetRanduri? rand = await _db.CommonSabloaneBugetRanduris
            .Include(x => x.CommonSabloaneBuget)
            .FirstOrDefaultAsync(x => x.Id == randId);

        // As with templates, a row in a template the caller cannot read is reported as not found.
        if (rand == null || !CanRead(rand.CommonSabloaneBuget, caller))
            return (null, new ResponseDetailDTO("Rand not found", true));
        if (!CanWrite(rand.CommonSabloaneBuget, caller))
            return (null, Forbidden);

        return (rand, null);
    }

    private static ResponseDetailDTO? ValidateDates(DateOnly from, DateOnly? to)
    => ContabilitateRules.Dates(from, to);

    private static ResponseDetailDTO? ValidateRand(SablonRandDTO dto)
    {
        ResponseDetailDTO? bad = ContabilitateRules.First(
            ContabilitateRules.Matches(dto.Cod, ContabilitateRules.RandCod, "cod", required: false),
            ContabilitateRules.Length(dto.Denumire, 500, "denumire", required: true));
        if (bad != null)
            return bad;

        // Tip must be exactly "venit" or "cheltuiala", case-sensitive; a null Tip fails too.
        if (dto.Tip is not ("venit" or "cheltuiala"))
            return new ResponseDetailDTO("Tip must be venit or cheltuiala", true) { Code = "Sablon.InvalidTip" };

        return ValidateDenumiri(dto.Denumiri);
    }

    /// <summary>
    /// Every Denumiri failure carries the same code, with the reason prefixed by "denumiri: ".
    /// </summary>
    private static ResponseDetailDTO Bad(string why)
    => ContabilitateRules.Fail("denumiri: " + why, "Sablon.InvalidDenumiri");

    // Denumiri is the list of budget / section entries a row covers.
    //
    // Shape: a JSON array of { "buget": "6102.02", "sectiune": "D", "denumire": "Plati OP" }
    // At least one of buget / sectiune, sectiune being F or D, denumire required. Unknown keys
    // are rejected rather than dropped.
    private static ResponseDetailDTO? ValidateDenumiri(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;                         // an empty list is the storage default

        JsonDocument doc;
        // Only a parse failure is caught here; the structural checks below return their own
        // messages.
        try { doc = JsonDocument.Parse(json!); }
        catch (JsonException) { return Bad("not valid JSON"); }

        // JsonDocument holds pooled buffers, so it is disposed once validation finishes on any
        // path.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Bad("must be a list of objects");

            HashSet<string> seen = [];           // the same buget/sectiune twice is one account, double counted

            foreach (JsonElement e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                    return Bad("every element must be an object");

                // Keys are checked before values, so an element with an unknown key is rejected
                // even if the rest is valid.
                foreach (JsonProperty p in e.EnumerateObject())
                    if (p.Name is not ("buget" or "sectiune" or "denumire"))
                        return Bad($"unknown key {p.Name}");

                // A denumire that is not a JSON string, such as a number, counts as missing.
                string? denumire = e.TryGetProperty("denumire", out JsonElement d)
                    && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                if (string.IsNullOrWhiteSpace(denumire))
                    return Bad("every element needs a denumire text");

                // Likewise a numeric buget such as 6102 without quotes is treated as absent, not
                // converted.
                string? buget = e.TryGetProperty("buget", out JsonElement b)
                    && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
                string? sectiune = e.TryGetProperty("sectiune", out JsonElement s)
                    && s.ValueKind == JsonValueKind.String ? s.GetString() : null;

                if (buget == null && sectiune == null)
                    return Bad("every element needs a buget or a sectiune");

                // Only uppercase "F" or "D" pass; "f" or an empty string is rejected.
                if (sectiune is not null and not ("F" or "D"))
                    return Bad("sectiune can only be F or D");

                // Absent parts join as empty text. {"buget":"6102.02","sectiune":"D"} gives the
                // key "6102.02|D", and {"buget":"6102.02"} gives "6102.02|", so the two do not
                // clash.
                if (!seen.Add(buget + "|" + sectiune))
                    return Bad("the same buget / sectiune combination appears twice");
            }
        }

        return null;
    }

    private static void MapRand(SablonRandDTO dto, CommonSabloaneBugetRanduri e)
    {
        // A blank code is stored as null rather than as empty or whitespace text.
        e.Cod = string.IsNullOrWhiteSpace(dto.Cod) ? null : dto.Cod.Trim();
        e.Denumire = dto.Denumire?.Trim() ?? "";
        // The JSON is stored as sent, untrimmed; blank input becomes null.
        e.Denumiri = string.IsNullOrWhiteSpace(dto.Denumiri) ? null : dto.Denumiri;
        e.Tip = dto.Tip;   // "venit" | "cheltuiala" - validated above
        e.Ordine = dto.Ordine;
    }

    private static ResponseDetailDTO? ValidateFormula(SablonFormulaDTO dto)
    {
        // The sign is only a multiplier on the term, so no other value is accepted.
        if (dto.Semn != 1 && dto.Semn != -1)
            return new ResponseDetailDTO("Semn must be 1 or -1", true) { Code = "Contabilitate.InvalidSemn" };

        // Capitol is optional here; when given, it must match the Digits pattern and be at most 20
        // characters long.
        ResponseDetailDTO? bad = ContabilitateRules.First(
            ContabilitateRules.Matches(dto.Capitol, ContabilitateRules.Digits, "capitol", required: false),
            ContabilitateRules.Length(dto.Capitol, 20, "capitol", required: false));
        if (bad != null)
            return bad;

        // A term is either a capitol or the value of another row - exactly one of the two.
        if (string.IsNullOrWhiteSpace(dto.Capitol) == (dto.RandReferitId == null))
            return new ResponseDetailDTO("A formula term needs either a capitol or a referenced row", true) { Code = "Sablon.InvalidFormula" };

        // When RandReferitId is null this comparison is false, so terms that use a capitol pass.
        if (dto.RandReferitId == dto.RandId)
            return new ResponseDetailDTO("A row cannot reference itself", true) { Code = "Sablon.SelfReference" };

        return null;
    }

    // A referenced row must belong to the same template as the term's own row; the template
    // copy and the calculations only follow rows of that template.
    private async Task<ResponseDetailDTO?> ValidateRandReferit(SablonFormulaDTO dto, CommonSabloaneBugetRanduri rand)
    {
        // A term without a referenced row passes here, since ValidateFormula has already required
        // a capitol for it. Otherwise the referenced row must exist in the same template.
        if (dto.RandReferitId == null || await _db.CommonSabloaneBugetRanduris.AnyAsync(
                x => x.Id == dto.RandReferitId && x.CommonSabloaneBugetId == rand.CommonSabloaneBugetId))
            return null;

        return new ResponseDetailDTO("The referenced row is not in this template", true) { Code = "Sablon.InvalidRandReferit" };
    }

    private static void MapFormula(SablonFormulaDTO dto, CommonSabloaneBugetFormule e)
    {
        e.Semn = dto.Semn;
        // The capitol is trimmed after validation, and a blank one is stored as null.
        e.Capitol = string.IsNullOrWhiteSpace(dto.Capitol) ? null : dto.Capitol.Trim();
        e.CommonSabloaneBugetRanduriReferitId = dto.RandReferitId;
    }
}
