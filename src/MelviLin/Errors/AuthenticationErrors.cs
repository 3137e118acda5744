/*
 * Builds the Error values returned by authentication flows. Each method passes a fixed code and
 * message to Error.Problem and returns a new value on every call.
 */
using System.Collections.Generic;
using System.Linq;
using MelviLin.Results;

namespace MelviLin.Errors;

public static class AuthenticationErrors
{
    public static Error WrongPassword() =>
        Error.Problem("Authentication.WrongPassword", "The entered password was wrong");

    public static Error AccountLocked() =>
        Error.Problem("Authentication.AccountLocked", "The account is locked");

    /// <summary>
    /// Joins the failed rule names with a comma and a space. For [Length, Digit] the message ends
    /// "policy: Length, Digit", an empty list leaves it ending in ": ", and a null list makes
    /// string.Join throw.
    /// </summary>
    public static Error PasswordPolicyNotMet(IEnumerable<string> failedRules) =>
        Error.Problem("Authentication.PasswordPolicyNotMet", "The password does not meet the policy: " + string.Join(", ", failedRules));

    public static Error PasswordsDoNotMatch() =>
        Error.Problem("Authentication.PasswordsDoNotMatch", "The new password and its confirmation do not match");

    public static Error PasswordUnchanged() =>
        Error.Problem("Authentication.PasswordUnchanged", "The new password must be different from the current one");
    public static Error TwoFactorNotOk() =>
        Error.Problem("Authentication.TwoFactorNotOk", 
            "The Two Factor code is not correct");
    /// <summary>
    /// The code here is Authentication.NoLoginAttempts, not the method name, so anything that
    /// matches on the code must use that string.
    /// </summary>
    public static Error NoAttemptsMade() =>
        Error.Problem("Authentication.NoLoginAttempts", 
            "There are no login attempts");
    
    public static Error WrongPin() =>
        Error.Problem("Authentication.WrongPin", 
            "Entered Pin is not correct");
    
    public static Error InvalidRefreshToken() => 
        Error.Problem("Authentication.InvalidRefreshToken",
            "The refresh token does not exist");
    
    public static Error InactiveRefreshToken() => 
        Error.Problem("Authentication.InactiveRefreshToken",
            "The refresh token has been used already");
}
