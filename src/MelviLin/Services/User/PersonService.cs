/*
 * Manages person records and their addresses through an Entity Framework context. List and lookup
 * methods read persons with their address links and map them to PersonDTO, while the add, edit,
 * sync and delete methods write persons, addresses and the link rows between them. Listing, CNP
 * lookup and the three-argument add work within one unit: super admins may pick the unit, and
 * other users are held to their own UnitId, or 0 when they have none. A person counts as active
 * when IsActive is true or null, and soft deletion sets it to false. Write methods call
 * SaveChangesAsync several times, so each save commits on its own and a later failure does not
 * undo earlier steps.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Services.User;

public class PersonService : IPersonService
{
    /// <summary>
    /// Context shared by all methods; entity sets are read through it and changes are saved through
    /// its Instance.
    /// </summary>
    private readonly IAuthApplicationDbContext _db;
    /// <summary>
    /// Used only by the AddPerson overloads, which create each address through it and read back the
    /// new address Id.
    /// </summary>
    private readonly IAddressService _addressService;
    /// <summary>
    /// Writes the person-address link rows for the AddPerson overloads; edit, sync and delete work
    /// on the context's link set directly.
    /// </summary>
    private readonly IPersonAddress _personAddress;

    public PersonService(IAuthApplicationDbContext db, IAddressService addressService,IPersonAddress personAddress)
    {
        _db = db;
        _addressService = addressService;
        _personAddress = personAddress;
    }

    /// <summary>
    /// Returns active persons (IsActive true or null) of one unit, with their addresses. A super
    /// admin may choose the unit through unitId and falls back to their own UnitId when it is null.
    /// For anyone else, unitId is ignored and their own UnitId is used, or 0 when they have none.
    /// Example: a non-admin with UnitId 4 who asks for unit 9 gets unit 4.
    /// </summary>
    public async Task<IEnumerable<PersonDTO>> GetAllPersons(UserDTO currentUser, int? unitId)
    {
        List<PersonDTO> persons=new List<PersonDTO>();
        if (currentUser.IsSuperAdmin)
        {
            if (unitId == null)
            {
                unitId = currentUser.UnitId;
            }
             // The query runs first with ToListAsync, and the mapping to PersonDTO with its
             // address list then runs in memory on the loaded rows.
             persons = (await _db.AuthPersons
                .Include(p => p.AuthPersonAddresses)
                .ThenInclude(x => x.Address) 
                .Where(x => x.UnitId == unitId && (x.IsActive == true || x.IsActive == null))
                .ToListAsync())
                .Select(person => new PersonDTO(person, person.AuthPersonAddresses.Select(x => x.Address).ToList()))
                .ToList();
        }
        else
        {
            unitId = currentUser.UnitId ?? 0;
             persons = (await _db.AuthPersons
            .Include(p => p.AuthPersonAddresses)
            .ThenInclude(x => x.Address)
                .Where(x => x.UnitId == unitId && (x.IsActive == true || x.IsActive == null))
                .ToListAsync())
            .Select(person => new PersonDTO(person, person.AuthPersonAddresses.Select(x => x.Address).ToList()))
            .ToList();
        }
        


        return persons;
    }
    /// <summary>
    /// Finds one active person in the caller's effective unit by exact match on the
    /// whitespace-stripped CNP, then reloads that person by id with addresses.
    /// </summary>
    public async Task<PersonDTO?> GetPersonByCnp(string cnp, UserDTO currentUser, int unitId)
    {
        // All whitespace is removed, not only at the ends: " 123 45 " becomes "12345". Null, empty
        // or all-blank input ends as an empty string and returns null below.
        var normalized = string.IsNullOrWhiteSpace(cnp)
            ? string.Empty
            : new string(cnp.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (normalized.Length == 0)
        {
            return null;
        }

        // The unitId argument only counts for super admins, as in GetAllPersons.
        var effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);

        // Only the id is selected, cast to int? so that no match yields null rather than 0.
        // Ordering by Id makes the lowest id win when the same CNP occurs more than once in the
        // unit.
        var personId = await _db.AuthPersons
            .Where(p => p.UnitId == effectiveUnitId
                        && (p.IsActive == true || p.IsActive == null)
                        && p.PersonalIdentificationNumber == normalized)
            .OrderBy(p => p.Id)
            .Select(p => (int?)p.Id)
            .FirstOrDefaultAsync();

        // A second query through GetPersonById loads the addresses, and that lookup is by id
        // alone.
        return personId == null ? null : await GetPersonById(personId.Value, currentUser);
    }
    /// <summary>
    /// Loads by primary key alone, with no unit or active filter, so inactive persons are returned
    /// too; returns null when no row has that id.
    /// </summary>
    public async Task<PersonDTO?> GetPersonById(int id, UserDTO currentUser)
    {
        var person = await _db.AuthPersons
            .Include(p => p.AuthPersonAddresses)
            .ThenInclude(pa => pa.Address) 
            .FirstOrDefaultAsync(p => p.Id == id);

        if (person == null) return null;

        var addresses = person.AuthPersonAddresses
            .Select(pa => pa.Address)
            .ToList();

        return new PersonDTO(person, addresses);
    }

    /// <summary>
    /// Inserts the person as active, keeping whatever unit the entity built from the DTO carries,
    /// then creates and links each address. The person is saved before the addresses so that
    /// person.Id exists for the link rows.
    /// </summary>
    public async Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser)
    {
        AuthPerson person = new AuthPerson(personDto);
        person.IsActive = true;
        _db.AuthPersons.Add(person);
        await _db.Instance.SaveChangesAsync();


        if (personDto.Addresses != null)
        {
            foreach (var addressDto in personDto.Addresses)
            {
                // Each address is stamped with the person's unit before it is created.
                addressDto.UnitId = person.UnitId;
               
                
                // Adaugă adresa folosind AddressService
                var responseAddress = await _addressService.AddAddress(addressDto);
                // On the first address that fails, the method returns an error, but the person and
                // any addresses already created stay saved.
                if (!responseAddress.Err)
                {
                    PersonAddressDTO personAddress = new PersonAddressDTO
                    {
                        AddressId = responseAddress.Id,
                        PersonId = person.Id,
                        UnitId = person.UnitId,
                    };
                   await _personAddress.AddPersonAddress(personAddress, currentUser);
                }
                else
                {
                    return new ResponseDetailDTO("Failed to add address for person", true);
                }
            }
        }
 
        // On success, the new person Id travels back in the response.
        return new ResponseDetailDTO("Person added successfully", false,new Dictionary<string,string>(),person.Id);
    }

    /// <summary>
    /// Places the person in the caller's effective unit and rejects a CNP already held by a person
    /// there, returning the error key Person.PersonSameCNP. The check compares the CNP as given,
    /// without the whitespace removal that GetPersonByCnp does, and a null or empty CNP skips it.
    /// Only rows with IsActive exactly true count, so the CNP of a soft-deleted person can be added
    /// again.
    /// </summary>
    public async Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser,int unitId)
    {
        var effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
        var existingByCnp = string.IsNullOrEmpty(personDto.PersonalIdentificationNumber) ? null : await _db.AuthPersons
            .FirstOrDefaultAsync(p => p.PersonalIdentificationNumber == personDto.PersonalIdentificationNumber 
            && p.UnitId == effectiveUnitId && p.IsActive == true);
        if (existingByCnp != null)
        {
            return new ResponseDetailDTO("A person with the same CNP already exists", true,null,0,"Person.PersonSameCNP");
        }

        // The initializer runs after the constructor, so this UnitId replaces any unit taken from
        // the DTO.
        AuthPerson person = new AuthPerson(personDto)
        {
            UnitId = effectiveUnitId,
            IsActive = true
        };
        
        // Only set GenderId if it's specified and valid, otherwise leave it null
        if (personDto.GenderId != null && personDto.GenderId > 0)
        {
            person.GenderId = personDto.GenderId;
        }
        
        _db.AuthPersons.Add(person);
        try
        {
            await _db.Instance.SaveChangesAsync();
        }
        catch (Exception)
        {
            // The context is shared by the request: the failed row must not be saved again later.
            _db.Instance.Entry(person).State = EntityState.Detached;
            return new ResponseDetailDTO("Failed to add person", true);
        }

        // From here the flow matches the two-argument overload: addresses are created one by one
        // and linked, and the first failure returns an error while the saved person stays.
        if (personDto.Addresses != null)
        {
            foreach (var addressDto in personDto.Addresses)
            {
                addressDto.UnitId = person.UnitId;
                
                // Adaugă adresa folosind AddressService
                var responseAddress = await _addressService.AddAddress(addressDto);
                if (!responseAddress.Err)
                {
                    PersonAddressDTO personAddress = new PersonAddressDTO
                    {
                        AddressId = responseAddress.Id,
                        PersonId = person.Id,
                        UnitId = person.UnitId,
                    };
                    await _personAddress.AddPersonAddress(personAddress, currentUser);
                }
                else
                {
                    return new ResponseDetailDTO("Failed to add address for person", true);
                }
            }
        }

        return new ResponseDetailDTO("Person added successfully", false,new Dictionary<string,string>(),person.Id);

    }

    /// <summary>
    /// Updates the person's name, CNP, email, phone and, when positive, GenderId. It then
    /// reconciles the addresses against personDto.Addresses when that list is not null; a null list
    /// leaves the addresses untouched. Any exception is caught and returned as an error response
    /// carrying its message.
    /// </summary>
    public async Task<ResponseDetailDTO> EditPerson(int id, PersonDTO personDto, UserDTO currentUser)
    {
        var person = await _db.AuthPersons
            .Include(p => p.AuthPersonAddresses)
            .ThenInclude(pa => pa.Address)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (person == null)
            return new ResponseDetailDTO("Person not found", true);
        
        try
        {
            // Update basic person info
            person.FirstName = personDto.FirstName;
            person.LastName = personDto.LastName;
            person.PersonalIdentificationNumber = personDto.PersonalIdentificationNumber;
            person.EmailAddress = personDto.EmailAddress;
            person.PhoneNumber = personDto.PhoneNumber;
            
            // Only update GenderId if it's specified and valid, preserve existing value otherwise
            if (personDto.GenderId != null && personDto.GenderId > 0)
            {
                person.GenderId = personDto.GenderId;
            }

            // Marking the entity Modified makes the next save write every column, not only the
            // changed ones.
            _db.Instance.Entry(person).State = EntityState.Modified;

            // Update addresses
            if (personDto.Addresses != null)
            {
                // Snapshot of the addresses linked before the edit. Newly added addresses are not
                // in it, so the removal pass below cannot touch them.
                var existingAddresses = person.AuthPersonAddresses.Select(pa => pa.Address).ToList();
                
                foreach (var addressDto in personDto.Addresses)
                {
                    // A DTO whose Id matches none of the linked addresses is treated as a new
                    // address, whatever its Id value.
                    var existingAddress = existingAddresses.FirstOrDefault(a => a.Id == addressDto.Id);
                    if (existingAddress != null)
                    {
                        // Update existing address
                        existingAddress.Country = addressDto.Country;
                        existingAddress.County = addressDto.County;
                        existingAddress.Settlement = addressDto.Settlement;
                        existingAddress.Village = addressDto.Village;
                        existingAddress.Street = addressDto.Street;
                        existingAddress.Number = addressDto.Number;
                        existingAddress.Block = addressDto.Block;
                        existingAddress.Sector = addressDto.Sector;
                        existingAddress.Floor = addressDto.Floor;
                        existingAddress.Apartment = addressDto.Apartment;
                        existingAddress.Stair = addressDto.Stair;
                        existingAddress.NumberInt = addressDto.NumberInt;
                        existingAddress.CountryCode = addressDto.CountryCode;
                        existingAddress.CountyCode = addressDto.CountyCode;
                        existingAddress.SettlementCode = addressDto.SettlementCode;
                        existingAddress.StreetCode = addressDto.StreetCode;
                        existingAddress.PostalCode = addressDto.PostalCode;
                        existingAddress.Latitude = addressDto.Latitude;
                        existingAddress.Longitude = addressDto.Longitude;
                        existingAddress.Type = addressDto.Type;

                        _db.Instance.Entry(existingAddress).State = EntityState.Modified;
                    }
                    else
                    {
                        // Add new address
                        var newAddress = new AuthAddress(addressDto)
                        {
                            UnitId = person.UnitId
                        };
                        _db.AuthAddresses.Add(newAddress);
                        // Saving here generates newAddress.Id for the link row. It also writes the
                        // pending person changes and any address updates made so far, so these
                        // stay even if a later step fails.
                        await _db.Instance.SaveChangesAsync();
                        
                        // Create person-address relation
                        var personAddress = new AuthPersonAddress
                        {
                            AddressId = newAddress.Id,
                            PersonId = person.Id,
                            UnitId = person.UnitId
                        };
                        _db.AuthPersonAddresses.Add(personAddress);
                    }
                }

                // Remove addresses that are not in the new list
                foreach (var existingAddress in existingAddresses.Where(ea => 
                    !personDto.Addresses.Any(ad => ad.Id == ea.Id)).ToList())
                {
                    var personAddress = person.AuthPersonAddresses.FirstOrDefault(pa => 
                        pa.AddressId == existingAddress.Id);
                    if (personAddress != null)
                    {
                        _db.AuthPersonAddresses.Remove(personAddress);
                    }
                    // The address row itself is deleted, not only the link.
                    _db.AuthAddresses.Remove(existingAddress);
                }
            }

            // Commits the remaining updates, the new link rows and the removals together.
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Person and addresses updated successfully", false,new Dictionary<string,string>(),person.Id);
        }
        catch (Exception ex)
        {
            return new ResponseDetailDTO($"Error updating person: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Hard delete in four separately saved steps: link rows, then the addresses they pointed to,
    /// then the person's paper rows, then the person. Links go first because they reference both
    /// the addresses and the person. A failure partway leaves the earlier steps committed.
    /// </summary>
    public async Task<ResponseDetailDTO> DeletePerson(int id, UserDTO currentUser)
    {
        // Fetch the person
        var person = await _db.AuthPersons.FindAsync(id);

        if (person == null)
        {
            return new ResponseDetailDTO("Person not found", true);
        }

        // Remove associated addresses
        var personAddresses = _db.AuthPersonAddresses
            .Where(pa => pa.PersonId == id)
            .ToList();
        _db.AuthPersonAddresses.RemoveRange(personAddresses); 
        await _db.Instance.SaveChangesAsync();

        var addressIds = personAddresses.Select(pa => pa.AddressId).ToList();
        // Only addresses that were linked to this person are deleted.
        var addressesToDelete = _db.AuthAddresses
            .Where(a => addressIds.Contains(a.Id))
            .ToList();
        _db.AuthAddresses.RemoveRange(addressesToDelete); // Delete the addresses
        await _db.Instance.SaveChangesAsync();
        
        // Paper rows carry the PersonId and are removed before the person row.
        var personPapers = await _db.AuthPersonPapers
            .Where(x => x.PersonId == person.Id)
            .ToListAsync();
        if (personPapers.Count != 0)
        {
            _db.AuthPersonPapers.RemoveRange(personPapers);
            await _db.Instance.SaveChangesAsync();
        }

        // Remove the person
        _db.AuthPersons.Remove(person);
        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Person deleted successfully", false);
    }
    /// <summary>
    /// Exact match on EmailAddress with no unit or active filter. When several persons share the
    /// email, the first row the database returns wins.
    /// </summary>
    public async Task<PersonDTO?> GetPersonByEmailAsync(string email, UserDTO currentUser)
    {
        // Fetch the person along with their associated addresses
        var person = await _db.AuthPersons
            .Include(p => p.AuthPersonAddresses)
            .ThenInclude(pa => pa.Address) // Include the associated addresses via the junction table
            .FirstOrDefaultAsync(p => p.EmailAddress == email);

        if (person == null)
            return null;

        // Map the addresses from AuthPersonAddresses
        var addresses = person.AuthPersonAddresses
            .Select(pa => pa.Address) // Extract the address from the junction table
            .ToList();

        // Map the person and their addresses to a DTO
        return new PersonDTO(person, addresses);
    }


    /// <summary>
    /// Returns the first person in unit uniId whose last name, first name or email contains query
    /// as a substring, with case sensitivity following the database collation. There is no
    /// ordering, so with several matches the database decides which one comes back, and inactive
    /// persons are not excluded.
    /// </summary>
    public async Task<PersonDTO?> GetPersonByQueryAsync(string query, int uniId, UserDTO currentUser)
    {
        // Fetch the person along with their associated addresses
        var person = await _db.AuthPersons
            .Include(p => p.AuthPersonAddresses)  // Include the associated addresses via the junction table
            .ThenInclude(pa => pa.Address)  // Include the address details
            .FirstOrDefaultAsync(u =>u.UnitId == uniId && (
                                     (u.LastName != null && u.LastName.Contains(query)) ||
                                     (u.FirstName != null && u.FirstName.Contains(query)) ||
                                     (u.EmailAddress != null && u.EmailAddress.Contains(query))));

        if (person == null)
            return null;

        // Map the addresses from AuthPersonAddresses
        var addresses = person.AuthPersonAddresses
            .Select(pa => pa.Address)  // Extract the address from the junction table
            .ToList();

        // Map the person and their addresses to a DTO
        return new PersonDTO(person, addresses);
    }
    
    /// <summary>
    /// Deactivates instead of deleting. Afterwards GetAllPersons and GetPersonByCnp skip the
    /// person, while lookups by id, email or query still return it. Addresses and links are kept.
    /// </summary>
    public async Task<ResponseDetailDTO> SoftDeletePerson(int id, UserDTO currentUser)
    {
        var person = await _db.AuthPersons.FindAsync(id);

        if (person == null)
        {
            return new ResponseDetailDTO("Person not found", true);
        }

        person.IsActive = false;
        _db.Instance.Entry(person).State = EntityState.Modified;
        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Person deactivated successfully", false);
    }
    
    /// <summary>
    /// Runs the same address reconciliation as EditPerson without touching person fields. Here the
    /// list is iterated directly, so a null list throws inside the try and comes back as an error
    /// response. An empty list removes every linked address.
    /// </summary>
    public async Task<ResponseDetailDTO> SyncPersonAddresses(int personId, List<AddressDTO> addresses, UserDTO currentUser)
    {
        var person = await _db.AuthPersons
            .Include(p => p.AuthPersonAddresses)
            .ThenInclude(pa => pa.Address)
            .FirstOrDefaultAsync(p => p.Id == personId);

        if (person == null)
            return new ResponseDetailDTO("Person not found", true);

        try
        {
            var existingAddresses = person.AuthPersonAddresses.Select(pa => pa.Address).ToList();
            
            foreach (var addressDto in addresses)
            {
                var existingAddress = existingAddresses.FirstOrDefault(a => a.Id == addressDto.Id);
                if (existingAddress != null)
                {
                    // Update existing address
                    existingAddress.Country = addressDto.Country;
                    existingAddress.County = addressDto.County;
                    existingAddress.Settlement = addressDto.Settlement;
                    existingAddress.Village = addressDto.Village;
                    existingAddress.Street = addressDto.Street;
                    existingAddress.Number = addressDto.Number;
                    existingAddress.Block = addressDto.Block;
                    existingAddress.Sector = addressDto.Sector;
                    existingAddress.Floor = addressDto.Floor;
                    existingAddress.Apartment = addressDto.Apartment;
                    existingAddress.Stair = addressDto.Stair;
                    existingAddress.NumberInt = addressDto.NumberInt;
                    existingAddress.CountryCode = addressDto.CountryCode;
                    existingAddress.CountyCode = addressDto.CountyCode;
                    existingAddress.SettlementCode = addressDto.SettlementCode;
                    existingAddress.StreetCode = addressDto.StreetCode;
                    existingAddress.PostalCode = addressDto.PostalCode;
                    existingAddress.Latitude = addressDto.Latitude;
                    existingAddress.Longitude = addressDto.Longitude;
                    existingAddress.Type = addressDto.Type;

                    _db.Instance.Entry(existingAddress).State = EntityState.Modified;
                }
                else
                {
                    // Add new address
                    var newAddress = new AuthAddress(addressDto)
                    {
                        UnitId = person.UnitId
                    };
                    _db.AuthAddresses.Add(newAddress);
                    // Saves each new address at once to get its Id for the link row, so new
                    // addresses and updates made so far persist even if a later step throws.
                    await _db.Instance.SaveChangesAsync();
                    
                    // Create person-address relation
                    var personAddress = new AuthPersonAddress
                    {
                        AddressId = newAddress.Id,
                        PersonId = person.Id,
                        UnitId = person.UnitId
                    };
                    _db.AuthPersonAddresses.Add(personAddress);
                }
            }

            // Remove addresses that are not in the new list
            foreach (var existingAddress in existingAddresses.Where(ea => 
                !addresses.Any(ad => ad.Id == ea.Id)).ToList())
            {
                var personAddress = person.AuthPersonAddresses.FirstOrDefault(pa => 
                    pa.AddressId == existingAddress.Id);
                if (personAddress != null)
                {
                    _db.AuthPersonAddresses.Remove(personAddress);
                }
                _db.AuthAddresses.Remove(existingAddress);
            }

            // Commits the remaining updates, link rows and removals.
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Addresses synced successfully", false, new Dictionary<string,string>(),person.Id);
        }
        catch (Exception ex)
        {
            return new ResponseDetailDTO($"Error syncing addresses: {ex.Message}", true);
        }
    }
}
