using MelviLin.Models;

namespace MelviLin.DTOs.Audit;

/// <summary>
/// Restores one audited entity to its state at a moment: give exactly one of
/// RestoreToTimestamp and RestoreBeforeAuditId.
/// </summary>
public class AuditRestoreRequest
{
    public string EntityType { get; set; }

    public string EntityId { get; set; }

    public DateTime? RestoreToTimestamp { get; set; }

    /// <summary>The state just before this audit entry.</summary>
    public long? RestoreBeforeAuditId { get; set; }

    /// <summary>Required to apply a restore.</summary>
    public string Reason { get; set; }

    public bool IncludeChildren { get; set; }
}

public class AuditRestoreResult : ResponseDetailDTO
{
    public List<string> Warnings { get; set; } = new List<string>();

    public List<AuditRestoreOperation> Operations { get; set; } = new List<AuditRestoreOperation>();

    /// <summary>True once the operations were written; a preview leaves it false.</summary>
    public bool Applied { get; set; }

    public static AuditRestoreResult Fail(string message) => new() { Err = true, Message = message };
}

public class AuditRestoreOperation
{
    public string EntityType { get; set; }

    public string EntityId { get; set; }

    /// <summary>Insert, Update or Delete.</summary>
    public string Action { get; set; }

    /// <summary>Columns that cannot be restored (masked, excluded or unknown).</summary>
    public List<string> SkippedColumns { get; set; } = new List<string>();

    public Dictionary<string, AuditRestoreColumn> Columns { get; set; } = new Dictionary<string, AuditRestoreColumn>();
}

public class AuditRestoreColumn
{
    public object From { get; set; }

    public object To { get; set; }
}
