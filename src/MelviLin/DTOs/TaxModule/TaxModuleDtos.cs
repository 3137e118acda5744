namespace MelviLin.DTOs.TaxModule;

/// <summary>A tax that can be paid without a prior debit (assessment).</summary>
public class TaxModuleNoDebitTaxDto
{
    public string TaxCode { get; set; }

    public string Name { get; set; }

    /// <summary>IBAN the tax is paid into.</summary>
    public string TaxBankAccount { get; set; }

    public decimal Amount { get; set; }
}

public class TaxModulePaymentConfigDto
{
    public bool IsConfirmPaymentConfigured { get; set; }

    public int? PaymentProfileId { get; set; }

    public int? PaymentOrderType { get; set; }
}

/// <summary>
/// A card payment to record in the tax module; sent to it as JSON exactly as it is.
/// </summary>
public class TaxModulePaymentRequestDto
{
    public string Cnp { get; set; }

    public string PayerName { get; set; }

    public string TaxCode { get; set; }

    public decimal Amount { get; set; }

    public string OrderId { get; set; }

    public string TransactionId { get; set; }

    public DateTime PaymentDate { get; set; }

    public int? PaymentProfileId { get; set; }

    public int? PaymentOrderType { get; set; }
}

/// <summary>
/// IsConfigured is false only when the unit has no tax-module URL or endpoint set up.
/// </summary>
public class TaxModulePaymentOperationResult
{
    public bool IsSuccess { get; set; }

    public bool IsConfigured { get; set; }

    /// <summary>The tax module's response body.</summary>
    public string Response { get; set; }

    public string ErrorMessage { get; set; }
}

/// <summary>The tax module's answer passed through as status code and body.</summary>
public class TaxModuleRawResponse
{
    public bool IsConfigured { get; set; }

    public int StatusCode { get; set; }

    public string Body { get; set; }

    public string ErrorMessage { get; set; }
}
