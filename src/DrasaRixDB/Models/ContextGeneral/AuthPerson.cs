/*
 * A person of a unit, with names, an identification number, contact data, an optional gender id,
 * an active flag and addresses. The DTO constructor copies the unit, names, identification number,
 * e-mail and phone, and leaves GenderId and IsActive null.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthPerson
{
    public AuthPerson()
    {
    }

    public AuthPerson(PersonDTO dto)
    {
        UnitId = dto.UnitId;
        FirstName = dto.FirstName;
        LastName = dto.LastName;
        PersonalIdentificationNumber = dto.PersonalIdentificationNumber;
        EmailAddress = dto.EmailAddress;
        PhoneNumber = dto.PhoneNumber;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string PersonalIdentificationNumber { get; set; }

    public string EmailAddress { get; set; }

    public string PhoneNumber { get; set; }

    public int? GenderId { get; set; }

    public bool? IsActive { get; set; }

    /// <summary>
    /// Starts as an empty list, so addresses can be added to a new person before saving.
    /// </summary>
    public virtual ICollection<AuthPersonAddress> AuthPersonAddresses { get; set; } = new List<AuthPersonAddress>();
}
