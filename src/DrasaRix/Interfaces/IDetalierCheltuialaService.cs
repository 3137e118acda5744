/*
 * Declares DetalierCheltuiala operations: a composable IQueryable, paged trees for one year,
 * parent lookup, lookup by id, and add and edit.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IDetalierCheltuialaService
    {
        IQueryable<DetalierCheltuialaDTO> Query();
        Task<TreePageDTO<DetalierCheltuialaDTO>> GetTreePage(short year, int skip, int take);
        /// <summary>
        /// anPanaLa is nullable, leaving the upper year bound optional.
        /// </summary>
        Task<List<DetaliereParinteDTO>> GetParinti(short anDeLa, short? anPanaLa, short nivel);
        Task<DetalierCheltuialaDTO> GetById(int id);
        Task<ResponseDetailDTO> Add(DetalierCheltuialaDTO dto);
        Task<ResponseDetailDTO> Edit(int id, DetalierCheltuialaDTO dto);
    }
}
