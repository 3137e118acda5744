/*
 * Declares bank account operations that all take the calling UserDTO: listing by unit, company or
 * person id, fetching by account id, and adding, editing and deleting with results in
 * ResponseDetailDTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IBankAccountService
    {
        Task<IEnumerable<BankAccountDTO>> GetAllBankAccounts(UserDTO currentUser, int unitId);
        Task<IEnumerable<BankAccountDTO>> GetBankAccountsByCompanyId(UserDTO currentUser, int companyId);
        Task<IEnumerable<BankAccountDTO>> GetBankAccountsByPersonId(UserDTO currentUser, int personId);
        Task<BankAccountDTO> GetBankAccountById(UserDTO currentUser, int id);
        /// <summary>
        /// Unlike edit and delete, adding takes a unitId alongside the account DTO.
        /// </summary>
        Task<ResponseDetailDTO> AddBankAccount(UserDTO currentUser, BankAccountDTO bankAccountDto, int unitId);
        Task<ResponseDetailDTO> EditBankAccount(UserDTO currentUser, int id, BankAccountDTO bankAccountDto);
        Task<ResponseDetailDTO> DeleteBankAccount(UserDTO currentUser, int id);
    }
}
