/*
 * Builds Error values for user lookups, conflicts and authorization. Every NotFound overload uses
 * the same code, Users.NotFound, and they differ only in the message text.
 */
using MelviLin.Results;

namespace MelviLin.Errors;

public static class UserErrors
{
    public static Error NotFound(int userId) =>
        Error.NotFound("Users.NotFound", $"The user with the Id = '{userId}' was not found");
    
    public static Error NotFound() =>
        Error.NotFound("Users.NotFound", $"The user was not found");

    public static Error NotFound(string email) =>
        Error.NotFound("Users.NotFound", $"The user with the email = '" + email + "' was not found");
    
    /// <summary>
    /// Unlike the other members this is a static field, so one Error instance is built once and
    /// shared by every caller.
    /// </summary>
    public static readonly Error EmailNotUnique =
        Error.Conflict($"Users.EmailNotUnique", $"The provided email is not unique");

    public static Error Unauthorized() =>
        Error.Failure("Users.Unauthorized", "You are not authorized to perform this action.");

    public static Error SameUsername(string cif) =>
        Error.Conflict(
            "Users.SameUsername",
            "A user with this username already exists for this company (CIF='" + cif + "')");
}
