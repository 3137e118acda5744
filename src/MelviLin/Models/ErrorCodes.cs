namespace MelviLin.Models;

/// <summary>
/// Central registry of status strings returned by the service.
///
/// These are not HTTP status codes. They travel in <c>ResponseDetailDTO.Status</c> /
/// <c>Result.Status</c>.
/// </summary>
internal static class ErrorCodes
{
    // --- Tenant / unit resolution ---

    /// <summary>No admin could be resolved.</summary>
    public const string NoAdmin = "NoAdmin";

    /// <summary>A unit (company) was required but none was found or selected.</summary>
    public const string NoUnit = "noUnit";

    // --- Reset password codes ---

    /// <summary>Too many reset-password attempts.</summary>
    public const string TooManyResetPasswordAttempts = "TooManyResetPasswordAttempts";

    /// <summary>The reset-password code is invalid.</summary>
    public const string InvalidCode = "Invalid code";

    /// <summary>The reset-password code has expired.</summary>
    public const string ExpiredCode = "Expired code";

    // --- Credentials / 2FA ---

    /// <summary>No user exists for the given email/username.</summary>
    public const string UserNotFound = "userNotFound";

    /// <summary>The supplied two-factor authentication code is wrong or was rejected.</summary>
    public const string TwoFACodeNotOK = "2FACodeNotOK";

    /// <summary>The login attempt is locked.</summary>
    public const string LoginAttemptLocked = "LoginAttemptLocked";

    /// <summary>The supplied PIN is wrong.</summary>
    public const string WrongPin = "WrongPin";

    // --- Account state ---

    /// <summary>The account is locked.</summary>
    public const string AccountLocked = "AccountLocked";

    // --- Uploads ---

    /// <summary>An uploaded file's extension is not allowed.</summary>
    public const string ExtensionNotAllowed = "ExtensionNotAllowed";

    /// <summary>An uploaded file contains JavaScript.</summary>
    public const string FileHasJavascript = "FileHasJavascript";
}
