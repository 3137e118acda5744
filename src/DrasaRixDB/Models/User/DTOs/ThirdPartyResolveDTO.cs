/*
 * Request and result shapes for finding or creating a partner. The request says whether to look
 * for a company or a person, whether to create it when absent and whether to complete it from
 * ANAF. The result reports which of those steps took place, the ids and names found or created,
 * and the bank account involved.
 */
namespace DrasaRixDB.Models.User.DTOs;

// A partner to find or create: a company by CIF or a person by CNP, plus an optional bank account.
public class ThirdPartyResolveRequest
{
    public bool IsCompany { get; set; }

    public bool CreateIfMissing { get; set; }

    public bool CompleteFromAnaf { get; set; }

    public string Cif { get; set; }

    public string Name { get; set; }

    public string Cnp { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string EmailAddress { get; set; }

    public string PhoneNumber { get; set; }

    /// <summary>
    /// Iban, BankAccountName, BankId and CurrencyId together describe the optional bank account
    /// that goes with the partner.
    /// </summary>
    public string Iban { get; set; }

    public string CompanyDisplayName { get; set; }

    public string BankAccountName { get; set; }

    public int? BankId { get; set; }

    public int? CurrencyId { get; set; }
}

public class ThirdPartyResolveResult
{
    public bool IsCompany { get; set; }

    public bool CompanyCreated { get; set; }

    public bool PersonCreated { get; set; }

    public bool BankAccountCreated { get; set; }

    public bool AnafChecked { get; set; }

    public bool AnafFound { get; set; }

    public bool AnafInactive { get; set; }

    public string AnafAddress { get; set; }

    public string AnafError { get; set; }

    // The fields filled in from ANAF.
    public List<string> AnafFilled { get; set; } = new List<string>();

    public int? CompanyId { get; set; }

    public int? PersonId { get; set; }

    public string Name { get; set; }

    public string Cif { get; set; }

    public string Cnp { get; set; }

    public string DisplayName { get; set; }

    /// <summary>
    /// Not nullable, unlike BankId, so a result that no one gave an account id reads 0.
    /// </summary>
    public int BankAccountId { get; set; }

    public int? BankId { get; set; }

    public string Iban { get; set; }

    public string BankName { get; set; }
}
