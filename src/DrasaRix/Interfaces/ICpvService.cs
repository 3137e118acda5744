/*
 * Declares CpvDTO access: an IQueryable, a paged tree for one year, the parents of a code over a
 * year range whose end is optional, and fetching, adding and editing by id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ICpvService
    {
        IQueryable<CpvDTO> Query();

        Task<TreePageDTO<CpvDTO>> GetTreePage(short year, int skip, int take);

        Task<List<CpvParinteDTO>> GetParinti(string cod, short anDeLa, short? anPanaLa);

        Task<CpvDTO> GetById(int id);

        Task<ResponseDetailDTO> Add(CpvDTO dto);

        Task<ResponseDetailDTO> Edit(int id, CpvDTO dto);
    }
}
