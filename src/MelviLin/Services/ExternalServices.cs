/*
 * Relays HTTP requests to external APIs and calls tax-module endpoints, using addresses, login
 * templates and settings stored per unit as credential records in the database. Each forwarded
 * request and each tax-module HTTP call is preceded by a fresh login: a JSON body built from a
 * stored template is posted, and the token is pulled from the reply by matching it against a
 * response template. ForwardAsync picks a credential by the first path segment, sends the method,
 * headers, body and query on, and streams the upstream status, headers and body back into the
 * current HttpContext. The tax-module methods pick the first enabled credential whose JsonSettings
 * name a tax endpoint, and they return lists, DTOs or raw status and body, turning failures into
 * empty or error results instead of exceptions. Two HttpClient instances are created per service
 * instance and shared by all its calls.
 */
using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Net.Http.Headers;
using DrasaRixDB.Models;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Configurations;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Text.Encodings.Web;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using MelviLin.DTOs.TaxModule;
using DrasaRixDB.Models.ContextGeneral;

namespace MelviLin.Services
{
    public class ExternalServices : IExternalServices
    {
        /// <summary>
        /// Used only by ForwardAsync to send the forwarded request.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Used for logins, all tax-module calls and GetDataFromApi.
        /// </summary>
        private readonly HttpClient _clientLogin;
        private readonly IAuthApplicationDbContext _db;
        private readonly AppSettings _appSettings;
        private readonly ILogger<ExternalServices> _logger;
        private readonly bool _allowInvalidExternalApiCertificates;

        // Antete hop-by-hop care nu trebuie forwardate
        private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Connection","Keep-Alive","Proxy-Authenticate","Proxy-Authorization",
            "TE","Trailers","Transfer-Encoding","Upgrade","Host"
        };

        public ExternalServices(IAuthApplicationDbContext db, IOptions<AppSettings> appSettings, ILogger<ExternalServices> logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _db = db;
            _appSettings = appSettings.Value;
            _logger = logger;
            // The flag is true only when ASPNETCORE_ENVIRONMENT equals "Development", ignoring
            // case; any other value, or none, keeps default certificate handling for both clients.
            _allowInvalidExternalApiCertificates = string.Equals(configuration["ASPNETCORE_ENVIRONMENT"], "Development", StringComparison.OrdinalIgnoreCase);
            _client = CreateHttpClient(_allowInvalidExternalApiCertificates);
            _clientLogin = CreateHttpClient(_allowInvalidExternalApiCertificates);

            if (_allowInvalidExternalApiCertificates)
            {
                _logger.LogWarning("External API certificate validation is disabled for this environment.");
            }
        }

        /// <summary>
        /// Each call builds its own handler, so the two clients do not share a connection pool.
        /// </summary>
        private static HttpClient CreateHttpClient(bool allowInvalidCertificates)
        {
            var handler = new HttpClientHandler();
            if (allowInvalidCertificates)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            return new HttpClient(handler);
        }

