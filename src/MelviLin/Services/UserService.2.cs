/*
 * Runs a two-step sign-in that counts failures per user and locks the account out for longer each
 * time. PreAuthenticate checks the username (or email), password and CIF, checks the lockout
 * state, and returns an encrypted key. When the user has no 2FA secret yet, it also returns a QR
 * image. Authenticate and AuthenticateResult decrypt that key, check the credentials again, apply
 * the same lockout rules and validate the 2FA code. LoginUser then issues the tokens. All of these
 * share one AuthLoginAttempts row per user, holding Attempts, LockedUntil and
 * NextLockoutDurationMinutes, and the row is deleted on a successful login.
 */
using MelviLin.Services;
using MongoDB.Bson;

namespace MelviLin.Services
{
    using MelviLin.Models;
    using System;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using DrasaRixDB.Models;
    using DrasaRixDB.Models.ContextGeneral;
    using MongoDB.Driver;
    using Microsoft.EntityFrameworkCore;
    public partial class UserService : MelviLin.Interfaces.User.IUserService
    {
        /// <summary>
        /// Step one of sign-in: it verifies the credentials, blocks inactive or locked users, and
        /// returns an ApiKey that carries the request for step two.
        /// </summary>
        public async Task<(Models.User.PreAuthenticateResponse content, ResponseDetailDTO)> PreAuthenticate(Models.User.PreAuthenticateRequest model, DrasaRixDB.Models.User.UserDTO currentUser)
        {
            var user = await this._hashingPassword.UserVerifyUsernameOrEmail(new DrasaRixDB.Services.AuthenticateRequestForDB { UsernameOrEmail = model.Username, Password = model.Password, CIF = model.CIF });

            if (user == null)
            {
                // No user was verified, so the failure is counted by looking the user up from the
                // username and CIF alone; the ResponseDetailDTO flag is true only when that
                // failure locked the account.
                bool lockedNow = await RegisterFailedPasswordAsync(model.Username, model.CIF);
                return (null, new ResponseDetailDTO(lockedNow ? "LoginAttemptLocked" : "userNotFound", lockedNow));
            }
            // IsActive != true treats null the same as false, so a user with no active flag set is
            // also refused.
            if (user.IsActive != true)
            {
                await _securityEvents.RecordAsync("LoginBlockedInactive", false, userId: user.Id, unitId: user.UnitId);
                return (null, new ResponseDetailDTO("AccountLocked", true));
            }

            // The attempt row is created here on the first pre-authentication; Authenticate fails
            // when the row is missing, so this step must run before it.
            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(l => l.UserId == user.Id);
            if (loginAttempt == null)
                await AddNewLoginAttemptAsync(user);
            else if (loginAttempt.LockedUntil != null)
            {
                if (loginAttempt.LockedUntil >= DateTime.UtcNow)
                {
                    await _securityEvents.RecordAsync("LoginBlockedLocked", false, userId: user.Id, unitId: user.UnitId);
                    return (null, new ResponseDetailDTO("LoginAttemptLocked", true));
                }
                // The lock has expired, so it is cleared; UpdateWaitTimer already reset Attempts
                // to 0 when it set the lock, so the user starts with a fresh count.
                loginAttempt.LockedUntil = null;
                await _db.Instance.SaveChangesAsync();
            }


            // The verified user id is placed into the serialized request, which becomes the key
            // that Authenticate decrypts.
            model.UserId  = user.Id;
            string data = Newtonsoft.Json.JsonConvert.SerializeObject(model);

            string encryptedApi = Services.Common.DataEncryption.EncryptString(data);
            var K = Services.Common.DataEncryption.EncryptString(data);
            // Only the returned ApiKey is Base64Url-encoded; Authenticate reverses this by
            // Base64Url-decoding and then decrypting.
            encryptedApi = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(encryptedApi);

            // A null secret means 2FA was never set up, so a secret and a QR image are generated
            // for enrollment.
            if (user.SecretKey2Fa == null)
            {
                var response = await Get2faQR(new DrasaRixDB.Models.User.DTOs.K_DTO { K = K }, currentUser);
                // When the response is null the secret becomes "", which is not null, so the next
                // PreAuthenticate takes the else branch and returns no QR.
                user.SecretKey2Fa = response.Item1?.V1 ?? "";
                // Pending2FA stays until the first valid 2FA code in Authenticate or
                // AuthenticateResult calls ActivateUserIfPending2FAAsync.
                user.Status = "Pending2FA";
                this._db.Instance.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                this._db.Instance.SaveChanges();

                return (new Models.User.PreAuthenticateResponse
                {
                    ApiKey = encryptedApi,
                    QrImage = response.Item1?.V ?? "",
                    NotRequiredToUse2Fa = user.NotRequiredtoUse2Fa

            }, new ResponseDetailDTO("is2FAInactiv", false));
            }
            else
                return (new Models.User.PreAuthenticateResponse
                {
                    ApiKey = encryptedApi,
                    NotRequiredToUse2Fa = user.NotRequiredtoUse2Fa
                }, new ResponseDetailDTO("is2FAActiv", false));
            
           
        }

