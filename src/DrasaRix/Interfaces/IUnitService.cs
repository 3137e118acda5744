using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
namespace DrasaRix.Interfaces
{
    /// <summary>
    /// Unit contract; reads that return translated data take a languageId.
    /// </summary>
    public interface IUnitService
    {
        Task<IEnumerable<UnitNameDTO>> GetAllUnitsNames(UserDTO currentUser);
        Task<IEnumerable<UnitDTO>> GetAllUnits(UserDTO curentUser, int languageId);
        Task<UnitDTO> GetUnitById(int id, UserDTO curentUser, int languageId);
        Task<ResponseDetailDTO> AddUnitAndCompanyAsync(UnitDTO unitDto, UserDTO currentUser, int languageId);
        Task<ResponseDetailDTO> EditAsync(int id, UnitDTO unitDto, UserDTO currentUser);
        /// <summary>
        /// Units are disabled rather than deleted through this contract.
        /// </summary>
        Task<ResponseDetailDTO> DisableUnit(int id, UserDTO currentUser);
        /// <summary>
        /// Looks a unit up by its unique identifier without a current user, so it can run before
        /// any user is known.
        /// </summary>
        Task<UnitDTO> GetUnitByUniqueIdentifier(string uniqueIdentifier);
        Task<UnitDTO> GetUnitByCompanyNameAsync(string name, UserDTO currentUser);
        Task<UnitConfigurationDTO> GetUnitConfigurationByUnitIdAsync(int unitId, UserDTO currentUser);
        Task<string> GetUnitCompanyNameAsync(int unitId, UserDTO currentUser);
        /// <summary>
        /// Like GetUnitByUniqueIdentifier, this takes no current user.
        /// </summary>
        Task<UnitConfigurationDTO> GetUnitConfigurationByUniqueIdentifierAsync(string uniqueIdentifier);
        /// <summary>
        /// Syncs the unit's Address children with the given list via delta logic:
        /// IDs omitted from the payload are deleted, Id==0 entries are inserted, Id>0 entries are updated.
        /// </summary>
        /// <param name="unitId">The unit ID to sync addresses for.</param>
        /// <param name="addresses">The desired end-state of the unit's addresses list.</param>
        /// <param name="currentUser">The user performing the sync.</param>
        Task<ResponseDetailDTO> SyncUnitAddressesAsync(int unitId, List<AddressDTO> addresses, UserDTO currentUser);
    }
}
