/*
 * Reads and changes bank-account records for a calling user, starting every read, edit and delete
 * from one scoped query that limits non-super-admin callers to their own unit. An account outside
 * that scope is reported as not found rather than as forbidden. Adding an account works out the
 * owning unit, person or company from the caller and the submitted data before saving. Results
 * come back as BankAccountDTO copies or as ResponseDetailDTO messages, with true passed as the
 * second argument on each failure path.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using DrasaRix.Interfaces;

namespace DrasaRix.Services
{
    public class BankAccountService : IBankAccountService
    {
        private readonly IAuthApplicationDbContext _db;

        public BankAccountService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads Bank and Currency with each account so the DTO constructor can read them. A
        /// non-super-admin with no UnitId falls back to 0, so the filter then matches only rows
        /// whose UnitId is 0.
        /// </summary>
        private IQueryable<AuthBankAccount> Accounts(UserDTO currentUser)
        {
            var q = _db.AuthBankAccounts
                .Include(ba => ba.Bank)
                .Include(ba => ba.Currency)
                .AsQueryable();

            if (!currentUser.IsSuperAdmin)
            {
                var unitId = currentUser.UnitId ?? 0;
                q = q.Where(ba => ba.UnitId == unitId);
            }

            return q;
        }

        public async Task<IEnumerable<BankAccountDTO>> GetAllBankAccounts(UserDTO currentUser, int unitId)
        {
            // Super admins choose the unit through the argument and others always get their own.
            // For example, a caller with UnitId 5 passing unitId 9 still gets unit 5's accounts.
            var effectiveUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            var list = await Accounts(currentUser)
                .Where(ba => ba.UnitId == effectiveUnitId)
                .ToListAsync();
            return list.Select(ba => new BankAccountDTO(ba));
        }

        public async Task<IEnumerable<BankAccountDTO>> GetBankAccountsByCompanyId(UserDTO currentUser, int companyId)
        {
            // The company filter stacks on the unit scope, so a super admin sees the company's
            // accounts across all units.
            var list = await Accounts(currentUser).Where(ba => ba.CompanyId == companyId).ToListAsync();
            return list.Select(ba => new BankAccountDTO(ba));
        }

        public async Task<IEnumerable<BankAccountDTO>> GetBankAccountsByPersonId(UserDTO currentUser, int personId)
        {
            var list = await Accounts(currentUser).Where(ba => ba.PersonId == personId).ToListAsync();
            return list.Select(ba => new BankAccountDTO(ba));
        }

        public async Task<BankAccountDTO?> GetBankAccountById(UserDTO currentUser, int id)
        {
            var ba = await Accounts(currentUser).FirstOrDefaultAsync(ba => ba.Id == id);
            return ba == null ? null : new BankAccountDTO(ba);
        }

        public async Task<ResponseDetailDTO> AddBankAccount(UserDTO currentUser, BankAccountDTO bankAccountDto, int unitId)
        {
            // An account may have a company or a person as its owner, but not both.
            if (bankAccountDto.CompanyId > 0 && bankAccountDto.PersonId > 0)
            {
                return new ResponseDetailDTO("A bank account belongs either to a company or to a person", true);
            }

            var bankAccountUnitId = currentUser.IsSuperAdmin ? unitId : (currentUser.UnitId ?? 0);
            // A PersonId of zero or less means the account has no person as its owner.
            int? bankAccountPersonId = bankAccountDto.PersonId > 0 ? bankAccountDto.PersonId : null;
            int? bankAccountCompanyId = null;

            if (bankAccountPersonId.HasValue)
            {
                // Super admins may attach any person, while others may attach only persons in
                // their own unit.
                var personExists = await _db.AuthPersons.AnyAsync(p => p.Id == bankAccountPersonId &&
                (currentUser.IsSuperAdmin || p.UnitId == bankAccountUnitId));
                if (!personExists)
                {
                    return new ResponseDetailDTO("Person not found", true);
                }
            }
            else
            {
                // With no person given, the account goes to the submitted company or else to the
                // unit's company. For example, CompanyId 0 with unit 3 whose CompanyId is 12 gives
                // 12. A missing unit or company gives 0, which is stored as null below.
                bankAccountCompanyId = bankAccountDto.CompanyId > 0
                    ? bankAccountDto.CompanyId
                    : _db.AuthUnits.Find(bankAccountUnitId)?.CompanyId ?? 0;
            }

            // Ids of zero or less are stored as null rather than as references.
            var bankAccount = new AuthBankAccount
            {
                UnitId = bankAccountUnitId > 0 ? bankAccountUnitId : null,
                Iban = bankAccountDto.Iban,
                Name = bankAccountDto.Name,
                CompanyDisplayName = bankAccountDto.CompanyDisplayName,
                CompanyId = bankAccountCompanyId > 0 ? bankAccountCompanyId : null,
                PersonId = bankAccountPersonId,
                CurrencyId = bankAccountDto.CurrencyId > 0 ? bankAccountDto.CurrencyId : null,
                BankId = bankAccountDto.BankId > 0 ? bankAccountDto.BankId : null
            };

            try
            {
                _db.AuthBankAccounts.Add(bankAccount);
                await _db.Instance.SaveChangesAsync();
                // Id is read after saving so the response carries the key the database assigned.
                return new ResponseDetailDTO("Bank account added successfully", false, id: bankAccount.Id);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add bank account", true);
            }
        }

        public async Task<ResponseDetailDTO> EditBankAccount(UserDTO currentUser, int id, BankAccountDTO bankAccountDto)
        {
            // Only the descriptive fields change below, so the unit, person and company that own
            // the account stay as they were created.
            var bankAccount = await Accounts(currentUser).FirstOrDefaultAsync(ba => ba.Id == id);
            if (bankAccount == null)
            {
                return new ResponseDetailDTO("Bank account not found", true);
            }

            bankAccount.Iban = bankAccountDto.Iban;
            bankAccount.Name = bankAccountDto.Name;
            bankAccount.CompanyDisplayName = bankAccountDto.CompanyDisplayName;
            bankAccount.CurrencyId = bankAccountDto.CurrencyId > 0 ? bankAccountDto.CurrencyId : null;
            bankAccount.BankId = bankAccountDto.BankId > 0 ? bankAccountDto.BankId : null;

            // The entity came from a tracked query, so saving writes the field changes directly.
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Bank account updated successfully");
        }

        public async Task<ResponseDetailDTO> DeleteBankAccount(UserDTO currentUser, int id)
        {
            var bankAccount = await Accounts(currentUser).FirstOrDefaultAsync(ba => ba.Id == id);
            if (bankAccount == null)
            {
                return new ResponseDetailDTO("Bank account not found", true);
            }

            // Removal happens only after the scoped lookup, so a non-super-admin cannot delete
            // another unit's account.
            _db.AuthBankAccounts.Remove(bankAccount);
            await _db.Instance.SaveChangesAsync();
            return new ResponseDetailDTO("Bank account deleted successfully");
        }
    }
}
