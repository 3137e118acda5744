/*
 * Plain transfer object for a company record: identifiers, registration data, VAT-payer and
 * inactive flags with nullable dates, and the address both as one string and split into parts.
 * Found is a separate flag, so a reader can check it instead of inferring the result from empty
 * fields.
 */
namespace DrasaRixDB.Models.User.DTOs;

// A company as the ANAF VAT-payer registry describes it.
public class AnafCompanyDTO
{
    public string Cui { get; set; }

    public bool Found { get; set; }

    public string Name { get; set; }

    public string Address { get; set; }

    public string RegistrationNumber { get; set; }

    public string CaenCode { get; set; }

    public string RegistrationState { get; set; }

    /// <summary>
    /// Dates use DateOnly? and stay null when no date is set.
    /// </summary>
    public DateOnly? RegistrationDate { get; set; }

    public string LegalForm { get; set; }

    public bool VatPayer { get; set; }

    public bool Inactive { get; set; }

    public DateOnly? InactivationDate { get; set; }

    public DateOnly? DeregistrationDate { get; set; }

    public string Phone { get; set; }

    public string PostalCode { get; set; }

    public string County { get; set; }

    public string Locality { get; set; }

    public string Street { get; set; }

    public string StreetNumber { get; set; }

    public string AddressDetails { get; set; }
}
