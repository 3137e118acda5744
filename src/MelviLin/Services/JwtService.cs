/*
 * Issues HMAC-SHA256 signed JWTs and random refresh tokens for an AuthUser and stores each one in
 * the database, so that validity, logout and cleanup are decided by the stored rows rather than by
 * checking the signature again. GenerateJwtToken builds and serializes the token, then
 * AddTokenAsync reads its validity window back out of it and saves an AuthStoredJwt.
 * IsJwtValidAsync, LogoutUserAsync and the removal methods find tokens by an exact match on the
 * token string. GenerateRefreshToken saves the new refresh token first and then revokes every
 * other unrevoked token with the same user and install id, recording the new token as their
 * replacement. Every write is saved at once through _db.Instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Configurations;
using MelviLin.Interfaces;

namespace MelviLin.Services
{
    /// <summary>
    /// Handles JWT.
    /// </summary>
    public class JwtService : IJwtService
    {
        private readonly AppSettings _appSettings;
        private readonly IAuthApplicationDbContext _db;

        /// <summary>
        /// Constructor.
        /// </summary>
        public JwtService(IOptions<AppSettings> appSettings, IAuthApplicationDbContext db)
        {
            // The options value is read once here, so the JWT secret, issuer and audience are
            // fixed for the life of this instance.
            _appSettings = appSettings.Value;
            _db = db;
        }

        /// <summary>
        /// Parses the serialized token without validating its signature and throws
        /// ArgumentException if the string is not in JWT format; the stored creation and expiry
        /// dates come from the token's own ValidFrom and ValidTo.
        /// </summary>
        private async Task AddTokenAsync(AuthUser user, string token, string ipAddress)
        {
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

            if (!tokenHandler.CanReadToken(token))
            {
                throw new ArgumentException("Invalid JWT token format.");
            }

            JwtSecurityToken securityToken = tokenHandler.ReadJwtToken(token);

            AuthStoredJwt dbToken = new AuthStoredJwt
            {
                UserId = user.Id,
                Token = token,
                CreationDate = securityToken.ValidFrom,
                ExpireDate = securityToken.ValidTo,
                IpAddress = ipAddress
            };

            await _db.AuthStoredJwts.AddAsync(dbToken);
            // Saving here means the row exists before GenerateJwtToken returns the token, so an
            // immediate IsJwtValidAsync call on it can find it.
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Generate JWT.
        /// </summary>
        public async Task<string> GenerateJwtToken(AuthUser user, string ipAddress, int validMinutes)
        {
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
            SecurityToken securityToken = await Task.Run(() =>
            {
                // The ASCII bytes of the configured secret are used directly as the symmetric
                // signing key.
                byte[] key = Encoding.ASCII.GetBytes(_appSettings.JWT.Secret);
                // Null user fields turn into defaults rather than missing claims: a null UnitId
                // gives "0", a null IsAdmin gives "False", and a null EmailAddress gives an empty
                // string.
                Claim[] claims = [
                        new Claim("id", user.Id.ToString()),
                        new Claim("unitId", user.UnitId.GetValueOrDefault().ToString()),
                        new Claim("application", "authenticator"),
                        new Claim("personId", user.PersonId.GetValueOrDefault().ToString()),
                        new Claim("isAdmin", user.IsAdmin.GetValueOrDefault().ToString()),
                        new Claim("isSuperAdmin", user.IsSuperAdmin.GetValueOrDefault().ToString()),
                        new Claim("emailAddress", (user.EmailAddress??"").ToString()),
                        new Claim("userName", (user.UserName??"").ToString()),
                    ];
                SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(claims),
                    Issuer = _appSettings.JWT.Issuer,
                    Audience = _appSettings.JWT.Audience,
                    Expires = DateTime.UtcNow.AddMinutes(validMinutes),
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256)
                };
                return tokenHandler.CreateToken(tokenDescriptor);
            });
            // This compact string is what gets stored and what the lookup methods later compare
            // against, so any change in serialization would stop stored rows from matching.
            string createdToken = tokenHandler.WriteToken(securityToken);

            await AddTokenAsync(user, createdToken, ipAddress);

            return createdToken;
        }
        /// <summary>
        /// Clear token in db.
        /// </summary>
        public async Task LogoutUserAsync(string token)
        {
            // An unknown token returns without error, and only the first matching row is removed.
            AuthStoredJwt? tokenInDb = await _db.AuthStoredJwts.FirstOrDefaultAsync(x => x.Token == token);

            if (tokenInDb == null)
            {
                return;
            }

            _db.AuthStoredJwts.Remove(tokenInDb);
            await _db.Instance.SaveChangesAsync();
        }
        /// <summary>
        /// Returns a Token for a given User Id.
        /// </summary>
        public async Task<AuthStoredJwt?> GetJwtFromUserIdAsync(int userId)
        {
            // The query has no ordering, so when a user has several stored tokens, which one comes
            // back is not defined, and it may already be expired; IsStoredJwtValid can check it.
            AuthStoredJwt? token = await _db.AuthStoredJwts.FirstOrDefaultAsync(j => j.UserId == userId);
            return token;
        }

        /// <summary>
        /// Returns true or false depending on the JWT expiration date.
        /// </summary>
        public bool IsStoredJwtValid(AuthStoredJwt jwt)
        {
            // The comparison is strict, so a token whose ExpireDate equals the current time still
            // counts as valid.
            if (jwt.ExpireDate < DateTime.UtcNow)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true or false depending on the JWT expiration date.
        /// </summary>
        public async Task<bool> IsJwtValidAsync(string jwt)
        {
            // A token counts as valid only if it is non-null, has a stored row and that row has
            // not expired; the signature is not checked here.
            if (jwt == null)
            {
                return false;
            }

            AuthStoredJwt? jwtDb = await _db.AuthStoredJwts.FirstOrDefaultAsync(j => j.Token == jwt);
            if (jwtDb == null)
            {
                return false;
            }

            if (jwtDb.ExpireDate < DateTime.UtcNow)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get token from DB.
        /// </summary>
        public async Task<AuthStoredJwt?> GetTokenFromDbAsync(string token)
        {
            AuthStoredJwt? dbToken = await _db.AuthStoredJwts.FirstOrDefaultAsync(j => j.Token == token);
            return dbToken;
        }

        /// <summary>
        /// Remove token from DB.
        /// </summary>
        public async Task RemoveTokenFromDbAsync(string token)
        {
            // Works the same way as LogoutUserAsync: a missing token is ignored.
            AuthStoredJwt? jwtDb = await _db.AuthStoredJwts.FirstOrDefaultAsync(j => j.Token == token);
            if (jwtDb == null)
            {
                return;
            }

            _db.AuthStoredJwts.Remove(jwtDb);
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Removes a user expired tokens.
        /// </summary>
        public async Task RemoveUserExpiredTokensAsync(int userId)
        {
            // If the user has no expired tokens, RemoveRange gets an empty list and
            // SaveChangesAsync has nothing to write.
            List<AuthStoredJwt> expiredDbTokens = await _db.AuthStoredJwts.Where(t => t.UserId == userId && t.ExpireDate < DateTime.UtcNow).ToListAsync();
            _db.AuthStoredJwts.RemoveRange(expiredDbTokens);
            await _db.Instance.SaveChangesAsync();
        }

        /// <summary>
        /// Removes all expired tokens.
        /// </summary>
        public async Task RemoveAllExpiredTokensAsync()
        {
            // Same as RemoveUserExpiredTokensAsync but across every user.
            List<AuthStoredJwt> expiredDbTokens = await _db.AuthStoredJwts.Where(t => t.ExpireDate < DateTime.UtcNow).ToListAsync();
            _db.AuthStoredJwts.RemoveRange(expiredDbTokens);
            await _db.Instance.SaveChangesAsync();
        }

        #region Refresh Token

        private string GenerateRefreshTokenString()
        {
            // 64 random bytes encode to an 88-character Base64 string that ends in "==".
            byte[] randomBytes = new byte[64];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
                return Convert.ToBase64String(randomBytes);
            }
        }

        private async Task<AuthRefreshToken> AddRefreshTokenAsync(AuthUser user, string installId, string refreshToken, int validDays)
        {
            // Convert.ToInt32 turns a null UnitId into 0; Created and Expires read the clock
            // separately, so they can differ by a little more than validDays.
            AuthRefreshToken refreshTokenDb = new AuthRefreshToken
            {
                UnitId = Convert.ToInt32(user.UnitId),
                UserId = user.Id,
                Token = refreshToken,
                Expires = DateTime.UtcNow.AddDays(validDays),
                Created = DateTime.UtcNow,
                InstallId = installId,
            };

            await _db.AuthRefreshTokens.AddAsync(refreshTokenDb);
            await _db.Instance.SaveChangesAsync();
            return refreshTokenDb;
        }

        /// <summary>
        /// Generate Refresh token.
        /// </summary>
        public async Task<string> GenerateRefreshToken(AuthUser user, string installId, int validDays)
        {
            string refreshToken = GenerateRefreshTokenString();
            // The new token is saved first so that it has an Id the next query can exclude.
            AuthRefreshToken refreshTokenDb = await AddRefreshTokenAsync(user, installId, refreshToken, validDays);

            // Only unrevoked tokens of this user on the same install id are picked up, so sessions
            // on other installs stay active.
            List<AuthRefreshToken> otherActiveRefreshTokensWithInstallId = await _db.AuthRefreshTokens.Where(t => t.UserId == user.Id && t.InstallId == installId && t.Id != refreshTokenDb.Id && t.Revoked == null).ToListAsync();

            foreach (AuthRefreshToken t in otherActiveRefreshTokensWithInstallId)
            {
                // Each revocation looks its token up again by string and saves separately, so an
                // error partway through leaves the earlier revocations in place.
                await RevokeRefreshToken(user.Id, t.Token, refreshTokenDb.Token);
            }

            return refreshTokenDb.Token;
        }

        /// <summary>
        /// Revoke a Refresh token.
        /// </summary>
        public async Task<bool> RevokeRefreshToken(int userId, string revokedRefreshToken, string newRefreshToken)
        {
            // Returns false when the user has no token with that string; an already revoked token
            // is not skipped, so its Revoked date and ReplacedByToken are overwritten.
            AuthRefreshToken? token = await _db.AuthRefreshTokens.FirstOrDefaultAsync(t => t.UserId == userId && t.Token == revokedRefreshToken);
            if (token == null)
            {
                return false;
            }

            token.Revoked = DateTime.UtcNow;
            token.ReplacedByToken = newRefreshToken;
            // Setting the state to Modified marks every column of the entity for update, not only
            // the two that changed.
            _db.Instance.Entry(token).State = EntityState.Modified;
            await _db.Instance.SaveChangesAsync();
            return true;
        }

        #endregion
    }
}