        /// <summary>
        /// Returns the escaped content without surrounding quotes, so a template must already quote
        /// its placeholders, as in "user":"{{username}}". A null value becomes an empty string.
        /// Relaxed escaping leaves characters such as + and non-ASCII letters as they are but still
        /// escapes quotes and backslashes, so a"b becomes a\"b.
        /// </summary>
        private static string JsonEscape(string value)
        {
            return JsonEncodedText.Encode(value ?? string.Empty, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();
        }

        /// <summary>
        /// Returns the login token for the credential, or an empty string on any failure. Every
        /// exception, including the one thrown below for a non-success status, is caught and logged
        /// here, so callers only need to test for empty.
        /// </summary>
        public async Task<string> GetToken(int unitId, AuthApiCredential authApiCredential)
        {
            var username = authApiCredential.ClientId;
            var password = authApiCredential.ClientPassword;
            var urlLogin = authApiCredential.Urllogin;
            var loginRequestTemplate = authApiCredential.LoginRequestTemplate;
            var loginResponseTemplate = authApiCredential.LoginResponseTemplate;
            try
            {
                // The fiscal code comes from the unit's company. An unknown unit yields null,
                // which JsonEscape turns into an empty {{cui}} value.
                var fiscalCode = await _db.AuthUnits
                    .Include(u => u.Company)
                    .Where(u => u.Id == unitId)
                    .Select(u => u.Company.Cif)
                    .FirstOrDefaultAsync();

                // A code that has an entry in the app-settings override map is replaced by the
                // mapped value before it goes into the template.
                if (!string.IsNullOrWhiteSpace(fiscalCode) &&
                    _appSettings.FiscalCodeOverrides.TryGetValue(fiscalCode, out var overrideFiscalCode))
                    fiscalCode = overrideFiscalCode;

                // Placeholders are replaced literally and case-sensitively. A null template throws
                // here and ends in the catch below with an empty result.
                loginRequestTemplate = loginRequestTemplate
                    .Replace("{{username}}", JsonEscape(username))
                    .Replace("{{password}}", JsonEscape(password))
                    .Replace("{{cui}}", JsonEscape(fiscalCode));

                using var req = new HttpRequestMessage(HttpMethod.Post, urlLogin)
                {
                    Content = new StringContent(loginRequestTemplate, Encoding.UTF8, "application/json")
                };
                _logger.LogInformation("Requesting login token from {UrlLogin} for unit {UnitId}.", urlLogin, unitId);
                // No cancellation token is passed, so the caller cannot cancel this login.
                using var resp = await _clientLogin.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                var body = await resp.Content.ReadAsStringAsync();

                // The body is read before the status is checked so that the upstream error text
                // ends up in the exception message that the catch logs.
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Upstream login failed ({(int)resp.StatusCode}). Body: {body}");

                return ExtractTokenFromResponse(body, loginResponseTemplate);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get token from {UrlLogin} for unit {UnitId}.", urlLogin, unitId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Worked example: template {"data":{"access":"{{token}}"}} and body
        /// {"data":{"access":"abc"}} give abc. A string node is returned unquoted, any other node
        /// as compact JSON, and no match as an empty string.
        /// </summary>
        private static string ExtractTokenFromResponse(string responseBody, string responseTemplate)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return string.Empty;
            }

            // When the whole body is the token, surrounding whitespace and then quote characters
            // are removed, so a quoted "abc" body gives abc.
            if (string.IsNullOrWhiteSpace(responseTemplate) || responseTemplate.Trim() == "{{token}}")
            {
                return responseBody.Trim().Trim('"');
            }

            // If either the body or the template is not valid JSON, the whole body is treated as
            // the token, as in the case above.
            if (!TryParseJson(responseBody, out var responseToken) ||
                !TryParseJson(responseTemplate, out var templateToken))
            {
                return responseBody.Trim().Trim('"');
            }

            var tokenNode = FindTokenNode(responseToken, templateToken);
            return tokenNode?.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? tokenNode.Value<string>() ?? string.Empty
                : tokenNode?.ToString(Newtonsoft.Json.Formatting.None) ?? string.Empty;
        }

        /// <summary>
        /// Any parse error is swallowed and reported through the false return with a null token.
        /// </summary>
        private static bool TryParseJson(string value, out Newtonsoft.Json.Linq.JToken? token)
        {
            try
            {
                token = Newtonsoft.Json.Linq.JToken.Parse(value);
                return true;
            }
            catch
            {
                token = null;
                return false;
            }
        }

        /// <summary>
        /// Walks the template and the response side by side and returns the response node found
        /// where the first "{{token}}" string sits in the template, or null.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken? FindTokenNode(
            Newtonsoft.Json.Linq.JToken responseToken,
            Newtonsoft.Json.Linq.JToken templateToken)
        {
            // The placeholder test runs before the type test, so it matches a response node of any
            // type: template {"id":"{{token}}"} against {"id":42} returns the number, which the
            // caller turns into "42". The comparison ignores case.
            if (templateToken is Newtonsoft.Json.Linq.JValue templateValue &&
                templateValue.Type == Newtonsoft.Json.Linq.JTokenType.String &&
                string.Equals(templateValue.Value<string>(), "{{token}}", StringComparison.OrdinalIgnoreCase))
            {
                return responseToken;
            }

            // Below the placeholder, shapes must agree; an object in the template against an array
            // in the response ends that branch with null.
            if (templateToken.Type != responseToken.Type)
            {
                return null;
            }

            if (templateToken is Newtonsoft.Json.Linq.JObject templateObject &&
                responseToken is Newtonsoft.Json.Linq.JObject responseObject)
            {
                // Properties are tried in template order and names must match exactly, so the
                // first placeholder whose path exists in the response wins. Template keys missing
                // from the response are skipped.
                foreach (var property in templateObject.Properties())
                {
                    if (!responseObject.TryGetValue(property.Name, StringComparison.Ordinal, out var responseProperty))
                    {
                        continue;
                    }

                    var tokenNode = FindTokenNode(responseProperty, property.Value);
                    if (tokenNode != null)
                    {
                        return tokenNode;
                    }
                }
            }

            if (templateToken is Newtonsoft.Json.Linq.JArray templateArray &&
                responseToken is Newtonsoft.Json.Linq.JArray responseArray)
            {
                // Elements are paired by index up to the shorter length, so a two-element template
                // against a one-element response checks only index 0.
                for (var i = 0; i < templateArray.Count && i < responseArray.Count; i++)
                {
                    var tokenNode = FindTokenNode(responseArray[i], templateArray[i]);
                    if (tokenNode != null)
                    {
                        return tokenNode;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Forwards the current request to the external API chosen by the first path segment and
        /// writes the upstream response into context.Response. Nothing is written when the unit id
        /// is 0 or no enabled credential matches, so the response keeps whatever status it already
        /// had.
        /// </summary>
        public async Task ForwardAsync(HttpContext context, string path, CancellationToken ct)
        {
            // For path "billing/v1/items" the type is "billing" and the remaining path is
            // "v1/items". Empty segments from repeated slashes are dropped, so "//billing//v1"
            // splits the same way as "billing/v1".
            var api_type_id = path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLower() ?? string.Empty;
            var pathWithoutApiType = string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1));

            context.Items.TryGetValue("User", out var userObj);

            // Expects Items["User"] to hold a UserDTO. If the item is absent, the cast yields null
            // and reading UnitId throws.
            var unitId = Convert.ToInt32(((UserDTO)userObj).UnitId);
            if (unitId == 0)
                return;

            // The API type name is lowercased on both sides before comparison. Credentials with no
            // BaseModuleId sort first because false orders before true, and among those the lowest
            // Id wins.
            var authApiCredential = await _db.AuthApiCredentials
                .Include(ac => ac.ApiType)
                .Where(ac => ac.UnitId == unitId &&
                             ac.IsEnabled &&
                             ac.Urlapi != null &&
                             ac.ApiType.Name.ToLower() == api_type_id)
                .OrderBy(ac => ac.BaseModuleId != null)
                .ThenBy(ac => ac.Id)
                .FirstOrDefaultAsync();


            if (authApiCredential != null)
            {
                // The relative forwardPath below is resolved against this per-credential base
                // (not the client's BaseAddress, which cannot change once the client has been used).
                // A base URL with no trailing slash drops its last segment during that resolution.
                var baseAddress = new Uri(authApiCredential.Urlapi!);

                // A new login is made for every forwarded request; no token is cached. An empty
                // token ends the request with 502 and no body.
                var token = await GetToken(unitId, authApiCredential);
                if (string.IsNullOrEmpty(token))
                {
                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                    return;
                }

                // Leading and trailing slashes are trimmed so the path stays relative to
                // baseAddress. The query string, if present, already starts with "?". Example:
                // "v1/items/" with "?a=1" becomes "v1/items?a=1".
                var forwardPath = (pathWithoutApiType ?? "").Trim('/') + context.Request.QueryString.ToString();
                // The incoming method name is copied as is, so any verb reaches the upstream API.
                using var requestMessage = new HttpRequestMessage(new HttpMethod(context.Request.Method), new Uri(baseAddress, forwardPath));

                // Mereu așezăm BEARER nou
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // 3) Forward body explicit pentru POST/PUT/PATCH
                if (HttpMethods.IsPost(context.Request.Method) ||
                    HttpMethods.IsPut(context.Request.Method) ||
                    HttpMethods.IsPatch(context.Request.Method))
                {
                    // The incoming body stream is passed on without buffering and is read once
                    // while the request is sent. Other methods are sent with no content even when
                    // the client supplied a body.
                    requestMessage.Content = new StreamContent(context.Request.Body);
                    if (!string.IsNullOrWhiteSpace(context.Request.ContentType))
                        requestMessage.Content.Headers.ContentType =
                            MediaTypeHeaderValue.Parse(context.Request.ContentType);
                }

                // Runs after Content is set so that content headers such as Content-Length can
                // fall back onto it; for methods without content those headers are dropped.
                CopySafeRequestHeaders(context, requestMessage);

                // The caller's token ct cancels both the send and the body copy below.
                using var upstreamResponse = await _client.SendAsync(
                    requestMessage, HttpCompletionOption.ResponseHeadersRead, ct);

                // 4) Status + headers din upstream
                context.Response.StatusCode = (int)upstreamResponse.StatusCode;
                // Status and headers are set before the body copy starts, because writing the body
                // starts the response and headers can no longer change after that.
                CopySafeResponseHeaders(context, upstreamResponse);

                // 5) Body stream
                var responseStream = await upstreamResponse.Content.ReadAsStreamAsync(ct);
                try
                {
                    // ASP.NET Core scrie chunked singur dacă e cazul
                    await responseStream.CopyToAsync(context.Response.Body, ct);
                }
                finally
                {
                    if (responseStream is not null)
                        await responseStream.DisposeAsync();
                }

                return;
            }
        }
        #region Header helpers
        /// <summary>
        /// Copies every incoming header except hop-by-hop ones and Authorization, which would
        /// otherwise replace the bearer token set by ForwardAsync. Headers that the request
        /// collection refuses are retried on the content collection.
        /// </summary>
        private static void CopySafeRequestHeaders(HttpContext context, HttpRequestMessage req)
        {
            foreach (var kv in context.Request.Headers)
            {
                if (HopByHopHeaders.Contains(kv.Key)) continue;
                // Evită headerele care trebuie controlate de HttpClient/specialize:
                if (kv.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) continue;

                if (!req.Headers.TryAddWithoutValidation(kv.Key, kv.Value.ToArray()))
                {
                    // fallback pt. content headers care nu se adaugă în request-headers
                    req.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value.ToArray());
                }
            }
        }

        /// <summary>
        /// Response headers are copied first and content headers second, so a content header
        /// overwrites a same-named response header. Each copy replaces any value already present in
        /// context.Response.
        /// </summary>
        private static void CopySafeResponseHeaders(HttpContext context, HttpResponseMessage resp)
        {
            // Adaugă doar HEADERS, nu content sau, și mai rău, NU scrie vreodată în Response.Body aici
            foreach (var h in resp.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                context.Response.Headers[h.Key] = new StringValues(h.Value.ToArray());
            }
            foreach (var h in resp.Content.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                context.Response.Headers[h.Key] = new StringValues(h.Value.ToArray());
            }

            // Forțează streaming proper
            context.Response.Headers.Remove("transfer-encoding");
        }
        #endregion
        /// <summary>
        /// Shape of a credential's JsonSettings for the tax module. Property names bind ignoring
        /// case, and each endpoint URL may be absolute or relative to the credential's Urlapi.
        /// </summary>
        private sealed class TaxModuleJsonSettings
        {
            public string? NoDebitTaxUrl { get; set; }
            public string? ConfirmPaymentUrl { get; set; }
            public string? PayerDeclarationsUrl { get; set; }
            public string? SearchPayerUrl { get; set; }
            public int? PaymentProfileId { get; set; }
            public int? PaymentOrderType { get; set; }
        }

        /// <summary>
        /// One item of the no-debit tax list as returned by the module. A missing Suma binds to 0,
        /// while a JSON null for Suma fails deserialization.
        /// </summary>
        private sealed class TaxModuleNoDebitTaxApiResponse
        {
            public string? Taxa { get; set; }
            public string? Denumire { get; set; }
            public string? Iban { get; set; }
            public decimal Suma { get; set; }
        }

        /// <summary>
        /// Returns null for blank or malformed JSON so that the caller skips such credentials; only
        /// malformed JSON is logged.
        /// </summary>
        private TaxModuleJsonSettings? DeserializeTaxModuleSettings(string? jsonSettings, int unitId)
        {
            if (string.IsNullOrWhiteSpace(jsonSettings))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<TaxModuleJsonSettings>(
                    jsonSettings,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "JsonSettings pentru o configurare API a unității {UnitId} nu este valid (modul de taxe).", unitId);
                return null;
            }
        }

