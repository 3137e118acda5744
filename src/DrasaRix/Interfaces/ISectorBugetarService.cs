/*
 * Declares SectorBugetar operations: a composable IQueryable, lookup by id, and add and edit that
 * report through ResponseDetailDTO.
 */
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ISectorBugetarService
    {
        IQueryable<SectorBugetarDTO> Query();
        Task<SectorBugetarDTO> GetById(int id);
        Task<ResponseDetailDTO> Add(SectorBugetarDTO dto);
        Task<ResponseDetailDTO> Edit(int id, SectorBugetarDTO dto);
    }
}