        /// <summary>
        /// Deletes every attempt row for the user, which also drops any lock and resets the
        /// escalating lock duration.
        /// </summary>
        private async Task RemovePendingLoginAttemptsAsync(AuthUser user)
        {
            var existingLoginAttempts = await _db.AuthLoginAttempts.Where(l => l.UserId == user.Id).ToListAsync();
            _db.AuthLoginAttempts.RemoveRange(existingLoginAttempts);
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Counts one wrong password and returns true only when the account is, or has just become,
        /// locked; unknown and inactive users are only logged and never locked.
        /// </summary>
        private async Task<bool> RegisterFailedPasswordAsync(string usernameOrEmail, string? cif)
        {
            var user = await _hashingPassword.FindUserByUsernameOrEmailAsync(usernameOrEmail, cif);
            if (user == null)
            {
                await _securityEvents.RecordAsync("LoginPasswordFailed", false, userId: null, unitId: null, attemptedUsername: usernameOrEmail, details: new { reason = "UnknownUser" });
                return false;
            }
            if (user.IsActive != true)
            {
                await _securityEvents.RecordAsync("LoginPasswordFailed", false, userId: user.Id, unitId: user.UnitId, details: new { reason = "Inactive" });
                return false;
            }
            return await RegisterFailedPasswordForUserAsync(user);
        }

        /// <summary>
        /// Works on the user's single attempt row; the row is created when missing so the count can
        /// start.
        /// </summary>
        private async Task<bool> RegisterFailedPasswordForUserAsync(AuthUser user)
        {
            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(l => l.UserId == user.Id);
            if (loginAttempt == null)
            {
                await AddNewLoginAttemptAsync(user);
                // The row is read again after the insert so that the tracked entity is the one
                // updated below.
                loginAttempt = await _db.AuthLoginAttempts.FirstAsync(l => l.UserId == user.Id);
            }
            // While a lock is still active the attempt is not counted, so retrying during a lock
            // does not make it longer.
            if (loginAttempt.LockedUntil != null && loginAttempt.LockedUntil >= DateTime.UtcNow)
            {
                await _securityEvents.RecordAsync("LoginBlockedLocked", false, userId: user.Id, unitId: user.UnitId);
                return true;
            }
            loginAttempt.LockedUntil = null;
            loginAttempt.Attempts = loginAttempt.Attempts + 1;
            await _db.Instance.SaveChangesAsync();
            await _securityEvents.RecordAsync("LoginPasswordFailed", false, userId: user.Id, unitId: user.UnitId, details: new { reason = "WrongPassword", attempts = loginAttempt.Attempts });
            // The row starts at 0, so the fifth wrong password brings Attempts to 5 and sets a
            // lock; UpdateWaitTimer then resets the count to 0.
            if (loginAttempt.Attempts >= 5)
            {
                await UpdateWaitTimer(user);
                await _securityEvents.RecordAsync("AccountLocked", false, userId: user.Id, unitId: user.UnitId, details: new { reason = "password" });
                return true;
            }
            return false;
        }

        /// <summary>
        /// A new row starts at 0 attempts with a 1-minute first lock; each later lock doubles this
        /// in UpdateWaitTimer.
        /// </summary>
        private async Task AddNewLoginAttemptAsync(AuthUser user)
        {
            var loginAttempt = new AuthLoginAttempt
            {
                UserId = user.Id,
                Attempts = 0,
                NextLockoutDurationMinutes = 1
            };
            await _db.AuthLoginAttempts.AddAsync(loginAttempt);
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Authenticates the user and returns a Result.
        /// </summary>
        public async Task<MelviLin.Results.Result<Models.User.AuthenticateResponse>> AuthenticateResult(Models.User.AuthenticateRequest model)
        {
            // This reverses PreAuthenticate's encoding to recover the original request, including
            // the username, password and CIF.
            var _encryptedApi = Services.Common.DataEncryption.DecryptString(Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Decode(model.K));
            var _model = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.User.PreAuthenticateRequest>(_encryptedApi);
            if (_model == null)
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Results.Error.Problem("Authentication.InvalidKey", "The sign-in key is not valid"));

            // The credentials from the key are checked again, so a key stops working if the
            // password changes between the two steps.
            var user = await this._hashingPassword.UserVerifyUsernameOrEmail(new DrasaRixDB.Services.AuthenticateRequestForDB { UsernameOrEmail = _model.Username, Password = _model.Password, CIF = _model.CIF });

            if (user == null)
            {
                bool lockedNow = await RegisterFailedPasswordAsync(_model.Username, _model.CIF);
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(lockedNow ? MelviLin.Errors.AuthenticationErrors.AccountLocked() : MelviLin.Errors.AuthenticationErrors.WrongPassword());
            }
            if (user.IsActive == false)
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.AccountLocked());

            // 2FA bypass
            if (user.NotRequiredtoUse2Fa == true)
            {
                var res2 = await LoginUser(model, user);
                return MelviLin.Results.Result.Success(res2.Item1);
            }

            // The row comes from PreAuthenticate and is deleted by LoginUser, so each login needs
            // a new PreAuthenticate first.
            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(la => la.UserId == user.Id);
            if (loginAttempt == null)
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.NoAttemptsMade());