        /// <summary>
        /// Unlike ForwardAsync, no API type or Urlapi filter is applied: the first credential in
        /// the same order whose settings name any of the four tax endpoints is chosen. Callers then
        /// check the endpoint they need, so a chosen credential with only SearchPayerUrl makes
        /// GetTaxModuleNoDebitTaxesAsync return an empty list even if a later credential has
        /// NoDebitTaxUrl.
        /// </summary>
        private async Task<(AuthApiCredential Credential, TaxModuleJsonSettings Settings)?> FindTaxModuleCredentialAsync(int unitId, CancellationToken ct)
        {
            // All enabled credentials of the unit are loaded untracked, because their settings can
            // only be parsed in memory.
            var credentials = await _db.AuthApiCredentials
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.IsEnabled)
                .OrderBy(c => c.BaseModuleId != null)
                .ThenBy(c => c.Id)
                .ToListAsync(ct);

            foreach (var candidate in credentials)
            {
                var settings = DeserializeTaxModuleSettings(candidate.JsonSettings, unitId);
                if (settings is null)
                {
                    continue;
                }
                var hasTaxEndpoint = !string.IsNullOrWhiteSpace(settings.NoDebitTaxUrl) ||
                                     !string.IsNullOrWhiteSpace(settings.ConfirmPaymentUrl) ||
                                     !string.IsNullOrWhiteSpace(settings.PayerDeclarationsUrl) ||
                                     !string.IsNullOrWhiteSpace(settings.SearchPayerUrl);
                if (!hasTaxEndpoint)
                {
                    continue;
                }

                return (candidate, settings);
            }

