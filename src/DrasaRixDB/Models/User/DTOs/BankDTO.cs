/*
 * Transfer objects for banks, bank accounts and currencies. BankAccountDTO nests a BankDTO, which
 * nests an AddressDTO, and it also nests a CurrencyDTO; each is built only when its navigation is
 * non-null. The foreign-key ids are always copied, so a reader can tell an unloaded relation (id
 * set, object null) from a missing one (both null).
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User.DTOs;

public class BankDTO
{
    public BankDTO()
    {
    }

    /// <summary>
    /// Expects a non-null bank; only the Address navigation is checked for null.
    /// </summary>
    public BankDTO(AuthBank bank)
    {
        Id = bank.Id;
        Name = bank.Name;
        Swiftcode = bank.Swiftcode;
        BicCode = bank.Biccode;
        IsTreasury = bank.IsTreasury;
        CountryCode = bank.CountryCode;
        ForExeBugName = bank.ForExeBugName;
        if (bank.Address != null)
            Address = new AddressDTO(bank.Address);
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public string Swiftcode { get; set; }

    public string BicCode { get; set; }

    public bool? IsTreasury { get; set; }

    public string CountryCode { get; set; }

    public string ForExeBugName { get; set; }

    public AddressDTO Address { get; set; }
}

public class BankAccountDTO
{
    public BankAccountDTO()
    {
    }

    /// <summary>
    /// Expects a non-null account; only the Bank and Currency navigations are checked for null.
    /// </summary>
    public BankAccountDTO(AuthBankAccount account)
    {
        Id = account.Id;
        Iban = account.Iban;
        Name = account.Name;
        CompanyDisplayName = account.CompanyDisplayName;
        CompanyId = account.CompanyId;
        PersonId = account.PersonId;
        CurrencyId = account.CurrencyId;
        BankId = account.BankId;
        if (account.Bank != null)
            Bank = new BankDTO(account.Bank);
        if (account.Currency != null)
            Currency = new CurrencyDTO(account.Currency);
    }

    public int Id { get; set; }

    public string Iban { get; set; }

    public string Name { get; set; }

    public string CompanyDisplayName { get; set; }

    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }

    public int? CurrencyId { get; set; }

    public int? BankId { get; set; }

    public BankDTO Bank { get; set; }

    public CurrencyDTO Currency { get; set; }
}

/// <summary>
/// Id, code and native name of a currency, such as the RON and EUR rows that DataInit seeds.
/// </summary>
public class CurrencyDTO
{
    public CurrencyDTO()
    {
    }

    public CurrencyDTO(AuthCurrency currency)
    {
        Id = currency.Id;
        Code = currency.Code;
        NativeName = currency.NativeName;
    }

    public int Id { get; set; }

    public string Code { get; set; }

    public string NativeName { get; set; }
}
