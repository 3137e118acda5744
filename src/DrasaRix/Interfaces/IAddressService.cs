/*
 * Declares asynchronous address operations: listing all AddressDTO records, fetching one by
 * integer id, adding one or a list, editing by id and deleting by id, with every write reported
 * through ResponseDetailDTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IAddressService
    {
        Task<IEnumerable<AddressDTO>> GetAllAddresses();
        Task<AddressDTO> GetAddressById(int id);
        Task<ResponseDetailDTO> AddAddress(AddressDTO addressDto);
        Task<ResponseDetailDTO> AddAddresses(List<AddressDTO> addressesDto);
        Task<ResponseDetailDTO> EditAddress(int id, AddressDTO addressDto);
        Task<ResponseDetailDTO> DeleteAddress(int id);
    }
}
