/*
 * Declares adding a CompanyLocationDTO and deleting an entry by id, both on behalf of the current
 * user and both returning ResponseDetailDTO.
 */
using System.Threading.Tasks;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ICompanyAddress
    {
        Task<ResponseDetailDTO> AddCompanyAddress(CompanyLocationDTO personAddressesDTO, UserDTO currentUser);
        Task<ResponseDetailDTO> DeleteCompanyAddress(int id, UserDTO currentUser);

    }
}
