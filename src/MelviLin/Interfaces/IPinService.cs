/*
 * Declares synchronous PIN generation and checking for an email or username together with a cif
 * value.
 */
namespace MelviLin.Interfaces
{
    public interface IPinService
    {
        string GeneratePin(string emailOrUsername, string cif);

        bool IsPinValid(string emailOrUsername, string cif, string pin);
    }
}
