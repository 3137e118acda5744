/*
 * Bank, bank account and currency entities: an account refers to its bank and currency, and a bank
 * to its address, each by a nullable id, so any of these links may be missing.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthBank
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Swiftcode { get; set; }

    public string Biccode { get; set; }

    public bool? IsTreasury { get; set; }

    public string CountryCode { get; set; }

    public string ForExeBugName { get; set; }

    public int? AddressId { get; set; }

    public virtual AuthAddress Address { get; set; }
}

public partial class AuthBankAccount
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Iban { get; set; }

    public string Name { get; set; }

    public string CompanyDisplayName { get; set; }

    /// <summary>
    /// An account may belong to a company, a person, either or neither; both ids are nullable.
    /// </summary>
    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }

    public int? CurrencyId { get; set; }

    public int? BankId { get; set; }

    public virtual AuthBank Bank { get; set; }

    public virtual AuthCurrency Currency { get; set; }
}

public partial class AuthCurrency
{
    public int Id { get; set; }

    public string Code { get; set; }

    public string NativeName { get; set; }
}
