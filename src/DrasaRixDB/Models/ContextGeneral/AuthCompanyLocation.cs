/*
 * Ties an address to a company, optionally per unit. The DTO constructor copies the address,
 * company and unit keys, and leaves Id and both navigations unset.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthCompanyLocation
{
    public AuthCompanyLocation()
    {
    }

    public AuthCompanyLocation(CompanyLocationDTO dto)
    {
        AddressId = dto.AddressId;
        CompanyId = dto.CompanyId;
        UnitId = dto.UnitId;
    }

    public int Id { get; set; }

    public int AddressId { get; set; }

    public int CompanyId { get; set; }

    public int? UnitId { get; set; }

    public virtual AuthAddress Address { get; set; }

    public virtual AuthCompany Company { get; set; }
}
