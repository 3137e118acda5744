/*
 * Reads and writes client records through the injected database context and maps them into
 * ClientDTO objects for callers. Most methods pick a unit the same way: a super admin may name any
 * unit, while other users are held to their own UnitId, or 0 when it is null. Read methods load
 * each client's person, company, language and unit before mapping. Write methods save through the
 * context's Instance and report the outcome as a ResponseDetailDTO. The phone and email lookups
 * search both a client's own person and the contact people of companies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelviLin.Interfaces;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
using DrasaRixDB.Models;
using Microsoft.EntityFrameworkCore;

namespace MelviLin.Services
{
    public class ClientService : IClientService
    {
        /// <summary>
        /// Supplies the client, person and company sets that every method queries, plus the
        /// Instance used for saving.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;

        public ClientService(IAuthApplicationDbContext db)
        {
            this._db = db;
        }

        /// <summary>
        /// Works in two stages and does not take the current user, so the unit comes only from the
        /// caller. Both the stored number and the argument are trimmed, so " 600 " matches "600".
        /// Only the first matching person is checked; if that person has no client, the company
        /// stage runs instead of trying another person.
        /// </summary>
        public async Task<ClientDTO> GetClientByContactPersonPhoneNumberAsync(string phoneNumber, int unitId)
        {
            // First try to find a person with matching phone number
            AuthPerson? person = await this._db.AuthPersons.FirstOrDefaultAsync(p => p.UnitId == unitId && p.PhoneNumber != null && p.PhoneNumber.Trim() == phoneNumber.Trim());

            if (person != null)
            {
                // If we found a matching person, look for a client associated with this person
                AuthClientsOld? client = await this._db.AuthClientsOlds.FirstOrDefaultAsync(c => c.UnitId == unitId && c.PersonId == person.Id);

                if (client != null)
                {
                    // Return client information with the person's contact details
                    return new ClientDTO
                    {
                        Id = client.Id,
                        Name = client.Name,
                        IsCompany = client.IsCompany.GetValueOrDefault(),
                        CompanyId = client.CompanyId,
                        PersonId = client.PersonId
                    };
                }
            }

            // If no client found directly by person, check for clients associated with companies that have this contact person
            AuthCompany? company = await this._db.AuthCompanies.Include(company => company.AuthCompanyContactPeople)
                .ThenInclude(contact => contact.Person)
                .FirstOrDefaultAsync(c => c.UnitId == unitId && c.AuthCompanyContactPeople.Any(p => p.Person != null && p.Person.PhoneNumber != null && p.Person.PhoneNumber.Trim() == phoneNumber.Trim()));

            // The company stage is reached both when no person matched and when the matched person
            // had no client of their own.
            if (company != null)
            {
                // Find client that refers to this company
                AuthClientsOld? client = await this._db.AuthClientsOlds.FirstOrDefaultAsync(c => c.UnitId == unitId && c.CompanyId == company.Id);

                if (client != null)
                {
                    // Return client information associated with the company
                    return new ClientDTO
                    {
                        Id = client.Id,
                        Name = client.Name,
                        IsCompany = client.IsCompany.GetValueOrDefault(),
                        CompanyId = client.CompanyId,
                        PersonId = client.PersonId
                    };
                }
            }

            // Neither stage found a client, so the result is null.
            return null;
        }

        public async Task<IEnumerable<ClientDTO>> GetAllClientsAsync(UserDTO currentUser, int unitId)
        {
            // Example: a non-admin whose UnitId is null gets 0, so only clients stored with UnitId
            // 0 are returned, whatever unitId was passed.
            int effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            var clients = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Company)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Where(c => c.UnitId == effectiveUnitId)
                .ToListAsync();

            // The list is already loaded, so the Select only maps entities in memory when the
            // result is enumerated.
            return clients.Select(x => new ClientDTO(x, x.Company, x.Language, x.Person, x.Unit));
        }

        public async Task<ClientDTO?> GetClientByIdAsync(int clientId, UserDTO currentUser)
        {
            var client = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Company)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Where(c => c.Id == clientId)
                .FirstOrDefaultAsync();

            // The unit check runs after loading, so a client in another unit returns the same null
            // as a missing id.
            if (client == null || (!currentUser.IsSuperAdmin && client.UnitId != (currentUser.UnitId ?? 0))) return null;

            return new ClientDTO(client, client.Company, client.Language, client.Person, client.Unit);
        }

        public async Task<IEnumerable<ClientDTO>> GetAllClientsInUnitAsync(int unitId, UserDTO currentUser)
        {
            // Uses the same unit rule and filter as GetAllClientsAsync; only the parameter order
            // differs.
            int effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            var clients = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Company)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Where(c => c.UnitId == effectiveUnitId)
                .ToListAsync();

            return clients.Select(x => new ClientDTO(x, x.Company, x.Language, x.Person, x.Unit));
        }

        public async Task<ResponseDetailDTO> AddClientAsync(ClientDTO clientDTO, UserDTO currentUser, int unitId)
        {
            // The DTO's own UnitId is ignored here: a super admin's client goes to the unitId
            // argument, and anyone else's to their own unit (0 when null).
            var client = new AuthClientsOld(clientDTO)
            {
                UnitId = currentUser.IsSuperAdmin ? unitId : currentUser.UnitId.GetValueOrDefault()
            };

            try
            {
                // Building the value from raw ticks gives a DateTime whose Kind is Unspecified,
                // even though the ticks come from UTC.
                client.CreationDate = new DateTime(DateTime.UtcNow.Ticks);
                this._db.AuthClientsOlds.Add(client);
                // client.Id is read only after this save, so the response can carry a key the
                // store generated.
                await this._db.Instance.SaveChangesAsync();

                return new ResponseDetailDTO($"Client added successfully", false, null, client.Id, null);
            }
            catch (Exception)
            {
                // Any exception from the save turns into this error response, and the exception's
                // details are dropped.
                return new ResponseDetailDTO($"Failed to add client", true);
            }
        }

        public async Task<ResponseDetailDTO> UpdateClientAsync(int id, ClientDTO clientDTO, UserDTO currentUser)
        {
            // FindAsync returns an entity the context already tracks, if there is one, before it
            // queries the database.
            var clientToUpdate = await this._db.AuthClientsOlds.FindAsync(id);
            // A client outside the user's unit gives the same "not found" reply as a missing one,
            // so the caller cannot tell the two apart.
            if (clientToUpdate == null || (!currentUser.IsSuperAdmin && clientToUpdate.UnitId != (currentUser.UnitId ?? 0))) return new ResponseDetailDTO($"Client not found", true);

            clientToUpdate.ModifiedDate = new DateTime(DateTime.UtcNow.Ticks);
            // Each field below is overwritten with the DTO's value, even when that value is null.
            clientToUpdate.Name = clientDTO.Name;
            clientToUpdate.Description = clientDTO.Description;
            clientToUpdate.PaymentDays = clientDTO.PaymentDays;
            clientToUpdate.IsCompany = clientDTO.IsCompany;
            clientToUpdate.CompanyId = clientDTO.CompanyId;
            clientToUpdate.PersonId = clientDTO.PersonId;
            // Only a super admin can move a client to the DTO's unit; for anyone else the stored
            // unit stays as it is.
            clientToUpdate.UnitId = currentUser.IsSuperAdmin ? clientDTO.UnitId : clientToUpdate.UnitId;

            await this._db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO($"Client updated successfully", false);
        }

        public async Task<ResponseDetailDTO> DeleteClientAsync(int id, UserDTO currentUser)
        {
            var clientToDelete = await this._db.AuthClientsOlds.FindAsync(id);
            if (clientToDelete == null || (!currentUser.IsSuperAdmin && clientToDelete.UnitId != (currentUser.UnitId ?? 0))) return new ResponseDetailDTO($"Client not found", true);

            // Remove only marks the entity; the row is deleted by the save that follows.
            this._db.AuthClientsOlds.Remove(clientToDelete);
            await this._db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO($"Client deleted successfully", false);
        }

        public async Task<IEnumerable<ClientDTO>> GetAllClientsWithQueryAsync(string query, int unitId, UserDTO currentUser)
        {
            // Example: the query "Ana" becomes "ana" and matches a client named "Banana", a
            // company name containing it, or a person's first or last name.
            query = query?.ToLower();
            // The unit rule runs first, so matches from other units are never returned to
            // non-admins.
            int effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);

            var clients = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Company)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Where(c => c.UnitId == effectiveUnitId && (c.Name.ToLower().Contains(query) ||
                                                  (c.Company != null && c.Company.Name.ToLower().Contains(query)) ||
                                                  (c.Person != null && c.Person.FirstName.ToLower().Contains(query)) ||
                                                  (c.Person != null && c.Person.LastName.ToLower().Contains(query))))
                .ToArrayAsync();

            return clients.Select(x => new ClientDTO(x, x.Company, x.Language, x.Person, x.Unit));
        }

        public async Task<ClientDTO?> GetClientByNameAsync(string name, UserDTO currentUser)
        {
            // A super admin searches every unit; anyone else searches only their own unit.
            var client = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Company)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Where(c => (currentUser.IsSuperAdmin || c.UnitId == (currentUser.UnitId ?? 0)) && c.Name != null && c.Name.ToLower().Contains(name.ToLower()))
                .FirstOrDefaultAsync();

            // The name is matched as a substring, and the query has no ordering, so when several
            // clients match, which one comes back is not fixed.
            if (client == null) return null;

            return new ClientDTO(client, client.Company, client.Language, client.Person, client.Unit);
        }

        public async Task<ClientDTO?> GetUnknownClient(int unitId)
        {
            // Finds the unit's catch-all client, marked by its company's Cif "UNKNOWN", with no
            // check against any user.
            var client = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Company)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Where(c => c.UnitId == unitId && c.Company != null && c.Company.Cif == "UNKNOWN")
                .FirstOrDefaultAsync();

            // Null means the unit has no such placeholder client.
            if (client == null) return null;

            return new ClientDTO(client, client.Company, client.Language, client.Person, client.Unit);
        }

        /// <summary>
        /// Clients with IsCompany false match on their own person's email. Clients with IsCompany
        /// true match on the email of any company contact person. A client whose IsCompany is null
        /// never matches.
        /// </summary>
        public async Task<ClientDTO?> GetClientByContactPersonsEmailAsync(int unitId, string email, UserDTO currentUser)
        {
            int effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            var client = await this._db.AuthClientsOlds
                .Include(c => c.Person)
                .Include(c => c.Language)
                .Include(c => c.Unit)
                .Include(c => c.Company)
                .ThenInclude(comp => comp.AuthCompanyContactPeople)
                .ThenInclude(cp => cp.Person)

                .Where(c => c.UnitId == effectiveUnitId 
                    && ((c.IsCompany != null && c.IsCompany == false && c.Person != null && c.Person.EmailAddress != null && c.Person.EmailAddress.Trim() == email)
                    || (c.IsCompany != null && c.IsCompany == true && c.Company != null && c.Company.AuthCompanyContactPeople.Any(cp => cp.Person != null && cp.Person.EmailAddress != null 
                        && cp.Person.EmailAddress.Trim() == email))))
                .FirstOrDefaultAsync();

            // Returns null when no client in the chosen unit has this email on either path.
            if (client == null) return null;

            return new ClientDTO(client, client.Company, client.Language, client.Person, client.Unit);
        }
    }
}
