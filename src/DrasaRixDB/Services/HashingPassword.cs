/*
 * Hashes and verifies AuthUser passwords with ASP.NET Core Identity's PasswordHasher and looks
 * users up through the auth database context. Both lookups share UsersQuery, which matches the
 * user name or e-mail within the company whose Cif is given; callers order the matches by Id, so
 * the lowest Id is tried first. Sign-in checks each candidate in turn and saves an upgraded hash
 * when the hasher asks for one. CreateUser replaces the plain password with its hash before
 * inserting the user.
 */
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DrasaRixDB.Services;

public class HashingPassword : IHashingPassword
{
    // PasswordHasher is stateless and thread-safe (PBKDF2, the format marker is stored in the hash).
    private static readonly PasswordHasher<AuthUser> Hasher = new PasswordHasher<AuthUser>();

    private readonly IAuthApplicationDbContext _db;

    public HashingPassword(IAuthApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Expects Password to hold plain text and overwrites it in place with the hash; a null user or
    /// an empty password does nothing.
    /// </summary>
    public static void AddPassword(AuthUser user)
    {
        if (user == null || string.IsNullOrEmpty(user.Password))
        {
            return;
        }
        user.Password = Hasher.HashPassword(user, user.Password);
    }

    public async Task<AuthUser> UserVerifyUsernameOrEmail(AuthenticateRequestForDB request)
    {
        // Missing input returns null without querying the database.
        if (request == null || string.IsNullOrEmpty(request.UsernameOrEmail) || string.IsNullOrEmpty(request.Password))
        {
            return null;
        }

        // The same user name or e-mail may exist in several units of one company: the first whose
        // password matches wins.
        List<AuthUser> candidates = await UsersQuery(request.UsernameOrEmail, request.CIF)
            .OrderBy(u => u.Id)
            .ToListAsync();

        // Example: candidates with Id 3 and 7 where only user 7's hash matches: user 3 gives
        // Failed and is skipped, and user 7 is returned.
        foreach (AuthUser user in candidates)
        {
            PasswordVerificationResult result = Verify(user, request.Password);
            if (result == PasswordVerificationResult.Failed)
            {
                continue;
            }
            if (result == PasswordVerificationResult.SuccessRehashNeeded)
            {
                // Rehashes with the plain password that has just been proven and saves it, so the
                // stored value moves to the current hash format.
                user.Password = Hasher.HashPassword(user, request.Password);
                await _db.Instance.SaveChangesAsync();
            }
            return user;
        }
        // Reached when no user matches or when every candidate's password fails.
        return null;
    }

    public async Task<AuthUser> FindUserByUsernameOrEmailAsync(string usernameOrEmail, string cif)
    {
        if (string.IsNullOrEmpty(usernameOrEmail))
        {
            return null;
        }
        // No password check here; with several matches, the one with the lowest Id is returned.
        return await UsersQuery(usernameOrEmail, cif)
            .OrderBy(u => u.Id)
            .FirstOrDefaultAsync();
    }

    public async Task<AuthUser> CreateUser(AuthUser user)
    {
        // A user created without a password (welcome mail with a set-password link) keeps a null one.
        AddPassword(user);
        // The user is saved with the hash; a user without a password keeps a null one.
        _db.AuthUsers.Add(user);
        await _db.Instance.SaveChangesAsync();
        return user;
    }

    public bool VerifyPassword(AuthUser user, string password)
    {
        if (user == null || string.IsNullOrEmpty(password))
        {
            return false;
        }
        // SuccessRehashNeeded counts as a match here, but unlike sign-in the stored hash is not
        // upgraded.
        return Verify(user, password) != PasswordVerificationResult.Failed;
    }

    private IQueryable<AuthUser> UsersQuery(string usernameOrEmail, string cif)
    {
        // Include loads Unit and Company on each returned user; users without either are filtered
        // out, so the CIF check never reaches a null.
        return _db.AuthUsers
            .Include(u => u.Unit)
                .ThenInclude(unit => unit.Company)
            .Where(u => (u.UserName == usernameOrEmail || u.EmailAddress == usernameOrEmail)
                        && u.Unit != null && u.Unit.Company != null
                        && u.Unit.Company.Cif == cif);
    }

    private static PasswordVerificationResult Verify(AuthUser user, string password)
    {
        // A user with no stored password cannot match any password.
        if (string.IsNullOrEmpty(user.Password))
        {
            return PasswordVerificationResult.Failed;
        }
        try
        {
            return Hasher.VerifyHashedPassword(user, user.Password, password);
        }
        catch (FormatException)
        {
            // A stored value that is not a PasswordHasher hash (e.g. legacy plain text) never matches.
            return PasswordVerificationResult.Failed;
        }
    }
}
