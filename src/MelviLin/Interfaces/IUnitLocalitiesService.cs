/*
 * Declares reading a unit's localities by id or by unique identifier, a synchronous Validate over
 * a list, and SyncAsync, which writes a list for a unit.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces;

public interface IUnitLocalitiesService
{
    Task<List<UnitLocalityDTO>> GetByUnitIdAsync(int unitId, UserDTO currentUser);

    Task<List<UnitLocalityDTO>> GetByUnitKeyAsync(string uniqueIdentifier);

    ResponseDetailDTO Validate(List<UnitLocalityDTO> localities);

    Task SyncAsync(int unitId, List<UnitLocalityDTO> localities, UserDTO currentUser);
}
