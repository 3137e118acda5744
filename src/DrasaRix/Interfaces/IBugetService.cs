/*
 * Exposes BugetDTO records as an IQueryable that callers can filter and page, plus fetching,
 * adding and editing by integer id.
 */
using System.Linq;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IBugetService
    {
        IQueryable<BugetDTO> Query();

        Task<BugetDTO> GetById(int id);

        Task<ResponseDetailDTO> Add(BugetDTO dto);

        Task<ResponseDetailDTO> Edit(int id, BugetDTO dto);
    }
}
