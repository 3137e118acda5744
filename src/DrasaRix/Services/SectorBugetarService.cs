/*
 * Manages the budget sector nomenclature through the injected context: listing, lookup, creation
 * and update. Writes go through Validate, then Map, which trims text before storing it, then
 * ContabilitateDb.SaveAsync. A sector counts as in use when any AuthUnitDetails row points to it.
 * GetById reports this as CodBlocat, and Edit refuses a code change while it holds.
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
    public class SectorBugetarService : ISectorBugetarService
    {
        private IAuthApplicationDbContext _db;
        public SectorBugetarService(IAuthApplicationDbContext db) { _db = db; }

        /// <summary>
        /// Returns an untracked projection ordered by Cod, so callers can still add filters or
        /// paging before it runs.
        /// </summary>
        public IQueryable<SectorBugetarDTO> Query()
        {
            return _db.CommonNomenclatorSectoareBugetares.AsNoTracking().OrderBy(e => e.Cod).Select(e =>
                new SectorBugetarDTO
                {
                    Id = e.Id,
                    Cod = e.Cod,
                    Denumire = e.Denumire,
                    TextFormular = e.TextFormular
                });
        }

        public async Task<SectorBugetarDTO?> GetById(int id)
        {
            var row = await _db.CommonNomenclatorSectoareBugetares.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (row == null) return null;
            // CodBlocat tells the client whether the code can still be edited, using the same
            // check Edit enforces.
            var dto = new SectorBugetarDTO(row);
            dto.CodBlocat = await IsUsed(id);
            return dto;
        }

        private Task<bool> IsUsed(int id)
        {
            return _db.AuthUnitDetails.AnyAsync(d => d.SectorBugetarId == id);
        }

        public async Task<ResponseDetailDTO> Add(SectorBugetarDTO dto)
        {
            var err = Validate(dto);
            if (err != null) return err;
            var e = new CommonNomenclatorSectoareBugetare();
            Map(dto, e);
            _db.CommonNomenclatorSectoareBugetares.Add(e);
            var resp = await ContabilitateDb.SaveAsync(_db.Instance, "Sector added successfully", 0);
            // The new key is copied into the response only when the save succeeded.
            if (!resp.Err) resp.Id = e.Id;
            return resp;
        }

        public async Task<ResponseDetailDTO> Edit(int id, SectorBugetarDTO dto)
        {
            // Validation runs before the lookup, so bad input returns without querying.
            var err = Validate(dto);
            if (err != null) return err;

            // Loaded with tracking, so the changes Map makes are what SaveAsync persists.
            var e = await _db.CommonNomenclatorSectoareBugetares.FindAsync(id);
            if (e == null) return new ResponseDetailDTO("Sector not found", true);

            // Compared after trimming because Map stores the trimmed code: stored "05" against
            // input " 05 " is no change, so an in-use sector can still be edited.
            var codChanged = e.Cod != (dto.Cod?.Trim() ?? "");
            if (codChanged && await IsUsed(id))
                return ContabilitateRules.Fail("The cod of a budget sector that is in use cannot be changed", "Contabilitate.SectorCodInUse");

            Map(dto, e);
            return await ContabilitateDb.SaveAsync(_db.Instance, "Sector updated successfully", id);
        }

        private static ResponseDetailDTO? Validate(SectorBugetarDTO dto)
        {
            return ContabilitateRules.First(
                ContabilitateRules.Matches(dto.Cod, ContabilitateRules.TwoDigits, "cod", true),
                ContabilitateRules.Length(dto.Denumire, 200, "denumire", true),
                ContabilitateRules.Length(dto.TextFormular, 200, "textFormular"));
        }

        private static void Map(SectorBugetarDTO dto, CommonNomenclatorSectoareBugetare e)
        {
            e.Cod = dto.Cod?.Trim() ?? "";
            e.Denumire = dto.Denumire?.Trim() ?? "";
            // Optional text, unlike Cod and Denumire, which become "" when null.
            e.TextFormular = ContabilitateDb.NullIfEmpty(dto.TextFormular);
        }
    }
}
