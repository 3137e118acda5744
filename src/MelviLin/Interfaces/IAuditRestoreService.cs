using MelviLin.DTOs.Audit;

namespace MelviLin.Interfaces;

/// <summary>
/// Rebuilds an audited entity as of an earlier moment. unitScope limits the restore to one unit
/// (null for a super admin).
/// </summary>
public interface IAuditRestoreService
{
    /// <summary>Plans the restore without writing anything.</summary>
    Task<AuditRestoreResult> PreviewAsync(AuditRestoreRequest request, int? unitScope);

    Task<AuditRestoreResult> RestoreAsync(AuditRestoreRequest request, int? unitScope);
}
