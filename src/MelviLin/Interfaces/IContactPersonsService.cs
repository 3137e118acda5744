/*
 * Declares contact-person operations in two groups: persons linked to a client, and contact
 * persons of a company. Most client-side writes return a ResponseDetailDTO. On the company side,
 * adding returns an int, editing returns the updated DTO and deleting returns a bool. Phone-number
 * lookup searches persons by unit rather than by client or company.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    public interface IContactPersonsService
    {
        Task<IEnumerable<PersonDTO>> GetContactPersonsForCompanyAsync(int companyId);

        Task<IEnumerable<PersonDTO>> GetContactPersonsForCompanyByQueryAsync(int companyId, string query);

        Task<IEnumerable<PersonDTO>> GetContactPersonsForClientAsync(int clientId);

        Task<IEnumerable<PersonDTO>> GetContactPersonsForClientByQueryAsync(int clientId, string query, int unitId, UserDTO currentUser);

        /// <summary>
        /// Links a person who already exists by id, whereas CreatePersonAndAddAsClientContactAsync
        /// takes a full PersonDTO to create one first.
        /// </summary>
        Task<ResponseDetailDTO> AddExistingContactPersonToClientAsync(int clientId, int personId, UserDTO currentUser);

        Task<ResponseDetailDTO> RemoveContactPersonFromClientAsync(int clientId, int personId, UserDTO currentUser);

        Task<ResponseDetailDTO> CreatePersonAndAddAsClientContactAsync(int clientId, PersonDTO person, UserDTO currentUser);

        /// <summary>
        /// Has the same parameters as RemoveContactPersonFromClientAsync, so the signature alone
        /// does not tell the two apart.
        /// </summary>
        Task<ResponseDetailDTO> DeleteContactPersonFromClientAsync(int clientId, int personId, UserDTO currentUser);

        Task<IEnumerable<CompanyContactPersonDTO>> GetContactPersonForCompanyDataSource(int companyId, UserDTO currentUser);

        Task<IEnumerable<PersonDTO>> GetPersonsSimpleList(int companyId);

        Task<IEnumerable<CompanyContactPersonDTO>> GetContactPersonsSimpleList(int companyId);

        Task<CompanyContactPersonDTO> GetContactPersonForCompany(int id);

        Task<int> AddContactPersonToCompany(CompanyContactPersonDTO contactPersonDto, UserDTO currentUser);

        Task<CompanyContactPersonDTO> EditContactPersonForCompany(CompanyContactPersonDTO contactPersonDto, UserDTO currentUser);

        Task<bool> DeleteContactPersonForCompany(int id, UserDTO currentUser);

        Task<IEnumerable<PersonDTO>> GetContactPersonsByPhoneNumberAsync(string phoneNumber, int unitId);

        /// <summary>
        /// Returns a bare Task with no result and takes no current user, so callers get no
        /// ResponseDetailDTO back.
        /// </summary>
        Task SoftDeleteClientContactPerson(int clientId, int contactPersonId);
    }
}
