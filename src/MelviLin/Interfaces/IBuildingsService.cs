/*
 * Declares adding, editing and deleting buildings. Only adding takes the owning unit id; edit and
 * delete identify the building alone.
 */
using System.Threading.Tasks;

using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;

namespace MelviLin.Interfaces
{
    public interface IBuildingsService
    {
		Task<AuthBuildingDTO> AddBuilding(int unitId, AuthBuildingDTO building);
		Task<AuthBuildingDTO> EditBuilding(AuthBuildingDTO building);
		Task<bool> DeleteBuilding(int buildingId);
	}
}
