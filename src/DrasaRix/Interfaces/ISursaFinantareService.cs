/*
 * Declares SursaFinantare operations: a composable IQueryable, lookup by id, and add and edit that
 * report through ResponseDetailDTO.
 */
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ISursaFinantareService
    {
        IQueryable<SursaFinantareDTO> Query();
        Task<SursaFinantareDTO> GetById(int id);
        Task<ResponseDetailDTO> Add(SursaFinantareDTO dto);
        Task<ResponseDetailDTO> Edit(int id, SursaFinantareDTO dto);
    }
}
