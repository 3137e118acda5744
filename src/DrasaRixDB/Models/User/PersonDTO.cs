/*
 * Builds a person shape from the entity and a list of addresses. The one-argument constructor
 * takes the addresses from the person's loaded address links, skipping links whose address is not
 * loaded, and passes them to the two-argument one. PersonAddressDTO is a bare link of address,
 * person and unit ids.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class PersonDTO
{
    public PersonDTO()
    {
    }

    // Addresses are taken from the person's loaded address links.
    public PersonDTO(AuthPerson person)
        : this(person, person.AuthPersonAddresses?.Where(pa => pa.Address != null).Select(pa => pa.Address).ToList())
    {
    }

    /// <summary>
    /// Null entries in the list are skipped and a null list becomes an empty one, so a DTO built
    /// here always has a list. Only the parameterless constructor leaves Addresses null.
    /// </summary>
    public PersonDTO(AuthPerson person, List<AuthAddress> addresses)
    {
        Id = person.Id;
        UnitId = person.UnitId;
        IsActive = person.IsActive;
        FirstName = person.FirstName;
        LastName = person.LastName;
        PersonalIdentificationNumber = person.PersonalIdentificationNumber;
        EmailAddress = person.EmailAddress;
        PhoneNumber = person.PhoneNumber;
        GenderId = person.GenderId;
        Addresses = addresses?.Where(a => a != null).Select(a => new AddressDTO(a)).ToList() ?? new List<AddressDTO>();
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public bool? IsActive { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string PersonalIdentificationNumber { get; set; }

    public string EmailAddress { get; set; }

    public string PhoneNumber { get; set; }

    public int? GenderId { get; set; }

    // Not initialised: on edit a null list keeps the person's addresses.
    public List<AddressDTO> Addresses { get; set; }
}

public class PersonAddressDTO
{
    public int AddressId { get; set; }

    public int PersonId { get; set; }

    public int? UnitId { get; set; }
}
