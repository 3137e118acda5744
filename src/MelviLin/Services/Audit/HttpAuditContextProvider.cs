/*
 * Builds the AuditSource that an IAuditContextProvider returns, like the one the
 * AuditSaveChangesInterceptor in Program.cs asks for. An AuditScope set in code wins. Otherwise
 * the data comes from the current HTTP request, and when there is no request only the app name is
 * filled in.
 */
using DrasaRixDB.Audit;
using DrasaRixDB.Models.User;

namespace MelviLin.Services.Audit;

public class HttpAuditContextProvider : IAuditContextProvider
{
    private const string SourceApp = "MelviLin";
    private const string SourceChannel = "api";

    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpAuditContextProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public AuditSource Current
    {
        get
        {
            // A scope set explicitly takes precedence over anything read from the request.
            if (AuditScope.Current != null)
            {
                return AuditScope.Current;
            }

            var context = _httpContextAccessor.HttpContext;
            if (context == null)
            {
                return new AuditSource { SourceApp = SourceApp };
            }

            // Set by the MelviLin middleware for authenticated requests.
            var user = context.Items.TryGetValue("User", out var item) ? item as UserDTO : null;
            // A missing User-Agent header reads as an empty string, which is stored as null below.
            string userAgent = context.Request.Headers.UserAgent.ToString();

            // For an anonymous request the user is null, so UserId and UnitId stay null. The
            // request's TraceIdentifier serves as the correlation id.
            return new AuditSource
            {
                SourceApp = SourceApp,
                SourceChannel = SourceChannel,
                UserId = user?.Id,
                UnitId = user?.UnitId,
                IpAddress = context.Connection.RemoteIpAddress?.ToString(),
                UserAgent = string.IsNullOrEmpty(userAgent) ? null : userAgent,
                CorrelationId = context.TraceIdentifier,
                RequestMethod = context.Request.Method,
                RequestPath = context.Request.Path.Value
            };
        }
    }
}
