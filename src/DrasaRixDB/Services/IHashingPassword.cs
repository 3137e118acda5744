using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Services;

public interface IHashingPassword
{
    // The user (user name or e-mail) in the company with this CIF whose password matches; null when
    // the user is unknown or the password is wrong. Inactive users are returned too.
    Task<AuthUser> UserVerifyUsernameOrEmail(AuthenticateRequestForDB request);

    // The user (user name or e-mail) in the company with this CIF, without a password check.
    Task<AuthUser> FindUserByUsernameOrEmailAsync(string usernameOrEmail, string cif);

    // Hashes user.Password, saves the user and returns it.
    Task<AuthUser> CreateUser(AuthUser user);

    bool VerifyPassword(AuthUser user, string password);
}
