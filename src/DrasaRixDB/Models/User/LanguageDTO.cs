/*
 * Copies a language entity field by field into a transfer shape; the empty constructor is there
 * for deserialisation.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class LanguageDTO
{
    public LanguageDTO()
    {
    }

    public LanguageDTO(AuthLanguage language)
    {
        Id = language.Id;
        Name = language.Name;
        NativeName = language.NativeName;
        Code = language.Code;
        Active = language.Active;
        IsDefault = language.IsDefault;
        FlagUrl = language.FlagUrl;
        Isoname = language.Isoname;
        Isocode = language.Isocode;
        IsAccepted = language.IsAccepted;
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public string NativeName { get; set; }

    public string Code { get; set; }

    public bool? Active { get; set; }

    /// <summary>
    /// Copied as is: IsDefault stays a byte, while Active and IsAccepted stay nullable booleans.
    /// </summary>
    public byte IsDefault { get; set; }

    public string FlagUrl { get; set; }

    public string Isoname { get; set; }

    public string Isocode { get; set; }

    public bool? IsAccepted { get; set; }
}
