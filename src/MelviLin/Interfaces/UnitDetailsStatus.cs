/*
 * Holds a status string constant for storage provider changes that require confirmation.
 */
namespace MelviLin.Interfaces;

public static class UnitDetailsStatus
{
    public const string StorageProviderChangeRequiresConfirmation = "STORAGE_PROVIDER_CHANGE_REQUIRES_CONFIRMATION";
}
