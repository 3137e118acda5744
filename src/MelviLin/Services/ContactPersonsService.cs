/*
 * Manages the contact persons attached to clients and companies through an Entity Framework Core
 * context. A client with IsCompany true reaches its contacts through AuthCompanyContactPeople
 * rows, each linking its company to a person; any other client has a single contact, its own
 * Person reference. Read methods eager-load the client or company with Include, then filter in
 * memory and map entities to PersonDTO or CompanyContactPersonDTO. Write methods change tracked
 * entities or their navigation collections and commit through _db.Instance.SaveChangesAsync.
 * Creating and deleting the person record itself is handed to IPersonService, and outcomes are
 * reported as ResponseDetailDTO values with an error flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DrasaRix;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services;

public class ContactPersonsService : IContactPersonsService
{
    /// <summary>
    /// Entity sets are queried straight off this abstraction, while saving and entry-state changes
    /// go through its Instance context.
    /// </summary>
    private readonly IAuthApplicationDbContext _db;
    /// <summary>
    /// Used only to create and delete person records, so those rules stay with the person service.
    /// </summary>
    private readonly IPersonService _personService;

    public ContactPersonsService(IAuthApplicationDbContext db, IPersonService personService)
    {
        _db = db;
        _personService = personService;
    }

    /// <summary>
    /// For a company client this flags the matching link row as inactive; for any other client it
    /// deactivates the client's own Person and ignores contactPersonId. An unknown client id
    /// returns without saving anything.
    /// </summary>
    public async Task SoftDeleteClientContactPerson (int clientId, int contactPersonId)
    {
        var client = await _db.AuthClientsOlds
            .Include(c => c.Person)
            .Include(c => c.Company)
            .ThenInclude(c => c.AuthCompanyContactPeople)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client == null)
        {
            return;
        }

        // IsCompany is nullable, and GetValueOrDefault turns null into false, so such clients take
        // the person branch.
        if (client.IsCompany.GetValueOrDefault())
        {
            if (client.Company != null)
            {
                // Matched on PersonId, not on the link row's own Id; only the first matching link
                // is flagged.
                var contactPerson = client.Company.AuthCompanyContactPeople
                    .FirstOrDefault(cp => cp.PersonId == contactPersonId);
                if (contactPerson != null)
                {
                    contactPerson.IsInactive = true;
                }
            }
        }
        else
        {
            if (client.Person != null)
            {
                client.Person.IsActive = false;
            }
        }

        // Runs even when no branch changed anything, which then just saves nothing.
        await _db.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Loads every client of the unit and collects matches from each one. For company clients this
    /// runs one extra query per client, and a company shared by several clients adds its matches
    /// once per client. Both sides are trimmed before an exact comparison, so a stored " 555 "
    /// matches "555". Inactive flags are not looked at here.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetContactPersonsByPhoneNumberAsync(string phoneNumber, int unitId)
    {
        var contactPersons = new List<PersonDTO>();

        var clients = await _db.AuthClientsOlds
            .Include(c => c.Person)
            .Where(c => c.UnitId == unitId)
            .ToListAsync();

        foreach (var client in clients)
        {
            // A client with IsCompany null or false is checked against its own Person instead.
            if (client.IsCompany == true)
            {
                // Unlike GetContactPersonsForCompanyAsync, link rows flagged IsInactive are not
                // filtered out.
                var companyContactPersons = await _db.AuthCompanyContactPeople
                    .Where(cp => cp.CompanyId == client.CompanyId && cp.Person != null && cp.Person.PhoneNumber != null && cp.Person.PhoneNumber.Trim() == phoneNumber.Trim())
                    .Select(cp => new PersonDTO(cp.Person!))
                    .ToListAsync();

                contactPersons.AddRange(companyContactPersons);
            }
            else if (client.Person != null && client.Person.PhoneNumber != null && client.Person.PhoneNumber.Trim() == phoneNumber.Trim())
            {
                contactPersons.Add(new PersonDTO(client.Person));
            }
        }

        return contactPersons;
    }

    /// <summary>
    /// Returns the persons of the company's active links, where IsInactive null counts as active.
    /// An unknown company id yields an empty list, and links without a loaded Person are skipped.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetContactPersonsForCompanyAsync(int companyId)
    {
        var company = await _db.AuthCompanies
            .Include(p => p.AuthCompanyContactPeople)
            .ThenInclude(cp => cp.Person)
            .FirstOrDefaultAsync(c => c.Id == companyId);

        var contactPersons = new List<PersonDTO>();

        if (company != null)
        {
            foreach (var contactPerson in company.AuthCompanyContactPeople)
            {
                if (contactPerson.Person != null)
                {
                    if (contactPerson.IsInactive == null || contactPerson.IsInactive == false)
                    {
                        contactPersons.Add(new PersonDTO(contactPerson.Person));
                    }
                }
            }
        }

        return contactPersons;
    }

    /// <summary>
    /// Same active-link filter as GetContactPersonsForCompanyAsync, plus a case-insensitive
    /// substring match on last name, first name or email. For example, query "ann" matches
    /// FirstName "Joanne". An empty query matches every active contact that has at least one of
    /// those fields set, since Contains("") is true.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetContactPersonsForCompanyByQueryAsync(int companyId, string query)
    {
        var company = await _db.AuthCompanies
            .Include(c => c.AuthCompanyContactPeople)
            .ThenInclude(cp => cp.Person)
            .FirstOrDefaultAsync(c => c.Id == companyId);

        var contactPersons = new List<PersonDTO>();

        if (company != null)
        {
            foreach (var companyContactPerson in company.AuthCompanyContactPeople)
            {
                var contactPerson = companyContactPerson.Person;
                if (contactPerson != null && (companyContactPerson.IsInactive == null || companyContactPerson.IsInactive == false) &&
                    ((contactPerson.LastName != null && contactPerson.LastName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (contactPerson.FirstName != null && contactPerson.FirstName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (contactPerson.EmailAddress != null && contactPerson.EmailAddress.Contains(query, StringComparison.OrdinalIgnoreCase))))
                {
                    contactPersons.Add(new PersonDTO(contactPerson));
                }
            }
        }

        return contactPersons;
    }

    /// <summary>
    /// A company client with a CompanyId gets its company's active contacts. Any other client gets
    /// its own Person, provided IsActive is null or true. A company client whose CompanyId is null
    /// falls to the person branch.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetContactPersonsForClientAsync(int clientId)
    {
        var contactPersons = new List<PersonDTO>();

        var client = await _db.AuthClientsOlds
            .Include(p => p.Person)
            .Include(p => p.Company)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client != null)
        {
            if (client.CompanyId != null && client.IsCompany == true)
            {
                var companyContactPersons = await GetContactPersonsForCompanyAsync(client.CompanyId.Value);
                contactPersons.AddRange(companyContactPersons);
            }
            else
            {
                if (client.Person != null && (client.Person.IsActive == null || client.Person.IsActive == true))
                {
                    contactPersons.Add(new PersonDTO(client.Person));
                }
            }
        }

        return contactPersons;
    }

    /// <summary>
    /// Maps every link row of the company, active or not. Person is included so the DTO constructor
    /// can read it.
    /// </summary>
    public async Task<IEnumerable<CompanyContactPersonDTO>> GetContactPersonForCompanyDataSource(int companyId, UserDTO currentUser)
    {
        var contactPersonsRows = await _db.AuthCompanyContactPeople
            .Include(c => c.Person)
            .Where(c => c.CompanyId == companyId)
            .ToListAsync();

        var contactPersonsViewModel = new List<CompanyContactPersonDTO>();
        foreach (var contactPerson in contactPersonsRows)
        {
            CompanyContactPersonDTO companyContactPerson = new CompanyContactPersonDTO(contactPerson);
            contactPersonsViewModel.Add(companyContactPerson);
        }
        return contactPersonsViewModel;
    }

    /// <summary>
    /// Lists every person in the company's unit, not only the company's contacts.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetPersonsSimpleList(int companyId)
    {
        var company = await _db.AuthCompanies.FirstOrDefaultAsync(x => x.Id == companyId);
        // Persons are matched on the company's UnitId, so the company lookup must come first.
        var personsRows = await _db.AuthPersons.Where(x => x.UnitId == company.UnitId).ToListAsync();

        var viewModelPersons = new List<PersonDTO>();
        foreach (var person in personsRows)
        {
            PersonDTO PersonDTO = new PersonDTO(person);
            viewModelPersons.Add(PersonDTO);
        }
        return viewModelPersons;
    }

    /// <summary>
    /// Unlike GetContactPersonForCompanyDataSource, Person is not included, so the DTOs are built
    /// from the link rows alone.
    /// </summary>
    public async Task<IEnumerable<CompanyContactPersonDTO>> GetContactPersonsSimpleList(int companyId)
    {
        var contactPersonsRows = await _db.AuthCompanyContactPeople.Where(x => x.CompanyId == companyId).ToListAsync();

        var contactPersonsViewModel = new List<CompanyContactPersonDTO>();
        foreach (var contactPerson in contactPersonsRows)
        {
            CompanyContactPersonDTO companyContactPerson = new CompanyContactPersonDTO(contactPerson);
            contactPersonsViewModel.Add(companyContactPerson);
        }
        return contactPersonsViewModel;
    }

    /// <summary>
    /// Looks up a single link row by its own Id, with its Person loaded.
    /// </summary>
    public async Task<CompanyContactPersonDTO?> GetContactPersonForCompany(int id)
    {
        return new CompanyContactPersonDTO(await _db.AuthCompanyContactPeople.Include(x => x.Person).FirstOrDefaultAsync(c => c.Id == id));
    }

    /// <summary>
    /// Builds a new link row from the DTO and returns its key. The key is read after
    /// SaveChangesAsync, so any value generated by the store is already filled in.
    /// </summary>
    public async Task<int> AddContactPersonToCompany(CompanyContactPersonDTO contactPersonDto, UserDTO currentUser)
    {
        var company = await _db.AuthCompanies.FirstOrDefaultAsync(x => x.Id == contactPersonDto.CompanyId);
        // The company's unit is copied onto the DTO before the entity is built, so the new row
        // gets that unit whatever the caller sent.
        contactPersonDto.UnitId = company.UnitId;           
        var newContactPerson = new AuthCompanyContactPerson(contactPersonDto);
        _db.AuthCompanyContactPeople.Add(newContactPerson);

        await _db.Instance.SaveChangesAsync();
        return newContactPerson.Id;
    }

    public async Task<CompanyContactPersonDTO> EditContactPersonForCompany(CompanyContactPersonDTO contactPersonDto, UserDTO currentUser)
    {
        var contactPersonRow = await _db.AuthCompanyContactPeople.FirstOrDefaultAsync(c => c.Id == contactPersonDto.Id);

        // Only the linked person changes; no other DTO field is written back, and the DTO is
        // returned as it was passed in.
        contactPersonRow.PersonId = contactPersonDto.Person.Id;
        // Marking the entry Modified makes the save write every column of the row, not only
        // PersonId.
        _db.Instance.Entry(contactPersonRow).State = EntityState.Modified;
        await _db.Instance.SaveChangesAsync();

        return contactPersonDto;
    }

    /// <summary>
    /// Hard-deletes the link row by its key, unlike the soft delete above; the result is true once
    /// the save completes.
    /// </summary>
    public async Task<bool> DeleteContactPersonForCompany(int id, UserDTO currentUser)
    {
        var contactPerson = await _db.AuthCompanyContactPeople.FindAsync(id);
        _db.AuthCompanyContactPeople.Remove(contactPerson);
        await _db.Instance.SaveChangesAsync();

        return true;
    }

    /// <summary>
    /// A company client gets a new link row to an existing person. Any other client gets personId
    /// as its single contact, replacing whatever was set; the person's existence is checked only in
    /// the company branch.
    /// </summary>
    public async Task<ResponseDetailDTO> AddExistingContactPersonToClientAsync(int clientId, int personId, UserDTO currentUser)
    {
        var client = await _db.AuthClientsOlds
            .Include(p => p.Company)
            .ThenInclude(c => c.AuthCompanyContactPeople)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client == null)
        {
            return new ResponseDetailDTO("Client not found", true);
        }

        // A company client whose Company did not load is handled by the else branch.
        if (client != null && client.IsCompany == true && client.Company != null)
        {
            var personExists = await _db.AuthPersons.AnyAsync(p => p.Id == personId);
            if (!personExists)
            {
                return new ResponseDetailDTO("Contact person not found", true);
            }

            // Checked against the links already included with the company, so no extra query is
            // needed to reject a duplicate.
            var alreadyHasContactPerson = client.Company.AuthCompanyContactPeople.Any(cp => cp.PersonId == personId && cp.CompanyId == client.CompanyId);
            if (alreadyHasContactPerson)
            {
                return new ResponseDetailDTO("Contact person already associated with this company", true);
            }
            // Adding to the tracked navigation collection is enough for the save to insert the
            // row.
            client.Company.AuthCompanyContactPeople.Add(new AuthCompanyContactPerson
            {
                UnitId = client.UnitId,
                CompanyId = client.CompanyId,
                PersonId = personId
            
            });
        }
        else
        {
            client.PersonId = personId;
        }

        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Contact person added successfully");
    }

    /// <summary>
    /// Detaches a contact without deleting the person. For a company client it removes the matching
    /// link from the company's collection. For any other client it clears PersonId whatever
    /// personId was passed.
    /// </summary>
    public async Task<ResponseDetailDTO> RemoveContactPersonFromClientAsync(int clientId, int personId, UserDTO currentUser)
    {
        var client = await _db.AuthClientsOlds
            .Include(p => p.Company)
            .ThenInclude(c => c.AuthCompanyContactPeople)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client == null)
        {
            return new ResponseDetailDTO("Cliet not found", true);
        }

        if (client != null && client.IsCompany == true && client.Company != null)
        {
            var contactPerson = client.Company.AuthCompanyContactPeople.FirstOrDefault(cp => cp.PersonId == personId && cp.CompanyId == client.CompanyId);
            if (contactPerson != null)
            {
                client.Company.AuthCompanyContactPeople.Remove(contactPerson);
            }
            else
            {
                return new ResponseDetailDTO("Contact person not found in the company's contact list", true);
            }
        }
        else
        {
            client.PersonId = null;
        }

        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Contact person removed successfully");
    }
    /// <summary>
    /// Unlinks the contact and deletes the person record through the person service. For a
    /// non-company client this happens only when personId is the client's current contact;
    /// otherwise an error is returned and nothing is saved.
    /// </summary>
    public async Task<ResponseDetailDTO> DeleteContactPersonFromClientAsync(int clientId, int personId, UserDTO currentUser)
    {
        var client = await _db.AuthClientsOlds
            .Include(c => c.Company)
            .ThenInclude(company => company.AuthCompanyContactPeople)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client == null)
        {
            return new ResponseDetailDTO("Client not found", true);
        }

        if (client.IsCompany == true && client.Company != null)
        {
            var contactPerson = client.Company.AuthCompanyContactPeople
                .FirstOrDefault(cp => cp.PersonId == personId && cp.CompanyId == client.CompanyId);
            if (contactPerson != null)
            {
                client.Company.AuthCompanyContactPeople.Remove(contactPerson);

                // The person is looked up first, so the service is called only for a person that
                // exists.
                var person = await _db.AuthPersons.FirstOrDefaultAsync(p => p.Id == personId);
                if (person != null)
                {
                    await _personService.DeletePerson(personId, currentUser);
                }
            }
            else
            {
                return new ResponseDetailDTO("Contact person not found in the company's contact list", true);
            }
        }
        else if (client.PersonId == personId)
        {
            client.PersonId = null;
            // The person service is called before this method's own SaveChangesAsync, so the
            // cleared PersonId is saved afterwards.
            await _personService.DeletePerson(personId, currentUser);
        }
        else
        {
            return new ResponseDetailDTO("Contact person not found", true);
        }

        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Contact person deleted successfully");
    }

    /// <summary>
    /// Creates the person first, then links it to the client the same way as
    /// AddExistingContactPersonToClientAsync. If creation reports an error, that response is
    /// returned unchanged and nothing is linked. The success response carries the new person's id.
    /// </summary>
    public async Task<ResponseDetailDTO> CreatePersonAndAddAsClientContactAsync(int clientId, PersonDTO person, UserDTO currentUser)
    {
        var client = await _db.AuthClientsOlds
            .Include(p => p.Company)
            .ThenInclude(c => c.AuthCompanyContactPeople)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client == null)
        {
            return new ResponseDetailDTO("Client not found", true);
        }

        var createdPerson = await _personService.AddPerson(person, currentUser);
        if (createdPerson.Err)
        {
            return createdPerson;
        }

        if (client.IsCompany == true && client.Company != null)
        {
            var companyContactPerson = new AuthCompanyContactPerson
            {
                CompanyId = client.CompanyId,
                PersonId = createdPerson.Id,
                UnitId = client.UnitId
            };
            client.Company.AuthCompanyContactPeople.Add(companyContactPerson);
        }
        else
        {
            // For a non-company client the new person replaces any existing contact.
            client.PersonId = createdPerson.Id;
        }
        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Contact person added successfully", false, null, createdPerson.Id);
    }

    /// <summary>
    /// Search counterpart of GetContactPersonsForClientAsync. Company clients use
    /// GetContactPersonsForCompanyByQueryAsync, and other clients have their active Person checked
    /// with the same three case-insensitive field matches.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetContactPersonsForClientByQueryAsync(int clientId, string query, int unitId, UserDTO currentUser)
    {
        var contactPersons = new List<PersonDTO>();

        var client = await _db.AuthClientsOlds
            .Include(p => p.Person)
            .Include(p => p.Company)
            .FirstOrDefaultAsync(c => c.Id == clientId);

        if (client != null)
        {
            if (client.CompanyId != null && client.IsCompany == true)
            {
                var companyContactPersons = await GetContactPersonsForCompanyByQueryAsync(client.CompanyId.Value, query);
                contactPersons.AddRange(companyContactPersons);
            }
            else
            {
                var person = client.Person;
                if (person != null && (person.IsActive == null || person.IsActive == true) &&
                    ((person.LastName != null && person.LastName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (person.FirstName != null && person.FirstName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (person.EmailAddress != null && person.EmailAddress.Contains(query, StringComparison.OrdinalIgnoreCase))))
                {
                    contactPersons.Add(new PersonDTO(person));
                }
            }
        }

        return contactPersons;
    }
}
