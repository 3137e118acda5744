/*
 * Creates and deletes the rows that link a person to an address, each tagged with a unit, and
 * confines callers who are not super admins to their own unit. Both methods save through the
 * context at once and report the outcome as a ResponseDetailDTO rather than by throwing.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Services;

public class PersonAddressService : IPersonAddress
{
    private readonly IAuthApplicationDbContext _db;

    public PersonAddressService(IAuthApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The response carries the new row's Id, read after SaveChangesAsync. Any exception during the
    /// save becomes an error response.
    /// </summary>
    public async Task<ResponseDetailDTO> AddPersonAddress(PersonAddressDTO personAddressesDTO, UserDTO currentUser)
    {
        var personAddress = new AuthPersonAddress
        {
            AddressId = personAddressesDTO.AddressId,
            PersonId = personAddressesDTO.PersonId,
            // A super admin links in the unit given, everyone else in their own unit.
            UnitId = currentUser.IsSuperAdmin ? personAddressesDTO.UnitId : currentUser.UnitId
        };

        try
        {
            _db.AuthPersonAddresses.Add(personAddress);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Person address added successfully", false, null, personAddress.Id);
        }
        catch (Exception)
        {
            // The context is shared by the request: a row that failed must not be saved again later.
            _db.Instance.Entry(personAddress).State = EntityState.Detached;
            return new ResponseDetailDTO("Failed to add person address", true);
        }
    }

    public async Task<ResponseDetailDTO> DeletePersonAddress(int id, UserDTO currentUser)
    {
        var isSuperAdmin = currentUser.IsSuperAdmin;
        var unitId = currentUser.UnitId;

        // The unit check is part of the query, so a row in another unit looks the same as a
        // missing one and gets the same not-found response. A super admin matches rows in any
        // unit.
        var personAddress = await _db.AuthPersonAddresses
            .FirstOrDefaultAsync(pa => pa.Id == id && (isSuperAdmin || pa.UnitId == unitId));

        if (personAddress == null)
        {
            return new ResponseDetailDTO("Person address not found", true);
        }

        _db.AuthPersonAddresses.Remove(personAddress);
        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Person address deleted successfully");
    }
}
