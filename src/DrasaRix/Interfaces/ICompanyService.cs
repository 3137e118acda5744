/*
 * Declares company operations scoped by the current UserDTO: listing per unit, lookup by id or
 * CIF, VAT and company type lists, add and edit, DeleteCompany alongside SoftDeleteCompany,
 * contact persons for a company, and filling missing fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface ICompanyService
    {
        Task<IEnumerable<CompanyDTO>> GetAllCompanies(UserDTO curentUser, int unitId);
        Task<CompanyDTO> GetCompanyById(int id, UserDTO curentUser);
        /// <summary>
        /// Lookup by CIF is scoped to a unitId, whereas lookup by id is not.
        /// </summary>
        Task<CompanyDTO> GetCompanyByCif(string cif, UserDTO currentUser, int unitId);
        Task<IEnumerable<VatTypeDTO>> GetVatTypesAsync();
        Task<IEnumerable<CompanyTypeDTO>> GetCompanyTypesAsync();

        Task<ResponseDetailDTO> AddCompany(CompanyDTO companyDto, UserDTO currentUser, int unitId);
        Task<ResponseDetailDTO> EditCompany(int id, CompanyDTO companyDto, UserDTO currentUser);
        Task<ResponseDetailDTO> DeleteCompany(int id, UserDTO currentUser);
        Task<IEnumerable<PersonDTO>> GetContactPersonsForCompanyAsync(int companyId);
        Task<ResponseDetailDTO> SoftDeleteCompany(int id, UserDTO currentUser);
        /// <summary>
        /// Unlike the other writes, this returns a read-only list of strings rather than a
        /// ResponseDetailDTO.
        /// </summary>
        Task<IReadOnlyList<string>> FillMissingFieldsAsync(int companyId, string nirc, string phoneNumber, UserDTO currentUser);
    }
}
