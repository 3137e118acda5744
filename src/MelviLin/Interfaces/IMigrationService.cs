/*
 * Declares a device migration handshake: issue a nonce for a device id, validate a proof request
 * to obtain a token, and check whether password setup is needed or perform it.
 */
namespace MelviLin.Interfaces
{
    using System.Threading.Tasks;

    public interface IMigrationService
    {
        Task<MigrationNonceResult> IssueNonceAsync(string deviceId);

        Task<MigrationProofResult> ValidateProofAndIssueTokenAsync(MigrationProofRequest request);

        Task<bool> SetupPasswordAsync(PasswordSetupRequest request);

        Task<NeedsPasswordSetupResult> NeedsPasswordSetupAsync(string deviceId, string legacyUserId, string legacySource);
    }
}
