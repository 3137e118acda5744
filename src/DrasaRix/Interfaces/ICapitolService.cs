/*
 * Declares CapitolDTO access: an IQueryable for listing, a paged tree for one year using skip and
 * take, a CapitolSursaLookupDTO query, and fetching, adding and editing by id.
 */
using System.Linq;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ICapitolService
    {
        IQueryable<CapitolDTO> Query();

        Task<TreePageDTO<CapitolDTO>> GetTreePage(short year, int skip, int take);

        IQueryable<CapitolSursaLookupDTO> QueryCapitoleSurse();

        Task<CapitolDTO> GetById(int id);

        Task<ResponseDetailDTO> Add(CapitolDTO dto);

        Task<ResponseDetailDTO> Edit(int id, CapitolDTO dto);
    }
}
