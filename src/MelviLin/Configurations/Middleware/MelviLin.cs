using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using System.Collections.Immutable;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces.User;
using OpenIddict.Abstractions;

namespace MelviLin.Configurations.Middleware
{
    /// <summary>
    /// Runs on every request. It stores the body for audit logging, then attaches the user from a
    /// signed bearer token or an authorization-server token, and leaves the request anonymous when
    /// neither works.
    /// </summary>
    public class MelviLin
    {
        private readonly RequestDelegate _next;
        private readonly AppSettings _appSettings;

        public MelviLin(RequestDelegate next, IOptions<AppSettings> appSettings)
        {
            _next = next;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Per-request services are injected here rather than in the constructor, because one
        /// middleware instance serves the whole application.
        /// </summary>
        public async Task Invoke(HttpContext context, IUserService userService, IOpenIddictTokenManager tokenManager, IOpenIddictAuthorizationManager authorizationManager)
        {
            // Read request body and keep it for downstream use
            try
            {
                // Buffering lets the body be read twice; without it, model binding further down
                // would find the stream already consumed.
                context.Request.EnableBuffering();
                // leaveOpen keeps the request stream open when the reader is disposed.
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
                var body = await reader.ReadToEndAsync();
                
                // Stored under "RequestBody" for audit logging; if reading fails, the key is
                // absent.
                context.Items["RequestBody"] = body;
                context.Request.Body.Position = 0; // Reset position for downstream processing
            }
            catch (Exception ex)
            {
                // Silently handle exceptions when reading request body
            }
            
            var endpoint = context.GetEndpoint();
            // Takes the last space-separated part, so "Bearer abc" gives "abc"; a value without a
            // space is used whole.
            var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();

            // Check if endpoint requires no authentication
            if (endpoint?.Metadata?.GetMetadata<IAllowAnonymous>() != null && string.IsNullOrEmpty(token))
            {
                // Anonymous endpoints skip the user lookup only when no token is sent; with a
                // token, the user is still attached.
                await _next(context);
                return;
            }

            // If a Bearer is provided, try to attach user from that token. Otherwise try OpenIddict authenticate (cookie/default).
            if (token != null)
            {
                await AttachUserToContext(context, userService, token, tokenManager, authorizationManager);
            }
            else
            {
                // A null token makes AttachUserToContext go straight to the OpenIddict scheme.
                await AttachUserToContext(context, userService, null, tokenManager, authorizationManager);
            }

            // A token refused by the authorization-server lookup has been answered with 401 already.
            if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
                return;

            await _next(context);
        }

        private async Task AttachUserToContext(HttpContext context, IUserService userService, string token, IOpenIddictTokenManager tokenManager, IOpenIddictAuthorizationManager authorizationManager)
        {
            // If caller provided a Bearer token try legacy Bearer validation first (backwards compatibility)
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    var tokenHandler = new JwtSecurityTokenHandler();
                    // The secret is turned into key bytes as ASCII, so tokens must be signed with
                    // the same bytes.
                    var key = Encoding.ASCII.GetBytes(_appSettings.JWT.Secret);

                    // Issuer and audience are not checked; zero clock skew rejects a token the
                    // moment it expires.
                    tokenHandler.ValidateToken(token, new TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(key),
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ClockSkew = TimeSpan.Zero
                    }, out var validatedToken);

                    var jwtToken = (JwtSecurityToken)validatedToken;
                    // The user id comes from the custom "id" claim; a missing or non-numeric value
                    // falls through to OpenIddict.
                    var idClaim = jwtToken.Claims.FirstOrDefault(x => x.Type == "id")?.Value;
                    
                    if (int.TryParse(idClaim, out var userId))
                    {
                        // attach user DTO (include unit claim when present) to context for downstream use
                        var u = await userService.GetById(userId, null);
                        if (u != null)
                        {
                            // Determine header unitId for Super Admin, fallback to token unitId for regular users
                            var headers = context.Request.Headers;
                            
                            // Check if user is Super Admin from token claims
                            bool isSuperAdmin = false;
                            var isSuperAdminClaim = jwtToken.Claims.FirstOrDefault(x => x.Type == "isSuperAdmin")?.Value;
                            if (!string.IsNullOrEmpty(isSuperAdminClaim))
                                bool.TryParse(isSuperAdminClaim, out isSuperAdmin);
                            
                            // Get unitId from token as fallback
                            var tokenUnitClaim = jwtToken.Claims.FirstOrDefault(x => x.Type == "unitId")?.Value;
                            // Stays 0 when the unitId claim is missing or not a number.
                            int tokenUnitId = 0;
                            if (!string.IsNullOrEmpty(tokenUnitClaim))
                                int.TryParse(tokenUnitClaim, out tokenUnitId);
                            
                            if (isSuperAdmin)
                            {
                                // Super Admin: use the "unitId" header when present, otherwise the token unitId
                                int headerUnitId;
                                // A super administrator switches unit with a numeric "unitId"
                                // header; a non-numeric header falls back to the token's unit.
                                if (headers.ContainsKey("unitId") && int.TryParse(headers["unitId"], out headerUnitId))
                                {
                                    u.UnitId = headerUnitId;
                                }
                                else
                                {
                                    u.UnitId = tokenUnitId; // Fallback to token unitId for Super Admin
                                }
                            }
                            else
                            {
                                // Regular user: always use token unitId
                                u.UnitId = tokenUnitId;
                            }


                            // Code further down reads the signed-in user from Items["User"].
                            context.Items["User"] = u;

                            // also set a ClaimsPrincipal on HttpContext.User for compatibility with [Authorize] and UserLoggedIn()
                            var identity = new ClaimsIdentity(jwtToken.Claims, "jwt");
                            context.User = new ClaimsPrincipal(identity);

                            return; // legacy token attached — done
                        }
                    }
                }
                catch (Exception ex)
                {
                    // fall through to try OpenIddict authentication if available
                }
            }

