namespace MelviLin.DTOs.Audit;

public class AuditLogFilter
{
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 50;

    public string EntityType { get; set; }

    public string EntityId { get; set; }

    /// <summary>With EntityType and EntityId, also returns the entries of the entity's children.</summary>
    public bool IncludeChildren { get; set; }

    public int? UserId { get; set; }

    public string UserName { get; set; }

    public string SourceApp { get; set; }

    public string Action { get; set; }

    public int? EntityUnitId { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }
}

public class AuditLogDTO
{
    public long Id { get; set; }

    public DateTime CreatedAt { get; set; }

    public string EntityType { get; set; }

    public string EntityId { get; set; }

    public string Action { get; set; }

    public int? EntityUnitId { get; set; }

    public int? UserId { get; set; }

    public string UserName { get; set; }

    public int? UnitId { get; set; }

    public string SourceApp { get; set; }

    public string SourceChannel { get; set; }

    public string IpAddress { get; set; }

    public string UserAgent { get; set; }

    public string CorrelationId { get; set; }

    public string RequestMethod { get; set; }

    public string RequestPath { get; set; }

    public string Reason { get; set; }

    /// <summary>JSON array of the parent entities ({type, id}).</summary>
    public string Parents { get; set; }

    public string ChangedColumns { get; set; }

    /// <summary>JSON object of the column values before the change.</summary>
    public string OldValues { get; set; }

    /// <summary>JSON object of the column values after the change.</summary>
    public string NewValues { get; set; }
}
