/*
 * Works as an MVC action filter attribute that, after the action has run, writes an audit entry to
 * a MongoDB collection for requests carrying a bearer token of an active user. The user comes from
 * the token's unitId and userName claims. The object type and id come from the attribute's
 * arguments or, failing those, from the route, query string, request body or the action's result.
 * The entry is inserted on a background task, and failures while building or storing it are caught
 * and ignored. An exception escaping the main block, including one from the action itself, is
 * recorded in an "AppError" collection.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using MelviLin.Configurations;
using DrasaRixDB.Models;
using MelviLin.Models.Logging;

namespace PrivoNex.Services
{
    public class LogActionFilter : Attribute, IAuthorizationFilter, IAsyncActionFilter
    {
        /// <summary>
        /// Fixed audit action name supplied with the attribute; it is copied into every entry
        /// unchanged.
        /// </summary>
        private readonly string _action = string.Empty;
        /// <summary>
        /// Empty means the object type is taken from the third route segment instead.
        /// </summary>
        private readonly string _objectType = string.Empty;
        /// <summary>
        /// Zero means the object id is derived from the request or result; any other value replaces
        /// whatever was derived.
        /// </summary>
        private readonly int _objectId = 0;


        public LogActionFilter()
        {
        }

        public LogActionFilter(string action = "", string objectType = "", int objectId = 0)
        {
            _action = action;
            _objectType = objectType;
            _objectId = objectId;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Services are resolved per request from the HTTP context, since an attribute instance
            // cannot take them through constructor injection.
            IAuthApplicationDbContext _appContext = context.HttpContext.RequestServices.GetService(typeof(IAuthApplicationDbContext)) as IAuthApplicationDbContext;

            var _appSettings = context.HttpContext.RequestServices.GetService<IOptions<AppSettings>>().Value;

            try
            {
                // The header is read before the action runs; a missing header gives an empty
                // string, so no audit entry is written.
                string token = context.HttpContext.Request.Headers["Authorization"].ToString().Replace("Bearer ", "");
                // The action executes here, so the audit work below runs after it and can inspect
                // its result.
                ActionExecutedContext resultContext = await next();

                if (!string.IsNullOrEmpty(token))
                {
                    try
                    {
                        // Surrounding double quotes are stripped, so a token sent as a quoted
                        // string still parses.
                        if (token.StartsWith("\""))
                        {
                            token = token.Remove(0, 1);
                        }
                        if (token.EndsWith("\""))
                        {
                            token = token.Remove(token.Length - 1, 1);
                        }

                        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                        // The token is only read for its claims; a missing unitId or userName
                        // claim makes First throw, which the inner catch swallows, so nothing is
                        // logged.
                        var tokenS = tokenHandler.ReadJwtToken(token);

                        var unitId = Convert.ToInt32(tokenS.Claims.First(claim => claim.Type == "unitId").Value);
                        var userName = tokenS.Claims.First(claim => claim.Type == "userName").Value;

                        int? objectId = null;
                        string? objectType = !string.IsNullOrEmpty(_objectType) ? _objectType : null;

                        // Logging goes ahead only when an active user matches both the unit and
                        // the user name from the token.
                        if (_appContext.AuthUsers.Where(x => x.IsActive == true).Any(x => x.UnitId == unitId && x.UserName == userName))
                        {
                            var request = context.HttpContext.Request;
                            var method = request.Method;
                            var route = request.Path;
                            var queryParams = request.QueryString.ToString();


                            var user = _appContext.AuthUsers
                                                  .Where(x => x.IsActive == true)
                                                  .FirstOrDefault(x => x.UnitId == unitId && x.UserName == userName);

                            string requestBody = null;

                            try
                            {
                                if (string.IsNullOrEmpty(objectType))
                                {
                                    // For a path such as /api/address/5, splitting on '/' gives
                                    // "", "api", "address", "5", so the type becomes "address"; a
                                    // shorter path throws, is caught, and leaves the type null.
                                    objectType = route.ToString().Split('/')[2];
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            if (method == HttpMethods.Post || method == HttpMethods.Put)
                            {
                                request.EnableBuffering();
                                if (context.HttpContext.Items.ContainsKey("RequestBody"))
                                {
                                    // A body already stored in HttpContext.Items under
                                    // "RequestBody" is used as-is, and the stream is not read.
                                    requestBody = context.HttpContext.Items["RequestBody"] as string;
                                }
                                else
                                {
                                    // Model binding has read the body already: read it again from the start.
                                    request.Body.Position = 0;
                                    // leaveOpen keeps the request stream alive after the reader is
                                    // disposed; bufferSize -1 selects the reader's default size.
                                    using (var reader = new StreamReader(request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
                                    {
                                        requestBody = await reader.ReadToEndAsync();
                                    }

                                    // The stream is rewound again so later readers of the body
                                    // start from the beginning.
                                    request.Body.Position = 0;
                                }
                            }

                            if (method == HttpMethods.Post)
                            {
                                var objectResult = resultContext.Result as ObjectResult;

                                if (objectResult != null)
                                {
                                    try
                                    {
                                        // A result value of 17 converts directly; an object value
                                        // such as a DTO makes this throw, and the fallback reads
                                        // its Id property dynamically instead.
                                        objectId = Convert.ToInt32(objectResult.Value);
                                    }
                                    catch (Exception ex)
                                    {
                                        try
                                        {
                                            dynamic data = objectResult.Value;
                                            objectId = Convert.ToInt32(data.Id);
                                        }
                                        catch (Exception eaux)
                                        {
                                        }

                                    }
                                }
                            }
                            // When the attribute gives no id, PUT and DELETE derive one; a POST
                            // keeps the id taken from its result.
                            if (_objectId == 0)
                            {
                                if (method == HttpMethods.Put)
                                {
                                    try
                                    {
                                        // A null or non-JSON body makes Parse throw; the catch
                                        // then leaves objectId as it was.
                                        JObject keyValuePairs = JObject.Parse(requestBody);

                                        if (keyValuePairs.ContainsKey("id") || keyValuePairs.ContainsKey("Id"))
                                        {
                                            // "id" is checked before "Id"; for a body of {"id": 9}
                                            // the id is 9.
                                            objectId = keyValuePairs["id"] != null ? Convert.ToInt32(keyValuePairs["id"]) : keyValuePairs["Id"] != null ? Convert.ToInt32(keyValuePairs["Id"]) : null;
                                        }
                                        else
                                        {
                                            /// Take the fisst Prop, this prop can be an array or JSON, that represents the object that was updated
                                            var property = keyValuePairs.Properties().First();

                                            // For a body such as {"address": {"id": 9}} with no
                                            // top-level id, the first property's inner "id" gives
                                            // 9.
                                            var arrayData = keyValuePairs[property.Name];
                                            objectId = Convert.ToInt32(arrayData["id"]);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                                if (method == HttpMethods.Delete)
                                {
                                    try
                                    {
                                        if (request.Query.ContainsKey("id"))
                                        {
                                            objectId = Convert.ToInt32(request.Query["id"]);
                                        }
                                        else if (request.Query.ContainsKey("Id"))
                                        {
                                            objectId = Convert.ToInt32(request.Query["Id"]);
                                        }
                                        else
                                        {
                                            // Without an id query parameter, the last path segment
                                            // is used, so /api/address/5 gives 5; a non-numeric
                                            // segment throws and leaves objectId null.
                                            objectId = Convert.ToInt32(route.ToString().Split('/')[route.ToString().Split('/').Count() - 1]);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                            }
                            else
                            {
                                // A non-zero attribute id overrides any derived id, including one
                                // taken from a POST result.
                                objectId = _objectId;
                            }

                            // Controller repeats the third route segment, or null when the path is
                            // shorter, whether or not an explicit object type was given.
                            var logEntry = new LogDTO
                            {
                                ObjectId = objectId,
                                ObjectType = objectType,
                                UnitId = user.UnitId,
                                UserName = user.UserName,
                                UserId = user.Id,
                                Action = _action,
                                HttpMethod = method,
                                Route = route,
                                Controller = route.ToString().Split('/').ElementAtOrDefault(2),
                                QueryParams = queryParams,
                                RequestBody = requestBody,
                                DateTimeAPICall = DateTime.UtcNow
                            };

                            // The insert runs on a task that is not awaited, so the filter returns
                            // without waiting for MongoDB; a new client is built for each entry,
                            // and insert errors are discarded.
                            var doWork = Task.Run(async () =>
                            {
                                try
                                {
                                    // LOG this entry
                                    var dbMongo = new MongoClient(_appSettings.DatabaseSettingsMongo.ConnectionStringMongo).GetDatabase(_appSettings.DatabaseSettingsMongo.DatabaseNameMongo);

                                    var collection1 = dbMongo.GetCollection<BsonDocument>(_appSettings.DatabaseSettingsMongo.Collection);

                                    await collection1.InsertOneAsync(logEntry.ToBsonDocument());
                                }
                                catch (Exception ex)
                                {
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                }
            }
            catch (Exception ex)
            {
                // log error for internal logs
                var dbMongo = new MongoClient(_appSettings.DatabaseSettingsMongo.ConnectionStringMongo).GetDatabase(_appSettings.DatabaseSettingsMongo.DatabaseNameMongo);
                // Errors go to a fixed "AppError" collection in the same database, separate from
                // the configured audit collection.
                var appError = dbMongo.GetCollection<BsonDocument>("AppError");

                var logException = new
                {
                    ex.Message,
                    ex.StackTrace
                };

                // Only the message and stack trace are stored, and the exception is not rethrown
                // after being recorded.
                await appError.InsertOneAsync(logException.ToBsonDocument());
            }
        }

        /// <summary>
        /// Empty body: the attribute adds no authorization check of its own.
        /// </summary>
        public void OnAuthorization(AuthorizationFilterContext context)
        {
        }
    }
}
