namespace MelviLin.Models.Netopia;

/// <summary>
/// The order part of a Netopia payment request (JSON names matched case-insensitively, e.g. orderID, posSignature).
/// </summary>
public class Order
{
    public string OrderId { get; set; }

    /// <summary>Set from the account data just before the request is sent.</summary>
    public string PosSignature { get; set; }

    public string Description { get; set; }

    public decimal Amount { get; set; }

    public string Currency { get; set; }

    /// <summary>Free key/value data kept with the payment.</summary>
    public Dictionary<string, string> Data { get; set; }

    public Billing Billing { get; set; }
}

public class Billing
{
    public string Email { get; set; }

    public string Phone { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    /// <summary>Numeric country code (642 is Romania).</summary>
    public int? Country { get; set; }

    public string CountryName { get; set; }

    public string State { get; set; }

    public string City { get; set; }

    public string Details { get; set; }
}

/// <summary>
/// Netopia's answer to a payment start, and the body of its payment notification (IPN).
/// </summary>
public class NetopiaResponse
{
    public ErrorResponse Error { get; set; }

    public PaymentResponse Payment { get; set; }
}

public class ErrorResponse
{
    public string Code { get; set; }

    public string Message { get; set; }
}

public class PaymentResponse
{
    /// <summary>Netopia's transaction id (JSON "ntpID").</summary>
    public string NtpId { get; set; }

    /// <summary>Payment status; 3 (paid) and 5 (confirmed) mark the payment as paid.</summary>
    public int Status { get; set; }

    /// <summary>Where the payer is sent to enter the card details.</summary>
    public string PaymentURL { get; set; }
}
