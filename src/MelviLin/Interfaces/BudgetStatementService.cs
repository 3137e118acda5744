/*
 * Proxies an HTTP request for the current user's unit to an external budget-statement API.
 * ForwardAsync reads the user from HttpContext.Items and picks the unit's enabled credential of
 * one API type. It sets the shared HttpClient's BaseAddress from that credential, then calls
 * GetToken, which posts to the relative api/Login and so depends on that order. The request is
 * rebuilt under the upstream api/ path and the reply is streamed back. Headers pass both ways
 * through a filter that drops hop-by-hop headers, and the incoming Authorization header is
 * replaced by the upstream bearer token.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Configurations;

namespace MelviLin.Interfaces
{
    public class BudgetStatementService : IBudgetStatementService
    {
        /// <summary>
        /// Used for both the login and the forwarded call. Its BaseAddress comes from the
        /// credential row, not from configuration.
        /// </summary>
        private readonly HttpClient _client;
        private readonly IAuthApplicationDbContext _db;
        /// <summary>
        /// Supplies FiscalCodeOverrides, a map from the unit's company CIF to the CIF sent at
        /// login.
        /// </summary>
        private readonly AppSettings _appSettings;

        public BudgetStatementService(
            HttpClient client,
            IAuthApplicationDbContext db,
            IOptions<AppSettings> appSettings)
        {
            _client = client;
            _db = db;
            _appSettings = appSettings.Value;
        }
        
        
         // ===== 1) LOGIN → Bearer token =====
         private async Task<string> GetToken(int unitId, string username, string password)
        {
            try
            {
                // Finds the company CIF through the unit. A missing unit gives null, which skips
                // the override and is serialized as a null cif in the login body.
                var cif = await _db.AuthUnits.Include(c => c.Company)
                    .Where(u => u.Id == unitId).Select(u => u.Company.Cif).FirstOrDefaultAsync();
 
                //CIF-VT
                if (!string.IsNullOrWhiteSpace(cif)
                    && _appSettings.FiscalCodeOverrides.TryGetValue(cif, out var overrideCif))
                {
                    // Example: if the map holds A → B and the unit's CIF is A, the login sends B
                    // instead.
                    cif = overrideCif;
                }

                // Json.NET keeps the property names as written, so the body has the keys username,
                // password and cif.
                var request = new { username, password, cif };
                using var req = new HttpRequestMessage(HttpMethod.Post, "api/Login")
                {
                    Content = new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json")
                };

                // Only the headers are awaited here; the body is then read as text, which serves
                // both as the error detail and as the token source.
                using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                var text = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Upstream login failed ({(int)resp.StatusCode}). Body: {text}");
                }

                // The token is the Value field of the reply. A reply of JSON null gives a null
                // result, which throws here and ends in the catch with an empty token.
                var result = JsonConvert.DeserializeObject<BudgetStatementLoginResponseDTO>(text);
                return result.Value;
            }
            catch (Exception)
            {
                // Any failure returns an empty token, including a rejected login, a network error
                // or bad JSON. The caller answers an empty token with 502.
                return "";
            }
            
        }
 
        // ===== 2) FORWARDER =====
        public async Task ForwardAsync(HttpContext context, string path, CancellationToken ct)
        {
            // Requires a UserDTO stored in Items under the key User before this method runs.
            context.Items.TryGetValue("User", out var userInfo);
            // A null UnitId converts to 0, which ends the request below.
            var unitId = Convert.ToInt32(((UserDTO)userInfo).UnitId);
            if (unitId == 0)
            {
                // Returning here writes nothing, so the response keeps whatever status it already
                // has.
                return;
            }
            
            // Takes one enabled credential of the named API type for the unit. Ordering by
            // BaseModuleId != null puts rows without a BaseModuleId first (false sorts before
            // true), and the lowest Id breaks ties.
            var credentials = await _db.AuthApiCredentials.Include(ac => ac.ApiType).OrderBy(ac => ac.BaseModuleId != null).ThenBy(ac => ac.Id)
                .FirstOrDefaultAsync(ac =>
                ac.UnitId == unitId && ac.IsEnabled && ac.Urlapi != null && ac.ApiType.Name == "PELVAVIOExtrase");
            
            // With no matching credential the method returns without writing a status or body.
            if (credentials != null)
            {
                _client.BaseAddress = new Uri(credentials.Urlapi);
                
                var token = await GetToken(unitId, credentials.ClientId, credentials.ClientPassword);
                if (string.IsNullOrEmpty(token))
                {
                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                    return;
                }
 
                // upstream always lives under /api/
                var cleanPath = (path ?? string.Empty).Trim('/');
                // Example: path "/statements/5/" with query "?page=2" becomes
                // "api/statements/5?page=2".
                var upstreamUri = $"api/{cleanPath}{context.Request.QueryString}";

                // Both URIs resolve against the same BaseAddress, so the IsBaseOf check stays
                // consistent whether or not the base ends in a slash.
                var apiBase = new Uri(_client.BaseAddress, "api/");
                var targetUri = new Uri(_client.BaseAddress, upstreamUri);
                // Refuses a path that has a . or .. segment or that resolves outside api/. For
                // example, "../admin" gives 400.
                if (HasDotSegment(cleanPath) || !apiBase.IsBaseOf(targetUri))
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
 
                using var requestMessage = new HttpRequestMessage(new HttpMethod(context.Request.Method), targetUri);
                
                // bearer token from the upstream login
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
 
                // body for POST/PUT/PATCH
                if (HttpMethods.IsPost(context.Request.Method)
                    || HttpMethods.IsPut(context.Request.Method)
                    || HttpMethods.IsPatch(context.Request.Method))
                {
                    // The incoming body stream is passed through without buffering. Content-Type
                    // is set on the content headers because HttpClient keeps it there.
                    requestMessage.Content = new StreamContent(context.Request.Body);
                    if (!string.IsNullOrWhiteSpace(context.Request.ContentType))
                        requestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(context.Request.ContentType);
                }
                
                // Runs after the body is attached, so content headers such as Content-Length have
                // a Content to land on. For GET and other bodiless methods those headers are
                // dropped.
                CopySafeRequestHeaders(context, requestMessage);
 
                using var upstreamResponse = await _client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
 
                // The status is set before the headers and body, because writing the body starts
                // the response.
                context.Response.StatusCode = (int)upstreamResponse.StatusCode;
                CopySafeResponseHeaders(context, upstreamResponse);
                
                var responseStream = await upstreamResponse.Content.ReadAsStreamAsync(ct);
                // Copies the upstream body into the response and then disposes the upstream
                // stream.
                await using (responseStream)
                    await responseStream.CopyToAsync(context.Response.Body, ct);
            }
        }

        private static bool HasDotSegment(string path)
        {
            // Unescapes first so that encoded forms are caught, and treats backslashes as
            // separators too. Example: "a/%2E%2E/b" → "a/../b" → segment ".." → true.
            return Uri.UnescapeDataString(path)
                .Split('/', '\\')
                .Any(s => s == "." || s == "..");
        }

        /// <summary>
        /// Case-insensitive set of header names that are never copied in either direction; the
        /// static constructor fills it.
        /// </summary>
        private static readonly HashSet<string> HopByHopHeaders;
 
        static BudgetStatementService()
        {
            HopByHopHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // RFC 7230 hop-by-hop
                "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization",
                "TE", "Trailers", "Transfer-Encoding", "Upgrade",
                // host must be set by HttpClient based on its BaseAddress
                "Host"
            };
        }

        private static void CopySafeRequestHeaders(HttpContext context, HttpRequestMessage req)
        {
            foreach (var h in context.Request.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                // Authorization is set explicitly with the bearer token
                if (h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) continue;
 
                // Headers the request collection rejects, which are content headers such as
                // Content-Type, are retried on the content. With no body they are lost.
                if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray()))
                {
                    req.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray());
                }
            }
        }
 
        private static void CopySafeResponseHeaders(HttpContext context, HttpResponseMessage resp)
        {
            foreach (var h in resp.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                // The indexer replaces any existing value, so a name present in both loops ends
                // with the content header's value.
                context.Response.Headers[h.Key] = h.Value.ToArray();
            }
            foreach (var h in resp.Content.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                context.Response.Headers[h.Key] = h.Value.ToArray();
            }
 
            // Content-Length/Chunked from upstream conflicts with streaming our copy
            context.Response.Headers.Remove("transfer-encoding");
        }
 
        /// <summary>
        /// Shape of the login reply; the token is read from Value.
        /// </summary>
        private class BudgetStatementLoginResponseDTO
        {
            public int Id { get; set; }
            public string Value { get; set; }
        }
    }
}
