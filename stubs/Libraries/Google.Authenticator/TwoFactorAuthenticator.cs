// Stand-in for the NuGet package GoogleAuthenticator (namespace Google.Authenticator; not served by the registry here).
// TOTP (RFC 6238: 30 s steps, 6 digits, SHA-1) is done by the Otp.NET package, the setup QR code by the QRCoder package.
using System.Text;
using OtpNet;
using QRCoder;

namespace Google.Authenticator;

public class SetupCode
{
    public string Account { get; set; }
    public string ManualEntryKey { get; set; }
    public string QrCodeSetupImageUrl { get; set; }
}

public class TwoFactorAuthenticator
{
    public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey, bool secretIsBase32, int qrPixelsPerModule = 3)
    {
        var account = (accountTitleNoSpaces ?? string.Empty).Replace(" ", string.Empty);
        // Authenticator apps expect the Base32 secret without '=' padding.
        var secret = Base32Encoding.ToString(KeyBytes(accountSecretKey, secretIsBase32)).TrimEnd('=');

        var uri = string.IsNullOrEmpty(issuer)
            ? $"otpauth://totp/{Uri.EscapeDataString(account)}?secret={secret}"
            : $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}";

        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(qrData).GetGraphic(qrPixelsPerModule);

        return new SetupCode
        {
            Account = account,
            ManualEntryKey = secret,
            QrCodeSetupImageUrl = "data:image/png;base64," + Convert.ToBase64String(png)
        };
    }

    public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
    {
        return ValidateTwoFactorPIN(accountSecretKey, twoFactorCodeFromClient, false);
    }

    public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32)
    {
        if (string.IsNullOrEmpty(accountSecretKey) || string.IsNullOrWhiteSpace(twoFactorCodeFromClient))
        {
            return false;
        }
        var code = new string(twoFactorCodeFromClient.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var totp = new Totp(KeyBytes(accountSecretKey, secretIsBase32));
        // One 30 s step either side absorbs clock drift between server and phone.
        return totp.VerifyTotp(code, out _, new VerificationWindow(previous: 1, future: 1));
    }

    private static byte[] KeyBytes(string secret, bool secretIsBase32)
    {
        return secretIsBase32 ? Base32Encoding.ToBytes(secret) : Encoding.UTF8.GetBytes(secret);
    }
}
