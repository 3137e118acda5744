/*
 * Rows for device-based account migration and password setup. Registered devices carry an id, a
 * secret and an active flag. Nonces are stored as hashes with an expiry and a Used flag. Password
 * setup tokens are bound to a user and, optionally, to a device.
 */
namespace DrasaRixDB.Models.ContextGeneral;

// A legacy device allowed to migrate its accounts (MigrationService).
public partial class AuthMigrationDevice
{
    public int Id { get; set; }

    public string DeviceId { get; set; }

    public string DeviceSecret { get; set; }

    public bool? IsActive { get; set; }

    public int? UnitId { get; set; }
}

public partial class AuthMigrationNonce
{
    public int Id { get; set; }

    /// <summary>
    /// This is an int, unlike the string DeviceId of AuthMigrationDevice.
    /// </summary>
    public int DeviceId { get; set; }

    public string NonceHash { get; set; }

    public DateTime ExpiresAt { get; set; }

    public bool? Used { get; set; }
}

public partial class AuthPasswordSetupToken
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Token { get; set; }

    public DateTime ExpiresAt { get; set; }

    public bool? Used { get; set; }

    /// <summary>
    /// Optional; a setup token need not come from a device.
    /// </summary>
    public int? DeviceId { get; set; }

    public virtual AuthUser User { get; set; }
}
