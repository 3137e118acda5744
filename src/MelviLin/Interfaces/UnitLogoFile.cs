using MelviLin.Exceptions;

namespace MelviLin.Interfaces;

/// <summary>
/// A unit logo file: the raw bytes plus its metadata.
/// </summary>
/// <param name="Content">The raw file contents.</param>
/// <param name="ContentType">MIME type; may be null.</param>
/// <param name="Variant">The logo variant.</param>
/// <param name="UpdatedAt">When the logo was last updated.</param>
/// <param name="FileName">The file name or path of the logo.</param>
public sealed record UnitLogoFile(
    byte[] Content,
    string? ContentType,
    string Variant,
    DateTime? UpdatedAt,
    string? FileName);

/// <summary>
/// Change of a unit's storage provider.
/// </summary>
/// <param name="UnitId">Unit id to act on.</param>
/// <param name="OldStorageProvider">Previous storage provider; may be null.</param>
/// <param name="NewStorageProvider">New storage provider.</param>
public sealed record UnitDetailsChange(
    int UnitId,
    string? OldStorageProvider,
    string? NewStorageProvider)
{
    /// <summary>
    /// True when an old provider is set and differs from the new one.
    /// </summary>
    public bool StorageProviderChanged =>
        OldStorageProvider != null && OldStorageProvider != NewStorageProvider;
}
