namespace MelviLin.DTOs.Logging;

public class LogSearchFilter
{
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 50;

    /// <summary>Module name, with or without the "_Log" suffix; empty searches every module.</summary>
    public string Module { get; set; }

    /// <summary>Applied only for super admins; other callers are kept to their own unit.</summary>
    public int? UnitId { get; set; }

    public int? UserId { get; set; }

    public string UserName { get; set; }

    public string Controller { get; set; }

    public string Action { get; set; }

    public string HttpMethod { get; set; }

    public string ObjectType { get; set; }

    public int? ObjectId { get; set; }

    public string CorrelationId { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }

    /// <summary>Full-text search over the indexed text fields.</summary>
    public string Text { get; set; }
}

public class LogEntryDTO
{
    public string Id { get; set; }

    public string Module { get; set; }

    public int? UnitId { get; set; }

    public int? UserId { get; set; }

    public string UserName { get; set; }

    public string Controller { get; set; }

    public string Action { get; set; }

    public string HttpMethod { get; set; }

    public string Route { get; set; }

    public string ObjectType { get; set; }

    public int? ObjectId { get; set; }

    public string QueryParams { get; set; }

    public string RequestBody { get; set; }

    public bool RequestBodyTruncated { get; set; }

    public string CorrelationId { get; set; }

    public DateTime DateTimeAPICall { get; set; }
}
