/*
 * Declares client lookup and maintenance within a unit. Most members take the calling UserDTO.
 * Add, update and delete return a ResponseDetailDTO rather than the client. Clients can be found
 * by id, name, free-text query, contact-person email or contact-person phone number.
 */
namespace MelviLin.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using DrasaRixDB.Models.User;
    using MelviLin.Models;

    public interface IClientService
    {
        Task<IEnumerable<ClientDTO>> GetAllClientsAsync(UserDTO currentUser, int unitId);
        Task<ClientDTO> GetClientByIdAsync(int clientId, UserDTO currentUser);
        Task<ResponseDetailDTO> AddClientAsync(ClientDTO clientDTO, UserDTO currentUser, int unitId);
        Task<ResponseDetailDTO> UpdateClientAsync(int id, ClientDTO clientDTO, UserDTO currentUser);
        Task<ResponseDetailDTO> DeleteClientAsync(int id, UserDTO currentUser);
        Task<IEnumerable<ClientDTO>> GetAllClientsWithQueryAsync(string query, int unitId, UserDTO currentUser);
        Task<IEnumerable<ClientDTO>> GetAllClientsInUnitAsync(int unitId, UserDTO currentUser);
        Task<ClientDTO> GetClientByNameAsync(string name, UserDTO currentUser);
        /// <summary>
        /// Takes only a unit id and no user, so the result depends on the unit alone.
        /// </summary>
        Task<ClientDTO> GetUnknownClient(int unitId);
        Task<ClientDTO> GetClientByContactPersonsEmailAsync(int unitId, string email, UserDTO currentUser);
        Task<ClientDTO> GetClientByContactPersonPhoneNumberAsync(string phoneNumber, int unitId);
    }
}
