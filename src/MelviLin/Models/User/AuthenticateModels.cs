using DrasaRixDB.Models.ContextGeneral;

namespace MelviLin.Models.User;

/// <summary>
/// Sign-in step 1: user name or e-mail, password and the company CIF.
/// </summary>
public class PreAuthenticateRequest
{
    public string Username { get; set; }

    public string Password { get; set; }

    public string CIF { get; set; }

    /// <summary>Filled in by the server once the password is verified.</summary>
    public int? UserId { get; set; }
}

public class PreAuthenticateResponse
{
    /// <summary>The key to send back in sign-in step 2 (AuthenticateRequest.K).</summary>
    public string ApiKey { get; set; }

    /// <summary>QR image for a first 2FA enrolment; empty otherwise.</summary>
    public string QrImage { get; set; }

    public bool? NotRequiredToUse2Fa { get; set; }
}

/// <summary>
/// Sign-in step 2: the key from step 1 and the TOTP code.
/// </summary>
public class AuthenticateRequest
{
    public string K { get; set; }

    public string _2FACode { get; set; }

    public string IpAddress { get; set; }

    /// <summary>Device install id; a refresh token is issued only when it is given.</summary>
    public string InstallId { get; set; }

    /// <summary>Lifetime of the JWT in minutes; 0 means the default of one day.</summary>
    public int ValidJwtMinutes { get; set; }
}

public class AuthenticateResponse
{
    public AuthenticateResponse()
    {
    }

    public AuthenticateResponse(AuthUser user, string jwtToken, string refreshToken)
    {
        Id = user.Id;
        UserName = user.UserName;
        EmailAddress = user.EmailAddress;
        UnitId = user.UnitId;
        LanguageId = user.LanguageId;
        IsAdmin = user.IsAdmin == true;
        IsSuperAdmin = user.IsSuperAdmin == true;
        JwtToken = jwtToken;
        RefreshToken = refreshToken;
    }

    public int Id { get; set; }

    public string UserName { get; set; }

    public string EmailAddress { get; set; }

    public int? UnitId { get; set; }

    public int? LanguageId { get; set; }

    public bool IsAdmin { get; set; }

    public bool IsSuperAdmin { get; set; }

    public string JwtToken { get; set; }

    /// <summary>Null when no install id was given.</summary>
    public string RefreshToken { get; set; }

    /// <summary>Base64Url of this response as JSON, for passing it in a URL.</summary>
    public string encodedUrlParam { get; set; }
}

/// <summary>Self sign-up into the company with the given CIF.</summary>
public class SignUpRequest
{
    public string Username { get; set; }

    public string Password { get; set; }

    public string CIF { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string IpAddress { get; set; }
}
