/*
 * Two client tables: AuthClient, a brief client record of a unit, and AuthClientsOld, which can
 * also be built from a ClientDTO.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthClient
{
    // Nullable because callers read Id.Value; the column itself is the generated key.
    public int? Id { get; set; }

    public int UnitId { get; set; }

    public string Name { get; set; }

    public bool? IsCompany { get; set; }

    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }
}

// Client table of the older client module (ClientService, ContactPersonsService).
public partial class AuthClientsOld
{
    public AuthClientsOld()
    {
    }

    /// <summary>
    /// Copies only the unit, name, description, payment days and company or person link. Id stays 0
    /// so the key is generated on insert, and LanguageId, CreationDate and ModifiedDate stay null
    /// unless set afterwards.
    /// </summary>
    public AuthClientsOld(ClientDTO dto)
    {
        UnitId = dto.UnitId;
        Name = dto.Name;
        Description = dto.Description;
        PaymentDays = dto.PaymentDays;
        IsCompany = dto.IsCompany;
        CompanyId = dto.CompanyId;
        PersonId = dto.PersonId;
    }

    public int Id { get; set; }

    public int UnitId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int? PaymentDays { get; set; }

    public bool? IsCompany { get; set; }

    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }

    public int? LanguageId { get; set; }

    public DateTime? CreationDate { get; set; }

    public DateTime? ModifiedDate { get; set; }

    public virtual AuthPerson Person { get; set; }

    public virtual AuthCompany Company { get; set; }

    public virtual AuthLanguage Language { get; set; }

    public virtual AuthUnit Unit { get; set; }
}
