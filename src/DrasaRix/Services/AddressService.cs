/*
 * Reads, creates, updates and deletes address rows through the injected database context,
 * converting between AddressDTO and the AuthAddress entity. Before a single create or edit, a DTO
 * without a full set of non-zero county, settlement and street codes is first handed to the street
 * nomenclature service, and only then copied into the entity. Changes are written through the
 * context's Instance, and write results come back as a ResponseDetailDTO carrying a message and an
 * error flag. Deleting removes person-address links before the address itself, and the batch
 * insert runs all its rows inside one database transaction.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Models;

namespace DrasaRix.Services;

public class AddressService : IAddressService
{
    private readonly IAuthApplicationDbContext _db;
    private readonly StreetNomenclatureService _streetNomenclature;

    public AddressService(IAuthApplicationDbContext db, StreetNomenclatureService streetNomenclature)
    {
        _db = db;
        _streetNomenclature = streetNomenclature;
    }

    /// <summary>
    /// Get all addresses from database
    /// </summary>
    /// <returns>List of all addresses</returns>
    public async Task<IEnumerable<AddressDTO>> GetAllAddresses()
    {
        // Loads every address row into memory before mapping, so an empty table yields an empty
        // list rather than null.
        var addresses = await _db.AuthAddresses.ToListAsync();
        return addresses.Select(address => new AddressDTO(address)).ToList();
    }

    /// <summary>
    /// Get address by id
    /// </summary>
    /// <param name="id">Address id</param>
    /// <returns>Address details or null</returns>
    public async Task<AddressDTO> GetAddressById(int id)
    {
        // FindAsync looks the row up by primary key; a missing id gives null to the caller instead
        // of an exception.
        var address = await _db.AuthAddresses.FindAsync(id);
        return address is null ? null : new AddressDTO(address);
    }

    /// <summary>
    /// Create a new address
    /// </summary>
    /// <param name="addressDto">Address DTO with data</param>
    /// <returns>Response with result</returns>
    public async Task<ResponseDetailDTO> AddAddress(AddressDTO addressDto)
    {
        // True only when all three codes are present and non-zero; for example CountyCode 12,
        // SettlementCode 0 and StreetCode 40 gives false, because one zero is enough.
        bool hasRomanianCodes = addressDto.CountyCode != null && addressDto.CountyCode != 0 
            && addressDto.SettlementCode != null && addressDto.SettlementCode != 0
            && addressDto.StreetCode != null && addressDto.StreetCode != 0;

        // The DTO is read into the entity only after this call, so any codes the nomenclature
        // service sets on it are the ones stored.
        if (!hasRomanianCodes)
            _streetNomenclature.TryResolveRomanianCodes(addressDto);

        // UnitId is assigned explicitly after the DTO constructor has run, so the value stored is
        // the DTO's UnitId.
        var address = new AuthAddress(addressDto)
        {
            UnitId = addressDto.UnitId
        };

        try
        {
            _db.AuthAddresses.Add(address);
            // Entity Framework fills address.Id with the generated key during this save, which is
            // why the id can be returned on the next line.
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Address added successfully", false, null, address.Id);
        }
        catch (Exception ex)
        {
            // A failed save gives an error response with no id attached.
            return new ResponseDetailDTO("Failed to add address", true, null);
        }
    }

    /// <summary>
    /// Edit an existing address
    /// </summary>
    /// <param name="id">Address id</param>
    /// <param name="addressDto">Updated address data</param>
    /// <returns>Response with result</returns>
    public async Task<ResponseDetailDTO> EditAddress(int id, AddressDTO addressDto)
    {
        // FindAsync returns a tracked entity, so the property assignments below are picked up by
        // the later SaveChangesAsync without an explicit Update call.
        var address = await _db.AuthAddresses.FindAsync(id);
        if (address == null)
        {
            return new ResponseDetailDTO("Address not found", true, null);
        }

        // Same complete-codes rule as in AddAddress; resolution runs before the DTO fields are
        // copied.
        bool hasRomanianCodes = addressDto.CountyCode != null && addressDto.CountyCode != 0 
            && addressDto.SettlementCode != null && addressDto.SettlementCode != 0
            && addressDto.StreetCode != null && addressDto.StreetCode != 0;

        if (!hasRomanianCodes)
            _streetNomenclature.TryResolveRomanianCodes(addressDto);

        // Update address properties
        address.UnitId = addressDto.UnitId;
        // Every field is overwritten, including with nulls, so a DTO that leaves Street empty
        // clears the stored street instead of keeping it.
        address.Country = addressDto.Country;
        address.County = addressDto.County;
        address.Settlement = addressDto.Settlement;
        address.Village = addressDto.Village;
        address.Street = addressDto.Street;
        address.Number = addressDto.Number;
        address.Block = addressDto.Block;
        address.Sector = addressDto.Sector;
        address.Floor = addressDto.Floor;
        address.Apartment = addressDto.Apartment;
        address.Stair = addressDto.Stair;
        address.NumberInt = addressDto.NumberInt;
        address.CountryCode = addressDto.CountryCode;
        address.CountyCode = addressDto.CountyCode;
        address.SettlementCode = addressDto.SettlementCode;
        address.StreetCode = addressDto.StreetCode;
        address.PostalCode = addressDto.PostalCode;
        address.Latitude = addressDto.Latitude;
        address.Longitude = addressDto.Longitude;
        address.Type = addressDto.Type;

        await _db.Instance.SaveChangesAsync();
        return new ResponseDetailDTO("Address updated successfully", false, null);
    }

    /// <summary>
    /// Delete an address
    /// </summary>
    /// <param name="id">Address id</param>
    /// <returns>Response with result</returns>
    public async Task<ResponseDetailDTO> DeleteAddress(int id)
    {
        var address = await _db.AuthAddresses.FindAsync(id);
        if (address == null)
        {
            return new ResponseDetailDTO("Address not found", true, null);
        }

        // Person-address links pointing at this address are gathered first so that none is left
        // referring to a deleted address.
        var relatedPersonAddresses = _db.AuthPersonAddresses.Where(pa => pa.AddressId == id).ToList();
        if (relatedPersonAddresses.Any())
        {
            _db.AuthPersonAddresses.RemoveRange(relatedPersonAddresses);
            // The links are saved in their own call, before the address itself is removed.
            await _db.Instance.SaveChangesAsync();
        }

        _db.AuthAddresses.Remove(address);
        await _db.Instance.SaveChangesAsync();
        return new ResponseDetailDTO("Address deleted successfully", false, null);
    }
    /// <summary>
    /// Add multiple addresses
    /// </summary>
    /// <param name="addressesDto">List of address DTOs</param>
    /// <returns>Response with result</returns>
    public async Task<ResponseDetailDTO> AddAddresses(List<AddressDTO> addressesDto)
    {
        // One transaction, so a failed address undoes the ones saved before it.
        await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
        // An empty list skips the loop, commits an empty transaction and still reports success.
        foreach (var addressDto in addressesDto)
        {
            // Fields are copied one by one, and no nomenclature lookup is made here, so the codes
            // stored are exactly those in each DTO.
            var address = new AuthAddress
            {
                UnitId = addressDto.UnitId,
                Country = addressDto.Country,
                County = addressDto.County,
                Settlement = addressDto.Settlement,
                Village = addressDto.Village,
                Street = addressDto.Street,
                Number = addressDto.Number,
                Block = addressDto.Block,
                Sector = addressDto.Sector,
                Floor = addressDto.Floor,
                Apartment = addressDto.Apartment,
                Stair = addressDto.Stair,
                NumberInt = addressDto.NumberInt,
                CountryCode = addressDto.CountryCode,
                CountyCode = addressDto.CountyCode,
                SettlementCode = addressDto.SettlementCode,
                StreetCode = addressDto.StreetCode,
                PostalCode = addressDto.PostalCode,
                Latitude = addressDto.Latitude,
                Longitude = addressDto.Longitude,
                Type = addressDto.Type
            };

            try
            {
                _db.AuthAddresses.Add(address);
                // Saving after each address means the first failing row stops the loop, and no
                // later rows are attempted.
                await _db.Instance.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops the pending entities from the context, so a later
                // save on the same context does not try to write them again.
                _db.Instance.ChangeTracker.Clear();
                return new ResponseDetailDTO("Failed to add address", true, null);
            }
        }

        // Reached only when every row saved; no new ids are returned in the response.
        await transaction.CommitAsync();
        return new ResponseDetailDTO("Address added successfully", false, null);
    }
}
