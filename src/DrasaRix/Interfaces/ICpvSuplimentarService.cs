/*
 * Exposes CpvSuplimentarDTO records as an IQueryable for listing, plus fetching, adding and
 * editing by integer id, with writes returning ResponseDetailDTO.
 */
using System.Linq;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ICpvSuplimentarService
    {
        IQueryable<CpvSuplimentarDTO> Query();

        Task<CpvSuplimentarDTO> GetById(int id);

        Task<ResponseDetailDTO> Add(CpvSuplimentarDTO dto);

        Task<ResponseDetailDTO> Edit(int id, CpvSuplimentarDTO dto);
    }
}
