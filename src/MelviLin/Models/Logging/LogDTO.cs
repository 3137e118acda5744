/*
 * Carries one API call's log record: the acting user and unit, the object it touched, and the
 * request's method, route, controller, query, body and call time.
 */
namespace MelviLin.Models.Logging
{
    public class LogDTO
    {
        /// <summary>
        /// Nullable ids may be left unset.
        /// </summary>
        public int? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public int? UnitId { get; set; }
        public string UserName { get; set; }
        public int? UserId { get; set; }
        public string Action { get; set; }
        public string HttpMethod { get; set; }
        public string Route { get; set; }
        public string Controller { get; set; }
        public string QueryParams { get; set; }
        public string RequestBody { get; set; }
        public DateTime DateTimeAPICall { get; set; }
    }
}
