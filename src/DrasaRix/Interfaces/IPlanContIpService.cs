/*
 * Declares PlanContIp operations in the same shape as DetalierCheltuiala, plus QuerySelectabile
 * returning ContSelectabilDTO rows.
 */
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IPlanContIpService
    {
        IQueryable<PlanContIpDTO> Query();
        Task<TreePageDTO<PlanContIpDTO>> GetTreePage(short year, int skip, int take);
        /// <summary>
        /// The upper year bound anPanaLa may be null.
        /// </summary>
        IQueryable<ContSelectabilDTO> QuerySelectabile(short anDeLa, short? anPanaLa);
        Task<PlanContIpDTO> GetById(int id);
        Task<ResponseDetailDTO> Add(PlanContIpDTO dto);
        Task<ResponseDetailDTO> Edit(int id, PlanContIpDTO dto);
    }
}
