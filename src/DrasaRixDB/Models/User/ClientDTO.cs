/*
 * Assembles a client transfer object from an old-style client row plus a company, person, language
 * and unit that the caller passes in separately. Each related object is wrapped only when it is
 * given, and the nested company gets an empty address list because null is passed for its
 * addresses.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class ClientDTO
{
    public ClientDTO()
    {
    }

    public ClientDTO(AuthClientsOld client, AuthCompany company, AuthLanguage language, AuthPerson person, AuthUnit unit)
    {
        Id = client.Id;
        UnitId = client.UnitId;
        Name = client.Name;
        Description = client.Description;
        PaymentDays = client.PaymentDays;
        // A null IsCompany counts as false.
        IsCompany = client.IsCompany == true;
        CompanyId = client.CompanyId;
        PersonId = client.PersonId;
        if (company != null)
            Company = new CompanyDTO(company, null);
        if (person != null)
            Person = new PersonDTO(person, null);
        if (language != null)
            Language = new LanguageDTO(language);
        // A missing unit leaves UnitName null rather than throwing.
        UnitName = unit?.Name;
    }

    public int Id { get; set; }

    public int UnitId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int? PaymentDays { get; set; }

    public bool IsCompany { get; set; }

    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }

    public CompanyDTO Company { get; set; }

    public PersonDTO Person { get; set; }

    public LanguageDTO Language { get; set; }

    public string UnitName { get; set; }
}
