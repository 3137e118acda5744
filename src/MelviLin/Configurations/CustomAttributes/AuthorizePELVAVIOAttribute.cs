/*
 * Authorization filter for controllers or actions that checks a bearer JWT. It needs a UserDTO
 * already stored under HttpContext.Items["User"]. If the Items key "IsOpenIddictToken" is present,
 * the request passes once that user is found. Otherwise the raw token must be stored in the
 * database through IJwtService and still be valid, and a stored token that fails the validity
 * check is deleted. Every failure, including any exception, ends with a 401 result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;

namespace MelviLin.Configurations.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizePELVAVIOAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // EndpointMetadata holds attributes from both the controller and the action, so
            // AllowAnonymous on either one skips every check below.
            bool allowAnonymous = context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any();
            if (allowAnonymous)
                return;

            // A missing header gives an empty string here. Replace removes every "Bearer " in the
            // value, not only a leading one, so "Bearer abc" becomes "abc".
            string jwt = context.HttpContext.Request.Headers["Authorization"].ToString().Replace("Bearer ", "");
            if (string.IsNullOrEmpty(jwt))
            {
                context.Result = new JsonResult(new { Message = "Unauthorized" })
                {
                    StatusCode = StatusCodes.Status401Unauthorized
                };
                return;
            }

            try
            {
                // Only one leading and one trailing double quote are removed, so "\"abc\"" becomes
                // "abc".
                if (jwt.StartsWith("\""))
                {
                    jwt = jwt.Remove(0, 1);
                }
                if (jwt.EndsWith("\""))
                {
                    jwt = jwt.Remove(jwt.Length - 1, 1);
                }                
                                     
                // If Items["User"] holds some other type, the cast throws and the catch below
                // returns a bare 401.
                UserDTO? user = (UserDTO?)context.HttpContext.Items["User"];
                if (user == null)
                {
                    context.Result = new JsonResult(new { Message = "Unauthorized" })
                    {
                        StatusCode = StatusCodes.Status401Unauthorized
                    };
                    return;
                }
                
                // Only the presence of the key is checked; its value is ignored.
                if (context.HttpContext.Items.ContainsKey("IsOpenIddictToken") == true)
                {
                    return;
                }

                // User has [Authorize] attribute and is not using OpenIddict, validate the token from db
                if (await FindTokenAsync(context, user, jwt) == false)
                {
                    // This replaces the result FindTokenAsync already set, so the client gets "JWT
                    // not found in cache" even when the stored token was expired.
                    context.Result = new JsonResult(new { Message = "JWT not found in cache" })
                    {
                        StatusCode = StatusCodes.Status401Unauthorized
                    };
                    return;
                }
            }
            catch (Exception)
            {
                // Exceptions from the cast or from the database calls end here as a 401 with no
                // JSON body.
                context.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
            }
        }

        /// <summary>
        /// Returns true only when the exact token string is stored and IsStoredJwtValid accepts it.
        /// On failure it sets context.Result, and the caller then overwrites that result.
        /// </summary>
        private async Task<bool> FindTokenAsync(AuthorizationFilterContext context, UserDTO user, string jwt)
        {
            IJwtService jwtService = context.HttpContext.RequestServices.GetRequiredService<IJwtService>();
            AuthStoredJwt? storedToken = await jwtService.GetTokenFromDbAsync(jwt);

            if (storedToken == null)
            {
                context.Result = new JsonResult(new { Message = "JWT not found in cache" })
                {
                    StatusCode = StatusCodes.Status401Unauthorized
                };
                return false;
            }

            if (!jwtService.IsStoredJwtValid(storedToken))
            {
                // Deleting the token means a later request with it fails at the lookup above
                // instead of at this validity check.
                await jwtService.RemoveTokenFromDbAsync(jwt);                
                
                context.Result = new JsonResult(new { Message = "JWT token is expired" })
                {
                    StatusCode = StatusCodes.Status401Unauthorized
                };
                return false;
            }

            return true;
        }
    }
}
