/*
 * Declares JWT and refresh-token issuance, database-backed token lookup, validation, logout and
 * cleanup of expired tokens. Access tokens are issued with an IP address and a lifetime in
 * minutes. Refresh tokens are issued with an install id and a lifetime in days. RevokeRefreshToken
 * takes both the revoked token and its replacement.
 */
namespace MelviLin.Interfaces
{
    using System.Threading.Tasks;

    using DrasaRixDB.Models.ContextGeneral;

    public interface IJwtService
    {
        Task<string> GenerateJwtToken(AuthUser user, string ipAddress, int validMinutes);

        Task<string> GenerateRefreshToken(AuthUser user, string installId, int validDays);

        Task<bool> RevokeRefreshToken(int userId, string revokedRefreshToken, string newRefreshToken);

		Task<AuthStoredJwt> GetJwtFromUserIdAsync(int userId);

		Task<AuthStoredJwt> GetTokenFromDbAsync(string token);

        Task<bool> IsJwtValidAsync(string jwt);

        bool IsStoredJwtValid(AuthStoredJwt jwt);

        Task LogoutUserAsync(string token);

        Task RemoveAllExpiredTokensAsync();

        Task RemoveTokenFromDbAsync(string token);

        Task RemoveUserExpiredTokensAsync(int userId);
    }
}
