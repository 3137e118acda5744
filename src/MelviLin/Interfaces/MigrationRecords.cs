namespace MelviLin.Interfaces;

public class MigrationNonceResult
{
    public string PlainNonce { get; set; }

    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Proof from a legacy device: SignatureHmac is HMAC-SHA256 with the device secret over
/// "LegacyUserId|LegacySource|PlainNonce|Timestamp" (Timestamp in Unix seconds).
/// </summary>
public class MigrationProofRequest
{
    public string DeviceId { get; set; }

    public long Timestamp { get; set; }

    public string PlainNonce { get; set; }

    public string LegacyUserId { get; set; }

    public string LegacySource { get; set; }

    public string SignatureHmac { get; set; }
}

public class MigrationProofResult
{
    public string SetupToken { get; set; }

    public string SetupUrl { get; set; }
}

public class PasswordSetupRequest
{
    public string SetupToken { get; set; }

    public string NewPassword { get; set; }
}

public class NeedsPasswordSetupResult
{
    public bool NeedsPasswordSetup { get; set; }
}
