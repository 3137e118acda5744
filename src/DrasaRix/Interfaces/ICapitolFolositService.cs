/*
 * Declares operations on CapitolFolositDTO records keyed by long ids, and every member takes a
 * ContabilitateCaller. Besides query, fetch, add, edit and delete, it lists SursaUnitateDTO
 * entries and candidates for a date range, and adds several records at once from a
 * CapitoleFolositeAddDTO.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Interfaces
{
    public interface ICapitolFolositService
    {
        IQueryable<CapitolFolositDTO> Query(ContabilitateCaller caller);

        Task<CapitolFolositDTO> GetById(long id, ContabilitateCaller caller);

        Task<List<SursaUnitateDTO>> GetSurseUnitate(ContabilitateCaller caller);

        /// <summary>
        /// dataDeLa is required, while dataPanaLa is nullable.
        /// </summary>
        Task<List<CapitolFolositCandidatDTO>> GetCandidati(System.DateOnly dataDeLa, System.DateOnly? dataPanaLa, ContabilitateCaller caller);

        Task<ResponseDetailDTO> AddMultiple(CapitoleFolositeAddDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> Add(CapitolFolositDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> Edit(long id, CapitolFolositDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> Delete(long id, ContabilitateCaller caller);
    }
}
