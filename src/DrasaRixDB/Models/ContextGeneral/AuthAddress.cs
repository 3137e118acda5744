/*
 * Address entity of a unit, with an empty constructor and one that copies every property of an
 * AddressDTO, Id included. EF materialises rows through the empty constructor, since no property
 * matches the DTO parameter of the other.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthAddress
{
    public AuthAddress()
    {
    }

    /// <summary>
    /// Because Id is copied, adding the object rather than marking it Modified sends a non-zero DTO
    /// id as an explicit key on insert; an id of 0 lets the key be generated.
    /// </summary>
    public AuthAddress(AddressDTO dto)
    {
        // The id is copied: BuildingsService marks such an object Modified to update that row.
        Id = dto.Id;
        UnitId = dto.UnitId;
        Country = dto.Country;
        CountryCode = dto.CountryCode;
        County = dto.County;
        CountyCode = dto.CountyCode;
        Settlement = dto.Settlement;
        SettlementCode = dto.SettlementCode;
        Village = dto.Village;
        Street = dto.Street;
        StreetCode = dto.StreetCode;
        Number = dto.Number;
        // Copied separately from Number; nothing here derives one from the other.
        NumberInt = dto.NumberInt;
        Block = dto.Block;
        Stair = dto.Stair;
        Sector = dto.Sector;
        Floor = dto.Floor;
        Apartment = dto.Apartment;
        PostalCode = dto.PostalCode;
        Latitude = dto.Latitude;
        Longitude = dto.Longitude;
        Type = dto.Type;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Country { get; set; }

    public int? CountryCode { get; set; }

    public string County { get; set; }

    public int? CountyCode { get; set; }

    public string Settlement { get; set; }

    public int? SettlementCode { get; set; }

    public string Village { get; set; }

    public string Street { get; set; }

    public int? StreetCode { get; set; }

    public string Number { get; set; }

    public int? NumberInt { get; set; }

    public string Block { get; set; }

    public string Stair { get; set; }

    public string Sector { get; set; }

    public string Floor { get; set; }

    public string Apartment { get; set; }

    public string PostalCode { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    // DrasaRix.PELVAVIODataSource.AddressType, stored as its number.
    public int? Type { get; set; }
}
