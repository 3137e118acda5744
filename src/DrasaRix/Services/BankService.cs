/*
 * Reads and maintains bank records through the shared application context and turns the entities
 * into BankDTO for callers. The lookups by id and by IBAN eager-load the bank's Address; the full
 * list does not. Write methods report their outcome in a ResponseDetailDTO, and most catch
 * exceptions from the save. Address rows are created or edited through IAddressService before the
 * bank is saved, so the bank's AddressId can point at the address that service produced. A bank
 * cannot be deleted while any bank account still references it.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using MelviLin.Models;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;

namespace DrasaRix.Services
{
    public class BankService : IBankService
    {
        /// <summary>
        /// Entity sets are read straight from this context, and changes are saved through its
        /// Instance property.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;
        private readonly IAddressService _addressService;

        public BankService(IAuthApplicationDbContext db, IAddressService addressService)
        {
            _db = db;
            _addressService = addressService;
        }

        public async Task<IEnumerable<BankDTO>> GetAllBanks()
        {
            // Address is not included here, unlike in the single-bank lookups below.
            var banks = await _db.AuthBanks.ToListAsync();
            return banks.Select(b => new BankDTO(b));
        }

        public async Task<BankDTO?> GetBankByIban(string iban)
        {
            // BankIbanHelper supplies the code to match. A null code ends the lookup before any
            // query runs.
            var code = BankIbanHelper.GetBankCode(iban);
            if (code == null) return null;

            // Matches banks whose uppercased Swiftcode or Biccode begins with the code. Take(2) is
            // enough to tell one match from several without loading every match.
            var banks = await _db.AuthBanks
                .Include(b => b.Address)
                .Where(b => (b.Swiftcode != null && b.Swiftcode.ToUpper().StartsWith(code)) ||
                            (b.Biccode != null && b.Biccode.ToUpper().StartsWith(code)))
                .OrderBy(b => b.Id)
                .Take(2)
                .ToListAsync();

            // Only a single match is returned. If banks 4 and 9 both match, the count is 2 and the
            // result is null, the same as when nothing matches.
            return banks.Count == 1 ? new BankDTO(banks[0]) : null;
        }

        public async Task<BankDTO?> GetBankById(int id)
        {
            var bank = await _db.AuthBanks
                .Include(b => b.Address)
                .FirstOrDefaultAsync(b => b.Id == id);
            return bank == null ? null : new BankDTO(bank);
        }

        public async Task<ResponseDetailDTO> AddBank(BankDTO bankDto)
        {
            int? addressId = null;
            if (bankDto.Address != null)
            {
                // Clears UnitId on the caller's own address DTO before storing it, so the new
                // address is not tied to a unit.
                bankDto.Address.UnitId = null;
                var response = await _addressService.AddAddress(bankDto.Address);
                // If the address cannot be added, the bank is not created. When no address is
                // supplied, addressId stays null.
                if (response.Err)
                {
                    return new ResponseDetailDTO("Failed to add address for bank", true);
                }
                addressId = response.Id;
            }
            var bank = new AuthBank
            {
                Name = bankDto.Name,
                Swiftcode = bankDto.Swiftcode,
                IsTreasury = bankDto.IsTreasury,
                CountryCode = bankDto.CountryCode,
                Biccode = bankDto.BicCode,
                ForExeBugName = bankDto.ForExeBugName,
                AddressId = addressId
            };

            try
            {
                _db.AuthBanks.Add(bank);
                await _db.Instance.SaveChangesAsync();
                // bank.Id is read after SaveChangesAsync, so the response carries the id stored
                // for the new row.
                return new ResponseDetailDTO("Bank added successfully", false, null, bank.Id);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add bank", true);
            }
        }

        public async Task<ResponseDetailDTO> EditBank(int id, BankDTO bankDto)
        {
            var bank = await _db.AuthBanks.Include(b => b.Address).FirstOrDefaultAsync(b => b.Id == id);
            if (bank == null)
            {
                return new ResponseDetailDTO("Bank not found", true);
            }
            // Every scalar field is overwritten from the DTO, even with null values; only Address
            // is optional.
            bank.Name = bankDto.Name;
            bank.Swiftcode = bankDto.Swiftcode;
            bank.IsTreasury = bankDto.IsTreasury;
            bank.CountryCode = bankDto.CountryCode;
            bank.Biccode = bankDto.BicCode;
            bank.ForExeBugName = bankDto.ForExeBugName;

            if (bankDto.Address != null)
            {
                // AddressId is nullable, so null, zero and negative values all fail this test and
                // lead to a new address being added instead of the old one being edited.
                if (bank.AddressId > 0)
                {
                    var response = await _addressService.EditAddress(bank.AddressId.Value, bankDto.Address);
                    if (response.Err)
                    {
                        // Returning here skips this method's SaveChangesAsync, so this call does
                        // not save the field changes above.
                        return new ResponseDetailDTO("Failed to update address for bank", true);
                    }
                }
                else
                {
                    bankDto.Address.UnitId = null;
                    var response = await _addressService.AddAddress(bankDto.Address);
                    if (response.Err)
                    {
                        return new ResponseDetailDTO("Failed to add address for bank", true);
                    }
                    // Links the new address to the bank; the save below stores the link.
                    bank.AddressId = response.Id;
                }
            }

            try
            {
                await _db.Instance.SaveChangesAsync();
                return new ResponseDetailDTO("Bank updated successfully", false);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to edit bank", true);
            }
        }

        public async Task<ResponseDetailDTO> DeleteBank(int id)
        {
            try
            {
                // FindAsync returns the bank as an entity, which is what Remove needs further
                // down.
                var bank = await _db.AuthBanks.FindAsync(id);
                if (bank == null)
                {
                    return new ResponseDetailDTO("Bank not found", true);
                }

                // Check if bank is referenced by any bank accounts
                var hasReferences = await _db.AuthBankAccounts.AnyAsync(a => a.BankId == id);
                // The extra key string lets callers tell this refusal apart from other failures,
                // which carry only a message.
                if (hasReferences)
                {
                    return new ResponseDetailDTO("Cannot delete bank because it has associated bank accounts", true, null, 0, "Bank.HasAssociatedAccounts");
                }

                _db.AuthBanks.Remove(bank);
                await _db.Instance.SaveChangesAsync();
                return new ResponseDetailDTO("Bank deleted successfully", false);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to delete bank", true);
            }
        }
    }
}