            // Check lock
            if (loginAttempt.LockedUntil.HasValue && loginAttempt.LockedUntil > DateTime.UtcNow)
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.AccountLocked());

            // The same Attempts counter is used here: after five wrong 2FA codes it reaches 5, and
            // the next request sets the lock instead of checking the code.
            bool valid = await ValidateLoginAttemptAsync(user);
            if (!valid)
            {
                await UpdateWaitTimer(user);
                await _securityEvents.RecordAsync("AccountLocked", false, userId: user.Id, unitId: user.UnitId, details: new { reason = "2fa" });
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.AccountLocked());
            }
            if (!Validate2FaCode(model, user))
            {
                // A wrong code only increases the counter; the lock is set on a later call by the
                // check above.
                await UpdateInvalidLoginAttemptAsync(user);
                await _securityEvents.RecordAsync("Login2FAFailed", false, userId: user.Id, unitId: user.UnitId, ipAddress: model.IpAddress);
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.TwoFactorNotOk());
            }

            if (user.Status == "Pending2FA")
            {
                await ActivateUserIfPending2FAAsync(user);
            }

            var ok = await LoginUser(model, user);
            return MelviLin.Results.Result.Success(ok.Item1);
        }

        /// <summary>
        /// This follows the same flow as AuthenticateResult but returns a tuple with string codes
        /// instead of a Result.
        /// </summary>
        public async Task<(Models.User.AuthenticateResponse content, ResponseDetailDTO)> Authenticate(Models.User.AuthenticateRequest model)
        {
            var _encryptedApi = Services.Common.DataEncryption.DecryptString(Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Decode(model.K));
            var _model = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.User.PreAuthenticateRequest>(_encryptedApi);
            if (_model == null)
                return (null, new ResponseDetailDTO("ERROR", false));

            var user = await this._hashingPassword.UserVerifyUsernameOrEmail(new DrasaRixDB.Services.AuthenticateRequestForDB { UsernameOrEmail = _model.Username, Password = _model.Password, CIF = _model.CIF });

            if (user == null)
            {
                bool lockedNow = await RegisterFailedPasswordAsync(_model.Username, _model.CIF);
                return (null, new ResponseDetailDTO(lockedNow ? "LoginAttemptLocked" : "userNotFound", lockedNow));
            }
            if (user.IsActive != true)
                return (null, new ResponseDetailDTO("AccountLocked", true));

            // 2FA bypass
            if (user.NotRequiredtoUse2Fa == true)
            {
                return await LoginUser(model, user);
            }

            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(la => la.UserId == user.Id);
            // A missing attempt row is reported with the same code as a wrong 2FA code.
            if (loginAttempt == null)
                return (null, new ResponseDetailDTO("2FACodeNotOK", true));

            if (loginAttempt.LockedUntil != null && loginAttempt.LockedUntil > DateTime.UtcNow)
                return (null, new ResponseDetailDTO("LoginAttemptLocked", true));


            if (!await ValidateLoginAttemptAsync(user))
            {
                await UpdateWaitTimer(user);
                await _securityEvents.RecordAsync("AccountLocked", false, userId: user.Id, unitId: user.UnitId, details: new { reason = "2fa" });
                return (null, new ResponseDetailDTO("LoginAttemptLocked", true));
            }

            if (!Validate2FaCode(model, user))
            {
                await UpdateInvalidLoginAttemptAsync(user);
                await _securityEvents.RecordAsync("Login2FAFailed", false, userId: user.Id, unitId: user.UnitId, ipAddress: model.IpAddress);
                return (null, new ResponseDetailDTO("2FACodeNotOK", true));
            }


            if (user.Status == "Pending2FA")
            {
                await ActivateUserIfPending2FAAsync(user);
            }
            return await LoginUser(model, user);
        }
        /// <summary>
        /// The order is: clear the attempt rows, remove the user's expired tokens, issue new
        /// tokens, then log the success with the method used.
        /// </summary>
        private async Task<(Models.User.AuthenticateResponse model, ResponseDetailDTO? resend)> LoginUser(Models.User.AuthenticateRequest model, AuthUser user)
        {
            await RemovePendingLoginAttemptsAsync(user);

            await this._jwtService.RemoveUserExpiredTokensAsync(user.Id);

            var ret = await AuthenticateAsync(user, model.IpAddress, model.ValidJwtMinutes, model.InstallId);

            await _securityEvents.RecordAsync("LoginSuccess", true, userId: user.Id, unitId: user.UnitId, details: new { method = user.NotRequiredtoUse2Fa == true ? "password" : "password+2fa" }, ipAddress: model.IpAddress);
            return ret;

        }
        /// <summary>
        /// Returns true only when a row exists and it has fewer than 5 recorded attempts.
        /// </summary>
        private async Task<bool> ValidateLoginAttemptAsync(AuthUser user)
        {
            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(a => a.UserId == user.Id);
            if (loginAttempt == null)
                return false;

            if (loginAttempt.Attempts >= 5)
                return false;

            return true;
        }

        /// <summary>
        /// Locks the account for the current duration, then doubles the next one up to a maximum of
        /// 1440 minutes. For example, locks starting at 1 minute run 1, 2, 4, and so on up to 1024,
        /// then min(2048, 1440) = 1440, which then stays.
        /// </summary>
        private async Task UpdateWaitTimer(AuthUser user)
        {
            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(a => a.UserId == user.Id);
            if (loginAttempt == null)
            { return; }

            loginAttempt.LockedUntil = DateTime.UtcNow.AddMinutes(loginAttempt.NextLockoutDurationMinutes);

            int newMinutes = Math.Min(loginAttempt.NextLockoutDurationMinutes * 2, 1440);
            loginAttempt.NextLockoutDurationMinutes = newMinutes;
            // Attempts is reset here so that, once the lock expires, the user has another five
            // tries.
            loginAttempt.Attempts = 0;
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Does nothing when the row is missing, so a missing row never causes a failed code to be
        /// counted.
        /// </summary>
        private async Task UpdateInvalidLoginAttemptAsync(AuthUser user)
        {
            var loginAttempt = await _db.AuthLoginAttempts.FirstOrDefaultAsync(a => a.UserId == user.Id);
            if (loginAttempt != null)
            {
                loginAttempt.Attempts++;
                await _db.Instance.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Issues new tokens for a refresh token that matches both the token value and the install
        /// id, reusing AuthenticateAsync.
        /// </summary>
        public async Task<MelviLin.Results.Result<Models.User.AuthenticateResponse>> RefreshToken(string refreshToken, string ipAddress, string installId, int validJwtMinutes)
        {
            // The refresh tokens are included so the matching token can be read from the loaded
            // user without another query.
            var user = await _db.AuthUsers
                .Include(u => u.AuthRefreshTokens)
                .FirstOrDefaultAsync(u => u.AuthRefreshTokens.Any(t => t.Token == refreshToken && t.InstallId == installId));
            if (user == null)
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.InvalidRefreshToken());

            var oldRefreshToken = user.AuthRefreshTokens.FirstOrDefault(x => x.Token == refreshToken);
            if (!oldRefreshToken.IsActive)
                return MelviLin.Results.Result.Failure<Models.User.AuthenticateResponse>(MelviLin.Errors.AuthenticationErrors.InactiveRefreshToken());

            // The install id stored on the token is passed on, not the argument; the two are equal
            // because the query above matched on both.
            var result = await AuthenticateAsync(user, ipAddress, validJwtMinutes, oldRefreshToken.InstallId);

            return MelviLin.Results.Result.Success(result.Item1);
        }
    }
}
