/*
 * Transfer objects for companies with their VAT types, locations and contact persons, and for the
 * VAT type and company type nomenclatures. Each mapping constructor copies scalar fields and turns
 * navigation collections into child DTO lists, using empty lists where the source is null. After a
 * mapping constructor, Addresses, VatTypes and VatexIds are never null; the parameterless
 * constructors leave them null.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class CompanyDTO
{
    public CompanyDTO()
    {
    }

    // VAT types are copied when the company's AuthCompanyVatTypes are loaded.
    public CompanyDTO(AuthCompany company, List<AuthAddress> addresses)
    {
        Id = company.Id;
        UnitId = company.UnitId;
        Name = company.Name;
        Cif = company.Cif;
        IsActive = company.IsActive;
        Website = company.Website;
        EmailAddress = company.EmailAddress;
        PhoneNumber = company.PhoneNumber;
        SocialCapital = company.SocialCapital;
        Nirc = company.Nirc;
        IsVATPayer = company.IsVatpayer;
        CompanyTypeId = company.CompanyTypeId;
        // Null entries are dropped and a null list gives an empty one, e.g. [a, null, b] yields
        // two AddressDTOs.
        Addresses = addresses?.Where(a => a != null).Select(a => new AddressDTO(a)).ToList() ?? new List<AddressDTO>();
        // A null navigation yields an empty list, so an empty VatTypes alone does not show that
        // the company has no VAT types.
        VatTypes = company.AuthCompanyVatTypes?.Select(v => new CompanyVatTypeDTO(v)).ToList() ?? new List<CompanyVatTypeDTO>();
    }

    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Name { get; set; }

    public string Cif { get; set; }

    public bool? IsActive { get; set; }

    public string Website { get; set; }

    public string EmailAddress { get; set; }

    public string PhoneNumber { get; set; }

    public string SocialCapital { get; set; }

    public string Nirc { get; set; }

    public bool? IsVATPayer { get; set; }

    public int? CompanyTypeId { get; set; }

    public List<AddressDTO> Addresses { get; set; }

    public List<CompanyVatTypeDTO> VatTypes { get; set; }

    // Only filled by the person/company import.
    public PersonDTO ContactPerson { get; set; }
}

/// <summary>
/// VAT settings of one company for one VAT type: rate, default flag, and the exemption code and
/// reason.
/// </summary>
public class CompanyVatTypeDTO
{
    public CompanyVatTypeDTO()
    {
    }

    /// <summary>
    /// The link row's own id is not copied, so an entry is identified by VatTypeId within its
    /// company.
    /// </summary>
    public CompanyVatTypeDTO(AuthCompanyVatType vatType)
    {
        VatTypeId = vatType.VatTypeId;
        Rate = vatType.Rate;
        IsDefault = vatType.IsDefault;
        VatexId = vatType.VatexId;
        ExemptionReason = vatType.ExemptionReason;
    }

    public int VatTypeId { get; set; }

    public decimal? Rate { get; set; }

    public bool IsDefault { get; set; }

    public int? VatexId { get; set; }

    public string ExemptionReason { get; set; }
}

/// <summary>
/// Links an address to a company, with no mapping constructor; callers fill in the ids.
/// </summary>
public class CompanyLocationDTO
{
    public int AddressId { get; set; }

    public int CompanyId { get; set; }

    public int? UnitId { get; set; }
}

public class CompanyContactPersonDTO
{
    public CompanyContactPersonDTO()
    {
    }

    public CompanyContactPersonDTO(AuthCompanyContactPerson contactPerson)
    {
        Id = contactPerson.Id;
        CompanyId = contactPerson.CompanyId;
        UnitId = contactPerson.UnitId;
        IsInactive = contactPerson.IsInactive;
        // Person stays null when the contact's Person navigation is not loaded.
        if (contactPerson.Person != null)
            Person = new PersonDTO(contactPerson.Person);
    }

    public int Id { get; set; }

    public int? CompanyId { get; set; }

    public int? UnitId { get; set; }

    public bool? IsInactive { get; set; }

    public PersonDTO Person { get; set; }
}

public class VatTypeDTO
{
    public VatTypeDTO()
    {
    }

    public VatTypeDTO(CommonVatType vatType)
    {
        Id = vatType.Id;
        DefaultVatexId = vatType.DefaultVatexId;
        // Only the ids of the allowed codes are kept; a null navigation gives an empty list.
        VatexIds = vatType.CommonVatexCodes?.Select(c => c.Id).ToList() ?? new List<int>();
    }

    public int Id { get; set; }

    public int? DefaultVatexId { get; set; }

    // The VATEX-EU exemption codes allowed on this VAT type.
    public List<int> VatexIds { get; set; }
}

public class CompanyTypeDTO
{
    public CompanyTypeDTO()
    {
    }

    /// <summary>
    /// Only the id is copied.
    /// </summary>
    public CompanyTypeDTO(CommonCompanyType companyType)
    {
        Id = companyType.Id;
    }

    public int Id { get; set; }
}
