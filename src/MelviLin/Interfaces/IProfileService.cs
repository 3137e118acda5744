/*
 * Declares profile reading, a security summary and session revocation for a user. The summary also
 * takes the current token.
 */
using MelviLin.DTOs.Profile;
using MelviLin.Results;

namespace MelviLin.Interfaces
{
    public interface IProfileService
    {
        Task<Result<ProfileDTO>> GetProfileAsync(int userId);

        Task<SecuritySummaryDTO> GetSecuritySummaryAsync(int userId, string currentToken);

        Task<Result> RevokeSessionAsync(int userId, int sessionId);
    }
}
