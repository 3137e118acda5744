/*
 * Runs a device-authenticated flow that moves users from a legacy system onto passwords stored
 * here. A registered, active device first obtains a short-lived nonce from IssueNonceAsync. It
 * then signs the legacy user id, legacy source, nonce and a Unix timestamp with its shared secret.
 * ValidateProofAndIssueTokenAsync checks that proof, consumes the nonce and issues a one-time
 * password-setup token and URL. SetupPasswordAsync redeems that token to set the user's password,
 * and NeedsPasswordSetupAsync lets a device ask whether a user still has to do so. Users are
 * matched by legacy id, legacy source and the device's unit, and thrown failures are logged
 * through ILogService and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Services;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using MelviLin.Services.Common;
namespace MelviLin.Services
{
    public class MigrationService : IMigrationService
    {
        private readonly IAuthApplicationDbContext _db;
        private readonly AppSettings _settings;
        private readonly ILogService _logService;

        public MigrationService(IAuthApplicationDbContext db, IOptions<AppSettings> options, ILogService logService)
        {
            _db = db;
            _settings = options.Value;
            _logService = logService;
        }

        /// <summary>
        /// Issues a one-time migration nonce for a registered device.
        /// Rate-limited to at most 10 nonces per device that are unexpired or expired within the last minute.
        /// </summary>
        /// <param name="deviceId">The device identifier sent by the legacy system.</param>
        /// <returns>The plain-text nonce and its expiry time.</returns>
        /// <exception cref="UnauthorizedAccessException">Device not registered or inactive.</exception>
        /// <exception cref="InvalidOperationException">Rate limit exceeded.</exception>
        public async Task<MigrationNonceResult> IssueNonceAsync(string deviceId)
        {
            try
            {
                var device = await _db.AuthMigrationDevices
                    .FirstOrDefaultAsync(d => d.DeviceId == deviceId && d.IsActive == true)
                    ?? throw new UnauthorizedAccessException("Unknown device.");

                // Rate-limit: max 10 nonces per device not expired for more than a minute
                var since = DateTime.UtcNow.AddMinutes(-1);
                // Counts this device's nonces whose expiry is later than one minute ago, used or
                // not. Because a nonce lives 5 minutes, each one counts for about six minutes
                // after issue, so with 10 already counted, the 11th request in that window is
                // refused.
                var activeCount = await _db.AuthMigrationNonces
                    .CountAsync(n => n.DeviceId == device.Id && n.ExpiresAt > since);

                if (activeCount >= 10)
                    throw new InvalidOperationException("Rate limit exceeded.");

                // 24 random bytes give a 32-character Base64 nonce. Only its SHA-256 hex is
                // stored, so the plain value exists only in the returned result.
                var plainNonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                var nonceHash = ComputeSha256(plainNonce);
                var expiresAt = DateTime.UtcNow.AddMinutes(5);

                _db.AuthMigrationNonces.Add(new AuthMigrationNonce
                {
                    DeviceId = device.Id,
                    NonceHash = nonceHash,
                    ExpiresAt = expiresAt,
                    Used = false
                });

                await _db.Instance.SaveChangesAsync();

                return new MigrationNonceResult
                {
                    PlainNonce = plainNonce,
                    ExpiresAt = expiresAt
                };
            }
            catch (Exception ex)
            {
                // Only the device id goes into the log, and the original exception is rethrown so
                // callers still see UnauthorizedAccessException or InvalidOperationException.
                await LogExceptionAsync(nameof(IssueNonceAsync), ex, null, new { deviceId });
                throw;
            }
        }

        /// <summary>
        /// Validates the HMAC-SHA256 proof and issues a one-time password-setup token.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">Device unknown, signature invalid, nonce invalid/expired, or timestamp out of range.</exception>
        /// <exception cref="KeyNotFoundException">Legacy identity not found.</exception>
        public async Task<MigrationProofResult> ValidateProofAndIssueTokenAsync(MigrationProofRequest request)
        {
            try
            {
                var device = await _db.AuthMigrationDevices
                    .FirstOrDefaultAsync(d => d.DeviceId == request.DeviceId && d.IsActive == true)
                    ?? throw new UnauthorizedAccessException("Unknown device.");

                // Timestamp replay protection: reject if |now - ts| > 60 seconds
                var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Timestamp is in Unix seconds and is checked before the nonce lookup. For
                // example, at now=1000, timestamps 940 and 1060 pass while 939 fails.
                if (Math.Abs(nowUnix - request.Timestamp) > 60)
                    throw new UnauthorizedAccessException("Timestamp out of range.");

                // Validate nonce
                var nonceHash = ComputeSha256(request.PlainNonce);
                // The plain nonce is hashed again and matched against this device's stored hashes,
                // which must be unused and unexpired. A nonce issued to another device therefore
                // does not match.
                var nonceRow = await _db.AuthMigrationNonces
                    .FirstOrDefaultAsync(n => n.DeviceId == device.Id
                                           && n.NonceHash == nonceHash
                                           && n.Used != true
                                           && n.ExpiresAt > DateTime.UtcNow)
                    ?? throw new UnauthorizedAccessException("Invalid or expired nonce.");

                // Validate HMAC-SHA256: message = userId|source|plainNonce|ts
                var message = $"{request.LegacyUserId}|{request.LegacySource}|{request.PlainNonce}|{request.Timestamp}";
                // The device secret is the HMAC key. For example, user 42, source A, nonce N and
                // timestamp 1000 are signed as the text "42|A|N|1000", and the device must send
                // the Base64 result.
                var expectedSig = ComputeHmac(device.DeviceSecret, message);

                // Constant-time comparison to prevent timing-oracle attacks
                var sigBytes = Encoding.UTF8.GetBytes(expectedSig);
                var receivedBytes = Encoding.UTF8.GetBytes(request.SignatureHmac);
                // FixedTimeEquals returns false straight away when lengths differ, so only
                // equal-length signatures are compared byte by byte.
                if (!CryptographicOperations.FixedTimeEquals(sigBytes, receivedBytes))
                    throw new UnauthorizedAccessException("Invalid signature.");

                // Mark nonce as used
                nonceRow.Used = true;
                // The nonce is consumed and saved before the user lookup, so it cannot be replayed
                // even when the lookup then throws KeyNotFoundException.
                await _db.Instance.SaveChangesAsync();

                // Look up the user for this legacy identity
                var existingUser = await _db.AuthUsers
                    .FirstOrDefaultAsync(u => u.LegacyUserId == request.LegacyUserId
                                           && u.LegacySource == request.LegacySource
                                           && u.UnitId == device.UnitId)
                    ?? throw new KeyNotFoundException("User not found for legacy identity.");

                // Issue one-time password-setup token
                var rawToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
                // 48 random bytes give a 64-character Base64 token. Unlike the nonce, it is stored
                // as-is and later matched directly by SetupPasswordAsync within 60 minutes.
                var expiresAt = DateTime.UtcNow.AddMinutes(60);

                _db.AuthPasswordSetupTokens.Add(new AuthPasswordSetupToken
                {
                    UserId = existingUser.Id,
                    Token = rawToken,
                    ExpiresAt = expiresAt,
                    Used = false,
                    DeviceId = device.Id
                });

                // "PendingPassword" is one of the states NeedsPasswordSetupAsync reports as
                // needing setup. It is saved in the same SaveChangesAsync as the token row.
                existingUser.Status = "PendingPassword";

                await _db.Instance.SaveChangesAsync();

                // The token is escaped because Base64 may contain '+', '/' and '=', which would
                // change meaning in a query string.
                var setupUrl = _settings.Provisioning.WebAppBaseUrl + "/setup-password?token=" + Uri.EscapeDataString(rawToken);

                return new MigrationProofResult
                {
                    SetupToken = rawToken,
                    SetupUrl = setupUrl
                };
            }
            catch (Exception ex)
            {
                // Only identifying fields are logged, not the nonce or signature. Null-conditional
                // access keeps this logging call working when request itself is null.
                await LogExceptionAsync(nameof(ValidateProofAndIssueTokenAsync), ex, null,
                    new { request?.DeviceId, request?.LegacyUserId, request?.LegacySource, request?.Timestamp });
                throw;
            }
        }

        /// <summary>
        /// Completes first-login password setup.
        /// </summary>
        public async Task<bool> SetupPasswordAsync(PasswordSetupRequest request)
        {
            try
            {
                // Include loads the user together with the token, so the password and status can
                // be changed and saved in one step.
                var tokenRow = await _db.AuthPasswordSetupTokens
                    .Include(t => t.User)
                    .FirstOrDefaultAsync(t => t.Token == request.SetupToken
                                           && t.Used != true
                                           && t.ExpiresAt > DateTime.UtcNow);

                // An unknown, used or expired token and a password rejected by PasswordPolicy both
                // return false without logging. In the policy case the token stays unused, so the
                // user can retry with it.
                if (tokenRow == null) return false;
                if (!PasswordPolicy.IsValid(request.NewPassword)) return false;

                tokenRow.User.Password = request.NewPassword;
                HashingPassword.AddPassword(tokenRow.User);
                tokenRow.User.Status = "Active";

                // Marking the token used, the new password and the Active status are all written
                // by the single SaveChangesAsync below.
                tokenRow.Used = true;
                await _db.Instance.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogExceptionAsync(nameof(SetupPasswordAsync), ex, null, null);
                throw;
            }
        }

        /// <summary>
        /// Returns whether the legacy user needs to set up a password.
        /// Device-authenticated lightweight query for legacy clients.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">Device not registered or inactive.</exception>
        /// <exception cref="KeyNotFoundException">User not found for the given legacy identity.</exception>
        public async Task<NeedsPasswordSetupResult> NeedsPasswordSetupAsync(string deviceId, string legacyUserId, string legacySource)
        {
            try
            {
                var device = await _db.AuthMigrationDevices
                    .FirstOrDefaultAsync(d => d.DeviceId == deviceId && d.IsActive == true)
                    ?? throw new UnauthorizedAccessException("Unknown device.");

                var user = await _db.AuthUsers
                    .FirstOrDefaultAsync(u => u.LegacyUserId == legacyUserId
                                           && u.LegacySource == legacySource
                                           && u.UnitId == device.UnitId)
                    ?? throw new KeyNotFoundException("User not found for legacy identity.");

                // Setup is needed when no password is stored or the status is still
                // "PendingPassword". For example, a user with a password and status "Active" gives
                // false.
                var needsSetup = string.IsNullOrEmpty(user.Password) || user.Status == "PendingPassword";

                return new NeedsPasswordSetupResult { NeedsPasswordSetup = needsSetup };
            }
            catch (Exception ex)
            {
                await LogExceptionAsync(nameof(NeedsPasswordSetupAsync), ex, null, new { deviceId, legacyUserId, legacySource });
                throw;
            }
        }

        /// <summary>
        /// Logs the payload, message and stack trace under a fixed "migration" user. Every caller
        /// here passes null for unitId.
        /// </summary>
        private async Task LogExceptionAsync(string method, Exception ex, int? unitId, object payload)
        {
            try
            {
                await _logService.AddLog(new
                {
                    Payload = payload,
                    ex.Message,
                    ex.StackTrace
                }, "MigrationService", method, new UserDTO
                {
                    UserName = "migration",
                    UnitId = unitId
                }, "Migration_Log", 0, "MigrationError");
            }
            catch
            {
                // Prevent migration flow failures when logging is unavailable.
            }
        }

        /// <summary>
        /// Returns lowercase hex of the UTF-8 SHA-256 hash, 64 characters long. This is the form
        /// stored in NonceHash, so issuing and validating must both go through this method.
        /// </summary>
        private static string ComputeSha256(string input)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Returns Base64 of the 32-byte HMAC, which is 44 characters. That text is the exact form
        /// a device's SignatureHmac must match.
        /// </summary>
        private static string ComputeHmac(string secret, string message)
        {
            var key = Encoding.UTF8.GetBytes(secret);
            var data = Encoding.UTF8.GetBytes(message);
            var hash = HMACSHA256.HashData(key, data);
            return Convert.ToBase64String(hash);
        }
    }
}
