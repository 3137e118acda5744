/*
 * Authorization filter that admits a request only when its "key" query value matches the
 * Uniqueidentifier of some AuthUnit in the auth database. Endpoints marked AllowAnonymous on the
 * controller or action skip the check. AuthorizeKey runs the lookup, and a false result ends the
 * request with a 401 JSON "Unauthorized" result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;

namespace MelviLin.Configurations.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizePELVAVIOKeyAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            bool allowAnonymous = context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any();
            if (allowAnonymous)
                return;

            // For an empty key, AuthorizeKey has already set a result. The one set below replaces
            // it with the same 401 response.
            bool isValidKey = await AuthorizeKey(context);

            if (isValidKey == false)
            {
                context.Result = new JsonResult(new { Message = "Unauthorized" })
                {
                    StatusCode = StatusCodes.Status401Unauthorized
                };
                return;
            }
        }

        private async Task<bool> AuthorizeKey(AuthorizationFilterContext context)
        {
            // A missing key parameter gives an empty string. If the key appears more than once,
            // the values are joined with commas, so that key is unlikely to match any unit.
            string key = context.HttpContext.Request.Query["key"].ToString();

            if (string.IsNullOrEmpty(key))
            {
                context.Result = new JsonResult(new { Message = "Unauthorized" })
                {
                    StatusCode = StatusCodes.Status401Unauthorized
                };
                return false;
            }

            IAuthApplicationDbContext db = context.HttpContext.RequestServices.GetRequiredService<IAuthApplicationDbContext>();
            // Units with a null Uniqueidentifier never match. This runs one database query per
            // request.
            AuthUnit? unit = await db.AuthUnits.FirstOrDefaultAsync(c => c.Uniqueidentifier != null && c.Uniqueidentifier.Equals(key));

            // Only the existence of a matching unit counts; the unit itself is not used.
            return unit != null;
        }
    }
}
