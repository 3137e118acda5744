/*
 * Declares a two-step PIN check: start verification for an email and unit key, then verify the
 * submitted PIN code.
 */
namespace MelviLin.Interfaces
{
    using System.Threading.Tasks;

    using MelviLin.Results;

    public interface IAuthenticationService
    {
        Task<Result> StartPinVerificationAsync(string email, string unitKey);

        Task<Result<bool>> VerifyPinAsync(string email, string unitKey, string pinCode);
    }
}
