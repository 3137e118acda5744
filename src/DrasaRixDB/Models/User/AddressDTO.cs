// In the entities' namespace: AddressService and IAddressService import only
// DrasaRixDB.Models.ContextGeneral (and MelviLin.Models).
namespace DrasaRixDB.Models.ContextGeneral;

/// <summary>
/// Flat copy of an AuthAddress; BankDTO and CompanyDTO build it, and AuthBuildingDTO carries it.
/// </summary>
public class AddressDTO
{
    /// <summary>
    /// Leaves every property at its default, for callers that fill the object afterwards.
    /// </summary>
    public AddressDTO()
    {
    }

    /// <summary>
    /// Copies the fields one to one without checking address, so a null argument throws
    /// NullReferenceException.
    /// </summary>
    public AddressDTO(AuthAddress address)
    {
        Id = address.Id;
        UnitId = address.UnitId;
        Country = address.Country;
        CountryCode = address.CountryCode;
        County = address.County;
        CountyCode = address.CountyCode;
        Settlement = address.Settlement;
        SettlementCode = address.SettlementCode;
        Village = address.Village;
        Street = address.Street;
        StreetCode = address.StreetCode;
        // Number keeps the text as stored and NumberInt is copied separately; no conversion
        // between them happens here.
        Number = address.Number;
        NumberInt = address.NumberInt;
        Block = address.Block;
        Stair = address.Stair;
        Sector = address.Sector;
        Floor = address.Floor;
        Apartment = address.Apartment;
        PostalCode = address.PostalCode;
        Latitude = address.Latitude;
        Longitude = address.Longitude;
        Type = address.Type;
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

    /// <summary>
    /// Type is copied as a bare int with no mapping of its values here.
    /// </summary>
    public int? Type { get; set; }
}
