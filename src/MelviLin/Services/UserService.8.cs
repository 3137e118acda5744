/*
 * Runs the emailed-link steps for password reset and 2FA enrolment. Each public method decrypts
 * param.K with DataEncryption into a ResetPasswordDTO holding UserId and Expire, loads that user
 * from _db.AuthUsers, and reports its outcome as a ResponseDetailDTO status code; exceptions are
 * caught rather than thrown. ResetPassword checks expiry, that both passwords match and the
 * password policy, then hashes, saves and records security events. Get2faQR issues a new 2FA
 * secret and saves it, and Get2faQRImageUrl wraps its result for callers.
 */
using ClosedXML.Excel;
using CsvHelper;
using Google.Authenticator;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using QRCoder;
using DrasaRix.PELVAVIODataSource;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Services.Common;
using DrasaRixDB.Services;
using Microsoft.AspNetCore.Mvc;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using MelviLin.Interfaces;


namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {

        /// <summary>
        /// Fill in the password after verifying the token received from the email.
        /// </summary>
        public async Task<ResponseDetailDTO> ResetPassword(K_DTO param, UserDTO curentUser)
        {
            try
            {
                //Decryption
                var key = DataEncryption.DecryptString(param.K ?? "");
                // The decrypted text is reshaped before parsing: semicolons become commas, the
                // userId name gets JSON quotes, and double spaces are collapsed. Get2faQR parses
                // its decrypted text without this step.
                key = key.Replace(";", ",").Replace("userId", "\"userId\"").Trim().Replace("  ", " ");
                var metadata = JsonConvert.DeserializeObject<ResetPasswordDTO>(key);
                if (metadata != null)
                {
                    // Unlike Get2faQR, there is no first-enrolment exemption here, so any past
                    // Expire rejects the link.
                    if (metadata.Expire < DateTime.UtcNow)
                        return new ResponseDetailDTO("UrlExpired", true);
                    var user = await _db.AuthUsers.Where(u => u.Id == metadata.UserId).FirstOrDefaultAsync();
                    if (user != null)
                    {
                        // param.Data is serialized with System.Text.Json and read back with
                        // Newtonsoft as a dynamic object, so newPassword and confirmPassword can
                        // be read by name whatever type Data has.
                        dynamic data = JsonConvert.DeserializeObject(System.Text.Json.JsonSerializer.Serialize(param.Data));
                        if (data.newPassword == data.confirmPassword)
                        {
                            // Password policy check (enterprise security requirement).
                            var failedRules = Common.PasswordPolicy.Validate((string?)data.newPassword?.ToString());
                            // On a policy failure the user row is left unchanged. The failed rule
                            // names are logged and returned as a dictionary whose keys and values
                            // are the same names.
                            if (failedRules.Count > 0)
                            {
                                await _securityEvents.RecordAsync(
                                    "PasswordChangeRejected",
                                    success: false,
                                    userId: user.Id,
                                    unitId: user.UnitId,
                                    details: new { reason = "PolicyNotMet", rules = failedRules });
                                return new ResponseDetailDTO("PasswordPolicyNotMet", true, failedRules.ToDictionary(r => r, r => r));
                            }
                            // Setting IsActive also reactivates an inactive account. The new
                            // password goes onto the entity before HashingPassword.AddPassword is
                            // called on it, and the entity is saved only after that call.
                            user.IsActive = true;
                            user.Password = data.newPassword.ToString();
                            HashingPassword.AddPassword(user);
                            _db.AuthUsers.Update(user);
                            await _db.Instance.SaveChangesAsync();
                            // The success event is recorded only after SaveChangesAsync completes,
                            // so a failed save ends in the catch without this event.
                            await _securityEvents.RecordAsync(
                                "PasswordResetCompleted",
                                success: true,
                                userId: user.Id,
                                unitId: user.UnitId,
                                details: new { channel = "link" });
                            return new ResponseDetailDTO("OK", false);
                        }
                        return new ResponseDetailDTO("PasswordNotMatch", true);
                    }
                }
                // Reached when the key deserializes to null or when no user has the decoded
                // UserId.
                return new ResponseDetailDTO("UserNotFound", true);
            }
            catch (Exception ex)
            {
                // Decryption, JSON and database failures all collapse into the same generic
                // "Error" code.
                return new ResponseDetailDTO("Error", true);
            }
        }

        /// <summary>
        /// Returns OK with a KVquery built from the QR's V and K values when V is not blank.
        /// Otherwise it passes on the status Get2faQR produced, for example UrlExpired.
        /// </summary>
        public async Task<ResponseDetailDTO> Get2faQRImageUrl(K_DTO param, UserDTO curentUser)
        {
            var qr = await Get2faQR(param, curentUser);
            ResponseDetailDTO result;
            if (!string.IsNullOrWhiteSpace(qr.Item1?.V))
            {
                result = new ResponseDetailDTO("OK", false, new KVquery(qr.Item1.V, qr.Item1.K));
            }
            else
                result = qr.Item2;
            return result;
        }

        public async Task<(KVlong?, ResponseDetailDTO)> Get2faQR(K_DTO param, UserDTO curentUser)
        {
            try
            {
                //Decryption
                var key = DataEncryption.DecryptString(param.K ?? "");
                var metadata = JsonConvert.DeserializeObject<ResetPasswordDTO>(key);
                if (metadata != null)
                {
                    var user = await _db.AuthUsers
                        .Include(u => u.Unit)
                        .ThenInclude(u => u.Company)
                        .Where(u => u.Id == metadata.UserId).FirstOrDefaultAsync();
                    // The sign-in key of PreAuthenticate (a PreAuthenticateRequest) carries no Expire:
                    // it may only enrol a user whose 2FA is not set up or not yet confirmed.
                    bool firstEnrolment = metadata.Expire == default && user != null
                        && (string.IsNullOrEmpty(user.SecretKey2Fa) || user.Status == "Pending2FA");
                    // Example: a key with no Expire for a user whose SecretKey2Fa is empty passes
                    // this check. An expired key for a user with a secret set and a status other
                    // than "Pending2FA" gets UrlExpired.
                    if (metadata.Expire < DateTime.UtcNow && !firstEnrolment)
                        return (null, new ResponseDetailDTO("UrlExpired", true));
                    if (user != null)
                    {
                        // Generate a fresh 2FA secret + QR for this user.
                        var qr = Configure2FaForUser(user);
                        var newSecret = qr.Item2 ?? "";
                        user.SecretKey2Fa = newSecret;
                        user.Status = "Pending2FA";
                        // Marking the whole entry Modified makes the save write every column of
                        // the user, not only the secret and the status.
                        _db.Instance.Entry(user).State = EntityState.Modified;
                        await _db.Instance.SaveChangesAsync();
                        // The tuple's KVlong holds 0, the QR setup image URL, and the new secret.
                        return (new KVlong(0, qr.Item1?.QrCodeSetupImageUrl ?? "", newSecret),
                                new ResponseDetailDTO("OK", false));
                    }
                }
                return (null, new ResponseDetailDTO("UserNotFound", true));
            }
            catch (Exception ex)
            {
                // Any exception returns a null value paired with the "Error" code.
                return (null, new ResponseDetailDTO("Error", true));
            }
        }
    }
}
