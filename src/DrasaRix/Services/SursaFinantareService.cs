/*
 * Reads financing sources as projected DTOs and creates or updates them together with their detail
 * rows, one per type. Add and Edit both run field validation, then an account check for the
 * current year, and return the first error found. Only after both checks pass do they map the DTO
 * onto the entity, reconcile the detail rows and save through ContabilitateDb.SaveAsync. IsUsed is
 * shared: GetById exposes it as CodBlocat, and Edit uses it to refuse a code change.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services
{
    public class SursaFinantareService : Interfaces.ISursaFinantareService
    {
        /// <summary>
        /// Validate requires every detail Tip to be one of these and no Tip to repeat, so a source
        /// has at most three details.
        /// </summary>
        private static readonly string[] Tipuri = new[] { "venit", "cheltuiala", "excedent" };
        private DrasaRixDB.Models.IAuthApplicationDbContext arz;

        public SursaFinantareService(DrasaRixDB.Models.IAuthApplicationDbContext db)
        {
            arz = db;
        }

        /// <summary>
        /// The query is untracked and ordered by code. The char Cod becomes a string, and
        /// BugetDenumire is null when no budget is linked.
        /// </summary>
        public IQueryable<SursaFinantareDTO> Query() =>
            arz.CommonNomenclatorSurseFinantares.AsNoTracking()
                .OrderBy(e => e.Cod)
                .Select(e => new SursaFinantareDTO
                {
                    Id = e.Id,
                    Cod = e.Cod.ToString(),
                    Denumire = e.Denumire,
                    TextFormular = e.TextFormular,
                    BugetId = e.CommonNomenclatorBugeteId,
                    BugetDenumire = e.CommonNomenclatorBugete == null ? null : e.CommonNomenclatorBugete.Denumire,
                });

        public async Task<SursaFinantareDTO?> GetById(int id)
        {
            // This reuses Query so the projection stays identical. Details and the lock flag are
            // then filled in by separate queries.
            var dto = await Query().FirstOrDefaultAsync(x => x.Id == id);
            if (dto == null)
            {
                return null;
            }
            dto.Detalii = await arz.CommonNomenclatorCapitoleDetaliiSurses.AsNoTracking()
                .Where(d => d.SursaFinantareId == id)
                .OrderBy(d => d.Tip)
                .Select(d => new SursaFinantareDetaliuDTO
                {
                    Tip = d.Tip,
                    ContPlata = d.ContPlata,
                    ContIncasare = d.ContIncasare,
                })
                .ToListAsync();
            // This is the same check Edit uses to block a code change.
            dto.CodBlocat = await IsUsed(id);
            return dto;
        }

        public async Task<ResponseDetailDTO> Add(SursaFinantareDTO dto)
        {
            // The ?? short-circuits, so ValidateConturi runs only when Validate returned null.
            var res = Validate(dto) ?? await ValidateConturi(dto);
            if (res != null)
            {
                return res;
            }
            var e = new CommonNomenclatorSurseFinantare();
            Map(dto, e);
            // With an empty existing list, every DTO detail becomes a new row attached to the
            // entity.
            SyncDetalii(dto, e, new List<CommonNomenclatorCapitoleDetaliiSurse>());
            arz.CommonNomenclatorSurseFinantares.Add(e);
            res = await ContabilitateDb.SaveAsync(arz.Instance, "Sursa added successfully");
            if (!res.Err)
            {
                // The Id is read after the save, once the database has assigned it.
                res.Id = e.Id;
            }
            return res;
        }

        public async Task<ResponseDetailDTO> Edit(int id, SursaFinantareDTO dto)
        {
            var res = Validate(dto) ?? await ValidateConturi(dto);
            if (res != null)
            {
                return res;
            }
            // Include loads the current details so SyncDetalii can update or delete them.
            var e = await arz.CommonNomenclatorSurseFinantares
                .Include(s => s.CommonNomenclatorCapitoleDetaliiSurses)
                .FirstOrDefaultAsync(s => s.Id == id);
            if (e == null)
            {
                return new ResponseDetailDTO("Sursa not found", true);
            }
            // This compares the stored char with the first char of the trimmed input. For example,
            // stored 'A' against incoming " B " differs, so the edit is refused if any reference
            // exists. An unchanged code skips the IsUsed queries.
            if (e.Cod != dto.Cod.Trim()[0] && await IsUsed(id))
            {
                return ContabilitateRules.Fail("The cod of a financing source that is in use cannot be changed", "Contabilitate.SursaCodInUse");
            }
            Map(dto, e);
            SyncDetalii(dto, e, e.CommonNomenclatorCapitoleDetaliiSurses.ToList());
            return await ContabilitateDb.SaveAsync(arz.Instance, "Sursa updated successfully", id);
        }

        /// <summary>
        /// The queries run in order and stop at the first hit. A source with any detail rows of its
        /// own also counts as used.
        /// </summary>
        private async Task<bool> IsUsed(int id) =>
            await arz.CommonNomenclatorCapitoleSurses.AnyAsync(c => c.SursaFinantareId == id) ||
            await arz.CommonNomenclatorCapitoleDetaliiSurses.AnyAsync(d => d.SursaFinantareId == id) ||
            await arz.CommonCapitoleFolosites.AnyAsync(c => c.SursaFinantareId == id) ||
            await arz.AuthUnitBudgetSources.AnyAsync(u => u.SursaFinantareId == id);

        private static ResponseDetailDTO? Validate(SursaFinantareDTO dto)
        {
            // After trimming, the code must be exactly one char: " x " passes, while "" or "ab"
            // fails. Map and Edit rely on this when they index [0].
            if (string.IsNullOrEmpty(dto.Cod) || dto.Cod.Trim().Length != 1)
            {
                return new ResponseDetailDTO("Cod must be a single character", true, null, 0, "Sursa.InvalidCod");
            }
            // The first non-null error wins. Details are checked in order, and the first failing
            // detail supplies the error.
            var res = ContabilitateRules.First(
                ContabilitateRules.Length(dto.Denumire, 200, "denumire", true),
                ContabilitateRules.Length(dto.TextFormular, 200, "textFormular"),
                dto.Detalii.Select(d => ContabilitateRules.First(
                    ContabilitateRules.Length(d.ContPlata, 50, "contPlata"),
                    ContabilitateRules.Length(d.ContIncasare, 50, "contIncasare"))).FirstOrDefault(r => r != null));
            if (res != null)
            {
                return res;
            }
            // Comparing the distinct count with the total catches duplicates. For example, two
            // "venit" entries give 1 against 2.
            if (dto.Detalii.Any(d => !Tipuri.Contains(d.Tip)) ||
                dto.Detalii.Select(d => d.Tip).Distinct().Count() != dto.Detalii.Count)
            {
                return new ResponseDetailDTO("Detalii tip must be unique and one of venit, cheltuiala, excedent", true, null, 0, "Sursa.InvalidDetalii");
            }
            return null;
        }

        private Task<ResponseDetailDTO?> ValidateConturi(SursaFinantareDTO dto)
        {
            // The current calendar year is passed as both bounds of the check.
            var an = (short)DateTime.Today.Year;
            // Each detail yields two named pairs. For example, "venit" gives "venitContPlata" and
            // "venitContIncasare".
            var conturi = dto.Detalii
                .SelectMany(d => new[] { (d.Tip + "ContPlata", d.ContPlata), (d.Tip + "ContIncasare", d.ContIncasare) })
                .ToArray();
            return ContabilitateConturi.Verifica(arz, an, an, conturi);
        }

        private static void Map(SursaFinantareDTO dto, CommonNomenclatorSurseFinantare e)
        {
            e.Cod = dto.Cod.Trim()[0];
            // A null name is stored as an empty string.
            e.Denumire = dto.Denumire?.Trim() ?? "";
            e.TextFormular = ContabilitateDb.NullIfEmpty(dto.TextFormular);
            e.CommonNomenclatorBugeteId = dto.BugetId;
        }

        private void SyncDetalii(SursaFinantareDTO dto, CommonNomenclatorSurseFinantare e,
            List<CommonNomenclatorCapitoleDetaliiSurse> existing)
        {
            // Existing rows whose Tip no longer appears in the DTO are deleted. Matching by Tip is
            // unambiguous because Validate rejects duplicates.
            foreach (var o in existing.Where(o => dto.Detalii.All(d => d.Tip != o.Tip)).ToList())
            {
                arz.CommonNomenclatorCapitoleDetaliiSurses.Remove(o);
            }
            foreach (var d in dto.Detalii)
            {
                var o = existing.FirstOrDefault(o => o.Tip == d.Tip);
                if (o == null)
                {
                    o = new CommonNomenclatorCapitoleDetaliiSurse { Tip = d.Tip };
                    e.CommonNomenclatorCapitoleDetaliiSurses.Add(o);
                }
                // Each detail keeps a copy of the parent code, refreshed on every save so it
                // follows a code change.
                o.Sursa = e.Cod;
                o.ContPlata = ContabilitateDb.NullIfEmpty(d.ContPlata);
                o.ContIncasare = ContabilitateDb.NullIfEmpty(d.ContIncasare);
            }
        }
    }
}
