/*
 * Creates, soft-deletes and updates building records and their addresses through an EF Core
 * context. Each operation runs in its own database transaction. On any exception it rolls back and
 * returns an empty DTO or false instead of throwing. Adding saves the address first so its
 * generated key can link the building row, while editing attaches both entities as modified and
 * saves them together.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Interfaces;

namespace MelviLin.Services
{
    public class BuildingsService : IBuildingsService
    {
        private readonly IAuthApplicationDbContext _appContext;
        private readonly IAddressService _addressService;
        public BuildingsService(IAuthApplicationDbContext appContext, IAddressService addressService)
        {
            _appContext = appContext;
            _addressService = addressService;
        }

        public async Task<AuthBuildingDTO> AddBuilding(int unitId, AuthBuildingDTO building)
        {
            using (var transaction = _appContext.Instance.Database.BeginTransaction())
            {
                try
                {
                    building.Address.UnitId = unitId;
                    // Resetting Id to 0 makes the address insert as a new row rather than reuse a
                    // key supplied by the caller.
                    building.Address.Id = 0;
                    var address = new AuthAddress(building.Address);
                    _appContext.Instance.Entry(address).State = EntityState.Added;
                    // This first save runs before the building is built, so address.Id holds the
                    // inserted key that IdAddress needs.
                    _appContext.Instance.SaveChanges();
                    building.IdAddress = address.Id;
                    building.UnitId = unitId;
                    var communityBuilding = new AuthCommunBuilding();
                    communityBuilding.Map(building);
                    _appContext.Instance.Entry(communityBuilding).State = EntityState.Added;
                    _appContext.Instance.SaveChanges();
                    // Committing only after both saves means a failure in the building insert also
                    // undoes the address insert.
                    transaction.Commit();
                    // Built from the saved entity, so the response carries the key assigned on
                    // insert.
                    var response = new AuthBuildingDTO(communityBuilding);
                    return response;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // An empty DTO is the failure signal to callers.
                    return new AuthBuildingDTO();
                }
            }
        }

        public async Task<bool> DeleteBuilding(int buildingId)
        {
            using (var transaction = _appContext.Instance.Database.BeginTransaction())
            {
                try
                {
                    var communityBuilding = _appContext.AuthCommunBuildings
                        .FirstOrDefault(x => x.Id == buildingId);
                    // Soft delete: the row stays and is only flagged inactive.
                    communityBuilding.IsActive = false;
                    _appContext.Instance.Entry(communityBuilding).State = EntityState.Modified;
                    _appContext.Instance.SaveChanges();
                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // Any exception, including the one raised when no building matches buildingId,
                    // rolls back and yields false.
                    return false;
                }
            }
        }

        public async Task<AuthBuildingDTO> EditBuilding(AuthBuildingDTO building)
        {
            using (var transaction = _appContext.Instance.Database.BeginTransaction())
            {
                try
                {
                    building.Address.UnitId = building.UnitId;
                    var address = new AuthAddress(building.Address);
                    // Marking a new instance as Modified updates every column of the row with this
                    // key, using the DTO's values.
                    _appContext.Instance.Entry(address).State = EntityState.Modified;
                    // An edit always leaves the building active, even if it was deleted before.
                    building.IsActive = true;
                    var communityBuilding = new AuthCommunBuilding();
                    communityBuilding.Map(building);
                    _appContext.Instance.Entry(communityBuilding).State = EntityState.Modified;
                    _appContext.Instance.SaveChanges();
                    transaction.Commit();
                    // Returns the caller's DTO with only UnitId and IsActive changed, not a fresh
                    // read.
                    return building;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    return new AuthBuildingDTO();
                }
            }
        }
    }
}