            return null;
        }

        private static string BuildTaxModuleUrl(string baseUrl, string endpointUrl)
        {
            if (Uri.TryCreate(endpointUrl, UriKind.Absolute, out var absolute))
            {
                if (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                {
                    return absolute.ToString();
                }
            }

            return baseUrl.TrimEnd('/') + "/" + endpointUrl.TrimStart('/');
        }

        /// <summary>
        /// Strips whitespace, then quote characters, and adds the Bearer scheme only when it is
        /// missing: a quoted "abc" becomes "Bearer abc", while "bearer xyz" is kept unchanged.
        /// </summary>
        private static string GetTaxModuleAuthorizationHeaderValue(string token)
        {
            var unwrapped = token.Trim().Trim('"');
            return unwrapped.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? unwrapped
                : "Bearer " + unwrapped;
        }

        /// <summary>
        /// Differs from GetToken in four ways: no {{cui}} is filled in, the login URL may be
        /// relative to Urlapi, the caller's token can cancel the call, and a non-success status
        /// returns an empty string without logging.
        /// </summary>
        private async Task<string> GetTaxModuleToken(AuthApiCredential credential, CancellationToken ct)
        {
            var baseUrl = credential.Urlapi?.Trim() ?? string.Empty;
            var urlLogin = credential.Urllogin?.Trim() ?? string.Empty;
            var loginRequestTemplate = credential.LoginRequestTemplate;
            if (string.IsNullOrWhiteSpace(urlLogin) || string.IsNullOrWhiteSpace(loginRequestTemplate))
            {
                return string.Empty;
            }

            var loginBody = loginRequestTemplate
                .Replace("{{username}}", JsonEscape(credential.ClientId))
                .Replace("{{password}}", JsonEscape(credential.ClientPassword));

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildTaxModuleUrl(baseUrl, urlLogin))
                {
                    Content = new StringContent(loginBody, Encoding.UTF8, "application/json")
                };
                using var response = await _clientLogin.SendAsync(request, ct);
                if (!response.IsSuccessStatusCode)
                {
                    return string.Empty;
                }

                var body = await response.Content.ReadAsStringAsync(ct);
                return ExtractTokenFromResponse(body, credential.LoginResponseTemplate);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Autentificarea în modulul de taxe a eșuat pentru unitatea {UnitId}.", credential.UnitId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Every failure path, from missing settings to a failed login, a non-success status or
        /// unreadable JSON, returns an empty list, the same result as a module that lists no taxes.
        /// </summary>
        public async Task<List<TaxModuleNoDebitTaxDto>> GetTaxModuleNoDebitTaxesAsync(int unitId, CancellationToken ct = default)
        {
            var resolved = await FindTaxModuleCredentialAsync(unitId, ct);
            if (resolved is null)
            {
                return new List<TaxModuleNoDebitTaxDto>();
            }

            var credential = resolved.Value.Credential;
            var settings = resolved.Value.Settings;
            var baseUrl = credential.Urlapi?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(settings.NoDebitTaxUrl))
            {
                return new List<TaxModuleNoDebitTaxDto>();
            }

            var token = await GetTaxModuleToken(credential, ct);
            if (string.IsNullOrWhiteSpace(token))
            {
                return new List<TaxModuleNoDebitTaxDto>();
            }

            var url = BuildTaxModuleUrl(baseUrl, settings.NoDebitTaxUrl!);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Authorization", GetTaxModuleAuthorizationHeaderValue(token));

                using var response = await _clientLogin.SendAsync(request, ct);
                var responseBody = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Preluarea taxelor fără debit pentru unitatea {UnitId} a eșuat. Status: {StatusCode}. Răspuns: {Response}", unitId, (int)response.StatusCode, responseBody);
                    return new List<TaxModuleNoDebitTaxDto>();
                }

                // A JSON null body deserializes to null and is replaced by an empty list; a body
                // that is not an array throws and is caught below.
                var apiResponse = JsonSerializer.Deserialize<List<TaxModuleNoDebitTaxApiResponse>>(
                    responseBody,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<TaxModuleNoDebitTaxApiResponse>();

                // Fields are copied one to one from the module's names onto the DTO.
                return apiResponse.Select(item => new TaxModuleNoDebitTaxDto
                {
                    TaxCode = item.Taxa,
                    Name = item.Denumire,
                    TaxBankAccount = item.Iban,
                    Amount = item.Suma
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Preluarea taxelor fără debit pentru unitatea {UnitId} a eșuat.", unitId);
                return new List<TaxModuleNoDebitTaxDto>();
            }
        }

        /// <summary>
        /// Makes no HTTP call; it only reports from the stored settings whether a payment can be
        /// confirmed and which profile and order type to use. Null means no tax credential was
        /// found.
        /// </summary>
        public async Task<TaxModulePaymentConfigDto?> GetTaxModulePaymentConfigurationAsync(int unitId, CancellationToken ct = default)
        {
            var resolved = await FindTaxModuleCredentialAsync(unitId, ct);
            if (resolved is null)
            {
                return null;
            }

            var credential = resolved.Value.Credential;
            var settings = resolved.Value.Settings;
            var baseUrl = credential.Urlapi?.Trim() ?? string.Empty;
            return new TaxModulePaymentConfigDto
            {
                IsConfirmPaymentConfigured = !string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(settings.ConfirmPaymentUrl),
                PaymentProfileId = settings.PaymentProfileId,
                PaymentOrderType = settings.PaymentOrderType
            };
        }

        /// <summary>
        /// IsConfigured is false only when configuration is missing; from the login step on it is
        /// true, so a caller can tell setup gaps from runtime failures.
        /// </summary>
        public async Task<TaxModulePaymentOperationResult> ConfirmTaxModulePaymentAsync(int unitId, TaxModulePaymentRequestDto payment, CancellationToken ct = default)
        {
            var resolved = await FindTaxModuleCredentialAsync(unitId, ct);
            if (resolved is null)
            {
                return TaxModulePaymentFailed(false, "URL-ul modulului de taxe nu este configurat pentru unitate.");
            }

            var credential = resolved.Value.Credential;
            var settings = resolved.Value.Settings;
            var baseUrl = credential.Urlapi?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return TaxModulePaymentFailed(false, "URL-ul modulului de taxe nu este configurat pentru unitate.");
            }

            if (string.IsNullOrWhiteSpace(settings.ConfirmPaymentUrl))
            {
                return TaxModulePaymentFailed(false, "Endpointul pentru înregistrarea plății nu este configurat în JsonSettings.");
            }

            var token = await GetTaxModuleToken(credential, ct);
            if (string.IsNullOrWhiteSpace(token))
            {
                return TaxModulePaymentFailed(true, "Autentificarea în modulul de taxe a eșuat.");
            }

            var url = BuildTaxModuleUrl(baseUrl, settings.ConfirmPaymentUrl!);
            // The payment DTO is serialized with default options, so property names keep their
            // declared casing.
            var json = JsonSerializer.Serialize(payment);

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Authorization", GetTaxModuleAuthorizationHeaderValue(token));
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            try
            {
                using var response = await _clientLogin.SendAsync(request, ct);
                var responseBody = await response.Content.ReadAsStringAsync(ct);
                // The module's body is returned on success and on a non-success status alike. Only
                // an exception loses it, and then the exception message becomes the error.
                return response.IsSuccessStatusCode
                    ? new TaxModulePaymentOperationResult { IsSuccess = true, IsConfigured = true, Response = responseBody }
                    : TaxModulePaymentFailed(true, $"Modulul de taxe a răspuns cu statusul {(int)response.StatusCode}.", responseBody);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Înregistrarea plății NETOPIA în modulul de taxe a eșuat pentru unitatea {UnitId}.", unitId);
                return TaxModulePaymentFailed(true, ex.Message);
            }
        }

        /// <summary>
        /// "PayerDeclarationsUrl" appears only in the error text when that endpoint is missing; no
        /// extra query is appended.
        /// </summary>
        public Task<TaxModuleRawResponse> GetTaxModulePayerDeclarationsAsync(int unitId, string cnp, CancellationToken ct = default)
            => ForwardTaxModuleGetAsync(unitId, cnp, s => s.PayerDeclarationsUrl, "PayerDeclarationsUrl", null, "Preluarea declarațiilor contribuabilului", ct);

        /// <summary>
        /// The flag is sent in lowercase, so true becomes concatTaxName=true.
        /// </summary>
        public Task<TaxModuleRawResponse> SearchTaxModulePayerAsync(int unitId, string cnp, bool concatTaxName, CancellationToken ct = default)
            => ForwardTaxModuleGetAsync(
                unitId,
                cnp,
                s => s.SearchPayerUrl,
                "SearchPayerUrl",
                "concatTaxName=" + (concatTaxName ? "true" : "false"),
                "Căutarea contribuabilului", ct);

        /// <summary>
        /// Unlike the payment call, a non-success upstream status is not turned into an error: it
        /// is logged and returned with its body. Local failures use 404 for missing configuration
        /// and 502 for a failed login or an exception.
        /// </summary>
        private async Task<TaxModuleRawResponse> ForwardTaxModuleGetAsync(
            int unitId,
            string cnp,
            Func<TaxModuleJsonSettings, string?> endpointSelector,
            string settingName,
            string? queryString,
            string operationName,
            CancellationToken ct)
        {
            var resolved = await FindTaxModuleCredentialAsync(unitId, ct);
            if (resolved is null)
            {
                return TaxModuleRawFailed(false, 404, "Modulul de taxe nu este configurat pentru unitate.");
            }

            var credential = resolved.Value.Credential;
            var settings = resolved.Value.Settings;
            var baseUrl = credential.Urlapi?.Trim() ?? string.Empty;
            var endpoint = endpointSelector(settings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return TaxModuleRawFailed(false, 404, "URL-ul modulului de taxe nu este configurat pentru unitate.");
            }

            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return TaxModuleRawFailed(false, 404, $"Endpointul nu este configurat în JsonSettings ({settingName}).");
            }

            var token = await GetTaxModuleToken(credential, ct);
            if (string.IsNullOrWhiteSpace(token))
            {
                return TaxModuleRawFailed(true, 502, "Autentificarea în modulul de taxe a eșuat.");
            }

            var url = BuildTaxModuleUrl(baseUrl, endpoint.Replace("{cnp}", Uri.EscapeDataString(cnp), StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(queryString))
            {
                // An endpoint that already carries a query gets the extra parameter after &
                // instead.
                url += (url.Contains('?') ? "&" : "?") + queryString;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Authorization", GetTaxModuleAuthorizationHeaderValue(token));
                using var response = await _clientLogin.SendAsync(request, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("{Operation} pentru unitatea {UnitId} a eșuat. Status: {StatusCode}. Răspuns: {Response}", operationName, unitId, (int)response.StatusCode, body);
                }

                return new TaxModuleRawResponse
                {
                    IsConfigured = true,
                    StatusCode = (int)response.StatusCode,
                    Body = body
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Operation} pentru unitatea {UnitId} a eșuat.", operationName, unitId);
                return TaxModuleRawFailed(true, 502, ex.Message);
            }
        }

        /// <summary>
        /// Builds a failed raw response with no body.
        /// </summary>
        private static TaxModuleRawResponse TaxModuleRawFailed(bool isConfigured, int statusCode, string errorMessage)
            => new()
            {
                IsConfigured = isConfigured,
                StatusCode = statusCode,
                ErrorMessage = errorMessage
            };

        /// <summary>
        /// response carries the module's body when one was received.
        /// </summary>
        private static TaxModulePaymentOperationResult TaxModulePaymentFailed(bool isConfigured, string errorMessage, string? response = null)
            => new()
            {
                IsSuccess = false,
                IsConfigured = isConfigured,
                ErrorMessage = errorMessage,
                Response = response
            };

        /// <summary>
        /// Posts the credential's JsonSettings as the request body to Urlapi and returns the
        /// response text, or an empty string when the send fails, times out or returns a
        /// non-success status.
        /// </summary>
        public async Task<string> GetDataFromApi(AuthApiCredential authApiCredential, string token)
        {
            var forwardPath = authApiCredential.Urlapi;

            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, forwardPath);

            if (!string.IsNullOrEmpty(token))
            {
                // The token becomes the whole Authorization value with every double quote removed.
                // Unlike the tax-module calls, no Bearer scheme is added.
                requestMessage.Headers.Add("Authorization", token.Replace("\"", ""));
            }

            if (!string.IsNullOrEmpty(authApiCredential.JsonSettings))
            {
                requestMessage.Content = new StringContent(authApiCredential.JsonSettings, Encoding.UTF8, "application/json");
            }

            try
            {
                // The request is cancelled if it has not completed within 30 seconds.
                var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                var response = await _clientLogin.SendAsync(requestMessage, cancellationTokenSource.Token);
                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadAsStringAsync();
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
