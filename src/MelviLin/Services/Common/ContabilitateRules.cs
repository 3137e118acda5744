using System.Text.RegularExpressions;
using MelviLin.Models;

namespace MelviLin.Services.Common;

/// <summary>
/// Field checks shared by the Contabilitate nomenclators. Each check returns null when the value
/// passes, or an error ResponseDetailDTO (Err true) whose Code and Title carry the error code.
/// Values are checked trimmed, the way the services store them.
/// </summary>
public static class ContabilitateRules
{
    /// <summary>Two digits: budget and budget-sector codes ("01").</summary>
    public static readonly Regex TwoDigits = new(@"^[0-9]{2}$", RegexOptions.Compiled);

    /// <summary>Budget chapter: 2, 4 or 6 digits; each level adds two ("51", "5101", "510103").</summary>
    public static readonly Regex CapitolCod = new(@"^(?:[0-9]{2}){1,3}$", RegexOptions.Compiled);

    /// <summary>CPV code: 8 digits, optionally followed by "-" and the check digit ("45210000-2").</summary>
    public static readonly Regex CpvCod = new(@"^[0-9]{8}(?:-[0-9])?$", RegexOptions.Compiled);

    /// <summary>Supplementary CPV code: section letter, group letter, 2 digits, "-" and the check digit ("AA01-1").</summary>
    public static readonly Regex CpvSuplimentarCod = new(@"^[A-Z]{2}[0-9]{2}-[0-9]$", RegexOptions.Compiled);

    /// <summary>Expense breakdown code: pairs of digits, two per level ("10", "1001", "100101").</summary>
    public static readonly Regex DetaliereCod = new(@"^(?:[0-9]{2})+$", RegexOptions.Compiled);

    /// <summary>Parent of an expense breakdown row: a breakdown code of a higher level.</summary>
    public static readonly Regex DetaliereParinte = new(@"^(?:[0-9]{2})+$", RegexOptions.Compiled);

    /// <summary>Public-institution account: 3, 5 or 7 digits; each level adds two ("401", "40101", "4010101").</summary>
    public static readonly Regex ContCod = new(@"^[0-9]{3}(?:[0-9]{2}){0,2}$", RegexOptions.Compiled);

    /// <summary>Budget template row code: letters or digits, optionally split by '.', '-' or '/' ("01", "1.2", "A.1").</summary>
    public static readonly Regex RandCod = new(@"^[A-Za-z0-9]+(?:[.\-/][A-Za-z0-9]+)*$", RegexOptions.Compiled);

    public static readonly Regex Digits = new(@"^[0-9]+$", RegexOptions.Compiled);

    private const short MinYear = 1900;
    private const short MaxYear = 9999;

    /// <summary>The first failed check, or null when all passed.</summary>
    public static ResponseDetailDTO First(params ResponseDetailDTO[] checks) =>
        checks?.FirstOrDefault(c => c != null);

    public static ResponseDetailDTO Fail(string msg, string code) =>
        new(msg, true, null, 0, code, errorCode: code);

    public static ResponseDetailDTO Matches(string v, Regex re, string field, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(v))
            return required ? Required(field) : null;

        return re.IsMatch(v.Trim())
            ? null
            : Fail($"{field}: the value '{v.Trim()}' has an invalid format", "Contabilitate.InvalidFormat");
    }

    public static ResponseDetailDTO Length(string v, int max, string field, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(v))
            return required ? Required(field) : null;

        return v.Trim().Length > max
            ? Fail($"{field}: at most {max} characters are allowed", "Contabilitate.TooLong")
            : null;
    }

    public static ResponseDetailDTO Years(short from, short? to, string field)
    {
        if (from < MinYear || from > MaxYear)
            return Fail($"{field}: the start year {from} is not valid", "Contabilitate.InvalidYears");
        if (to.HasValue && (to.Value < from || to.Value > MaxYear))
            return Fail($"{field}: the end year {to} must not be before the start year {from}", "Contabilitate.InvalidYears");
        return null;
    }

    public static ResponseDetailDTO Dates(DateOnly from, DateOnly? to)
    {
        if (from == default)
            return Required("dataValabilDeLa");
        if (to.HasValue && to.Value < from)
            return Fail("dataValabilPanaLa must not be before dataValabilDeLa", "Contabilitate.InvalidDates");
        return null;
    }

    private static ResponseDetailDTO Required(string field) =>
        Fail($"{field} is required", "Contabilitate.Required");
}
