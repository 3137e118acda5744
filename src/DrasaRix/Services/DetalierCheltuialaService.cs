/*
 * Maintains a year-versioned, hierarchical list of expense breakdown rows, where each row points
 * to its parent by code. Query projects the stored rows into detached DTOs, and GetTreePage and
 * GetById build on it. GetTreePage loads a light id, code and parent list for one year, lets
 * TreePaging.Page choose the page, then fetches full DTOs for only those ids. Add and Edit first
 * run the static Validate checks, then ValidateParinte, which reuses GetParinti to require a
 * lower-level parent that covers the row's years. Only then does Map copy the DTO onto the entity
 * and ContabilitateDb.SaveAsync persist it.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using DrasaRix.Interfaces;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services
{
    /// <summary>
    /// Service class for managing CRUD operations of DetalierCheltuieli entity.
    /// </summary>
    public class DetalierCheltuialaService : IDetalierCheltuialaService
    {
        private IAuthApplicationDbContext _dbContext;
        public DetalierCheltuialaService(IAuthApplicationDbContext db)
        {
            _dbContext = db;
        }

        public IQueryable<DetalierCheltuialaDTO> Query()
        {
            // Returning an IQueryable lets callers add filters before execution, so GetTreePage
            // and GetById filter in the database. The DTOs are untracked, so Edit loads its entity
            // separately.
            return _dbContext.CommonNomenclatorDetalieriCheltuielis.AsNoTracking().Select(e => new DetalierCheltuialaDTO
            {
                Id = e.Id,
                Cod = e.Cod,
                Denumire = e.Denumire,
                CodParinte = e.CodParinte,
                Nivel = e.Nivel,
                TipIndicator = e.TipIndicator,
                CodFormular = e.CodFormular,
                CodMonitorizare = e.CodMonitorizare,
                Functionare = e.Functionare,
                Dezvoltare = e.Dezvoltare,
                Semn = e.Semn,
                Ordine = e.Ordine,
                AnValabilDeLa = e.AnValabilDeLa,
                AnValabilPanaLa = e.AnValabilPanaLa
            });
        }

        public async Task<TreePageDTO<DetalierCheltuialaDTO>> GetTreePage(short year, int skip, int take)
        {
            // A row belongs to the year when its period contains it. For year 2024, rows 2020–open
            // and 2024–2024 match, but 2025–open does not. Ordering by Ordine fixes sibling order
            // before paging.
            var rows = await _dbContext.CommonNomenclatorDetalieriCheltuielis.AsNoTracking()
                .Where(e => e.AnValabilDeLa <= year && (e.AnValabilPanaLa == null || e.AnValabilPanaLa >= year))
                .OrderBy(e => e.Ordine)
                .Select(e => new TreeNode
                {
                    Id = e.Id,
                    Code = e.Cod,
                    ParentCode = e.CodParinte
                })
                .ToListAsync();

            var page = TreePaging.Page(rows, skip, take);

            // Only the page's ids are fetched in full. The dictionary is needed because the IN
            // query returns rows in no guaranteed order.
            var byId = (await Query().Where(d => page.Ids.Contains(d.Id)).ToListAsync()).ToDictionary(d => d.Id);

            var data = new List<DetalierCheltuialaDTO>();

            // Iterating page.Ids keeps the page order, and ids with no fetched DTO are skipped.
            foreach (var id in page.Ids)
            {
                if (!byId.TryGetValue(id, out var dto)) continue;

                // Parent and child flags come from the paging result, which was computed over the
                // year-filtered list.
                dto.ParentCode = page.ParentOf[id];
                dto.HasChildren = page.WithChildren.Contains(id);
                data.Add(dto);
            }

            return new TreePageDTO<DetalierCheltuialaDTO>
            {
                Data = data,
                TotalRoots = page.TotalRoots
            };
        }

        public async Task<DetalierCheltuialaDTO?> GetById(int id)
        {
            var dto = await Query().FirstOrDefaultAsync(x => x.Id == id);
            // CodBlocat is true when some row names this code as parent in a period that overlaps
            // this row's period, which is the same condition under which Edit refuses a code
            // change.
            if (dto is not null)
                dto.CodBlocat = await HasChildren(dto.Cod, dto.AnValabilDeLa, dto.AnValabilPanaLa);
            return dto;
        }

        /// <summary>
        /// The rows that can be the parent of a code over the entered years - the codes that are
        /// of a lower level and are there over the whole period.
        /// </summary>
        public async Task<List<DetaliereParinteDTO>> GetParinti(short anDeLa, short? anPanaLa, short nivel)
        {
            // An open end is treated as short.MaxValue so it can be compared like a closed one.
            var sfarsit = anPanaLa ?? short.MaxValue;

            // The database keeps lower-level rows whose period overlaps the requested one. Full
            // coverage is judged in memory per code, because a code can have several versions. For
            // 2020–2025, versions 2018–2022 and 2023–open both pass here, and Acopera then decides
            // whether together they cover the period.
            var rows = await _dbContext.CommonNomenclatorDetalieriCheltuielis.AsNoTracking()
                .Where(p => p.Nivel < nivel && p.AnValabilDeLa <= sfarsit && (p.AnValabilPanaLa == null || p.AnValabilPanaLa >= anDeLa))
                .Select(p => new { p.Cod, p.Denumire, p.Nivel, p.AnValabilDeLa, p.AnValabilPanaLa })
                .ToListAsync();

            return rows
                .GroupBy(p => p.Cod)
                .Where(g => ContabilitatePerioade.Acopera(g.Select(v => (v.AnValabilDeLa, v.AnValabilPanaLa)), anDeLa, anPanaLa))
                .Select(g =>
                {
                    // Name and level come from the version with the latest start year.
                    var ultim = g.OrderByDescending(v => v.AnValabilDeLa).First();
                    return new DetaliereParinteDTO { Cod = g.Key, Denumire = ultim.Denumire, Nivel = ultim.Nivel };
                })
                .OrderBy(p => p.Cod)
                .ToList();
        }

        private async Task<bool> HasChildren(string cod, short anDeLa, short? anPanaLa)
        {
            var sfarsit = anPanaLa ?? short.MaxValue;
            // This uses the same overlap test as GetParinti. It matches on the exact stored parent
            // code.
            return await _dbContext.CommonNomenclatorDetalieriCheltuielis
                .AnyAsync(c => c.CodParinte == cod && c.AnValabilDeLa <= sfarsit && (c.AnValabilPanaLa == null || c.AnValabilPanaLa >= anDeLa));
        }

        private async Task<ResponseDetailDTO?> ValidateParinte(DetalierCheltuialaDTO dto)
        {
            // A blank parent skips this check. Validate separately requires a parent for every
            // code except "00" and "90".
            var parinte = dto.CodParinte?.Trim();
            if (string.IsNullOrEmpty(parinte)) return null;

            return (await GetParinti(dto.AnValabilDeLa, dto.AnValabilPanaLa, dto.Nivel)).Any(p => p.Cod == parinte) ? null
                : ContabilitateRules.Fail($"The parent {parinte} does not have a lower level or is not valid in every year of the period", "Contabilitate.DetaliereParinteInvalid");
        }

        public async Task<ResponseDetailDTO> Add(DetalierCheltuialaDTO dto)
        {
            // The cheap static checks run before the parent check, which queries the database.
            if (Validate(dto) is { } isInvalid1) return isInvalid1;
            if (await ValidateParinte(dto) is { } isInvalid2) return isInvalid2;

            var entity = new CommonNomenclatorDetalieriCheltuieli();
            Map(dto, entity);

            _dbContext.CommonNomenclatorDetalieriCheltuielis.Add(entity);
            var result = await ContabilitateDb.SaveAsync(_dbContext.Instance, "Detaliere added successfully");
            // The new Id is copied into the response only when the save reported no error.
            if (!result.Err) result.Id = entity.Id;
            return result;
        }

        public async Task<ResponseDetailDTO> Edit(int id, DetalierCheltuialaDTO dto)
        {
            if (Validate(dto) is { } isInvalid) return isInvalid;
            if (await ValidateParinte(dto) is { } isInvalid1) return isInvalid1;

            // FindAsync returns a tracked entity, so the changes made by Map are picked up by
            // SaveAsync.
            var entity = await _dbContext.CommonNomenclatorDetalieriCheltuielis.FindAsync(id);
            if (entity is null) return new ResponseDetailDTO("Detaliere not found", true);

            // Children are looked up by the stored code and stored period, so a rename that would
            // orphan existing children is refused. Changing only the period is not checked here.
            if (dto.Cod.Trim() != entity.Cod && await HasChildren(entity.Cod, entity.AnValabilDeLa, entity.AnValabilPanaLa))
                return ContabilitateRules.Fail("The code of a row that has child rows cannot be changed", "Contabilitate.DetaliereCodInUse");

            Map(dto, entity);
            return await ContabilitateDb.SaveAsync(_dbContext.Instance, "Detaliere updated successfully", id);
        }

        private static ResponseDetailDTO? Validate(DetalierCheltuialaDTO dto)
        {
            if (ContabilitateRules.First(
                ContabilitateRules.Matches(dto.Cod, ContabilitateRules.DetaliereCod, "cod", true),
                ContabilitateRules.Length(dto.Denumire, 1000, "denumire", true),
                ContabilitateRules.Matches(dto.CodParinte, ContabilitateRules.DetaliereParinte, "codParinte", false),
                ContabilitateRules.Length(dto.CodFormular, 3, "codFormular"),
                ContabilitateRules.Length(dto.CodMonitorizare, 10, "codMonitorizare", false),
                ContabilitateRules.Years(dto.AnValabilDeLa, dto.AnValabilPanaLa, "an valabil")) is { } isInvalid) return isInvalid;

            if (dto.Semn != 1 && dto.Semn != -1)
                return new ResponseDetailDTO("Semn must be 1 or -1", true, null, 0, "Contabilitate.InvalidSemn");

            if (!dto.Functionare && !dto.Dezvoltare)
                return ContabilitateRules.Fail("Functionare or dezvoltare must be set", "Detaliere.InvalidSectiune");

            var cod = dto.Cod.Trim();
            // The code length must match the level. Level -1 allows only "00", and level 0 needs
            // two characters other than "00". Any other level n needs 2n characters, so level 3
            // needs a six-character code such as "010203".
            var nivelValid = dto.Nivel switch
            {
                -1 => cod == "00",
                0 => cod.Length == 2 && cod != "00",
                _ => cod.Length == dto.Nivel * 2 && cod != "00"
            };
            if (!nivelValid)
                return ContabilitateRules.Fail("The level does not match the code length", "Detaliere.InvalidNivel");

            // "00" and "90" are the only codes allowed without a parent.
            if (string.IsNullOrWhiteSpace(dto.CodParinte) && cod != "00" && cod != "90")
                return ContabilitateRules.Fail("This code needs a parent code", "Detaliere.ParentRequired");

            return null;
        }

        private static void Map(DetalierCheltuialaDTO dto, CommonNomenclatorDetalieriCheltuieli e)
        {
            // Codes and names are trimmed. CodFormular is stored untrimmed and defaults to empty,
            // while a blank parent is stored as null.
            e.Cod = dto.Cod?.Trim() ?? "";
            e.Denumire = dto.Denumire?.Trim() ?? "";
            e.CodParinte = string.IsNullOrWhiteSpace(dto.CodParinte) ? null : dto.CodParinte.Trim();
            e.Nivel = dto.Nivel;
            e.TipIndicator = dto.TipIndicator;
            e.CodFormular = dto.CodFormular ?? "";
            e.CodMonitorizare = ContabilitateDb.NullIfEmpty(dto.CodMonitorizare);
            e.Functionare = dto.Functionare;
            e.Dezvoltare = dto.Dezvoltare;
            e.Semn = dto.Semn;
            e.Ordine = dto.Ordine;
            e.AnValabilDeLa = dto.AnValabilDeLa;
            e.AnValabilPanaLa = dto.AnValabilPanaLa;
        }
    }
}
