/*
 * Handles user account flows around sign-in: resolving a user's language, sending welcome,
 * password-reset and 2FA-reset e-mails, issuing one-time password-change codes, creating
 * authenticator secrets and running the first login step. Most flows load AuthUser rows with their
 * unit and company through the injected database context. The reset and login flows record their
 * outcome through the security event service. Mail is sent by filling an EmailEnvelope with a
 * template name, the recipient, a language id (falling back to 1) and the company's address as
 * sender. Clearing the stored 2FA secret in the 2FA reset flow is what makes PreAuthenticateResult
 * start QR setup again on the user's next login.
 */
using DrasaRixDB.Services;
using MelviLin.Interfaces;
using MelviLin.Interfaces.User;
using MelviLin.Models.User;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Services.Common;
using MelviLin.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Google.Authenticator;
using MelviLin.DTOs.Common.Email;
using MelviLin.Interfaces.Email;
using Microsoft.Extensions.Options;
using MelviLin.Configurations;
using MelviLin.DTOs.Email.Models;
using System.Linq;
using MelviLin.Results;
using MelviLin.Errors;
using Newtonsoft.Json;

namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Settings value taken once from IOptions at construction; its provisioning web app base
        /// URL is the root of every link these e-mails carry.
        /// </summary>
        private readonly MelviLin.Configurations.AppSettings _appSettings;
        /// <summary>
        /// Changes made to tracked entities are only written when a method calls SaveChanges or
        /// SaveChangesAsync on Instance.
        /// </summary>
        private IAuthApplicationDbContext _db;

        private IHashingPassword _hashingPassword;
        private ILanguageService _languageService;
        private IJwtService _jwtService;
        private IPinService _pinLoginService;
        private IEmailService _emailService;
        /// <summary>
        /// Receives named outcome records such as PasswordResetRequested, with a success flag, user
        /// id and unit id; the reset, code and login flows write to it.
        /// </summary>
        private ISecurityEventService _securityEvents;

        public UserService(
            IOptions<MelviLin.Configurations.AppSettings> appSettings,
            IAuthApplicationDbContext db,
            IHashingPassword hashingPassword,
            IMessagingService messagingService,
            ILanguageService languageService,
            IJwtService jwtService,
            IPinService pinLoginService,
            IEmailService emailService,
            ISecurityEventService securityEvents)
        {
            this._db = db;
            this._hashingPassword = hashingPassword;
            this._languageService = languageService;
            this._jwtService = jwtService;
            this._pinLoginService = pinLoginService;
            this._emailService = emailService;
            this._securityEvents = securityEvents;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Language is included so it loads in the same query. FirstAsync throws when no user has
        /// userId, so callers must pass an existing id. A user with no language gets the row
        /// flagged IsDefault == 1 instead.
        /// </summary>
        public async Task<LanguageDTO> GetUserLanguageAsync(int userId, UserDTO currentUser)
        {
            AuthUser user = await (EntityFrameworkQueryableExtensions.Include(this._db.AuthUsers, u => u.Language)).FirstAsync(u => u.Id == userId, System.Threading.CancellationToken.None);
            bool has = user.Language != null;
            if (has)
            {
                return new LanguageDTO(user.Language);
            }
            else
            {
                AuthLanguage defaultLang = await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(this._db.AuthLanguages, l => l.IsDefault == ((byte)1), System.Threading.CancellationToken.None);
                return new LanguageDTO(defaultLang);
            }
        }

        /// <summary>
        /// Sends a welcome mail whose link lets a new user set a first password; the token expires
        /// 24 hours after sending, against one hour in the reset flow.
        /// </summary>
        private async Task SendEmailForNewAccount(AuthUser dbUser)
        {
            DateTime expireDateTime = DateTime.UtcNow.AddHours(24);
            // The token encrypts text holding the user id and expiry time; for user 42 the
            // plaintext starts with {userId:42; expire:.
            string token = DataEncryption.EncryptString("{userId:" + dbUser.Id.ToString() + "; expire:\"" + expireDateTime.ToString() + "\"  }", "");
            // Swaps '+', '/' and '_' in the encrypted text for PLUS, BAR and UNDER so they pass
            // through the query string unchanged; whatever reads k has to undo these words to get
            // the ciphertext back.
            token = token.Replace("+", "PLUS").Replace("/", "BAR").Replace("_", "UNDER");

            string param = "?k=" + token;

            string clientUrl = _appSettings.Provisioning.WebAppBaseUrl.TrimEnd('/') + "/#/new-password" + param;

            WelcomeUserMailDTO emailModel = new WelcomeUserMailDTO
            {
                UserName = dbUser.UserName ?? string.Empty,
                SetPasswordLink = clientUrl
            };
            // The unit and its company are loaded here for the sender address; when either is
            // missing, FromMail is null.
            AuthUnit? authUnit = await EntityFrameworkQueryableExtensions.Include(this._db.AuthUnits, u => u.Company).FirstOrDefaultAsync(u => u.Id == dbUser.UnitId, System.Threading.CancellationToken.None);
            EmailEnvelope envelope = new EmailEnvelope
            {
                EmailTemplateName = "WelcomeUser",
                ToMail = dbUser.EmailAddress,
                ToMailLanguageId = dbUser.LanguageId ?? 1,
                FromMail = authUnit?.Company?.EmailAddress
            };

            await this._emailService.SendEmailAsync<WelcomeUserMailDTO>(envelope, emailModel, null);
        }

        /// <summary>
        /// Looks the user up by id alone and, when found, records the request and clears the 2FA
        /// secret through the private helper. Returns false for a null request or an unknown id,
        /// and true once the mail is sent.
        /// </summary>
        public async Task<bool> SendEmailForReset2FAAsync(ResetPasswordRequestDTO param, UserDTO curentUser)
        {
            bool responseValue = false;
            if (param != null)
            {
                int? userId = param.Id;
                // The link goes to the configured web application, never to a page the requester names.
                string clientUrl = _appSettings.Provisioning.WebAppBaseUrl.TrimEnd('/');

                // Unit and Company are included because the helper reads the sender address from
                // user.Unit.Company.
                AuthUser dbUser = System.Linq.Queryable
                    .FirstOrDefault(System.Linq.Queryable.Where(
                        EntityFrameworkQueryableExtensions.ThenInclude(
                            EntityFrameworkQueryableExtensions.Include(this._db.AuthUsers, (AuthUser x) => x.Unit),
                            (AuthUnit x) => x.Company),
                        (AuthUser x) => x.Id == userId));
                if (dbUser != null)
                {
                    await this._securityEvents.RecordAsync("TwoFaResetRequested", true, dbUser.Id, dbUser.UnitId, null, null, null);
                    responseValue = await this.SendEmailForReset2FAPrivateAsync(dbUser, clientUrl);
                }
            }
            return responseValue;
        }
        /// <summary>
        /// Unlike the 2FA reset, the user must match the id and e-mail address and be active; a
        /// null IsActive counts as inactive here. A missing Id becomes 0 and a missing Email
        /// becomes an empty string before the query.
        /// </summary>
        public async Task<bool> SendEmailForResetPassword(ResetPasswordRequestDTO param, UserDTO curentUser)
        {
            bool responseValue = false;

            if (param != null)
            {

                string email = param.Email ?? "";
                int id = param.Id ?? 0;
                // The link goes to the configured web application, never to a page the requester names.
                string clientUrl = _appSettings.Provisioning.WebAppBaseUrl.TrimEnd('/');

                AuthUser? dbUser = System.Linq.Queryable
                  .FirstOrDefault(
                    System.Linq.Queryable.Where(
                      EntityFrameworkQueryableExtensions.ThenInclude(
                        EntityFrameworkQueryableExtensions.Include(this._db.AuthUsers, (AuthUser x) => x.Unit),
                        (AuthUnit x) => x.Company),
                      (AuthUser x) => x.Id == id && x.EmailAddress == email && (x.IsActive ?? false)));

                if (dbUser != null)
                {
                    await this._securityEvents.RecordAsync("PasswordResetRequested", true, dbUser.Id, dbUser.UnitId, null, null, null);
                    responseValue = await this.SendEmailForResetPasswordPrivate(dbUser, clientUrl);
                }

            }

            return responseValue;
        }

        public async Task<string> GenerateChangePasswordCode(string emailAddress)
        {
            AuthUser? user = await EntityFrameworkQueryableExtensions
                .Include(this._db.AuthUsers, (AuthUser x) => x.Unit)
                .ThenInclude<AuthUser, AuthUnit, AuthCompany>((AuthUnit x) => x.Company)
                .FirstOrDefaultAsync((AuthUser u) => u.EmailAddress != null && u.EmailAddress == emailAddress, System.Threading.CancellationToken.None);
            // An unknown address and an inactive user both get a random GUID back, the same shape
            // as a real key, so the reply does not show whether the address exists. Only an
            // explicit false counts as inactive; a null IsActive goes on to code generation.
            if (user == null || user.IsActive == false)
            {
                await this._securityEvents.RecordAsync("PasswordResetRequested", false, user?.Id, user?.UnitId, emailAddress,
                    new { flow = "code", reason = user == null ? "UnknownEmail" : "Inactive" }, null);
                return Guid.NewGuid().ToString();
            }

            // 2) Generate code + unique key
            string code = MelviLin.ExtensionMethods.Utilities.GenerateNumericalCode(100000, 999999).ToString();
            // The code is requested between 100000 and 999999, so it has six digits; the GUID key
            // is what the caller later presents to refer to this request.
            string key = Guid.NewGuid().ToString();

            // 3) Remove any existing change-password requests for this user
            List<AuthChangePasswordPendingRequest> existing = await EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Where(this._db.AuthChangePasswordPendingRequests, req => req.UserId == user.Id), System.Threading.CancellationToken.None);
            // The removal and the Add below are written by one SaveChangesAsync, so afterwards the
            // user has only the new pending request and older keys no longer have a row.
            this._db.AuthChangePasswordPendingRequests.RemoveRange(existing);

            // 4) Create a new request row
            AuthChangePasswordPendingRequest requestRecord = new AuthChangePasswordPendingRequest
            {
                UserId = user.Id,
                Key = key,
                Code = code,
                RequestDateTime = new DateTime(DateTime.UtcNow.Ticks),
                Attempts = 0
            };
            // The row is saved before mailing, so it exists by the time the user can enter the
            // code; if sending the mail throws, the row stays. RequestDateTime is built from UTC
            // ticks, which gives a value whose Kind is Unspecified.
            this._db.AuthChangePasswordPendingRequests.Add(requestRecord);

            // 5) Save changes
            await this._db.Instance.SaveChangesAsync();

            // 6) Dispatch the e-mail that includes the code
            await SendEmailForResetPasswordPrivateCode(user, code);

            // 7) Return the opaque key so the front-end can correlate
            await _securityEvents.RecordAsync("PasswordResetRequested", true, user.Id, user.UnitId, null, new { flow = "code" }, null);

            return key;
        }

        /// <summary>
        /// Clearing SecretKey2Fa and saving makes the next PreAuthenticateResult see a null secret
        /// and start the QR setup again. The mail only links to the login form and carries no
        /// token.
        /// </summary>
        private async Task<bool> SendEmailForReset2FAPrivateAsync(AuthUser user, string clientUrl)
        {
            user.SecretKey2Fa = null;
            await this._db.Instance.SaveChangesAsync();

            string resetLink = clientUrl + "/#/login-form";

            ResetTwoFactorMailDTO emailModel = new ResetTwoFactorMailDTO
            {
                UserName = user.UserName ?? "",
                ResetLink = resetLink
            };

            EmailEnvelope envelope = new EmailEnvelope
            {
                EmailTemplateName = "ResetTwoFactor",
                ToMail = user.EmailAddress,
                ToMailLanguageId = user.LanguageId ?? 1,
                FromMail = user.Unit?.Company?.EmailAddress
            };
            await this._emailService.SendEmailAsync(envelope, emailModel);
            return true;
        }
        /// <summary>
        /// Uses the same token scheme as the welcome mail but expires one hour after sending.
        /// user.Unit is read directly, so the caller must have loaded Unit, as
        /// SendEmailForResetPassword does with Include.
        /// </summary>
        private async Task<bool> SendEmailForResetPasswordPrivate(AuthUser user, string clientUrl)
        {
            DateTime expireDateTime = DateTime.UtcNow.AddHours(1);
            string token = DataEncryption.EncryptString("{userId:" + user.Id.ToString() + "; expire:\"" + expireDateTime.ToString() + "\"  }", "");
            token = token.Replace("+", "PLUS").Replace("/", "BAR").Replace("_", "UNDER");

            string param = "?k=" + token;

            string resetLink = clientUrl + "/#/new-password" + param;

            ResetPasswordMailDTO emailModel = new ResetPasswordMailDTO
            {
                UserName = user.UserName,
                ResetLink = resetLink
            };

            EmailEnvelope envelope = new EmailEnvelope
            {
                EmailTemplateName = "ResetPassword",
                ToMail = user.EmailAddress,
                ToMailLanguageId = user.LanguageId ?? 1,
                FromMail = user.Unit.Company?.EmailAddress
            };
            await this._emailService.SendEmailAsync(envelope, emailModel);
            return true;
        }
        /// <summary>
        /// Mails the numeric code without any link; like the link variant it needs user.Unit
        /// loaded, which GenerateChangePasswordCode includes.
        /// </summary>
        private async Task<bool> SendEmailForResetPasswordPrivateCode(AuthUser user, string code)
        {
            ResetPasswordWithCodeMailDTO emailModel = new ResetPasswordWithCodeMailDTO
            {
                UserName = user.UserName,
                VerificationCode = code
            };

            EmailEnvelope envelope = new EmailEnvelope
            {
                EmailTemplateName = "ResetPasswordWithCode",
                ToMail = user.EmailAddress,
                ToMailLanguageId = user.LanguageId ?? 1,
                FromMail = user.Unit.Company?.EmailAddress
            };
            await this._emailService.SendEmailAsync(envelope, emailModel);
            return true;
        }
        /// <summary>
        /// Returns (null, "") for a null user. Otherwise it returns the library's setup code
        /// together with the secret key used to create it.
        /// </summary>
        public (SetupCode? setupInfo, String? uniqueKeyforUser) Configure2FaForUser(AuthUser user)
        {
            if (user == null)
            {
                return (null, "");
            }

            // The issuer shown in the authenticator app is the company name plus " DrasaRix"; a
            // company named North gives "North DrasaRix", and a user with no company gives just "
            // DrasaRix".
            string pelvavioAuthString = user?.Unit?.Company?.Name ?? "";

            pelvavioAuthString += " DrasaRix";

            // The secret is a lowercase GUID followed by the user name, so user admin gets a key
            // such as "3f2a…admin".
            string uniqueKeyforUser = Guid.NewGuid().ToString().ToLower() + user.UserName;

            if (user.Unit == null)
            {
                user.Unit = System.Linq.Queryable.FirstOrDefault(
                    EntityFrameworkQueryableExtensions.Include(
                        System.Linq.Queryable.Where(this._db.AuthUnits, (AuthUnit x) => x.Id == user.UnitId),
                        (AuthUnit x) => x.Company));
            }
            SetupCode? setupInfo = Enable2Fa(uniqueKeyforUser, user, pelvavioAuthString);

            // Flushes every tracked change, including a Unit attached above.
            this._db.Instance.SaveChanges();

            return (setupInfo, uniqueKeyforUser);

        }
        /// <summary>
        /// Checks the submitted code against the user's stored secret; with no user the result is
        /// false.
        /// </summary>
        private bool Validate2FaCode(AuthenticateRequest auth, AuthUser? currentUser)
        {
            if (currentUser == null)
            {
                return false;
            }
            var twoFactorAuthenticator = new TwoFactorAuthenticator();
            return twoFactorAuthenticator.ValidateTwoFactorPIN(currentUser.SecretKey2Fa, auth._2FACode);

        }

        /// <summary>
        /// unitName is passed as the issuer. The false flag tells the library the key is plain text
        /// rather than Base32, and 3 is the QR image's pixels per module.
        /// </summary>
        private SetupCode Enable2Fa(string uniqueKeyforUser, AuthUser user, string unitName)
        {
            var twoFactorAuthenticator = new TwoFactorAuthenticator();
            return twoFactorAuthenticator
                .GenerateSetupCode(unitName, user.UserName, uniqueKeyforUser, false, 3);

        }
      
        /// <summary>
        /// First login step: it checks credentials, active state and lock-out, then returns an
        /// encrypted ApiKey for the second step, plus a QR image when 2FA setup is due. Failures
        /// come back as Result failures rather than exceptions.
        /// </summary>
        public async Task<Result<PreAuthenticateResponse>> PreAuthenticateResult(
    PreAuthenticateRequest model, UserDTO currentUser)
        {
            // -----------------------------------------------------------------
            // 1. Validate username + password
            // -----------------------------------------------------------------
            var user = await _hashingPassword.UserVerifyUsernameOrEmail(
                new AuthenticateRequestForDB
                {
                    UsernameOrEmail = model.Username,
                    Password = model.Password,
                    CIF = model.CIF
                });

            if (user is null)
            {
                // The helper's boolean chooses the error: true maps to AccountLocked, false to
                // WrongPassword.
                var blocked = await RegisterFailedPasswordAsync(
                    model.Username, model.CIF);

                return Result.Failure<PreAuthenticateResponse>(
                    blocked
                        ? AuthenticationErrors.AccountLocked()
                        : AuthenticationErrors.WrongPassword());
            }

            // Checked only after the password matched, so an inactive account given a wrong
            // password takes the wrong-password path above.
            if (user.IsActive == false)
            {
                await _securityEvents.RecordAsync("LoginBlockedInactive",
                    false, user.Id, user.UnitId, null, null, null);
                return Result.Failure<PreAuthenticateResponse>(
                    AuthenticationErrors.AccountLocked());
            }

            // -----------------------------------------------------------------
            // 2. Check temporary lock-out
            // -----------------------------------------------------------------
            var record = await _db.AuthLoginAttempts
                                    .FirstOrDefaultAsync(l => l.UserId == user.Id);

            // A user with no lock-out row gets one created and carries on. A lock still in force
            // blocks login: with LockedUntil at 10:05 UTC, a try at 10:00 is refused, while one at
            // 10:06 reaches the last branch, which clears the expired lock and saves.
            if (record is null)
            {
                await AddNewLoginAttemptAsync(user);
            }
            else if (record.LockedUntil is not null &&
                     record.LockedUntil >= DateTime.UtcNow)
            {
                await _securityEvents.RecordAsync("LoginBlockedLocked",
                    false, user.Id, user.UnitId, null, null, null);
                return Result.Failure<PreAuthenticateResponse>(
                    AuthenticationErrors.AccountLocked());
            }
            else if (record.LockedUntil is not null)
            {
                record.LockedUntil = null;
                await _db.Instance.SaveChangesAsync();
            }

            // -----------------------------------------------------------------
            // 3. Build API key blob
            // -----------------------------------------------------------------
            model.UserId = user.Id;

            // The whole request model, now carrying UserId, is serialized. Encrypting it twice
            // gives one copy for the client and one unencoded copy for the QR step.
            var plainKeyUtf8 = JsonConvert.SerializeObject(model);
            
            var encKey = DataEncryption.EncryptString(plainKeyUtf8, "");
            var redisKey = DataEncryption.EncryptString(plainKeyUtf8, "");

            // Base64Url encoding keeps ApiKey URL-safe without the word replacements used for
            // reset links.
            encKey = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(encKey);

            // -----------------------------------------------------------------
            // 4. Handle 2-FA / QR workflow
            // -----------------------------------------------------------------
            var needs2FA =
                user.SecretKey2Fa is null ||                                  // first time
                user.Status == "Pending2FA";                                  // reset

            // A user with no secret, such as one just through a 2FA reset, or one still marked
            // Pending2FA, gets a fresh QR and secret on every call until the status changes.
            if (needs2FA)
            {
                var enc2FAKey = new K_DTO
                {
                    K = redisKey
                };
                // The task is awaited twice below; awaiting a finished task returns the same
                // result and does not run Get2faQR again.
                var qrTask = Get2faQR(enc2FAKey, currentUser);
                var secret = (await qrTask).Item1?.V1 ?? "";
                var qrImg = (await qrTask).Item1?.V ?? "";

                // The secret saved here comes from the same call as the QR image returned, so the
                // two match. Marking the entry Modified makes SaveChanges update all of its
                // columns.
                user.SecretKey2Fa = secret;
                user.Status = "Pending2FA";
                _db.Instance.Entry(user).State = EntityState.Modified;
                _db.Instance.SaveChanges();

                return Result.Success(new PreAuthenticateResponse
                {
                    ApiKey = encKey,
                    QrImage = qrImg,
                    NotRequiredToUse2Fa = user.NotRequiredtoUse2Fa
                });
            }

            // happy path: no QR needed
            return Result.Success(new PreAuthenticateResponse
            {
                ApiKey = encKey,
                NotRequiredToUse2Fa = user.NotRequiredtoUse2Fa
            });
        }

    }

}
