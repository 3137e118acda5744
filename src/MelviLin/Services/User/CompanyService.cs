/*
 * Reads and maintains company records in a database context for the caller's unit, along with
 * their address links, contact people and VAT type links. Every read and change is scoped to an
 * effective unit: a super admin acts on the unit id passed in, and any other user acts on their
 * own UnitId, or 0 when it is null. Reads turn entities into DTOs after loading them with the
 * related rows the DTO constructors need. Writes are saved through `_db.Instance` in steps, so
 * that each company or address has its Id before a row linking to it is created, and so that links
 * are removed before the rows they point to.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace MelviLin.Services.User
{
    /// <summary>
    /// Company lookups and writes, with a unit check on every method except the contact-person
    /// lookup and the two reference-list reads.
    /// </summary>
    public class CompanyService : ICompanyService
    {
        /// <summary>
        /// Queries run through the context's sets, while saves and entity state changes go through
        /// its `Instance` property.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;
        /// <summary>
        /// Used only by AddCompany, to create each address before it is linked to the new company.
        /// </summary>
        private readonly IAddressService _addressService;
        /// <summary>
        /// Used only by AddCompany, to create the company-to-address link row for each address that
        /// was added.
        /// </summary>
        private readonly ICompanyAddress _companyAddress;

        public CompanyService(IAuthApplicationDbContext db, IAddressService addressService, ICompanyAddress companyAddress)
        {
            _db = db;
            _addressService = addressService;
            _companyAddress = companyAddress;
        }
        public async Task<IEnumerable<CompanyDTO>> GetAllCompanies(UserDTO currentUser, int unitId)
        {
            // Fetch active companies with addresses, filtered by UnitId
            int effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            // Companies whose IsActive is null count as active here, so only an explicit false
            // from SoftDeleteCompany hides a company. Loading locations with their addresses lets
            // the DTO be built with no further queries.
            var companies = await _db.AuthCompanies
                .Where(c => c.UnitId == effectiveUnitId && (c.IsActive == true || c.IsActive == null))
                .Include(c => c.AuthCompanyLocations)
                .ThenInclude(loc => loc.Address)
                .ToListAsync();

            // Each location adds its address, so a company with two locations gets two addresses
            // in its DTO.
            var companyDTOs = companies.Select(company => new CompanyDTO(company,
                company.AuthCompanyLocations.Select(x => x.Address).ToList())).ToList();

            return companyDTOs;
        }


        /// <summary>
        /// This lookup does not check the unit or whether the company is active; it filters only on
        /// the company id.
        /// </summary>
        public async Task<IEnumerable<PersonDTO>> GetContactPersonsForCompanyAsync(int companyId)
        {
            var companies = await _db.AuthCompanies
                .Where(c => c.Id == companyId)
                .Include(p => p.AuthCompanyContactPeople).ThenInclude(cp => cp.Person)
                .FirstOrDefaultAsync();

            var contactPersonDTOs = new List<PersonDTO>();

            // An unknown companyId gives an empty list, not null.
            if (companies != null)
            {
                // Iterate over the contact people of the given company
                foreach (var contactPerson in companies.AuthCompanyContactPeople)
                {
                    // Link rows with no Person, or with IsInactive set to true, are skipped; a
                    // null IsInactive counts as active.
                    if (contactPerson.Person != null && (contactPerson.IsInactive == null || contactPerson.IsInactive == false))
                    {
                        contactPersonDTOs.Add(new PersonDTO(contactPerson.Person));
                    }
                }
            }

            return contactPersonDTOs;
        }

        public async Task<CompanyDTO?> GetCompanyByCif(string cif, UserDTO currentUser, int unitId)
        {
            // A blank CIF normalises to an empty string, and the method returns null without
            // running a query.
            var normalized = NormalizeCif(cif);
            if (normalized.Length == 0)
                return null;

            int effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            // Stored CIFs may carry the RO prefix or not, so both forms are matched. For example,
            // " ro 123 45 " normalises to "12345" and matches either "12345" or "RO12345".
            string withRo = "RO" + normalized;
            // The id is projected as a nullable int so that "no match" comes back as null rather
            // than 0. When several companies match, the one with the lowest Id wins.
            var companyId = await _db.AuthCompanies
                .Where(c => c.UnitId == effectiveUnitId
                    && (c.IsActive == true || c.IsActive == null)
                    && c.Cif != null
                    && (c.Cif == normalized || c.Cif == withRo))
                .OrderBy(c => c.Id)
                .Select(c => (int?)c.Id)
                .FirstOrDefaultAsync();

            // The company is reloaded through GetCompanyById so that the caller gets the full DTO
            // with VAT types. That method checks the unit again.
            return companyId.HasValue ? await GetCompanyById(companyId.Value, currentUser) : null;
        }

        /// <summary>Elimină spațiile, trece la majuscule și scoate prefixul RO urmat de cifre; cifrele pure rămân neschimbate.</summary>
        private static string NormalizeCif(string? cif)
        {
            // Whitespace anywhere in the value is dropped, not just at the ends, before the value
            // is upper-cased.
            var s = string.IsNullOrWhiteSpace(cif)
                ? string.Empty
                : new string(cif.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            // The prefix is stripped only when a digit follows it. "RO123" becomes "123", while
            // "ROMANIA" and a bare "RO" are returned unchanged.
            if (s.StartsWith("RO") && s.Length > 2 && char.IsDigit(s[2]))
                return s.Substring(2);
            return s;
        }

        public async Task<CompanyDTO?> GetCompanyById(int id, UserDTO currentUser)
        {

            // This lookup has no IsActive filter, so a soft-deleted company can still be fetched
            // by id.
            var p = await _db.AuthCompanies
                .Include(p => p.AuthCompanyLocations)
                    .ThenInclude(pa => pa.Address)
                .Include(p => p.AuthCompanyVatTypes)
                    .ThenInclude(v => v.VatType)
                .FirstOrDefaultAsync(p => p.Id == id);

            // A company in another unit gives the same null as a missing one, so callers cannot
            // tell the two cases apart.
            if (p == null || (!currentUser.IsSuperAdmin && p.UnitId != (currentUser.UnitId ?? 0)))
                return null;

            var companyAddresses = p.AuthCompanyLocations.Select(pa => pa.Address).ToList();
            var companyDto = new CompanyDTO(p, companyAddresses);

            return companyDto;
        }

        public async Task<IEnumerable<VatTypeDTO>> GetVatTypesAsync()
        {
            var types = await _db.CommonVatTypes
                .Include(t => t.CommonVatexCodes) // Include related VAT exempt codes
                .OrderBy(t => t.Id)               // Sort ascending by Id
                .ToListAsync();

            // The Select runs over the list already loaded, so the included VAT exempt codes are
            // available to the VatTypeDTO constructor without another query.
            return types.Select(t => new VatTypeDTO(t));
        }

        public async Task<IEnumerable<CompanyTypeDTO>> GetCompanyTypesAsync()
        {
            var types = await _db.CommonCompanyTypes
                .OrderBy(t => t.Id)               // Sort ascending by Id
                .ToListAsync();

            return types.Select(t => new CompanyTypeDTO(t));
        }

        public async Task<ResponseDetailDTO> AddCompany(CompanyDTO companyDto, UserDTO currentUser, int unitId)
        {
            // A super admin may create the company in any unit; other users always create it in
            // their own unit, or in unit 0 when they have none.
            var unitIdTemp = currentUser.IsSuperAdmin ? unitId : currentUser.UnitId??0;    
            // The duplicate check compares the raw CIF without normalising it, and counts only
            // companies in the same unit whose IsActive is exactly true. An empty or null CIF
            // skips the check.
            if (!string.IsNullOrEmpty(companyDto.Cif) && await _db.AuthCompanies
                    .FirstOrDefaultAsync(p => p.Cif == companyDto.Cif && p.UnitId == unitIdTemp && p.IsActive == true)
                != null)
            {
                return new ResponseDetailDTO("A company with the same CIF already exists", true, null,0,"Company.CompanySameCIF");
            }

            // Add Company
            var company = new AuthCompany(companyDto)
            {
                UnitId = unitIdTemp,
                IsActive = true
            };

            // The company is saved first so that its Id is set before the VAT type sync and the
            // location links below use it.
            _db.AuthCompanies.Add(company);
            await _db.Instance.SaveChangesAsync();
            await CompanyVatTypes.SyncAsync(_db, company, company.UnitId, companyDto);
            await _db.Instance.SaveChangesAsync();

            // Add Company Addresses
            if (companyDto.Addresses != null)
            {
                // Addresses are added one at a time, and each one is saved before the next. If one
                // fails, the method returns an error, but the company and any addresses already
                // added stay saved.
                foreach (var addressDto in companyDto.Addresses)
                {
                    // The address takes the company's unit, overwriting whatever unit the DTO
                    // carried.
                    addressDto.UnitId = company.UnitId;
                    var responseAddress = await _addressService.AddAddress(addressDto);
                    if (responseAddress.Err != true)
                    {
                        var companyLocation = new CompanyLocationDTO()
                        {
                            AddressId = responseAddress.Id, CompanyId = company.Id,UnitId = company.UnitId
                        };
                        await _companyAddress.AddCompanyAddress(companyLocation, currentUser);
                    }
                    else 
                    {
                        return new ResponseDetailDTO("Failed to add address for company", true);
                    }
                }
            }

            // On success, the new company's Id is returned in the response.
            return new ResponseDetailDTO("Company added successfully", false, new Dictionary<string, string>(), company.Id);
        }

        public async Task<ResponseDetailDTO> EditCompany(int id, CompanyDTO companyDto, UserDTO currentUser)
        {
            // The VAT type links are loaded here but their VatType is not, unlike in
            // GetCompanyById. Only the link rows are needed for the sync.
            var company = await _db.AuthCompanies
                .Include(p => p.AuthCompanyLocations)
                    .ThenInclude(pa => pa.Address)
                .Include(p => p.AuthCompanyVatTypes)
                .FirstOrDefaultAsync(p => p.Id == id);

            // The unit check matches GetCompanyById, so a company in another unit is reported as
            // not found.
            if (company == null || (!currentUser.IsSuperAdmin && company.UnitId != (currentUser.UnitId ?? 0)))
                return new ResponseDetailDTO("Company not found", true);

            // Any exception in the update, including one from a save, is turned into an error
            // response that carries the exception message, instead of being thrown to the caller.
            try
            {
                // Update company
                company.Name = companyDto.Name;
                company.Cif = companyDto.Cif;
                company.Website = companyDto.Website;
                company.EmailAddress = companyDto.EmailAddress;
                company.PhoneNumber = companyDto.PhoneNumber;
                company.SocialCapital = companyDto.SocialCapital;
                company.Nirc = companyDto.Nirc;
                // A null IsVATPayer in the DTO is stored as false.
                company.IsVatpayer = companyDto.IsVATPayer ?? false;
                company.CompanyTypeId = companyDto.CompanyTypeId;
                _db.Instance.Entry(company).State = EntityState.Modified;

                await CompanyVatTypes.SyncAsync(_db, company, company.UnitId, companyDto);

                // Handle Company Addresses synchronization
                var existingAddresses = company.AuthCompanyLocations.Select(pa => pa.Address).ToList();

                // Each incoming address is matched to an existing one by Id. An Id with no match,
                // such as 0, creates a new address instead.
                foreach (var addressDto in companyDto.Addresses)
                {
                    var existingAddress = existingAddresses.FirstOrDefault(a => a.Id == addressDto.Id);
                    if (existingAddress != null)
                    {
                        // Update existing address
                        existingAddress.Country = addressDto.Country;
                        existingAddress.County = addressDto.County;
                        existingAddress.Settlement = addressDto.Settlement;
                        existingAddress.Village = addressDto.Village;
                        existingAddress.Street = addressDto.Street;
                        existingAddress.Number = addressDto.Number;
                        existingAddress.Block = addressDto.Block;
                        existingAddress.Sector = addressDto.Sector;
                        existingAddress.Floor = addressDto.Floor;
                        existingAddress.Apartment = addressDto.Apartment;
                        existingAddress.Stair = addressDto.Stair;
                        existingAddress.NumberInt = addressDto.NumberInt;
                        existingAddress.CountryCode = addressDto.CountryCode;
                        existingAddress.CountyCode = addressDto.CountyCode;
                        existingAddress.SettlementCode = addressDto.SettlementCode;
                        existingAddress.StreetCode = addressDto.StreetCode;
                        existingAddress.PostalCode = addressDto.PostalCode;
                        existingAddress.Latitude = addressDto.Latitude;
                        existingAddress.Longitude = addressDto.Longitude;
                        existingAddress.Type = addressDto.Type;
                        _db.Instance.Entry(existingAddress).State = EntityState.Modified;
                    }
                    else
                    {
                        // Add new address
                        var newAddress = new AuthAddress(addressDto) { UnitId = company.UnitId };
                        _db.AuthAddresses.Add(newAddress);
                        // The new address is saved at once so that its Id exists for the link row.
                        // This save also writes the company changes made so far.
                        await _db.Instance.SaveChangesAsync();

                        var companyAddress = new AuthCompanyLocation
                        {
                            AddressId = newAddress.Id,
                            CompanyId = company.Id,
                            UnitId = company.UnitId
                        };
                        _db.AuthCompanyLocations.Add(companyAddress);
                    }
                }

                // Remove addresses not in the update
                var addressesToRemove = existingAddresses
                    .Where(ea => companyDto.Addresses.All(ad => ad.Id != ea.Id))
                    .ToList();

                foreach (var address in addressesToRemove)
                {
                    // The link row is removed along with the address, so no location is left
                    // pointing at a deleted address.
                    var pa = company.AuthCompanyLocations.FirstOrDefault(pa => pa.AddressId == address.Id);
                    if (pa != null) _db.AuthCompanyLocations.Remove(pa);
                    _db.AuthAddresses.Remove(address);
                }

                // The remaining changes are written in one final save: address updates, new links
                // and removals.
                await _db.Instance.SaveChangesAsync();
                return new ResponseDetailDTO("Company and addresses updated successfully", false, new Dictionary<string, string>(), company.Id);
            }
            catch (Exception ex)
            {
                return new ResponseDetailDTO($"Error updating company: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Completează DOAR câmpurile goale pe firma selectată (nirc / phone) — folosit de flow-ul
        /// "Atasez PF la existent", cu firma selectată + persoană nouă cu Nirc/PhoneNumber populate.
        /// Câmpurile deja populate rămân neschimbate, cu excepția unui nirc identic cu telefonul.
        /// </summary>
        public async Task<IReadOnlyList<string>> FillMissingFieldsAsync(int companyId, string? nirc, string? phoneNumber, UserDTO currentUser)
        {
            // Example: a company with Nirc "0722" and PhoneNumber "0722", given nirc "J40/1", gets
            // Nirc "J40/1"; its PhoneNumber stays, because it is not empty.
            var company = await _db.AuthCompanies.FirstOrDefaultAsync(c => c.Id == companyId);
            // A missing company and a company in another unit both give an empty list, the same as
            // when nothing needed filling.
            if (company is null) return Array.Empty<string>();
            if (!currentUser.IsSuperAdmin && company.UnitId != (currentUser.UnitId ?? 0)) return Array.Empty<string>();

            var filled = new List<string>();
            // Un nirc existent identic cu telefonul existent e tratat ca valoare greșită și poate fi înlocuit.
            bool sameAsExistingDup = !string.IsNullOrWhiteSpace(company.Nirc)
                && !string.IsNullOrWhiteSpace(company.PhoneNumber)
                && company.Nirc.Trim() == company.PhoneNumber.Trim();
            // Both values are trimmed before they are stored. An incoming value that is blank
            // never overwrites anything.
            if ((string.IsNullOrWhiteSpace(company.Nirc) || sameAsExistingDup) && !string.IsNullOrWhiteSpace(nirc))
            {
                company.Nirc = nirc.Trim();
                filled.Add("nirc");
            }
            if (string.IsNullOrWhiteSpace(company.PhoneNumber) && !string.IsNullOrWhiteSpace(phoneNumber))
            {
                company.PhoneNumber = phoneNumber.Trim();
                filled.Add("phone");
            }

            // The save runs only when a field changed. The returned names, "nirc" and "phone",
            // tell the caller which fields were filled.
            if (filled.Count > 0)
            {
                await _db.Instance.SaveChangesAsync();
            }
            return filled;
        }

        public async Task<ResponseDetailDTO> DeleteCompany(int id, UserDTO currentUser)
        {
            // Only super admins can delete
            if (!currentUser.IsSuperAdmin)
            {
                // Users who are not super admins are refused before any lookup, whatever their
                // unit.
                return new ResponseDetailDTO("You are not super admin", true);
            }

            // There is no unit check after the lookup, because only super admins reach this point.
            var company = await _db.AuthCompanies.FindAsync(id);
            if (company == null)
                return new ResponseDetailDTO("Company not found", true);

            // Remove related company-address links
            var companyAddresses = _db.AuthCompanyLocations.Where(pa => pa.CompanyId == id).ToList();
            // The address links are removed and saved first, so that no row points at an address
            // or at the company when those are deleted.
            _db.AuthCompanyLocations.RemoveRange(companyAddresses);

            await _db.Instance.SaveChangesAsync();

            // Remove related company-contact-person links
            var companyContactPeople = _db.AuthCompanyContactPeople.Where(p => p.CompanyId == id).ToList();
            _db.AuthCompanyContactPeople.RemoveRange(companyContactPeople);

            await _db.Instance.SaveChangesAsync();

            // Remove related addresses
            var addressIds = companyAddresses.Select(pa => pa.AddressId).ToList();
            var addresses = _db.AuthAddresses.Where(a => addressIds.Contains(a.Id)).ToList();
            _db.AuthAddresses.RemoveRange(addresses);

            await _db.Instance.SaveChangesAsync();


            // The company row is deleted last, after every row that refers to it has been removed
            // in the saves above.
            _db.AuthCompanies.Remove(company);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Company deleted successfully", false);
        }

        public async Task<ResponseDetailDTO> SoftDeleteCompany(int id, UserDTO currentUser)
        {
            // A missing company and one in another unit get the same "not found" response.
            var company = await _db.AuthCompanies.FindAsync(id);
            if (company == null || (!currentUser.IsSuperAdmin && company.UnitId != (currentUser.UnitId ?? 0)))
                return new ResponseDetailDTO("Company not found", true);

            // setăm IsActive=false
            company.IsActive = false;
            // With IsActive set to false, GetAllCompanies, GetCompanyByCif and the CIF check in
            // AddCompany all skip the company, but GetCompanyById still returns it.
            _db.Instance.Entry(company).State = EntityState.Modified;

            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Company deactivated successfully", false);
        }
    }
}
