/*
 * Normalizes IBAN text by stripping whitespace and upper-casing it, then reads the four characters
 * after the first four as a bank code.
 */
namespace DrasaRix.Services
{
    public static class BankIbanHelper
    {
        public static string NormalizeIban(string? iban)
        {
            if (string.IsNullOrWhiteSpace(iban))
            {
                return string.Empty;
            }

            return new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        }

        public static string? GetBankCode(string? iban)
        {
            var normalized = NormalizeIban(iban);
            // Shorter input cannot hold the four-character prefix plus the code.
            if (normalized.Length < 8)
            {
                return null;
            }

            return normalized.Substring(4, 4);
        }
    }
}
