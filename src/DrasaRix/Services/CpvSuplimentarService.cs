/*
 * Reads, adds and edits entries in the supplementary CPV nomenclator, projecting each entity into
 * a DTO where Sectiune and CifraControl become strings. Add and Edit both run Validate before Map
 * copies the editable fields onto the entity, then persist through ContabilitateDb.SaveAsync on
 * the shared context. The code is set only when an entry is created: Edit refuses any trimmed code
 * that differs from the stored one, before validation runs.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services;

public class CpvSuplimentarService : ICpvSuplimentarService
{
    private readonly IAuthApplicationDbContext db;

    public CpvSuplimentarService(IAuthApplicationDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// The untracked projection stays queryable, so callers and GetById can filter it further
    /// before it executes.
    /// </summary>
    public IQueryable<CpvSuplimentarDTO> Query() =>
        db.CommonNomenclatorCpvSuplimentars.AsNoTracking().Select(e => new CpvSuplimentarDTO
        {
            Id = e.Id,
            Cod = e.Cod,
            Denumire = e.Denumire,
            DenumireEn = e.DenumireEn,
            AnValabilDeLa = e.AnValabilDeLa,
            AnValabilPanaLa = e.AnValabilPanaLa,
            Sectiune = e.Sectiune == null ? null : e.Sectiune.ToString(),
            Grupa = e.Grupa,
            CifraControl = e.CifraControl == null ? null : e.CifraControl.ToString()
        });

    public async Task<CpvSuplimentarDTO?> GetById(int id) =>
        await Query().FirstOrDefaultAsync(x => x.Id == id);

    public async Task<ResponseDetailDTO> Add(CpvSuplimentarDTO dto)
    {
        var bad = Validate(dto);
        if (bad != null)
        {
            return bad;
        }

        // Cod is set here and not in Map, so Edit can never overwrite the stored code.
        var entity = new CommonNomenclatorCpvSuplimentar
        {
            Cod = dto.Cod!.Trim()
        };
        Map(dto, entity);
        db.CommonNomenclatorCpvSuplimentars.Add(entity);

        var response = await ContabilitateDb.SaveAsync(
            db.Instance,
            okMessage: "Cod CPV suplimentar added successfully");

        // The Id is copied back only after a successful save, when the database has assigned it.
        if (!response.Err)
        {
            response.Id = entity.Id;
        }

        return response;
    }

    public async Task<ResponseDetailDTO> Edit(int id, CpvSuplimentarDTO dto)
    {
        var entity = await db.CommonNomenclatorCpvSuplimentars.FindAsync(id);
        if (entity == null)
        {
            return new ResponseDetailDTO("Cod CPV suplimentar not found", true, null);
        }

        // A null code compares as an empty string, so it fails against any stored code, while " X
        // " trims to "X" and matches a stored "X".
        if ((dto.Cod?.Trim() ?? "") != entity.Cod)
        {
            return ContabilitateRules.Fail(
                "The code of a CPV entry cannot be changed",
                "Contabilitate.CpvCodReadOnly");
        }

        var bad = Validate(dto);
        if (bad != null)
        {
            return bad;
        }

        Map(dto, entity);

        return await ContabilitateDb.SaveAsync(
            db.Instance,
            okMessage: "Cod CPV suplimentar updated successfully",
            id: id);
    }

    /// <summary>
    /// A null result means every check passed; cod and denumire are passed as required, denumireEn
    /// as optional, each name limited to 500.
    /// </summary>
    private static ResponseDetailDTO? Validate(CpvSuplimentarDTO dto) => ContabilitateRules.First(
        ContabilitateRules.Matches(dto.Cod, ContabilitateRules.CpvSuplimentarCod, "cod", true),
        ContabilitateRules.Length(dto.Denumire, 500, "denumire", true),
        ContabilitateRules.Length(dto.DenumireEn, 500, "denumireEn", false),
        ContabilitateRules.Years(dto.AnValabilDeLa, dto.AnValabilPanaLa, "an valabil"));

    private static void Map(CpvSuplimentarDTO dto, CommonNomenclatorCpvSuplimentar e)
    {
        // The Romanian name is stored trimmed, or as an empty string when null, while the English
        // name goes through NullIfEmpty.
        e.Denumire = dto.Denumire?.Trim() ?? "";
        e.DenumireEn = ContabilitateDb.NullIfEmpty(dto.DenumireEn);
        e.AnValabilDeLa = dto.AnValabilDeLa;
        e.AnValabilPanaLa = dto.AnValabilPanaLa;
    }
}
