/*
 * Reads and maintains the CPV nomenclator table through the injected database context. Query
 * projects rows into CpvDTO for reads, and GetTreePage uses it to fill one page of the year's tree
 * once TreePaging has chosen the ids. Add and Edit run the same order: field checks, then parent
 * checks, then Map onto the entity, then ContabilitateDb.SaveAsync. The parent check depends on
 * GetParinti, which derives ancestor codes from the numeric part of a code and keeps those that
 * fit the requested validity period.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services
{
    public class CpvService : DrasaRix.Interfaces.ICpvService
    {
        /// <summary>
        /// Database context shared by every query and save in this service.
        /// </summary>
        private DrasaRixDB.Models.IAuthApplicationDbContext ars;
        public CpvService(DrasaRixDB.Models.IAuthApplicationDbContext db)
        {
            this.ars = db;
        }

        /// <summary>
        /// Reads without change tracking, so the returned DTOs are detached and edits to them are
        /// not saved. CifraControl becomes text only when it is present.
        /// </summary>
        public IQueryable<DrasaRixDB.Models.User.DTOs.CpvDTO> Query() =>
            ars.CommonNomenclatorCpvs.AsNoTracking().Select(e => new DrasaRixDB.Models.User.DTOs.CpvDTO
            {
                Id = e.Id,
                Cod = e.Cod,
                CodParinte = e.CodParinte,
                Denumire = e.Denumire,
                DenumireEn = e.DenumireEn,
                AnValabilDeLa = e.AnValabilDeLa,
                AnValabilPanaLa = e.AnValabilPanaLa,
                CodNumeric = e.CodNumeric,
                CifraControl = e.CifraControl == null ? null : e.CifraControl.ToString(),
                Nivel = e.Nivel
            });

        public async Task<TreePageDTO<CpvDTO>> GetTreePage(short year, int skip, int take)
        {
            // Loads only id, code and parent code for every entry valid in the given year, sorted
            // by code, so TreePaging can decide the page over the whole tree.
            var rows = await ars.CommonNomenclatorCpvs.AsNoTracking()
                .Where(e => e.AnValabilDeLa <= year && (e.AnValabilPanaLa == null || e.AnValabilPanaLa >= year))
                .OrderBy(e => e.Cod)
                .Select(e => new TreeNode { Id = e.Id, Code = e.Cod, ParentCode = e.CodParinte })
                .ToListAsync();

            var page = TreePaging.Page(rows, skip, take);
            // Full DTOs are fetched only for the page ids, then emitted in page order. An id with
            // no matching DTO is skipped.
            var byId = (await Query().Where(d => page.Ids.Contains(d.Id)).ToListAsync()).ToDictionary(d => d.Id);
            var data = new List<CpvDTO>();
            foreach (var id in page.Ids)
            {
                if (byId.TryGetValue(id, out var d))
                {
                    // Parent code and child flag come from the paging result, replacing the stored
                    // parent code.
                    d.ParentCode = page.ParentOf[id];
                    d.HasChildren = page.WithChildren.Contains(id);
                    data.Add(d);
                }
            }
            return new TreePageDTO<CpvDTO> { Data = data, TotalRoots = page.TotalRoots };
        }

        /// <summary>
        /// The level is the length of the first 8 characters without trailing zeros, minus one, and
        /// never below 1. For example, "45000000" gives "45" and level 1, while "45213100" gives
        /// "452131" and level 5. Codes shorter than 8 characters make Substring throw.
        /// </summary>
        public static short Nivel(string cod) => (short)Math.Max(cod.Substring(0, 8).TrimEnd('0').Length - 1, 1);

        // Stramoșii prin cod numeric — primii 2..k caractere păstrate, restul podea cu 0
        private static List<string> StramosiNumerici(string cod)
        {
            var baza = cod.Substring(0, 8);
            // A floor of 2 means a division such as "45000000" produces no ancestors, because the
            // loop below never runs.
            var parteNumerica = Math.Max(baza.TrimEnd('0').Length, 2);

            var stramosi = new List<string>();
            for (var lung = parteNumerica - 1; lung >= 2; lung--)
            {
                // Example: "45213100" yields "45213000", "45210000", "45200000" and "45000000".
                // For "45201000", lengths 4 and 3 both give "45200000", and the duplicate is
                // dropped.
                var x = baza.Substring(0, lung).PadRight(8, '0');
                if (x != baza && !stramosi.Contains(x))
                    stramosi.Add(x);
            }
            return stramosi;
        }

        // strămoșii valabili în fiecare an al perioadei, calculați după codul numeric; cel mai apropiat primul
        public async Task<List<CpvParinteDTO>> GetParinti(string cod, short anDeLa, short? anPanaLa)
        {
            cod = cod?.Trim() ?? "";
            if (!ContabilitateRules.CpvCod.IsMatch(cod)) return new List<CpvParinteDTO>();

            var stramosi = StramosiNumerici(cod);
            if (stramosi.Count == 0) return new List<CpvParinteDTO>();
            // A missing end year becomes short.MaxValue, which treats the period as open.
            var sfarsit = anPanaLa ?? (short)32767;

            // Selects ancestor rows whose validity overlaps the period and excludes the code
            // itself. Whether a code's versions cover the period is decided after grouping.
            var rows = await ars.CommonNomenclatorCpvs.AsNoTracking()
                .Where(p => stramosi.Contains(p.CodNumeric)
                         && p.Cod != cod
                         && p.AnValabilDeLa <= sfarsit
                         && (p.AnValabilPanaLa == null || (int?)p.AnValabilPanaLa >= anDeLa))
                .Select(p => new { p.Cod, p.CodNumeric, p.Denumire, p.Nivel, p.AnValabilDeLa, p.AnValabilPanaLa })
                .ToListAsync();

            // Each code may have several versions. A code is kept only when
            // ContabilitatePerioade.Acopera accepts its intervals for the period. Name, level and
            // numeric code come from the version with the latest start year. Results are sorted by
            // position in the ancestor list, so the nearest ancestor comes first.
            return rows.GroupBy(p => p.Cod)
                .Where(g => ContabilitatePerioade.Acopera(g.Select(v => (v.AnValabilDeLa, v.AnValabilPanaLa)), anDeLa, anPanaLa))
                .Select(g => new
                {
                    Dto = new CpvParinteDTO
                    {
                        Cod = g.Key,
                        Denumire = g.OrderByDescending(v => v.AnValabilDeLa).First().Denumire,
                        Nivel = g.OrderByDescending(v => v.AnValabilDeLa).First().Nivel
                    },
                    g.OrderByDescending(v => v.AnValabilDeLa).First().CodNumeric
                })
                .OrderBy(p => stramosi.IndexOf(p.CodNumeric))
                .Select(p => p.Dto).ToList();
        }

        public async Task<CpvDTO> GetById(int id) =>
            await Query().FirstOrDefaultAsync(x => x.Id == id);

        public async Task<ResponseDetailDTO> Add(CpvDTO dto)
        {
            // The ?? operator means the parent check, which queries the database, runs only when
            // the field checks pass. It also relies on Cod being present.
            var eroare = Validate(dto) ?? await ValidateParinte(dto);
            if (eroare != null) return eroare;

            var entity = new CommonNomenclatorCpv { Cod = dto.Cod.Trim() };
            Map(dto, entity);
            ars.CommonNomenclatorCpvs.Add(entity);

            var rez = await ContabilitateDb.SaveAsync(ars.Instance, "Cod CPV added successfully");
            // The new id is known only after a successful save.
            if (!rez.Err) rez.Id = entity.Id;
            return rez;
        }

        public async Task<ResponseDetailDTO> Edit(int id, CpvDTO dto)
        {
            var entity = await ars.CommonNomenclatorCpvs.FindAsync(id);
            if (entity == null)
                return new ResponseDetailDTO("Cod CPV not found", true, null);

            // The trimmed incoming code must equal the stored code, so the code of an existing
            // entry is fixed.
            if ((dto.Cod?.Trim() ?? "") != entity.Cod)
                return ContabilitateRules.Fail("The code of a CPV entry cannot be changed",
                    "Contabilitate.CpvCodReadOnly");

            var eroare = Validate(dto) ?? await ValidateParinte(dto);
            if (eroare != null) return eroare;

            Map(dto, entity);
            return await ContabilitateDb.SaveAsync(ars.Instance, "Cod CPV updated successfully", id);
        }

        /// <summary>
        /// Checks run in the listed order, and the result is the first error found. A null result
        /// means the DTO passed.
        /// </summary>
        private static ResponseDetailDTO Validate(CpvDTO dto) => ContabilitateRules.First(
            ContabilitateRules.Matches(dto.Cod, ContabilitateRules.CpvCod, "cod", true),
            ContabilitateRules.Matches(dto.CodParinte, ContabilitateRules.CpvCod, "codParinte"),
            ContabilitateRules.Length(dto.Denumire, 500, "denumire", true),
            ContabilitateRules.Length(dto.DenumireEn, 500, "denumireEn"),
            ContabilitateRules.Years(dto.AnValabilDeLa, dto.AnValabilPanaLa, "an valabil"));

        // părintele trebuie să fie un strămoș valabil pe toată perioada
        private async Task<ResponseDetailDTO> ValidateParinte(CpvDTO dto)
        {
            var cod = dto.Cod.Trim();
            var parinte = dto.CodParinte?.Trim();

            // A level-1 code is accepted only without a parent. Any deeper level must have a
            // parent that GetParinti returns for the DTO's whole validity period.
            if (Nivel(cod) == 1)
                return string.IsNullOrEmpty(parinte) ? null
                    : ContabilitateRules.Fail("A CPV division has no parent", "Contabilitate.CpvParinteInvalid");

            if (string.IsNullOrEmpty(parinte))
                return ContabilitateRules.Fail("The CPV code needs a parent", "Contabilitate.CpvParinteRequired");

            var parinti = await GetParinti(cod, dto.AnValabilDeLa, dto.AnValabilPanaLa);
            return parinti.Any(p => p.Cod == parinte) ? null
                : ContabilitateRules.Fail($"The parent {parinte} is not an ancestor of {cod} valid in every year of the period",
                    "Contabilitate.CpvParinteInvalid");
        }

        /// <summary>
        /// Cod is not copied here. Add sets it, and Edit forbids changing it. Blank optional texts
        /// are stored as null, and Denumire as an empty string.
        /// </summary>
        private static void Map(CpvDTO dto, CommonNomenclatorCpv e)
        {
            e.CodParinte = ContabilitateDb.NullIfEmpty(dto.CodParinte);
            e.Denumire = dto.Denumire?.Trim() ?? "";
            e.DenumireEn = ContabilitateDb.NullIfEmpty(dto.DenumireEn);
            e.AnValabilDeLa = dto.AnValabilDeLa;
            e.AnValabilPanaLa = dto.AnValabilPanaLa;
        }
    }
}
