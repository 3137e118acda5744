namespace MelviLin.DTOs.Email.Models;

/// <summary>Model of the "WelcomeUser" template.</summary>
public class WelcomeUserMailDTO
{
    public string UserName { get; set; }

    public string SetPasswordLink { get; set; }
}

/// <summary>Model of the "ResetTwoFactor" template.</summary>
public class ResetTwoFactorMailDTO
{
    public string UserName { get; set; }

    public string ResetLink { get; set; }
}

/// <summary>Model of the "ResetPassword" template.</summary>
public class ResetPasswordMailDTO
{
    public string UserName { get; set; }

    public string ResetLink { get; set; }
}

/// <summary>Model of the "ResetPasswordWithCode" template.</summary>
public class ResetPasswordWithCodeMailDTO
{
    public string UserName { get; set; }

    public string VerificationCode { get; set; }
}

/// <summary>Model of the "PinLogin" and "PinVerification" templates.</summary>
public class PinLoginMailDTO
{
    public string Pin { get; set; }

    public string UserEmail { get; set; }
}