            // No legacy Bearer provided or it failed — try OpenIddict Validation handler (cookie or header-based).
            try
            {
                // From here on, any exception leaves the request anonymous, except where a 401 is
                // written explicitly.
                var result = await context.AuthenticateAsync(OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
                var principal = result?.Principal;

                // Manual Fallback: If standard scheme didn't work (validation issues), manually validate the token against OpenIddict DB
                if (principal == null && !string.IsNullOrEmpty(token))
                {
                    // Reached only when the scheme gave no principal and a bearer token was sent,
                    // including one that failed signed validation. The token is looked up as a
                    // reference id, and any exception ends in 401, except on an endpoint that
                    // allows anonymous access, which goes on without a user.
                    bool allowAnonymous = context.GetEndpoint()?.Metadata?.GetMetadata<IAllowAnonymous>() != null;
                    try 
                    {
                        var ct = context.RequestAborted;
                        
                        // 1. Find Token
                        var tokenObj = await tokenManager.FindByReferenceIdAsync(token, ct);
                        if (tokenObj == null) 
                        {
                            // Each failed check sets 401 and completes the response, unless the endpoint allows
                            // anonymous access.
                            if (!allowAnonymous)
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                            }
                            return;
                        }
                        
                        // 2. Check Expiration
                        var expiration = await tokenManager.GetExpirationDateAsync(tokenObj, ct);
                        // A token with no expiration date counts as not expired.
                        if (expiration.HasValue && expiration.Value < DateTimeOffset.UtcNow) 
                        {
                            if (!allowAnonymous)
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                            }
                            return;
                        }
                        
                        // 3. Check Status (valid/revoked) and type: refresh tokens, authorization codes
                        // and other token entries do not authenticate a request.
                        var status = await tokenManager.GetStatusAsync(tokenObj, ct);
                        // Only the exact status "valid" passes; any other status, including null,
                        // gets 401.
                        if (status != "valid" || !await tokenManager.HasTypeAsync(tokenObj, ImmutableArray.Create(OpenIddictConstants.TokenTypeIdentifiers.AccessToken, OpenIddictConstants.TokenTypeHints.AccessToken), ct))
                        {
                            if (!allowAnonymous)
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                            }
                            return;
                        }
                        
                        // 4. Get Authorization (Scopes/Claims)
                        var authorizationId = await tokenManager.GetAuthorizationIdAsync(tokenObj, ct);
                        object authorization = null;
                        if (!string.IsNullOrEmpty(authorizationId))
                        {
                            authorization = await authorizationManager.FindByIdAsync(authorizationId, ct);
                        }

                        // 5. Construct Principal
                        var identity = new ClaimsIdentity("Bearer", ClaimTypes.Name, ClaimTypes.Role);
                        
                        // Copy claims from authorization if available
                        if (authorization != null)
                        {
                            // The authorization's type is not fixed here, so its claims are taken
                            // by reflection from the first property named Claims, Payload or
                            // Properties.
                            var authType = authorization.GetType();
                            // Try to find Claims/Payload property which usually holds IEnumerable<Claim>
                            var claimsProp = authType.GetProperty("Claims") ?? authType.GetProperty("Payload") ?? authType.GetProperty("Properties");
                            if (claimsProp != null)
                            {
                                var claimsObj = claimsProp.GetValue(authorization);
                                if (claimsObj is System.Collections.IEnumerable claimsEnum)
                                {
                                    foreach (var c in claimsEnum)
                                    {
                                        try 
                                        {
                                            // Each item is read dynamically. A member missing on
                                            // the item throws, and the catch then adds the item's
                                            // text as a name claim.
                                            dynamic d = c;
                                            string type = d.Type ?? d.Name ?? d.Key;
                                            string value = d.Value ?? d.ValueToString ?? d.ValueString ?? d.ToString();
                                            
                                            // A value without a type becomes a name claim.
                                            if (string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(value)) 
                                                type = ClaimTypes.Name;
                                            
                                            if (!string.IsNullOrEmpty(type) && value != null)
                                            {
                                                identity.AddClaim(new Claim(type, value.ToString()));
                                            }
                                        }
                                        catch 
                                        {
                                            var s = c?.ToString();
                                            if (!string.IsNullOrEmpty(s)) identity.AddClaim(new Claim(ClaimTypes.Name, s));
                                        }
                                    }
                                }
                            }
                        }
                        
                        // Ensure subject/name claim
                        try 
                        { 
                            // The subject comes from whichever of Subject, UserId or PrincipalId
                            // exists; if reflection fails, the identity has no sub claim.
                            var subProp = tokenObj.GetType().GetProperty("Subject") ?? tokenObj.GetType().GetProperty("UserId") ?? tokenObj.GetType().GetProperty("PrincipalId");
                            var sub = subProp?.GetValue(tokenObj)?.ToString();
                            if (!string.IsNullOrEmpty(sub)) 
                                identity.AddClaim(new Claim("sub", sub)); 
                        } 
                        catch { }

                        principal = new ClaimsPrincipal(identity);
                        context.User = principal;
                        // Marks the request as authenticated by an authorization-server token.
                        context.Items["IsOpenIddictToken"] = true;
                    }
                    catch
                    {
                        if (!allowAnonymous)
                        {
                            context.Response.StatusCode = 401;
                            await context.Response.CompleteAsync();
                        }
                        return;
                    }
                }
                else if (principal == null)
                {
                    // No valid auth found, let pipeline continue (high chance of 401 later if Authorize is present)
                    return;
                }

                // --- Continue with standard principal logic ---

                // Accept either "id" (legacy) or "sub" (jwt standard used by Validation handler)
                var idClaim = principal.FindFirst("id")?.Value ?? principal.FindFirst("sub")?.Value;
                // "id" wins over "sub" when both exist. With neither, no user is attached, though
                // the manually built principal may already be on context.User.
                if (string.IsNullOrEmpty(idClaim)) return;

                // A non-numeric subject leaves Items["User"] unset.
                if (int.TryParse(idClaim, out var userId))
                {
                    // Unit switching applies only to signed tokens; here the user keeps the UnitId
                    // that GetById returns.
                    var u = await userService.GetById(userId, null);
                    if (u != null)
                    {
                        context.Items["User"] = u;
                        context.Items["IsOpenIddictToken"] = true;

                        // Ensure subsequent code sees an authenticated ClaimsPrincipal.
                        context.User = principal;
                    }
                }
            }
            catch
            {
                // ignore invalid token / failed authentication - to leave context.User as anonymous
            }
        }
    }
}
