using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
namespace DrasaRix.Interfaces
{
    /// <summary>
    /// Person contract; most calls take the current user for scoping and auditing.
    /// </summary>
    public interface IPersonService
    {
        public Task<IEnumerable<PersonDTO>> GetAllPersons(UserDTO curentUser, int? unitId);
        public Task<PersonDTO> GetPersonById(int id, UserDTO curentUser);
        public Task<PersonDTO> GetPersonByCnp(string cnp, UserDTO currentUser, int unitId);
        /// <summary>
        /// Two AddPerson overloads exist; this one names the unit explicitly, the other takes no
        /// unit.
        /// </summary>
        public Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser, int unitId);
        public Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser);
        public Task<ResponseDetailDTO> EditPerson(int id, PersonDTO personDto, UserDTO currentUser);
        public Task<ResponseDetailDTO> DeletePerson(int id, UserDTO currentUser);
        public Task<PersonDTO> GetPersonByEmailAsync(string email, UserDTO currentUser);
        /// <summary>
        /// Finds one person from a free-text query inside the given unit.
        /// </summary>
        public Task<PersonDTO> GetPersonByQueryAsync(string query, int uniId, UserDTO currentUser);
        /// <summary>
        /// Soft delete al unei persoane, varianta fara stergere fizica a <see cref="DeletePerson"/>.
        /// </summary>
        Task<ResponseDetailDTO> SoftDeletePerson(int id, UserDTO currentUser);
        /// <summary>
        /// Delta-sync addresses of a person: Id==0 add, Id>0 edit, missing-but-existing delete.
        /// Scoped to the person — adding/deleting addresses of another person is rejected.
        /// </summary>
        Task<ResponseDetailDTO> SyncPersonAddresses(int personId, List<AddressDTO> addresses, UserDTO currentUser);
    }
}
