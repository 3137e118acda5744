/*
 * Makes a unit's company addresses match a submitted list. SyncUnitAddressesAsync checks access,
 * confirms the unit and its company exist, and runs SyncAddressesAsync inside one transaction.
 * That transaction is committed on success; any exception rolls it back and becomes an error
 * response. SyncAddressesAsync updates addresses whose Id matches, adds the others with a
 * company-location link, and deletes addresses missing from the list.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using MelviLin.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models;

namespace DrasaRix.Services
{
    public partial class UnitService : IUnitService
    {
        private async Task SyncAddressesAsync(int unitId, List<AddressDTO> addressDtos)
        {
            var unit = await _db.AuthUnits
                .Include(u => u.Company)
                    .ThenInclude(c => c.AuthCompanyLocations)
                        .ThenInclude(cl => cl.Address)
                .FirstOrDefaultAsync(u => u.Id == unitId);

            // Returns without changes when the unit or its company is missing; the public caller
            // already reports these cases.
            if (unit?.Company == null) { return; }

            var existingAddresses = unit.Company.AuthCompanyLocations
                .Where(cl => cl.Address != null)
                .Select(cl => cl.Address!)
                .ToList();

            foreach (var addressDto in addressDtos)
            {
                // A DTO whose Id matches no loaded address, such as 0, is treated as new. Two DTOs
                // with the same existing Id are both mapped onto it, so the later one wins.
                var existing = existingAddresses.FirstOrDefault(a => a.Id == addressDto.Id);

                if (existing != null)
                {
                    MapAddressFields(existing, addressDto);
                }
                else
                {
                    var newAddress = new AuthAddress(addressDto) { UnitId = unit.Id };
                    _db.AuthAddresses.Add(newAddress);
                    // Saved here so the database assigns newAddress.Id before the link row below
                    // uses it as AddressId; each new address is a separate save, inside the
                    // caller's transaction.
                    await _db.Instance.SaveChangesAsync();

                    _db.AuthCompanyLocations.Add(new AuthCompanyLocation
                    {
                        AddressId = newAddress.Id,
                        CompanyId = unit.Company.Id,
                        UnitId = unit.Id
                    });
                }
            }

            // Example: loaded Ids {3, 5} and DTO Ids {3, 0} update 3, add one address, and remove
            // 5. Newly added addresses are not in existingAddresses, so they are never removed
            // here.
            var dtoAddressIds = addressDtos.Select(a => a.Id).ToHashSet();
            var addressesToRemove = existingAddresses.Where(ea => !dtoAddressIds.Contains(ea.Id)).ToList();

            foreach (var address in addressesToRemove)
            {
                // Only the first link to the address is removed.
                var link = unit.Company.AuthCompanyLocations.FirstOrDefault(cl => cl.AddressId == address.Id);
                if (link != null)
                {
                    _db.AuthCompanyLocations.Remove(link);
                }
                _db.AuthAddresses.Remove(address);
            }

            // One save persists the field updates, the new link rows and the removals.
            await _db.Instance.SaveChangesAsync();
        }

        public async Task<ResponseDetailDTO> SyncUnitAddressesAsync(int unitId, List<AddressDTO> addresses, UserDTO currentUser)
        {
            // Super admins may edit any unit; other users may edit only their own.
            if (!currentUser.IsSuperAdmin && currentUser.UnitId != unitId)
            {
                return new ResponseDetailDTO("Permission denied", true);
            }

            var unit = await _db.AuthUnits
                .Include(u => u.Company)
                .FirstOrDefaultAsync(u => u.Id == unitId);

            if (unit == null)
            {
                return new ResponseDetailDTO("Unit not found", true);
            }

            if (unit.Company == null)
            {
                return new ResponseDetailDTO("Unit has no associated company", true);
            }

            // One transaction, so addresses saved for their Ids are undone when a later step fails.
            await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
            try
            {
                await SyncAddressesAsync(unit.Id, addresses);
                await transaction.CommitAsync();
                return new ResponseDetailDTO("Addresses saved successfully");
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                // The exception message is passed back to the caller in the response.
                return new ResponseDetailDTO("Error occurred: " + ex.Message, true);
            }
        }
    }
}
