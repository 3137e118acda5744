/*
 * Manages the budget chapter list through an EF Core context: it projects rows into CapitolDTO for
 * queries, builds paged trees, loads single chapters, and creates or edits them along with their
 * links to financing sources. Chapter codes form a hierarchy by two-character prefixes, so a
 * code's parent is the code without its last two characters. Validity is a year interval from
 * AnValabilDeLa to AnValabilPanaLa, where null means open-ended. Add and Edit run the same
 * validators in order and stop at the first failure, then map the DTO onto the entity, sync the
 * source links and save through ContabilitateDb.SaveAsync.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using DrasaRix.Interfaces;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services;

public class CapitolService : ICapitolService
{
    /// <summary>
    /// Shared by every method. Read paths use AsNoTracking, while Edit loads a tracked entity so
    /// that the changes made by Map and SyncSurse are written on save.
    /// </summary>
    IAuthApplicationDbContext _db;

    public CapitolService(IAuthApplicationDbContext db)
    {
        _db = db;
    }

    public IQueryable<CapitolDTO> Query()
    {
        // Venit takes precedence when Tip is derived, so a row with neither Venit nor Cheltuiala
        // is labelled "excedent" whatever its Excedent flag. The result stays IQueryable so that
        // GetTreePage and GetById can add filters that still run in the database.
        return _db.CommonNomenclatorCapitoles.AsNoTracking().Select(e => new CapitolDTO
        {
            Id = e.Id,
            Capitol = e.Capitol,
            Denumire = e.Denumire,
            Titluri = e.Titluri,
            TipCapitol = e.TipCapitol,
            Tip = e.Venit ? "venit" : e.Cheltuiala ? "cheltuiala" : "excedent",
            Venit = e.Venit,
            Cheltuiala = e.Cheltuiala,
            Excedent = e.Excedent,
            Nivel = e.Nivel,
            Functionare = e.Functionare,
            Dezvoltare = e.Dezvoltare,
            CapitolVirtual = e.CapitolVirtual,
            CuDebit = e.CuDebit,
            AnValabilDeLa = e.AnValabilDeLa,
            AnValabilPanaLa = e.AnValabilPanaLa,
            ContMatricola = e.ContMatricola,
            ContVenit = e.ContVenit
        });
    }

    public async Task<TreePageDTO<CapitolDTO>> GetTreePage(short year, int skip, int take)
    {
        // Only the tree shape of chapters valid in the given year is loaded; for year 2024, a row
        // valid 2020 to null is kept and one valid 2018 to 2023 is dropped. The parent of "6502"
        // is "65", and two-character codes have no parent and are roots.
        var arbore = await _db.CommonNomenclatorCapitoles.AsNoTracking()
            .Where(e => e.AnValabilDeLa <= year && (e.AnValabilPanaLa == null || e.AnValabilPanaLa >= year))
            .OrderBy(e => e.Capitol)
            .Select(e => new TreeNode
            {
                Id = e.Id,
                Code = e.Capitol,
                ParentCode = e.Capitol.Length > 2 ? e.Capitol.Substring(0, e.Capitol.Length - 2) : null
            })
            .ToListAsync();

        // Paging runs over the complete in-memory list of nodes; the page supplies the ids, parent
        // codes, child flags and root count used below.
        var page = TreePaging.Page(arbore, skip, take);

        // Full DTOs are fetched only for the page ids, and they go into a dictionary because the
        // database query does not keep the page order.
        var byId = (await Query().Where(d => page.Ids.Contains(d.Id)).ToListAsync())
            .ToDictionary(d => d.Id);

        var data = new List<CapitolDTO>();
        // Walking page.Ids keeps the page's order, and an id with no fetched DTO is skipped.
        foreach (var id in page.Ids)
        {
            if (byId.TryGetValue(id, out var dto))
            {
                dto.ParentCode = page.ParentOf[id];
                dto.HasChildren = page.WithChildren.Contains(id);
                data.Add(dto);
            }
        }

        return new TreePageDTO<CapitolDTO>
        {
            Data = data,
            TotalRoots = page.TotalRoots
        };
    }

    public IQueryable<CapitolSursaLookupDTO> QueryCapitoleSurse()
    {
        // Rows are sorted by chapter code, then by start year, then by source. The lookup Key
        // joins the two ids, so chapter 12 with source 3 gives "12-3".
        return _db.CommonNomenclatorCapitoleSurses.AsNoTracking()
            .OrderBy(cs => cs.Capitol.Capitol).ThenBy(cs => cs.Capitol.AnValabilDeLa).ThenBy(cs => cs.Sursa)
            .Select(cs => new CapitolSursaLookupDTO
            {
                Key = cs.CapitolId + "-" + cs.SursaFinantareId,
                CapitolId = cs.CapitolId,
                Capitol = cs.Capitol.Capitol,
                CapitolDenumire = cs.Capitol.Denumire,
                AnValabilDeLa = cs.Capitol.AnValabilDeLa,
                AnValabilPanaLa = cs.Capitol.AnValabilPanaLa,
                SursaFinantareId = cs.SursaFinantareId,
                Sursa = cs.Sursa.ToString(),
                SursaDenumire = cs.CommonNomenclatorSurseFinantare.Denumire
            });
    }

    /// <summary>
    /// Returns null when the id is unknown. Otherwise it adds the linked source ids and two flags:
    /// CodBlocat, which uses the same check Edit applies before a code change, and AreCopii.
    /// </summary>
    public async Task<CapitolDTO?> GetById(int id)
    {
        var dto = await Query().FirstOrDefaultAsync(x => x.Id == id);
        if (dto == null)
            return null;

        dto.SursaIds = await _db.CommonNomenclatorCapitoleSurses.AsNoTracking()
            .Where(cs => cs.CapitolId == id)
            .Select(cs => cs.SursaFinantareId)
            .ToListAsync();

        dto.CodBlocat = await IsUsed(id, dto.Capitol, dto.AnValabilDeLa, dto.AnValabilPanaLa);
        dto.AreCopii = await AreCopii(dto.Capitol, dto.AnValabilDeLa, dto.AnValabilPanaLa);

        return dto;
    }

    /// <summary>The code is a prefix of longer codes whose validity overlaps its own interval.</summary>
    async Task<bool> AreCopii(string cod, short anDeLa, short? anPanaLa)
    {
        // An open end becomes 32767, the short maximum. A row overlaps when it starts by that end
        // and ends, or stays open, from anDeLa on. Any longer code with the prefix counts,
        // grandchildren included. For "65" valid 2020-2022, "6502" valid 2022-null counts but
        // "6502" valid 2023-null does not.
        var prefix = cod.Trim();
        var sfarsit = anPanaLa ?? (short)32767;
        return await _db.CommonNomenclatorCapitoles.AnyAsync(x =>
            x.Capitol.Length > prefix.Length && x.Capitol.StartsWith(prefix) &&
            x.AnValabilDeLa <= sfarsit && (x.AnValabilPanaLa == null || x.AnValabilPanaLa >= anDeLa));
    }

    /// <summary>
    /// Only revenue chapters are checked. ContVenit is always required, and ContMatricola only when
    /// CuDebit is set.
    /// </summary>
    async Task<ResponseDetailDTO?> ValidateTip(CapitolDTO dto)
    {
        if (!dto.Venit)
            return null;

        var lipsaVenit = string.IsNullOrWhiteSpace(dto.ContVenit);
        var lipsaMatricola = dto.CuDebit && string.IsNullOrWhiteSpace(dto.ContMatricola);
        if (!lipsaVenit && !lipsaMatricola)
            return null;

        // A chapter with children does not book anything of its own - only the leaf needs the accounts
        if (await AreCopii(dto.Capitol, dto.AnValabilDeLa, dto.AnValabilPanaLa))
            return null;

        // When both accounts are missing, only the revenue-account error is reported.
        return lipsaVenit
            ? ContabilitateRules.Fail("A revenue chapter without children needs the revenue account", "Capitol.ContVenitRequired")
            : ContabilitateRules.Fail("A revenue chapter with debit and without children needs the matricola account", "Capitol.ContMatricolaRequired");
    }

    /// <summary>
    /// Add needs a non-empty SursaIds, while Edit treats null as leaving the existing links
    /// untouched.
    /// </summary>
    public async Task<ResponseDetailDTO?> Add(CapitolDTO dto)
    {
        if (dto.SursaIds == null || dto.SursaIds.Count == 0)
            return ContabilitateRules.Fail("The chapter needs at least one financing source", "Capitol.SursaRequired");

        // The ?? chain runs the database-backed validators only while the earlier ones pass, so
        // the cheap field checks in Validate always come first.
        var invalid = Validate(dto) ?? await ValidateParinte(dto) ?? await ValidateTip(dto) ?? await ValidateConturi(dto);
        if (invalid != null)
            return invalid;

        var model = new CommonNomenclatorCapitole();
        Map(dto, model);

        // For a new entity Id is still 0, so SyncSurse skips the usage check and only adds links
        // to the navigation collection.
        var surseInvalid = await SyncSurse(dto, model);
        if (surseInvalid != null)
            return surseInvalid;

        _db.CommonNomenclatorCapitoles.Add(model);

        // model.Id is read after the save so that the response carries the key given on insert.
        var res = await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Capitol added successfully");
        if (!res.Err)
            res.Id = model.Id;

        return res;
    }

    public async Task<ResponseDetailDTO?> Edit(int id, CapitolDTO dto)
    {
        // A null SursaIds keeps the current links, but an explicit empty list is rejected.
        if (dto.SursaIds != null && dto.SursaIds.Count == 0)
            return ContabilitateRules.Fail("The chapter needs at least one financing source", "Capitol.SursaRequired");

        var invalid = Validate(dto) ?? await ValidateParinte(dto) ?? await ValidateTip(dto) ?? await ValidateConturi(dto);
        if (invalid != null)
            return invalid;

        // The links are included because SyncSurse compares the wanted sources against them and
        // removes the extra ones.
        var model = await _db.CommonNomenclatorCapitoles
            .Include(c => c.CommonNomenclatorCapitoleSurses)
            .FirstOrDefaultAsync(c => c.Id == id);
        if (model == null)
            return new ResponseDetailDTO("Capitol not found", true, null, 0, null);

        // Map stores the trimmed code, so the trimmed input is compared with the stored value. If
        // the code differs, IsUsed is run on the old code and period. For example, if "6502"
        // becomes "6503" while "650201" overlaps it, the edit is refused.
        var codSchimbat = (dto.Capitol?.Trim() ?? "") != model.Capitol;
        if (codSchimbat)
            codSchimbat = await IsUsed(model.Id, model.Capitol, model.AnValabilDeLa, model.AnValabilPanaLa);
        if (codSchimbat)
            return ContabilitateRules.Fail("The code of a chapter that is in use cannot be changed", "Contabilitate.CapitolCodInUse");

        Map(dto, model);

        if (dto.SursaIds != null)
        {
            var surseInvalid = await SyncSurse(dto, model);
            if (surseInvalid != null)
                return surseInvalid;
        }

        return await ContabilitateDb.SaveAsync(((IDbContext)_db).Instance, "Capitol updated successfully", id);
    }

    /// <summary>A chapter that has children, is used by units or is named by a budget formula cannot have the code changed -
    /// the records would point at another chapter, or none.</summary>
    async Task<bool> IsUsed(int id, string cod, short anDeLa, short? anPanaLa)
    {
        // The three checks are joined with ||, so the usage and formula queries run only when the
        // earlier ones find nothing. Formulas are matched on the exact trimmed code, not on
        // prefixes.
        var prefix = cod.Trim();
        var sfarsit = anPanaLa ?? (short)32767;
        return await _db.CommonNomenclatorCapitoles.AnyAsync(x => x.Capitol.Length > prefix.Length && x.Capitol.StartsWith(prefix)
               && x.AnValabilDeLa <= sfarsit && (x.AnValabilPanaLa == null || x.AnValabilPanaLa >= anDeLa))
           || await _db.CommonCapitoleFolosites.AnyAsync(f => f.CapitolId == id)
           || await _db.CommonSabloaneBugetFormules.AnyAsync(f => f.Capitol == prefix);
    }

    /// <summary>
    /// Validate has already rejected an empty code, so Trim is applied to a non-null value here.
    /// </summary>
    async Task<ResponseDetailDTO?> ValidateParinte(CapitolDTO dto)
    {
        var code = dto.Capitol.Trim();
        if (code.Length <= 2)
            return null;

        // "650201" gives the parent "6502". An open-ended period is treated as ending at 32767.
        var parinte = code.Substring(0, code.Length - 2);
        var sfarsit = dto.AnValabilPanaLa ?? (short)32767;

        // Every version of the parent that overlaps the period is collected, and Acopera then
        // decides whether together they span the whole period. The error names the missing parent
        // under the "parinte" key.
        var anii = await _db.CommonNomenclatorCapitoles.AsNoTracking()
            .Where(p => p.Capitol == parinte
                   && p.AnValabilDeLa <= sfarsit && (p.AnValabilPanaLa == null || p.AnValabilPanaLa >= dto.AnValabilDeLa))
            .Select(p => new { p.AnValabilDeLa, p.AnValabilPanaLa })
            .ToListAsync();

        return ContabilitatePerioade.Acopera(anii.Select(v => (v.AnValabilDeLa, v.AnValabilPanaLa)), dto.AnValabilDeLa, dto.AnValabilPanaLa)
            ? null
            : new ResponseDetailDTO($"The parent chapter {parinte} does not exist in every year of the period", true, new Dictionary<string, string> { ["parinte"] = parinte }, 0, "Capitol.ParinteLipsa");
    }

    /// <summary>
    /// Field-only checks with no database access. Each returns the first problem found, or null.
    /// </summary>
    static ResponseDetailDTO? Validate(CapitolDTO dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Capitol) || !ContabilitateRules.CapitolCod.IsMatch(dto.Capitol.Trim()))
            return ContabilitateRules.Fail("The chapter code has 2, 4 or 6 digits", "Capitol.CodLungime");

        var probl = ContabilitateRules.First(
            ContabilitateRules.Length(dto.Denumire, 1000, "denumire", true),
            ContabilitateRules.Length(dto.Titluri, 50, "titluri", false),
            ContabilitateRules.Length(dto.ContMatricola, 50, "contMatricola", false),
            ContabilitateRules.Length(dto.ContVenit, 50, "contVenit", false),
            ContabilitateRules.Years(dto.AnValabilDeLa, dto.AnValabilPanaLa, "an valabil"));
        if (probl != null)
            return probl;

        if ((dto.Venit ? 1 : 0) + (dto.Cheltuiala ? 1 : 0) + (dto.Excedent ? 1 : 0) != 1)
            return ContabilitateRules.Fail("Exactly one of venit, cheltuiala or excedent must be set", "Capitol.InvalidTip");

        // A surplus chapter belongs to no section; every other chapter needs one
        var areSectiune = dto.Functionare || dto.Dezvoltare;
        // Both true means a surplus chapter that has a section, and both false means another type
        // with no section; either way the chapter is rejected.
        if (dto.Excedent == areSectiune)
            return ContabilitateRules.Fail(dto.Excedent ? "A surplus chapter cannot be functionare or dezvoltare" : "Functionare or dezvoltare must be set", "Capitol.InvalidSectiune");

        return null;
    }

    /// <summary>
    /// Non-revenue chapters have their accounts cleared by Map, so there is nothing to verify. Each
    /// account value is paired with its field name so that an error can name the field.
    /// </summary>
    Task<ResponseDetailDTO?> ValidateConturi(CapitolDTO dto)
    {
        if (!dto.Venit)
            return Task.FromResult<ResponseDetailDTO?>(null);

        return ContabilitateConturi.Verifica(_db, dto.AnValabilDeLa, dto.AnValabilPanaLa,
            ("contMatricola", dto.ContMatricola), ("contVenit", dto.ContVenit));
    }

    /// <summary>
    /// Fields that do not apply to the type are cleared: Titluri is kept only for expense chapters,
    /// and CuDebit and both accounts only for revenue chapters.
    /// </summary>
    static void Map(CapitolDTO dto, CommonNomenclatorCapitole e)
    {
        e.Capitol = dto.Capitol?.Trim() ?? "";
        e.Denumire = dto.Denumire?.Trim() ?? "";
        e.Venit = dto.Venit;
        e.Cheltuiala = dto.Cheltuiala;
        e.Excedent = dto.Excedent;
        e.Functionare = dto.Functionare;
        e.Dezvoltare = dto.Dezvoltare;
        e.CapitolVirtual = dto.CapitolVirtual;
        e.AnValabilDeLa = dto.AnValabilDeLa;
        e.AnValabilPanaLa = dto.AnValabilPanaLa;
        e.Titluri = dto.Cheltuiala ? ContabilitateDb.NullIfEmpty(dto.Titluri) : null;
        e.CuDebit = dto.Venit && dto.CuDebit;
        e.ContMatricola = dto.Venit ? ContabilitateDb.NullIfEmpty(dto.ContMatricola) : null;
        e.ContVenit = dto.Venit ? ContabilitateDb.NullIfEmpty(dto.ContVenit) : null;

        // The level is half the code length, so "6502" is level 2; a surplus chapter is level 0.
        e.Nivel = (short)(e.Excedent ? 0 : e.Capitol.Length / 2);
        // Revenue "6502" with functionare only gives 20*10000 + 2*100 + 1 = 200201. Expense "65"
        // with both sections gives 210000 + 100 + 3 = 210103, and a surplus chapter is always 99.
        e.TipCapitol = e.Excedent
            ? 99
            : (e.Venit ? 20 : 21) * 10000 + e.Nivel * 100 + (e.Functionare && e.Dezvoltare ? 3 : e.Dezvoltare ? 2 : 1);
    }

    /// <summary>The allocation of the chapter between sources: one row per (chapter, source). Missing ones are added,
    /// the extra ones removed - but only those not in use by units.</summary>
    async Task<ResponseDetailDTO?> SyncSurse(CapitolDTO dto, CommonNomenclatorCapitole e)
    {
        // Duplicates are removed so that the count check below compares distinct ids; [3, 3, 5]
        // becomes [3, 5].
        var wanted = (dto.SursaIds ?? new List<int>()).Distinct().ToList();

        var surse = await _db.CommonNomenclatorSurseFinantares
            .Where(s => wanted.Contains(s.Id))
            .ToListAsync();
        // A shorter result means at least one requested id matched no source.
        if (surse.Count != wanted.Count)
            return new ResponseDetailDTO("One or more financing sources do not exist", true, null, 0, "Capitol.InvalidSurse");

        var scoase = e.CommonNomenclatorCapitoleSurses.Where(l => !wanted.Contains(l.SursaFinantareId)).ToList();
        // a new chapter is not used anywhere yet
        if (e.Id > 0 && scoase.Count > 0)
        {
            var scoaseIds = scoase.Select(l => l.SursaFinantareId).ToList();
            // Only the first source in use is reported. Sursa is a char, so '\0', its default,
            // means no usage row matched.
            var folosita = await _db.CommonCapitoleFolosites.AsNoTracking()
                .Where(f => f.CapitolId == e.Id && scoaseIds.Contains(f.SursaFinantareId))
                .Select(f => f.Sursa)
                .FirstOrDefaultAsync();
            if (folosita != '\0')
                return new ResponseDetailDTO($"The financing source {folosita} is used with this chapter by units and cannot be removed", true,
                    new Dictionary<string, string> { ["sursa"] = folosita.ToString() }, 0, "Capitol.SursaFolosita");
        }
        // Links are removed only after the usage check has passed.
        foreach (var legatura in scoase)
            _db.CommonNomenclatorCapitoleSurses.Remove(legatura);

        // Sources not yet linked get a new link that copies the source's Cod into Sursa.
        foreach (var sursa in surse.Where(s => e.CommonNomenclatorCapitoleSurses.All(l => l.SursaFinantareId != s.Id)))
            e.CommonNomenclatorCapitoleSurses.Add(new CommonNomenclatorCapitoleSurse
            {
                SursaFinantareId = sursa.Id,
                Sursa = sursa.Cod
            });

        return null;
    }
}
