/*
 * Declares bank reference data operations: listing all banks, fetching one by id or by IBAN
 * string, and adding, editing and deleting by id with results in ResponseDetailDTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    public interface IBankService
    {
        Task<IEnumerable<BankDTO>> GetAllBanks();
        Task<BankDTO> GetBankById(int id);
        Task<BankDTO> GetBankByIban(string iban);
        Task<ResponseDetailDTO> AddBank(BankDTO bankDto);
        Task<ResponseDetailDTO> EditBank(int id, BankDTO bankDto);
        Task<ResponseDetailDTO> DeleteBank(int id);
    }
}
