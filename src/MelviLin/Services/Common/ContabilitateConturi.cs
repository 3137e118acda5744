using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace MelviLin.Services.Common;

/// <summary>
/// Shared bits for the Contabilitate nomenclators: chart of accounts helpers.
/// </summary>
public static class ContabilitateConturi
{
    /// <summary>Length of an accounting account number (the chart of accounts level).</summary>
    public const int LungimeCont = 7;

    /// <summary>
    /// <see cref="ContSelectabilDTO"/>s that may be picked for <paramref name="anDeLa"/>/<paramref name="anPanaLa"/>:
    /// 7 digit accounts of the chart of accounts whose validity interval covers the whole period.
    /// </summary>
    public static IQueryable<ContSelectabilDTO> Selectabile(IAuthApplicationDbContext db, short anDeLa, short? anPanaLa) =>
        db.CommonNomenclatorPlanConturiIps.AsNoTracking()
            .Where(p => p.Cont.Length == LungimeCont
                        && p.AnValabilDeLa <= anDeLa
                        && (p.AnValabilPanaLa == null
                            || (anPanaLa != null && p.AnValabilPanaLa >= anPanaLa)))
            .OrderBy(p => p.Cont)
            .Select(p => new ContSelectabilDTO { Cont = p.Cont, Denumire = p.Denumire });

    /// <summary>
    /// Verifies the given (fieldName, account) pairs against the selectabile chart of accounts.
    /// Empty accounts are skipped. Returns an error response describing the first invalid account, if any.
    /// </summary>
    public static async Task<ResponseDetailDTO?> Verifica(IAuthApplicationDbContext db, short anDeLa,
        short? anPanaLa, params (string Field, string? Cont)[] conturi)
    {
        // Blank accounts are skipped and the rest trimmed, so " 4111000 " is checked as "4111000".
        var date = conturi.Where(c => !string.IsNullOrWhiteSpace(c.Cont))
            .Select(c => (c.Field, Cont: c.Cont!.Trim())).ToList();
        // Nothing to check means no error.
        if (date.Count == 0) return null;

        var valori = date.Select(c => c.Cont).Distinct().ToList();

        // One query for all distinct values, not one per field.
        var valide = await Selectabile(db, anDeLa, anPanaLa)
            .Where(c => valori.Contains(c.Cont))
            .Select(c => c.Cont)
            .ToListAsync();

        // The tuple is a value type, so no match gives a default tuple with a null Field, which is
        // what the next line tests.
        var invalid = date.FirstOrDefault(c => !valide.Contains(c.Cont));
        // Only the first invalid field is reported, in the order the pairs were passed.
        return invalid.Field is null
            ? null
            : new ResponseDetailDTO(
                $"{invalid.Field}: the account {invalid.Cont} is not a 7 digit account of the chart of accounts valid in this period",
                true,
                new Dictionary<string, string> { ["field"] = invalid.Field, ["cont"] = invalid.Cont },
                0, "Contabilitate.ContInvalid");
    }
}
