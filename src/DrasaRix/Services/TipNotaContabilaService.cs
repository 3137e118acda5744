/*
 * Reads and writes accounting note types through the injected context. Query projects rows to DTOs
 * ordered by Cod without tracking, and GetById filters that projection. Add and Edit both
 * overwrite the DTO's group name with the name already stored for the same group code, then
 * validate, copy the fields onto the entity with Map and save through ContabilitateDb.SaveAsync.
 * Group listing and that lookup both take the name from the lowest-Id row of a group, so they
 * agree.
 */
namespace DrasaRix.Services;

using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using DrasaRix.Interfaces;
using MelviLin.Models;
using MelviLin.Services.Common;

public class TipNotaContabilaService : ITipNotaContabilaService
{
    private IAuthApplicationDbContext _db;

    public TipNotaContabilaService(IAuthApplicationDbContext db)
    {
        _db = db;
    }

    public IQueryable<TipNotaContabilaDTO> Query()
    {
        return _db.CommonTipuriNoteContabiles.AsNoTracking()
            .OrderBy(e => e.Cod)
            .Select(e => new TipNotaContabilaDTO
            {
                Id = e.Id,
                Cod = e.Cod,
                Denumire = e.Denumire,
                GrupaCod = e.GrupaCod,
                GrupaDenumire = e.GrupaDenumire,
                Descriere = e.Descriere,
                PermiteManual = e.PermiteManual
            });
    }

    public async Task<TipNotaContabilaDTO?> GetById(int id)
    {
        return await Query().FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<TipNotaGrupaDTO>> GetGrupe()
    {
        // Rows are fetched ordered by Id and grouped in memory, so g.First() below yields the
        // group name of the lowest-Id type in each group.
        var rows = await _db.CommonTipuriNoteContabiles.AsNoTracking()
            .OrderBy(t => t.Id)
            .Select(t => new { t.GrupaCod, t.GrupaDenumire })
            .ToListAsync();
        return rows.GroupBy(t => t.GrupaCod)
            .Select(g => new TipNotaGrupaDTO { GrupaCod = g.Key, GrupaDenumire = g.First().GrupaDenumire })
            .OrderBy(g => g.GrupaCod)
            .ToList();
    }

    /// <summary>
    /// Returns null when no type has this group code yet, which lets Add keep the group name
    /// supplied in the DTO for a new group.
    /// </summary>
    private async Task<string?> GrupaDenumireExistenta(int grupaCod)
    {
        return await _db.CommonTipuriNoteContabiles.AsNoTracking()
            .Where(t => t.GrupaCod == grupaCod)
            .OrderBy(t => t.Id)
            .Select(t => t.GrupaDenumire)
            .FirstOrDefaultAsync();
    }

    public async Task<ResponseDetailDTO> Add(TipNotaContabilaDTO dto)
    {
        string? denumireExistenta = await GrupaDenumireExistenta(dto.GrupaCod);
        if (denumireExistenta != null) dto.GrupaDenumire = denumireExistenta;
        ResponseDetailDTO? error = Validate(dto);
        if (error != null) return error;
        // Cod is set only here; Map never writes it and Edit rejects any change to it.
        CommonTipuriNoteContabile e = new CommonTipuriNoteContabile { Cod = dto.Cod };
        Map(dto, e);
        _db.CommonTipuriNoteContabiles.Add(e);
        ResponseDetailDTO result = await ContabilitateDb.SaveAsync(_db.Instance, "Tip nota contabila added successfully", 0);
        // The new Id is read only after a successful save has assigned it.
        if (!result.Err) result.Id = e.Id;
        return result;
    }

    public async Task<ResponseDetailDTO> Edit(int id, TipNotaContabilaDTO dto)
    {
        CommonTipuriNoteContabile? e = await _db.CommonTipuriNoteContabiles.FindAsync(id);
        if (e == null) return new ResponseDetailDTO("Tip nota contabila not found", true);
        if (dto.Cod != e.Cod) return ContabilitateRules.Fail("The cod of a tip nota contabila cannot be changed", "Contabilitate.TipNotaCodReadOnly");
        if (dto.GrupaCod != e.GrupaCod) return ContabilitateRules.Fail("The grupa of a tip nota contabila cannot be changed", "Contabilitate.TipNotaGrupaReadOnly");
        // Replacing the DTO's group name means Edit cannot rename a group; the entity's own name
        // is used only if the query returns null.
        dto.GrupaDenumire = await GrupaDenumireExistenta(e.GrupaCod) ?? e.GrupaDenumire;
        ResponseDetailDTO? error = Validate(dto);
        if (error != null) return error;
        Map(dto, e);
        return await ContabilitateDb.SaveAsync(_db.Instance, "Tip nota contabila updated successfully", id);
    }

    private static ResponseDetailDTO? Validate(TipNotaContabilaDTO dto)
    {
        ResponseDetailDTO? fail = ContabilitateRules.First(
            ContabilitateRules.Length(dto.Denumire, 100, "denumire", true),
            ContabilitateRules.Length(dto.GrupaDenumire, 100, "grupaDenumire", true),
            ContabilitateRules.Length(dto.Descriere, 500, "descriere", false));
        if (fail != null) return fail;
        // The check compares decimal text prefixes: Cod 4121 with GrupaCod 41 passes, and Cod 5121
        // with GrupaCod 41 fails.
        if (!dto.Cod.ToString().StartsWith(dto.GrupaCod.ToString())) return ContabilitateRules.Fail("The cod must start with the grupa cod", "Contabilitate.TipNotaCodGrupa");
        return null;
    }

    private static void Map(TipNotaContabilaDTO dto, CommonTipuriNoteContabile e)
    {
        // Null names are stored as empty strings, and surrounding spaces are trimmed after
        // Validate has checked the untrimmed length.
        e.Denumire = dto.Denumire?.Trim() ?? "";
        e.GrupaCod = dto.GrupaCod;
        e.GrupaDenumire = dto.GrupaDenumire?.Trim() ?? "";
        e.Descriere = ContabilitateDb.NullIfEmpty(dto.Descriere);
        e.PermiteManual = dto.PermiteManual;
    }
}
