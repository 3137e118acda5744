/*
 * Declares TipNotaContabila operations: a composable query, lookup by id, add and edit.
 */
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ITipNotaContabilaService
    {
        IQueryable<TipNotaContabilaDTO> Query();
        /// <summary>
        /// GetGrupe returns TipNotaGrupaDTO groups as a materialised list.
        /// </summary>
        Task<List<TipNotaGrupaDTO>> GetGrupe();
        Task<TipNotaContabilaDTO> GetById(int id);
        Task<ResponseDetailDTO> Add(TipNotaContabilaDTO dto);
        Task<ResponseDetailDTO> Edit(int id, TipNotaContabilaDTO dto);
    }
}
