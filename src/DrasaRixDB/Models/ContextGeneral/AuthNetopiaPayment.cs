/*
 * Netopia payment records of a unit. The payment row holds the order id, description, amount,
 * currency, details, a paid flag and a date. Log rows hold the request, response and confirm JSON,
 * with any error code and message. Payer rows hold the payer's contact and address details.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthNetopiaPayment
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    /// <summary>
    /// Nullable, so a payment can be stored before any TranzactionId is known.
    /// </summary>
    public int? TranzactionId { get; set; }

    public string OrderId { get; set; }

    public string Description { get; set; }

    public decimal Value { get; set; }

    public string Currency { get; set; }

    public string PayDetails { get; set; }

    public bool IsPayed { get; set; }

    public DateTime Date { get; set; }
}

public partial class AuthNetopiaPaymentLog
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public DateTime Date { get; set; }

    public string OrderId { get; set; }

    public string JsonRequest { get; set; }

    public string JsonRequestResponse { get; set; }

    public string JsonConfirm { get; set; }

    public string ErrorCode { get; set; }

    public string ErrorMessage { get; set; }

    /// <summary>
    /// Nullable, unlike the payer's IdNetopiaPayment, so a log row need not name a payment.
    /// </summary>
    public int? IdNetopiaPayment { get; set; }
}

public partial class AuthNetopiaPaymentPayer
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    /// <summary>
    /// Required, so every payer row names a payment.
    /// </summary>
    public int IdNetopiaPayment { get; set; }

    /// <summary>
    /// Optional; a payer may be recorded only by the contact fields below.
    /// </summary>
    public int? IdPerson { get; set; }

    public string Email { get; set; }

    public string Phone { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Country { get; set; }

    public string CountryName { get; set; }

    public string State { get; set; }

    public string City { get; set; }

    public string Details { get; set; }
}
