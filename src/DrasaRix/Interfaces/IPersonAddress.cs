using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    /// <summary>
    /// Person address contract; both operations take the current user so the implementation can
    /// check who changes the address.
    /// </summary>
    public interface IPersonAddress
    {
        /// <summary>
        /// Adds a person address to the database.
        /// </summary>
        /// <param name="personAddressesDTO">The person address data transfer object to be added.</param>
        public Task<ResponseDetailDTO> AddPersonAddress(PersonAddressDTO personAddressesDTO, UserDTO currentUser);

        /// <summary>
        /// Deletes a person address by its unique identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the person address to be deleted.</param>
        public Task<ResponseDetailDTO> DeletePersonAddress(int id, UserDTO currentUser);
    }
}
