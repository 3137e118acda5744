/*
 * Links a person to a company as a contact, optionally per unit. The DTO constructor fills only
 * the foreign keys, leaving Id and IsInactive at their defaults.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthCompanyContactPerson
{
    public AuthCompanyContactPerson()
    {
    }

    public AuthCompanyContactPerson(CompanyContactPersonDTO dto)
    {
        CompanyId = dto.CompanyId;
        // A null Person on the DTO leaves PersonId null rather than throwing.
        PersonId = dto.Person?.Id;
        UnitId = dto.UnitId;
    }

    public int Id { get; set; }

    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }

    public int? UnitId { get; set; }

    public bool? IsInactive { get; set; }

    public virtual AuthCompany Company { get; set; }

    public virtual AuthPerson Person { get; set; }
}
