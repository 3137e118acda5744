/*
 * Names payment status codes with explicit, non-contiguous integer values.
 */
namespace MelviLin.Models.Netopia;

public enum NetopiaPaymentStatus
{
    Paid = 3,
    Confirmed = 5,
    Rejected = 12,
    AuthRequired = 15
}
