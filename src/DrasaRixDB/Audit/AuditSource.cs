namespace DrasaRixDB.Audit;

// Who and where a change comes from; copied into the AuthAuditLog columns of the same names.
public record AuditSource
{
    public string SourceApp { get; init; }

    public string SourceChannel { get; init; }

    public int? UserId { get; init; }

    public int? UnitId { get; init; }

    public string IpAddress { get; init; }

    public string UserAgent { get; init; }

    public string CorrelationId { get; init; }

    public string RequestMethod { get; init; }

    public string RequestPath { get; init; }

    public string Reason { get; init; }
}
