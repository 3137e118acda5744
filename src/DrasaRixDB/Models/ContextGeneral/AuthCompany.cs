/*
 * Company entity of a unit, with its generic module options, locations, VAT types and contact
 * people; the collections start empty, so new items can be added without a null check. TIN reads
 * and writes Cif.
 */
using System.ComponentModel.DataAnnotations.Schema;
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthCompany
{
    public AuthCompany()
    {
    }

    /// <summary>
    /// Fills every scalar field except Id and KronoCompanyId: Id stays 0 so the key is generated on
    /// insert, and KronoCompanyId stays null.
    /// </summary>
    public AuthCompany(CompanyDTO dto)
    {
        Name = dto.Name;
        UnitId = dto.UnitId;
        IsActive = dto.IsActive;
        Cif = dto.Cif;
        Website = dto.Website;
        EmailAddress = dto.EmailAddress;
        PhoneNumber = dto.PhoneNumber;
        SocialCapital = dto.SocialCapital;
        Nirc = dto.Nirc;
        IsVatpayer = dto.IsVATPayer;
        CompanyTypeId = dto.CompanyTypeId;
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public int? KronoCompanyId { get; set; }

    public string Name { get; set; }

    public string Cif { get; set; }

    // Name of the fiscal code in another version of the code.
    [NotMapped]
    public string TIN
    {
        // No column backs TIN, so EF cannot translate it in a query; filter on Cif instead.
        get => Cif;
        set => Cif = value;
    }

    public bool? IsActive { get; set; }

    public string Website { get; set; }

    public string EmailAddress { get; set; }

    public string PhoneNumber { get; set; }

    public string SocialCapital { get; set; }

    public string Nirc { get; set; }

    public bool? IsVatpayer { get; set; }

    public int? CompanyTypeId { get; set; }

    public virtual AuthModuleGenericExtraOption AuthModuleGenericExtraOptions { get; set; }

    public virtual ICollection<AuthCompanyLocation> AuthCompanyLocations { get; set; } = new List<AuthCompanyLocation>();

    public virtual ICollection<AuthCompanyVatType> AuthCompanyVatTypes { get; set; } = new List<AuthCompanyVatType>();

    public virtual ICollection<AuthCompanyContactPerson> AuthCompanyContactPeople { get; set; } = new List<AuthCompanyContactPerson>();
}
