/*
 * Lets a signed-in user change their own password. It first checks that the account is active and
 * not locked, then verifies the current password, registering any failure in a way that can lock
 * the account. Next it validates the new password and stores it. The user's other stored session
 * tokens are deleted and their unrevoked refresh tokens are revoked in the same save. After that,
 * pending failed-login records are cleared and a success event is recorded. Every rejection
 * returns an error result instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Services;
using MelviLin.DTOs.Profile;
using MelviLin.Errors;
using MelviLin.Interfaces.User;
using MelviLin.Results;
using MelviLin.Services.Common;

namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {
        public async Task<Result> ChangeOwnPasswordAsync(int userId, ChangeOwnPasswordRequest request, string currentToken)
        {
            var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);
            // A missing or inactive user gets the same AccountLocked error as a locked account, so
            // callers cannot tell these cases apart.
            if (user == null || user.IsActive != true)
            {
                return AuthenticationErrors.AccountLocked();
            }

            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(l => l.UserId == userId);
            // A null LockedUntil makes this comparison false, so a user with no login-attempt row
            // or no lock time passes.
            if (loginAttempt?.LockedUntil >= DateTime.UtcNow)
            {
                await _securityEvents.RecordAsync("PasswordChangeRejected", false, user.Id, user.UnitId, null, new { Reason = "Locked" }, null);
                return AuthenticationErrors.AccountLocked();
            }

            if (!_hashingPassword.VerifyPassword(user, request.CurrentPassword))
            {
                bool locked = await RegisterFailedPasswordForUserAsync(user);
                await _securityEvents.RecordAsync("PasswordChangeRejected", false, user.Id, user.UnitId, null, new { Reason = "WrongCurrentPassword" }, null);
                // The failure helper's return value decides whether the caller sees a locked
                // account or a wrong password.
                return locked ? AuthenticationErrors.AccountLocked() : AuthenticationErrors.WrongPassword();
            }

            if (request.NewPassword != request.ConfirmPassword)
            {
                return AuthenticationErrors.PasswordsDoNotMatch();
            }

            IReadOnlyList<string> policyFailures = PasswordPolicy.Validate(request.NewPassword);
            if (policyFailures.Count > 0)
            {
                await _securityEvents.RecordAsync("PasswordChangeRejected", false, user.Id, user.UnitId, null, new
                {
                    Reason = "PolicyNotMet",
                    Failures = policyFailures
                }, null);
                return AuthenticationErrors.PasswordPolicyNotMet(policyFailures);
            }

            // The new password is checked against the stored hash, so reusing the current password
            // is rejected.
            if (_hashingPassword.VerifyPassword(user, request.NewPassword))
            {
                return AuthenticationErrors.PasswordUnchanged();
            }

            // Both steps must come before the save below, or the new password is not persisted.
            user.Password = request.NewPassword;
            HashingPassword.AddPassword(user);

            // Excluding currentToken keeps the caller's own session valid.
            List<AuthStoredJwt> otherSessions = await _db.AuthStoredJwts
                .Where(j => j.UserId == userId && j.Token != currentToken)
                .ToListAsync();
            _db.AuthStoredJwts.RemoveRange(otherSessions);

            var refreshTokens = await _db.AuthRefreshTokens
                .Where(t => t.UserId == userId && t.Revoked == null)
                .ToListAsync();
            foreach (var refreshToken in refreshTokens)
            {
                refreshToken.Revoked = DateTime.UtcNow;
            }

            // This one save commits the password, the session deletions and the refresh-token
            // revocations together.
            await ((IDbContext)_db).Instance.SaveChangesAsync();

            await RemovePendingLoginAttemptsAsync(user);

            // KilledSessions counts only the deleted stored tokens, not the revoked refresh
            // tokens.
            await _securityEvents.RecordAsync("PasswordChanged", true, user.Id, user.UnitId, null, new
            {
                Scope = "self",
                KilledSessions = otherSessions.Count
            }, null);

            return Result.Success();
        }
    }
}
