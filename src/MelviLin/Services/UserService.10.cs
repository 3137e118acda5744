/*
 * Implements user account operations on a shared database context: user lists for a unit, language
 * lookup, password reset by code, and PIN login. Password reset has two steps.
 * ValidateChangePasswordCode consumes a pending request and issues a JWT, then UpdateUserPassword
 * applies the password policy and saves a hashed password. PIN login also has two steps. A Start
 * method finds the user by username or email within the company matching a CIF and emails a
 * generated PIN, then a Login method checks that PIN and authenticates. Most operations have a DTO
 * or tuple variant and a Result variant, and security events are recorded along the way.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using Npgsql;
using System.Security.Claims;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Services;
using MelviLin.DTOs.Common.Email;
using MelviLin.DTOs.Email.Models;
using MelviLin.DTOs.Security;
using MelviLin.Errors;
using MelviLin.Interfaces;
using MelviLin.Interfaces.Common;
using MelviLin.Interfaces.Email;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Results;
using MelviLin.Services.Common;
namespace MelviLin.Services
{
    public partial class UserService:IUserService
    {
        /// <summary>
        /// Returns id and username pairs for every user of the unit; an unknown unit gives an empty
        /// list.
        /// </summary>
        public async Task<IEnumerable<KeyValue>> GetUsersSimpledList(int unitId)
        {
            return _db.AuthUsers.Where(x => x.UnitId == unitId).Select(x => new KeyValue(x.Id, x.UserName)).ToList();
        }

        public async Task<int> GetUserLanguageIdAsync(int userId)
        {
            // FirstAsync throws when no user has this id, so callers must pass an existing user.
            var user = await _db.AuthUsers.Include(u => u.Language).FirstAsync(u => u.Id == userId);

            if (user.Language != null)
                return user.Language.Id;

            // This is also FirstAsync, so it throws if no language is flagged as default.
            var defaultLanguage = await _db.AuthLanguages.FirstAsync(l => l.IsDefault == 1);

            return defaultLanguage.Id;
        }

        /// <summary>
        /// Returns a JWT on success, or one of the strings "Expired code",
        /// "TooManyResetPasswordAttempts" or "Invalid code", so callers must tell a token from
        /// these messages by value. It returns null if the code matched but its user no longer
        /// exists.
        /// </summary>
        public async Task<string> ValidateChangePasswordCode(ChangePasswordCode code)
        {
            // The request is selected by Key, and the submitted Code is then compared against the
            // stored one.
            var dbCode = await _db.AuthChangePasswordPendingRequests.FirstOrDefaultAsync(req => req.Key.Equals(code.Key));

            if (dbCode != null)
            {
                // A code lives 15 minutes from RequestDateTime. A request made 16 minutes ago
                // fails here and its row is deleted, so a later retry with the same key gets
                // "Invalid code".
                if (dbCode.RequestDateTime.AddMinutes(15) < DateTime.UtcNow)
                {
                    _db.AuthChangePasswordPendingRequests.Remove(dbCode);
                    await _db.Instance.SaveChangesAsync();
                    return "Expired code";
                }
                else
                {
                    // The row is kept after five failures, so every further try returns this
                    // message until the request expires.
                    if (dbCode.Attempts >= 5)
                        return "TooManyResetPasswordAttempts";

                    // On a match, the request is removed before the token is built, which makes
                    // the code single-use.
                    if (dbCode.Code.CompareTo(code.Code) == 0)
                    {
                        var userId = dbCode.UserId;
                        _db.AuthChangePasswordPendingRequests.Remove(dbCode);
                        await _db.Instance.SaveChangesAsync();
                        var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);
                        if (user == null) return null;
                        // The token call gets an empty second argument and 15, the same figure as
                        // the code lifetime.
                        return await _jwtService.GenerateJwtToken(user, "", 15);
                    }
                    else
                    {
                        // The count is saved before the check. Wrong attempts 1 to 4 end in
                        // "Invalid code", and the fifth wrong attempt itself returns
                        // TooManyResetPasswordAttempts.
                        dbCode.Attempts++;
                        await _db.Instance.SaveChangesAsync();

                        if (dbCode.Attempts >= 5)
                            return "TooManyResetPasswordAttempts";
                    }
                }
            }

            return "Invalid code";
        }

        /// <summary>
        /// Returns false with no event for an unknown or inactive user or an empty value.
        /// </summary>
        public async Task<bool> UpdateUserPassword(int userId, string newValue)
        {
            var user = await _db.AuthUsers.Where(u => u.Id == userId).FirstOrDefaultAsync();
            if (user != null)
            {
                if (user.IsActive.GetValueOrDefault() && !String.IsNullOrEmpty(newValue))
                {
                    // Any policy violation is recorded as PasswordChangeRejected with the
                    // violation list, and nothing is saved.
                    var violations = PasswordPolicy.Validate(newValue);
                    if (violations.Count > 0)
                    {
                        await _securityEvents.RecordAsync(
                            "PasswordChangeRejected", false, user.Id, user.UnitId, null,
                            new { PolicyNotMet = violations }, null);
                        return false;
                    }

                    user.IsActive = true;
                    // Password is set on the entity before AddPassword receives it; the same
                    // entity is then marked updated and saved.
                    user.Password = newValue;
                    HashingPassword.AddPassword(user);
                    _db.AuthUsers.Update(user);
                    await _db.Instance.SaveChangesAsync();

                    await _securityEvents.RecordAsync(
                        "PasswordChanged", true, user.Id, user.UnitId, null, new { Reason = "reset-code" }, null);

                    return true;
                }
            }
            return false;
        }




        /// <summary>
        /// Returns "userNotFound" when no match exists, and an empty detail string after the PIN
        /// mail is sent.
        /// </summary>
        public async Task<ResponseDetailDTO> StartPinLoginAsync(string emailOrUsername, string cif)
        {
            // Either the username or the email may match. Users without a unit or company are
            // excluded, and FirstOrDefault takes a single row if several match.
            var user = await _db.AuthUsers
                .Include(x => x.Unit)
                    .ThenInclude(unit => unit.Company)
                .Where(x =>
                    (x.UserName == emailOrUsername || x.EmailAddress == emailOrUsername) &&
                    x.Unit != null && x.Unit.Company != null &&
                    x.Unit.Company.Cif == cif)
                .FirstOrDefaultAsync();

            if (user == null)
            {
                return new ResponseDetailDTO ("userNotFound");
            }

            // The PIN is keyed by the identifier and CIF as typed. Login validates the same pair,
            // so the user must log in with the same string.
            var pin = _pinLoginService.GeneratePin(emailOrUsername, cif);

            await _securityEvents.RecordAsync("PinLoginRequested", true, user.Id, user.UnitId);

            // enviar pin por mail
            var pinMail = new PinLoginMailDTO()
            {
                Pin = pin,
                UserEmail = user.EmailAddress,
            };
            // Uses the PinLogin template, addressed to the user and sent from the company's
            // address.
            var emailEnvelope = new EmailEnvelope()
            {
                EmailTemplateName = "PinLogin",
                ToMail = user.EmailAddress,
                ToMailLanguageId = user.LanguageId.GetValueOrDefault(1), // idioma por defecto del sistema (Español) id 1
                FromMail = user.Unit.Company?.EmailAddress,
            };
            await _emailService.SendEmailAsync(emailEnvelope, pinMail);

            return new ResponseDetailDTO ("");
        }

        /// <summary>
        /// Same flow as StartPinLoginAsync, but a missing user arrives as a UserErrors.NotFound
        /// failure through Result.
        /// </summary>
        public async Task<Result> StartPinLoginAsyncResult(string emailOrUsername, string cif)
        {
            var userResult = await GetUserByEmailOrUsername(emailOrUsername, cif);
            if (userResult.IsFailure)
                return userResult.Error;

            var user = userResult.Value;

            var pin = _pinLoginService.GeneratePin(emailOrUsername, cif);

            await _securityEvents.RecordAsync("PinLoginRequested", true, user.Id, user.UnitId);

            var pinMail = new PinLoginMailDTO()
            {
                Pin = pin,
                UserEmail = user.EmailAddress,
            };
            var emailEnvelope = new EmailEnvelope()
            {
                EmailTemplateName = "PinLogin",
                ToMail = user.EmailAddress,
                ToMailLanguageId = user.LanguageId.GetValueOrDefault(1),
                FromMail = user.Unit.Company?.EmailAddress,
            };
            await _emailService.SendEmailAsync(emailEnvelope, pinMail);

            return Result.Success();
        }

        /// <summary>
        /// Uses the same lookup rule as the PIN methods and wraps a miss as UserErrors.NotFound.
        /// </summary>
        private async Task<Result<AuthUser>> GetUserByEmailOrUsername(string emailOrUsername, string cif)
        {
            var user = await _db.AuthUsers
                .Include(x => x.Unit)
                    .ThenInclude(unit => unit.Company)
                .Where(x =>
                    (x.UserName == emailOrUsername || x.EmailAddress == emailOrUsername) &&
                    x.Unit != null && x.Unit.Company != null &&
                    x.Unit.Company.Cif == cif)
                .FirstOrDefaultAsync();

            if (user == null)
                return UserErrors.NotFound();

            return user;
        }




        /// <summary>
        /// On failure it returns a null response with a detail code. An existing but inactive user
        /// gets AccountLocked before the PIN is checked.
        /// </summary>
        public async Task<(AuthenticateResponse, ResponseDetailDTO)> LoginPinAsync(string emailOrUsername, string cif, string pin)
        {
            var user = await _db.AuthUsers
                .Include(x => x.Unit)
                    .ThenInclude(unit => unit.Company)
                .Where(x =>
                    (x.UserName == emailOrUsername || x.EmailAddress == emailOrUsername) &&
                    x.Unit != null && x.Unit.Company != null &&
                    x.Unit.Company.Cif == cif)
                .FirstOrDefaultAsync();

            if (user != null && user.IsActive != true) // user locked or pending2FA
                return (null, new ResponseDetailDTO("AccountLocked", true));

            // If the PIN is valid but no user matched, the code falls through to WrongPin. On
            // success, expired tokens are cleared and authentication runs with 1440 as the
            // lifetime argument.
            if (_pinLoginService.IsPinValid(emailOrUsername, cif, pin) && user is not null)
            {
                await _jwtService.RemoveUserExpiredTokensAsync(user.Id);
                await _securityEvents.RecordAsync("LoginSuccess", true, user.Id, user.UnitId, null, new { Reason = "pin" });
                return await AuthenticateAsync(user, "", 1440);
            }

            // The ids are null here when no user was found.
            await _securityEvents.RecordAsync("LoginPinFailed", false, user?.Id, user?.UnitId);
            return (null, new ResponseDetailDTO("WrongPin", true));
        }

        /// <summary>
        /// Unlike LoginPinAsync, a missing user is reported as NotFound before the PIN is checked,
        /// and an inactive user is then reported as AccountLocked.
        /// </summary>
        public async Task<Result<AuthenticateResponse>> LoginPinAsyncResult(string emailOrUsername, string cif, string pin)
        {
            var user = await _db.AuthUsers
                .Include(x => x.Unit)
                    .ThenInclude(unit => unit.Company)
                .Where(x =>
                    (x.UserName == emailOrUsername || x.EmailAddress == emailOrUsername) &&
                    x.Unit != null && x.Unit.Company != null &&
                    x.Unit.Company.Cif == cif)
                .FirstOrDefaultAsync();

            if (user == null)
                return Result.Failure<AuthenticateResponse>(UserErrors.NotFound());

            if (user.IsActive != true)
                return Result.Failure<AuthenticateResponse>(AuthenticationErrors.AccountLocked());

            if (_pinLoginService.IsPinValid(emailOrUsername, cif, pin) && user is not null)
            {
                await _jwtService.RemoveUserExpiredTokensAsync(user.Id);
                await _securityEvents.RecordAsync("LoginSuccess", true, user.Id, user.UnitId, null, new { Reason = "pin" });
                // Only the response part of the tuple is kept; the detail DTO from
                // AuthenticateAsync is dropped.
                return Result.Success((await AuthenticateAsync(user, "", 1440)).Item1);
            }

            await _securityEvents.RecordAsync("LoginPinFailed", false, user?.Id, user?.UnitId);
            return Result.Failure<AuthenticateResponse>(AuthenticationErrors.WrongPin());
        }

        /// <summary>
        /// Only a Pending2FA status is switched to Active; any other status leaves the record
        /// untouched.
        /// </summary>
        private async Task ActivateUserIfPending2FAAsync(AuthUser user)
        {
            if (user.Status != "Pending2FA")
                return;

            // Recargar en el mismo contexto de UserService para que el save persista.
            var active = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == user.Id);
            if (active is null)
                return;

            active.Status = "Active";
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Users are loaded before projecting, so the name is built in memory as last name, space,
        /// first name, then trimmed. Without a Person, both parts are null and the result is an
        /// empty string.
        /// </summary>
        public async Task<IEnumerable<KeyValue>> GetUsersFullNameList(int unitId)
        {
            return (await _db.AuthUsers.Include(x => x.Person).Where(x => x.UnitId == unitId).ToListAsync()).Select(x =>
            {
                return new KeyValue(x.Id, (x.Person?.LastName + " " + x.Person?.FirstName).Trim());
            }).ToList();
        }
    }
}
