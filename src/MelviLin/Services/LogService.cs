/*
 * Writes audit log entries into per-module MongoDB collections named "<module>_Log" and reads them
 * back for paged search, single-entry lookup and per-unit or per-object listings. Every public
 * operation first goes through GetDatabaseAsync, which resolves the connection string and database
 * name from flat configuration keys, then nested keys, then the bound settings. AddLog builds the
 * BSON document on the calling thread from the request context and hands the insert to a
 * background task, so callers learn only whether it was queued. SearchLogsAsync ensures indexes
 * lazily behind a process-wide guard, queries each chosen collection and merges the results by
 * date to page across modules. GetLogEntryAsync and the search map documents through ToEntry,
 * while the listing methods build LogModule records inline.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Extensions.Configuration;
using MelviLin.Models.Logging;
using MelviLin.Configurations;
using DrasaRixDB.Models.User;
using MelviLin.DTOs.Logging;
using MelviLin.DTOs.Paging;
using MelviLin.Interfaces;
using Microsoft.Extensions.Options;
using MelviLin.Services.Common;
using Microsoft.AspNetCore.Http;

namespace MelviLin.Services
{
    /// <summary>
    /// The only state shared between instances is the static index guard, which is common to the
    /// whole process; everything else is an injected service.
    /// </summary>
    public class LogService : ILogService
    {
        /// <summary>
        /// Queried on every GetDatabaseAsync call for the flat and nested connection keys; no
        /// resolved value is cached in this class.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        /// <summary>
        /// Snapshot of the bound AppSettings, taken once in the constructor and used only as the
        /// last fallback for the connection string and database name.
        /// </summary>
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Supplies the HTTP method and trace identifier in AddLog; a null HttpContext, outside a
        /// request, becomes an empty method and no CorrelationId.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        // Result-set bodies are truncated at this length; net and _id are never truncated.
        private const int ListBodyMaxLength = 2000;

        public LogService(
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            IOptions<AppSettings> appSettings,
            IHttpContextAccessor httpContextAccessor)
        {
            _configuration = configuration;
            _appSettings = appSettings.Value;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Opens the Mongo log database, preferring the compose-level env vars.
        /// Optionally creates a collection if it does not exist yet before returning.
        /// </summary>
        private async Task<IMongoDatabase> GetDatabaseAsync(string? ensureCollectionName = null)
        {
            // Lookup order is flat key, then nested key, then the settings object; a
            // whitespace-only configuration value counts as unset and falls through to the next
            // source.
            var connectionString = ResolveSetting("DB_MONGODB_DRASARIX_CONNECTION_STRING")
                                   ?? ResolveSetting("DatabaseSettingsMongo:ConnectionStringMongo")
                                   ?? _appSettings.DatabaseSettingsMongo?.ConnectionStringMongo;

            var databaseName = ResolveSetting("DB_MONGODB_DRASARIX_DATABASE_NAME")
                               ?? ResolveSetting("DatabaseSettingsMongo:DatabaseNameMongo")
                               ?? _appSettings.DatabaseSettingsMongo?.DatabaseNameMongo;

            // Checked only after all three sources are tried, so an empty settings entry ends in
            // these exceptions and not in a driver error.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("Mongo log connection string is missing. Set DB_MONGODB_DRASARIX_CONNECTION_STRING or AppSettings:DatabaseSettingsMongo:ConnectionStringMongo.");
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new InvalidOperationException("Mongo log database name is missing. Set DB_MONGODB_DRASARIX_DATABASE_NAME or AppSettings:DatabaseSettingsMongo:DatabaseNameMongo.");

            var client = new MongoClient(connectionString);
            var database = client.GetDatabase(databaseName);

            // Without a name the method returns right after GetDatabase; only AddLog passes one,
            // so the read paths never create collections.
            if (!string.IsNullOrEmpty(ensureCollectionName))
            {
                // Listing and creating are two separate round trips, which is why the create below
                // must tolerate another caller winning the race.
                var collections = await database.ListCollectionNamesAsync();
                var names = await collections.ToListAsync();
                if (!names.Contains(ensureCollectionName))
                {
                    // A concurrent caller may create it first; older servers then answer NamespaceExists (48).
                    try
                    {
                        await database.CreateCollectionAsync(ensureCollectionName);
                    }
                    catch (MongoCommandException e) when (e.Code == 48)
                    {
                    }
                }
            }

            return database;
        }

        /// <summary>
        /// Turns null, empty and whitespace-only values into null so the ?? chains in
        /// GetDatabaseAsync can skip them.
        /// </summary>
        private string? ResolveSetting(string key)
        {
            var configValue = _configuration[key];
            return string.IsNullOrWhiteSpace(configValue) ? null : configValue;
        }

        /// <summary>
        /// Returns true once the insert has been scheduled, not when it has completed; the
        /// background task's own true or false is discarded, so a failed insert is never reported
        /// to the caller. objectTyps is stored verbatim as ObjectType, and objectId values of 0 or
        /// below become null.
        /// </summary>
        public async Task<bool> AddLog(object logObject, string controller, string method, 
            UserDTO user, string module, int objectId = 0, string objectTyps = "")
        {
            // Everything up to scheduling the task runs synchronously on the caller's thread; this
            // path always writes Route and QueryParams as empty strings.
            try
            {
                // An exception here, or a null user below, lands in the outer catch and makes the
                // method return false.
                string logString = Newtonsoft.Json.JsonConvert.SerializeObject(logObject);

                // Create LogDTO and serialize it
                var logEntry = new LogDTO
                {
                    ObjectId = objectId <= 0 ? null : objectId,
                    ObjectType = objectTyps,
                    UnitId = user.UnitId,
                    UserName = user.UserName,
                    UserId = user.Id,
                    Action = method,
                    HttpMethod = _httpContextAccessor.HttpContext?.Request.Method ?? "",
                    Route = "",
                    Controller = controller,
                    QueryParams = "",
                    RequestBody = logString,
                    DateTimeAPICall = DateTime.UtcNow
                };

                // TraceIdentifier is read now, while the request is current; it is added only when
                // non-empty, so entries logged outside a request carry no CorrelationId field,
                // which the sparse idx_correlation index leaves out.
                var correlationId = _httpContextAccessor.HttpContext?.TraceIdentifier;

                // The document is complete before Task.Run, so the background task uses only
                // logDocument and module and never touches HttpContext.
                var logDocument = logEntry.ToBsonDocument();
                if (!string.IsNullOrEmpty(correlationId))
                    logDocument["CorrelationId"] = correlationId!;

                // The task is neither awaited nor observed; its catch turns any failure into a
                // false result, so the task itself does not fault.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The module's "<module>_Log" collection is created if absent and written
                        // to, named as the readers look it up. Each call builds a new MongoClient.
                        var collectionName = module.EndsWith("_Log", StringComparison.Ordinal) ? module : $"{module}_Log";
                        // For module "Orders" the target is "Orders_Log"; "Orders_Log" is kept as
                        // is and never doubled to "Orders_Log_Log".
                        var database = await GetDatabaseAsync(collectionName);
                        var collection = database.GetCollection<BsonDocument>(collectionName);
                        await collection.InsertOneAsync(logDocument);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });

                // Reached as soon as Task.Run returns, before the insert has run.
                return true;
            }
            catch (Exception ex)
            {
                // Keep the base service resilient and swallow logging exceptions.
                return false;
            }
        }

        /// <summary>
        /// Creates the support indexes on every existing collection: the equality/sort keys
        /// (unit, user, date, object, correlation) plus a text index over request body, route,
        /// query params, user name and action.
        /// </summary>
        public async Task EnsureIndexesAsync()
        {
            // Lists names without creating anything, then indexes each non-system collection in
            // turn; because a failure rethrows, it stops the loop and leaves the remaining
            // collections for a later call.
            var database = await GetDatabaseAsync();
            var collectionNames = await (await database.ListCollectionNamesAsync()).ToListAsync();

            // Collections whose names start with "system." belong to the server and are skipped.
            foreach (var collectionName in collectionNames
                .Where(n => !n.StartsWith("system.")))
            {
                await EnsureCollectionIndexesAsync(database, collectionName);
            }
        }

        // Each collection is indexed once per process lifetime; the guard avoids re-sending
        // the definitions on every request.

        private static readonly ConcurrentDictionary<string, bool> _indexedCollections = new();

        /// <summary>
        /// Sends the six index definitions one at a time for a single collection. It is called from
        /// EnsureIndexesAsync for every collection and from SearchLogsAsync before each query, and
        /// the static guard makes the repeat calls cheap.
        /// </summary>
        private static async Task EnsureCollectionIndexesAsync(IMongoDatabase database, string collectionName)
        {
            try
            {
                // TryAdd claims the "database.collection" key before any index is sent, so two
                // concurrent callers cannot both run the loop; the loser returns at once, possibly
                // before the indexes exist.
                if (!_indexedCollections.TryAdd($"{database.DatabaseNamespace.DatabaseName}.{collectionName}", true))
                    return;

                var collection = database.GetCollection<BsonDocument>(collectionName);
                var keys = Builders<BsonDocument>.IndexKeys;

                // Each compound key ends in DateTimeAPICall descending, pairing its equality
                // fields with the newest-first order that SearchLogsAsync sorts by.
                var indexes = new[]
                {
                    new CreateIndexModel<BsonDocument>(keys.Descending("DateTimeAPICall"),
                        new CreateIndexOptions { Name = "idx_date" }),
                    new CreateIndexModel<BsonDocument>(keys.Ascending("UnitId").Descending("DateTimeAPICall"),
                        new CreateIndexOptions { Name = "idx_unit_date" }),
                    new CreateIndexModel<BsonDocument>(keys.Ascending("UserId").Descending("DateTimeAPICall"),
                        new CreateIndexOptions { Name = "idx_user_date" }),
                    new CreateIndexModel<BsonDocument>(keys.Ascending("ObjectType").Ascending("ObjectId").Descending("DateTimeAPICall"),
                        new CreateIndexOptions { Name = "idx_object_date" }),
                    new CreateIndexModel<BsonDocument>(keys.Ascending("CorrelationId"),
                        new CreateIndexOptions { Name = "idx_correlation", Sparse = true }),
                    // One compound text index: a collection may hold only one text index.
                    // "none" keeps the language analyzer off, since bodies are JSON/mixed-language.
                    new CreateIndexModel<BsonDocument>(keys.Text("RequestBody").Text("Route").Text("QueryParams").Text("UserName").Text("Action"),
                        new CreateIndexOptions { Name = "idx_text_search", DefaultLanguage = "none" })
                };

                // Indexes are created separately, so a conflicting existing definition (code 85 or
                // 86) skips only that one index and the rest are still attempted.
                foreach (var index in indexes)
                {
                    try
                    {
                        await collection.Indexes.CreateOneAsync(index);
                    }
                    catch (MongoCommandException exception) when (exception.Code is 85 or 86)
                    {
                        // An index with conflicting name or options already exists.
                    }
                }
            }
            catch
            {
                // Mongo may be unreachable or the account read-only; allow a later retry.
                _indexedCollections.TryRemove($"{database.DatabaseNamespace.DatabaseName}.{collectionName}", out _);
                // Any other error, including a non-conflict index failure, reaches the caller only
                // after the guard key is released.
                throw;
            }
        }

        /// <summary>
        /// Search audit entries across one module (or all of them) with the composable filter
        /// stack. Every non-super-admin caller is pinned to their own UnitId; the supplied unit
        /// filter applies only to super admins.
        /// </summary>
        public async Task<PagedResult<LogEntryDTO>> SearchLogsAsync(LogSearchFilter filter, int unitId, bool isSuperAdmin)
        {
            // A page below 1 becomes 1 and the page size is clamped to 1..200; for example
            // PageSize 0 becomes 1 and PageSize 500 becomes 200.
            var page = Math.Max(filter.Page, 1);
            var pageSize = Math.Clamp(filter.PageSize, 1, 200);

            var skip = (page - 1) * pageSize;
            // Caps the merge depth per collection: page 25 with size 200 gives skip 4800 and 4800
            // + 200 = 5000, which passes, while page 26 gives 5200 and throws. This also bounds
            // the Limit sent to each collection below.
            if (skip + pageSize > 5000)
                throw new ArgumentException("Results beyond position 5000 are not available; narrow the filters instead.");

            var database = await GetDatabaseAsync();

            // Only collections that already exist are considered; nothing is created on this read
            // path.
            var collectionNames = (await (await database.ListCollectionNamesAsync()).ToListAsync())
                .Where(n => !n.StartsWith("system."))
                .ToList();

            var modules = collectionNames;
            // A module filter narrows the list to the one matching collection; if it does not
            // exist, modules is empty and the result has no items and a total of 0.
            if (!string.IsNullOrWhiteSpace(filter.Module))
            {
                var wanted = filter.Module.EndsWith("_Log", StringComparison.Ordinal)
                    ? filter.Module
                    : $"{filter.Module}_Log";
                modules = collectionNames.Where(n => n == wanted).ToList();
            }

            // For super admins filter.UnitId may be null, in which case no unit condition is added
            // and all units are searched.
            var mongoFilter = BuildSearchFilter(filter, isSuperAdmin ? filter.UnitId : unitId);
            var sort = Builders<BsonDocument>.Sort.Descending("DateTimeAPICall");

            long totalCount = 0;
            var candidates = new List<(string Collection, BsonDocument Doc)>();

            // Collections are queried one after another, not in parallel, and each contributes to
            // both the count and the candidate list.
            foreach (var name in modules)
            {
                // Indexes are ensured before querying because a Text filter needs the text index
                // to exist; a failure here propagates out of the search.
                await EnsureCollectionIndexesAsync(database, name);
                var collection = database.GetCollection<BsonDocument>(name);

                // The total counts every match in each collection, not just the fetched window, so
                // TotalCount can exceed 5000 even though deeper pages are refused.
                totalCount += await collection.CountDocumentsAsync(mongoFilter);

                // Fetch the newest skip+take documents from each collection; merging by date
                // afterwards keeps global paging exact.
                var window = await collection.Find(mongoFilter).Sort(sort).Limit(skip + pageSize).ToListAsync();
                candidates.AddRange(window.Select(d => (name, d)));
            }

            // Page 3 with size 20 gives skip 40, and each collection returns its newest 60. Any
            // document in the global top 60 is also in its own collection's top 60, so sorting the
            // union and taking items 41 to 60 gives the same page as one combined query. Documents
            // without a valid date sort last through ReadDate.
            var items = candidates
                .OrderByDescending(c => ReadDate(c.Doc))
                .Skip(skip)
                .Take(pageSize)
                .Select(c => ToEntry(c.Collection, c.Doc, ListBodyMaxLength))
                .ToList();

            // Page and PageSize echo the normalized values, not the raw request.
            return new PagedResult<LogEntryDTO>
            {
                Items = items,
                TotalCount = totalCount,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Returns null for a malformed id, an unknown module or a row outside the caller's unit,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public async Task<LogEntryDTO?> GetLogEntryAsync(string module, string id, int unitId, bool isSuperAdmin)
        {
            if (!ObjectId.TryParse(id, out var objectId))
                return null;

            var database = await GetDatabaseAsync();
            var collectionName = module.EndsWith("_Log", StringComparison.Ordinal) ? module : $"{module}_Log";

            // An unknown module returns null before any document query is sent.
            var existing = await (await database.ListCollectionNamesAsync()).ToListAsync();
            if (!existing.Contains(collectionName))
                return null;

            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            if (!isSuperAdmin)
                filter &= Builders<BsonDocument>.Filter.Eq("UnitId", unitId); // cross-unit lookups return null, not another unit's row

            var doc = await database.GetCollection<BsonDocument>(collectionName).Find(filter).FirstOrDefaultAsync();
            // int.MaxValue disables truncation, so the single-entry view always carries the full
            // body and RequestBodyTruncated is false.
            return doc == null ? null : ToEntry(collectionName, doc, int.MaxValue);
        }

        /// <summary>
        /// Each supplied criterion adds one condition, and all of them are ANDed; with none, the
        /// empty filter matches every document. Every criterion except Text is an exact equality or
        /// range test on one field.
        /// </summary>
        private static FilterDefinition<BsonDocument> BuildSearchFilter(LogSearchFilter f, int? unitId)
        {
            var builder = Builders<BsonDocument>.Filter;
            var filters = new List<FilterDefinition<BsonDocument>>();

            if (unitId.HasValue)
                filters.Add(builder.Eq("UnitId", unitId.Value));
            if (f.UserId.HasValue)
                filters.Add(builder.Eq("UserId", f.UserId.Value));
            if (!string.IsNullOrWhiteSpace(f.UserName))
                filters.Add(builder.Eq("UserName", f.UserName));
            if (!string.IsNullOrWhiteSpace(f.Controller))
                filters.Add(builder.Eq("Controller", f.Controller));
            if (!string.IsNullOrWhiteSpace(f.Action))
                filters.Add(builder.Eq("Action", f.Action));
            // The value is upper-cased before comparing, so "get" matches entries stored as "GET"
            // but not ones stored in lower case.
            if (!string.IsNullOrWhiteSpace(f.HttpMethod))
                filters.Add(builder.Eq("HttpMethod", f.HttpMethod.ToUpperInvariant()));
            if (!string.IsNullOrWhiteSpace(f.ObjectType))
                filters.Add(builder.Eq("ObjectType", f.ObjectType));
            if (f.ObjectId.HasValue)
                filters.Add(builder.Eq("ObjectId", f.ObjectId.Value));
            if (!string.IsNullOrWhiteSpace(f.CorrelationId))
                filters.Add(builder.Eq("CorrelationId", f.CorrelationId));
            // Both bounds are inclusive, so setting From equal to To selects entries at exactly
            // that instant.
            if (f.From.HasValue)
                filters.Add(builder.Gte("DateTimeAPICall", f.From.Value.AsUtc()));
            if (f.To.HasValue)
                filters.Add(builder.Lte("DateTimeAPICall", f.To.Value.AsUtc()));
            // Case and diacritics are ignored, and because the index uses language "none", words
            // are matched without stemming.
            if (!string.IsNullOrWhiteSpace(f.Text))
                filters.Add(builder.Text(f.Text, new TextSearchOptions { CaseSensitive = false, DiacriticSensitive = false }));

            return filters.Count == 0 ? builder.Empty : builder.And(filters);
        }

        /// <summary>
        /// Missing or non-date values map to DateTime.MinValue, so such documents sort after all
        /// dated ones in the newest-first merge.
        /// </summary>
        private static DateTime ReadDate(BsonDocument doc)
        {
            return doc.TryGetValue("DateTimeAPICall", out var value) && value.IsValidDateTime
                ? value.ToUniversalTime()
                : DateTime.MinValue;
        }

        /// <summary>
        /// Only BSON strings are returned; a number or null stored under the name yields null
        /// rather than its text.
        /// </summary>
        private static string? ReadString(BsonDocument doc, string name)
        {
            return doc.TryGetValue(name, out var value) && value.BsonType == BsonType.String ? value.AsString : null;
        }

        /// <summary>
        /// Any numeric BSON type is converted to int; an absent or non-numeric value, including
        /// BSON null, yields null.
        /// </summary>
        private static int? ReadInt(BsonDocument doc, string name)
        {
            return doc.TryGetValue(name, out var value) && value.IsNumeric ? value.ToInt32() : (int?)null;
        }

        /// <summary>
        /// With maxBodyLength 2000, a 2500-character body keeps its first 2000 characters and sets
        /// RequestBodyTruncated; a body of exactly 2000 is left whole and not flagged.
        /// </summary>
        private static LogEntryDTO ToEntry(string collection, BsonDocument doc, int maxBodyLength)
        {
            var body = ReadString(doc, nameof(LogDTO.RequestBody));
            var truncated = body != null && body.Length > maxBodyLength;
            if (truncated)
                body = body![..maxBodyLength];

            // Module strips a trailing "_Log", so "Orders_Log" becomes "Orders", and a collection
            // without the suffix keeps its full name. CorrelationId is read by its literal name
            // because AddLog adds it outside LogDTO.
            return new LogEntryDTO
            {
                Id = doc["_id"].ToString() ?? string.Empty,
                Module = collection.EndsWith("_Log", StringComparison.Ordinal) ? collection[..^4] : collection,
                UnitId = ReadInt(doc, nameof(LogDTO.UnitId)),
                UserId = ReadInt(doc, nameof(LogDTO.UserId)),
                UserName = ReadString(doc, nameof(LogDTO.UserName)),
                Controller = ReadString(doc, nameof(LogDTO.Controller)),
                Action = ReadString(doc, nameof(LogDTO.Action)),
                HttpMethod = ReadString(doc, nameof(LogDTO.HttpMethod)),
                Route = ReadString(doc, nameof(LogDTO.Route)),
                ObjectType = ReadString(doc, nameof(LogDTO.ObjectType)),
                ObjectId = ReadInt(doc, nameof(LogDTO.ObjectId)),
                QueryParams = ReadString(doc, nameof(LogDTO.QueryParams)),
                RequestBody = body,
                RequestBodyTruncated = truncated,
                CorrelationId = ReadString(doc, "CorrelationId"),
                DateTimeAPICall = ReadDate(doc)
            };
        }

        /// <summary>
        /// Unlike the search, this returns every matching entry with no paging or sorting and
        /// without ensuring indexes. With a module name it queries only that collection and lets
        /// any error propagate; without one it scans every listed collection and skips any that
        /// fail.
        /// </summary>
        public async Task<IEnumerable<LogModule>> GetUnitLogs(int unitId, string moduleName = "")
        {
            var database = await GetDatabaseAsync();

            // Add a 2-second time limit for the listing queries
            var cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(2)).Token;
            
            // The 2-second token is passed only to the name listing; the Find calls below run
            // without it.
            var collections = database.ListCollectionNames(cancellationToken: cancellationToken).ToList();

            // Starting from Empty and ANDing leaves a single UnitId equality condition.
            var filter = Builders<BsonDocument>.Filter.Empty;
            var unitFilter = Builders<BsonDocument>.Filter.Eq("UnitId", unitId);
            filter &= unitFilter;

            var logs = new List<LogModule>();
            var ctCount = 0;
            
            if (!string.IsNullOrEmpty(moduleName))
            {
                // Query the specific collection; "_Log" is added unless present, as in the search.
                var collectionName = moduleName.EndsWith("_Log", StringComparison.Ordinal) ? moduleName : $"{moduleName}_Log";
                var collection = database.GetCollection<BsonDocument>(collectionName);
                var docs = collection.Find(filter).ToList();

                // Id is a running position in this result, starting at 0. UnitId, UserId,
                // UserName, HttpMethod and DateTimeAPICall are read through the indexer, so a
                // document missing any of them throws. The other fields fall back to 0 or "" when
                // absent or of another BSON type, and ObjectId is kept only when stored as Int32.
                var moduleLogs = docs.Select(doc => new LogModule()
                {
                    Id = ctCount++, // Use ctCount as ID and increment
                    Log = new LogDTO
                    {
                        UnitId = Convert.ToInt32(doc["UnitId"]),
                        ObjectId = (doc.Contains("ObjectId") && doc["ObjectId"].BsonType == BsonType.Int32) ? doc["ObjectId"].AsInt32 : 0,
                        ObjectType = (doc.Contains("ObjectType") && doc["ObjectType"].BsonType == BsonType.String) ? doc["ObjectType"].AsString : "",
                        UserName = Convert.ToString(doc["UserName"]) ?? "",
                        UserId = Convert.ToInt32(doc["UserId"]),
                        Action = (doc.Contains("Action") && doc["Action"].BsonType == BsonType.String) ? Convert.ToString(doc["Action"]) ?? "" : "",
                        HttpMethod = Convert.ToString(doc["HttpMethod"]) ?? "",
                        Route = (doc.Contains("Route") && doc["Route"].BsonType == BsonType.String) ? doc["Route"].AsString : "",
                        Controller = (doc.Contains("Controller") && doc["Controller"].BsonType == BsonType.String) ? doc["Controller"].AsString : "",
                        QueryParams = (doc.Contains("QueryParams") && doc["QueryParams"].BsonType == BsonType.String) ? doc["QueryParams"].AsString : "",
                        RequestBody = (doc.Contains("RequestBody") && doc["RequestBody"].BsonType == BsonType.String) ? doc["RequestBody"].AsString : "",
                        DateTimeAPICall = Convert.ToDateTime(doc["DateTimeAPICall"])
                    },
                    Module = collectionName[..^4],
                }).ToList();
                logs.AddRange(moduleLogs);
            }
            else
            {
                // Query all collections
                foreach (var collection in collections)
                {
                    // Any exception for one collection, such as a matching document without
                    // UserName, drops that collection's entries entirely, and the loop moves on to
                    // the next.
                    try
                    {
                        // Query the collection
                        var mongoCollection = database.GetCollection<BsonDocument>(collection);
                        var docs = mongoCollection.Find(filter).ToList();

                        // Here Id is pre-incremented and keeps counting across collections, so the
                        // first entry gets 1 and numbering continues from one collection to the
                        // next.
                        var moduleLogs = docs.Select(doc => new LogModule()
                        {
                            Id = ++ctCount,
                            Log = new LogDTO
                            {
                                UnitId = Convert.ToInt32(doc["UnitId"]),
                                ObjectId = (doc.Contains("ObjectId") && doc["ObjectId"].BsonType == BsonType.Int32) ? doc["ObjectId"].AsInt32 : 0,
                                ObjectType = (doc.Contains("ObjectType") && doc["ObjectType"].BsonType == BsonType.String) ? doc["ObjectType"].AsString : "",
                                UserName = Convert.ToString(doc["UserName"]) ?? "",
                                UserId = Convert.ToInt32(doc["UserId"]),
                                Action = (doc.Contains("Action") && doc["Action"].BsonType == BsonType.String) ? Convert.ToString(doc["Action"]) ?? "" : "",
                                HttpMethod = Convert.ToString(doc["HttpMethod"]) ?? "",
                                Route = (doc.Contains("Route") && doc["Route"].BsonType == BsonType.String) ? doc["Route"].AsString : "",
                                Controller = (doc.Contains("Controller") && doc["Controller"].BsonType == BsonType.String) ? doc["Controller"].AsString : "",
                                QueryParams = (doc.Contains("QueryParams") && doc["QueryParams"].BsonType == BsonType.String) ? doc["QueryParams"].AsString : "",
                                RequestBody = (doc.Contains("RequestBody") && doc["RequestBody"].BsonType == BsonType.String) ? doc["RequestBody"].AsString : "",
                                DateTimeAPICall = Convert.ToDateTime(doc["DateTimeAPICall"])
                            },
                            Module = collection.EndsWith("_Log", StringComparison.Ordinal) ? collection[..^4] : collection
                        }).ToList();
                        logs.AddRange(moduleLogs);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
    
            return logs.ToList();
        }

        /// <summary>
        /// Returns the entries of one module that match unit, object id and object type exactly,
        /// newest first; any error, including a missing required field, yields an empty list rather
        /// than an exception.
        /// </summary>
        public async Task<IEnumerable<LogModule>> GetLogsFiltered(int unitId, string moduleName, int objectId, string objectType)
        {
            var database = await GetDatabaseAsync();

            // Add a 2-second time limit for the listing queries
            var cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(2)).Token;
            
            var collections = database.ListCollectionNames(cancellationToken: cancellationToken).ToList();

            // All three conditions test equality, so objectType "" matches only entries stored
            // with an empty ObjectType.
            var filter = Builders<BsonDocument>.Filter.Empty;
            var unitFilter = Builders<BsonDocument>.Filter.Eq("UnitId", unitId);
            var objectIdFilter = Builders<BsonDocument>.Filter.Eq("ObjectId", objectId);
            var objectTypeFilter = Builders<BsonDocument>.Filter.Eq("ObjectType", objectType);
            filter &= unitFilter;
            filter &= objectIdFilter;
            filter &= objectTypeFilter;

            int ctCount = 0;

            // Query the specific collection
            try
            {
                // "_Log" is added unless present, as in the search.
                var collectionName = moduleName.EndsWith("_Log", StringComparison.Ordinal) ? moduleName : $"{moduleName}_Log";
                var collection = database.GetCollection<BsonDocument>(collectionName);
                var docs = collection.Find(filter).ToList();
                
                // Id starts at 0 and follows the order the query returns, so after the date sort
                // below the Ids are not necessarily ascending.
                var moduleLogs = docs.Select(doc => new LogModule()
                {
                    Id = ctCount++,
                    Log = new LogDTO
                    {
                        UnitId = Convert.ToInt32(doc["UnitId"]),
                        ObjectId = (doc.Contains("ObjectId") && doc["ObjectId"].BsonType == BsonType.Int32) ? doc["ObjectId"].AsInt32 : 0,
                        ObjectType = (doc.Contains("ObjectType") && doc["ObjectType"].BsonType == BsonType.String) ? doc["ObjectType"].AsString : "",
                        UserName = Convert.ToString(doc["UserName"]) ?? "",
                        UserId = Convert.ToInt32(doc["UserId"]),
                        Action = (doc.Contains("Action") && doc["Action"].BsonType == BsonType.String) ? Convert.ToString(doc["Action"]) ?? "" : "",
                        HttpMethod = Convert.ToString(doc["HttpMethod"]) ?? "",
                        Route = (doc.Contains("Route") && doc["Route"].BsonType == BsonType.String) ? doc["Route"].AsString : "",
                        Controller = (doc.Contains("Controller") && doc["Controller"].BsonType == BsonType.String) ? doc["Controller"].AsString : "",
                        QueryParams = (doc.Contains("QueryParams") && doc["QueryParams"].BsonType == BsonType.String) ? doc["QueryParams"].AsString : "",
                        RequestBody = (doc.Contains("RequestBody") && doc["RequestBody"].BsonType == BsonType.String) ? doc["RequestBody"].AsString : "",
                        DateTimeAPICall = Convert.ToDateTime(doc["DateTimeAPICall"])
                    },
                    Module = collectionName[..^4]
                }).ToList();
                // Sorting happens in memory after the full fetch, by the converted
                // DateTimeAPICall.
                return moduleLogs.OrderByDescending(x => x.Log.DateTimeAPICall).ToList();
            }
            catch (Exception ex)
            {
                return new List<LogModule>();
            }
        }
    }
}
