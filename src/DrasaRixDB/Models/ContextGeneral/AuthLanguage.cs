/*
 * A language lookup with names, codes, a flag image URL and status flags. IsDefault is a byte,
 * while Active and IsAccepted are nullable booleans, so each needs its own kind of check.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthLanguage
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string NativeName { get; set; }

    public string ShortName { get; set; }

    public string Code { get; set; }

    public string Isoname { get; set; }

    public string Isocode { get; set; }

    public string FlagUrl { get; set; }

    public bool? Active { get; set; }

    public byte IsDefault { get; set; }

    public bool? IsAccepted { get; set; }
}
