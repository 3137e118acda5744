/*
 * Declares SablonBuget operations on three nested levels: templates, their SablonRandDTO entries
 * fetched by sablonId, and SablonFormulaDTO entries fetched by randId, each level with add, edit
 * and delete. Every method takes a ContabilitateCaller.
 */
using MelviLin.Services.Common;

namespace DrasaRix.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using DrasaRixDB.Models.User.DTOs;
    using MelviLin.Models;

    public interface ISablonBugetService
    {
        /// <summary>
        /// Query returns an IQueryable so callers can compose filters before it runs.
        /// </summary>
        IQueryable<SablonBugetDTO> Query(ContabilitateCaller caller);

        /// <summary>
        /// year is nullable, so callers may omit it.
        /// </summary>
        Task<List<SablonBugetDTO>> GetList(ContabilitateCaller caller, int? year, bool standardOnly);

        Task<SablonBugetDTO> GetById(int id, ContabilitateCaller caller);

        Task<ResponseDetailDTO> Add(SablonBugetDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> Edit(int id, SablonBugetDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> Delete(int id, ContabilitateCaller caller);

        /// <summary>
        /// Entries are listed per template through sablonId, and formulas per entry through randId
        /// in GetFormule.
        /// </summary>
        Task<List<SablonRandDTO>> GetRanduri(int sablonId, ContabilitateCaller caller);

        Task<ResponseDetailDTO> AddRand(SablonRandDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> EditRand(int id, SablonRandDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> DeleteRand(int id, ContabilitateCaller caller);

        Task<List<SablonFormulaDTO>> GetFormule(int randId, ContabilitateCaller caller);

        Task<ResponseDetailDTO> AddFormula(SablonFormulaDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> EditFormula(int id, SablonFormulaDTO dto, ContabilitateCaller caller);

        Task<ResponseDetailDTO> DeleteFormula(int id, ContabilitateCaller caller);
    }
}
