/*
 * Declares unit-with-client creation, legacy user seeding and role upserts; the last two return
 * per-item result lists.
 */
namespace MelviLin.Interfaces;

public interface IProvisioningService
{
    Task<ProvisioningResult> CreateUnitWithClientAsync(CreateUnitRequest request);

    Task<List<SeedLegacyUserResult>> SeedLegacyUsersAsync(SeedLegacyUsersRequest request);

    Task<List<ModuleForwardResult>> UpsertRolesAsync(UpsertRolesRequest request);
}
