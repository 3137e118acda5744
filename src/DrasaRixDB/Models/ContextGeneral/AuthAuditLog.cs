/*
 * One audit log row per entity change. It holds the source columns copied from an AuditSource,
 * plus the parent references, changed columns and old and new values as JSON.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthAuditLog
{
    public long Id { get; set; }

    public DateTime CreatedAt { get; set; }

    public string EntityType { get; set; }

    public string EntityId { get; set; }

    // "Insert", "Update" or "Delete".
    public string Action { get; set; }

    /// <summary>
    /// The unit of the changed entity; UnitId below is the unit of whoever made the change, so the
    /// two can differ.
    /// </summary>
    public int? EntityUnitId { get; set; }

    public int? UserId { get; set; }

    public int? UnitId { get; set; }

    public string SourceApp { get; set; }

    public string SourceChannel { get; set; }

    public string IpAddress { get; set; }

    public string UserAgent { get; set; }

    public string CorrelationId { get; set; }

    public string RequestMethod { get; set; }

    public string RequestPath { get; set; }

    public string Reason { get; set; }

    // JSON (jsonb) arrays and objects.
    public string Parents { get; set; }

    public string ChangedColumns { get; set; }

    public string OldValues { get; set; }

    public string NewValues { get; set; }
}
