// Stand-in for a MongoDB server (a standalone 7.0) as the MongoDB .NET driver 3.x talks to it: OP_QUERY for the
// legacy handshake, OP_MSG for commands, BSON through MongoDB.Bson, documents and index specs kept in memory.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace StandIns.Server;

public class MongoError : Exception
{
    public MongoError(int code, string codeName, string message) : base(message)
    {
        Code = code;
        CodeName = codeName;
    }

    public int Code { get; }
    public string CodeName { get; }
}

public class MongoCollection
{
    public List<BsonDocument> Docs { get; } = new List<BsonDocument>();
    public List<BsonDocument> Indexes { get; } = new List<BsonDocument>
    {
        new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } }
    };
}

public class MongoStandIn : BackgroundService
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

    // database name -> collection name -> collection; every access holds the lock on _dbs
    private readonly Dictionary<string, SortedDictionary<string, MongoCollection>> _dbs = new();
    private readonly TcpListener _listener;
    private readonly bool _log;
    private int _requestId, _connectionId;

    public MongoStandIn(IConfiguration configuration)
    {
        _listener = new TcpListener(IPAddress.Loopback, configuration.GetValue("MongoPort", 27017));
        _log = configuration.GetValue("MongoLog", false);
    }

    public void Reset()
    {
        lock (_dbs) _dbs.Clear();
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Bound here, not in ExecuteAsync, so a taken port stops the start at once.
        _listener.Start();
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(stoppingToken);
                _ = ServeAsync(client, Interlocked.Increment(ref _connectionId), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, int connectionId, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[16];
                while (true)
                {
                    await stream.ReadExactlyAsync(header, ct);
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    if (length < 16 || length > 48_000_000)
                        return;
                    var body = new byte[length - 16];
                    await stream.ReadExactlyAsync(body, ct);

                    if (opCode != OpQuery && opCode != OpMsg)
                        return; // OP_COMPRESSED is never offered, the other legacy ops are gone from the driver
                    var reply = opCode == OpQuery ? HandleQuery(body, requestId, connectionId) : HandleMsg(body, requestId, connectionId);
                    if (reply != null)
                        await stream.WriteAsync(reply, ct);
                }
            }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or SocketException)
            {
            }
        }
    }

    private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        var p = 4; // flags
        var fullName = ReadCString(body, ref p);
        p += 8; // numberToSkip, numberToReturn
        var query = ReadDocument(body, ref p);
        if (query.TryGetValue("$query", out var wrapped))
            query = wrapped.AsBsonDocument;
        var reply = Execute(fullName.Split('.')[0], query, connectionId, legacy: true).ToBson();

        var message = new byte[16 + 20 + reply.Length];
        WriteHeader(message, requestId, OpReply);
        // responseFlags 0, cursorID 0, startingFrom 0, numberReturned 1
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(32), 1);
        reply.CopyTo(message, 36);
        return message;
    }

    private byte[] HandleMsg(byte[] body, int requestId, int connectionId)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var end = body.Length - ((flags & 1) != 0 ? 4 : 0); // checksumPresent: a CRC-32C trails the sections
        var p = 4;
        BsonDocument command = null;
        var sequences = new List<(string Name, BsonArray Docs)>();
        while (p < end)
        {
            var kind = body[p++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref p);
            }
            else
            {
                var sectionEnd = p + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(p));
                p += 4;
                var name = ReadCString(body, ref p);
                var docs = new BsonArray();
                while (p < sectionEnd)
                    docs.Add(ReadDocument(body, ref p));
                sequences.Add((name, docs));
            }
        }
        foreach (var (name, docs) in sequences)
            command[name] = docs;

        var reply = Execute(command.GetValue("$db", "admin").AsString, command, connectionId, legacy: false).ToBson();
        if ((flags & 2) != 0)
            return null; // moreToCome: the client expects no answer

        var message = new byte[16 + 5 + reply.Length];
        WriteHeader(message, requestId, OpMsg);
        // flagBits 0, section kind 0
        reply.CopyTo(message, 21);
        return message;
    }

    private void WriteHeader(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _requestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    }

    private static string ReadCString(byte[] data, ref int p)
    {
        var end = Array.IndexOf(data, (byte)0, p);
        var text = Encoding.UTF8.GetString(data, p, end - p);
        p = end + 1;
        return text;
    }

    private static BsonDocument ReadDocument(byte[] data, ref int p)
    {
        var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p));
        var document = BsonSerializer.Deserialize<BsonDocument>(data.AsSpan(p, length).ToArray());
        p += length;
        return document;
    }

    private BsonDocument Execute(string db, BsonDocument command, int connectionId, bool legacy)
    {
        var name = command.GetElement(0).Name;
        if (_log)
            Console.WriteLine($"mongo {db} {(legacy ? "OP_QUERY" : "OP_MSG")} {command.ToJson()}");
        try
        {
            lock (_dbs)
            {
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(name, connectionId),
                    "ping" or "endSessions" => Ok(),
                    "buildInfo" or "buildinfo" => Ok(new BsonDocument
                    {
                        { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "bits", 64 },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }
                    }),
                    "insert" => Insert(db, command),
                    "find" => Find(db, command),
                    "getMore" => throw new MongoError(43, "CursorNotFound", $"cursor id {command[0]} not found"),
                    "killCursors" => Ok(new BsonDocument
                    {
                        { "cursorsKilled", new BsonArray() }, { "cursorsNotFound", command.GetValue("cursors", new BsonArray()) },
                        { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }
                    }),
                    "aggregate" => Aggregate(db, command),
                    "count" => Count(db, command),
                    "listCollections" => ListCollections(db, command),
                    "listDatabases" => ListDatabases(),
                    "create" => Create(db, command),
                    "createIndexes" => CreateIndexes(db, command),
                    "listIndexes" => ListIndexes(db, command),
                    "drop" => Drop(db, command),
                    "dropDatabase" => DropDatabase(db),
                    "delete" => Delete(db, command),
                    _ => throw new MongoError(59, "CommandNotFound", $"no such command: '{name}'")
                };
            }
        }
        catch (MongoError e)
        {
            return Error(e.Code, e.CodeName, e.Message);
        }
        catch (Exception e)
        {
            // A field of the wrong type or a missing one, as the server reports a malformed command.
            return Error(2, "BadValue", e.Message);
        }
    }

    private static BsonDocument Ok(BsonDocument fields = null)
    {
        var reply = fields ?? new BsonDocument();
        reply["ok"] = 1.0;
        return reply;
    }

    private static BsonDocument Error(int code, string codeName, string message) =>
        new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

    private static BsonDocument Hello(string name, int connectionId) => Ok(new BsonDocument
    {
        // "hello" answers isWritablePrimary, the legacy isMaster answers ismaster
        { name == "hello" ? "isWritablePrimary" : "ismaster", true },
        { "helloOk", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 },
        { "maxMessageSizeBytes", 48_000_000 },
        { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", connectionId },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false }
    });

    private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> docs) => Ok(new BsonDocument
    {
        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(docs) }, { "id", 0L }, { "ns", ns } } }
    });

    private MongoCollection Collection(string db, string name, bool create = false)
    {
        if (string.IsNullOrEmpty(name))
            throw new MongoError(73, "InvalidNamespace", "Invalid namespace specified");
        if (!_dbs.TryGetValue(db, out var collections))
        {
            if (!create)
                return null;
            _dbs[db] = collections = new SortedDictionary<string, MongoCollection>(StringComparer.Ordinal);
        }
        if (!collections.TryGetValue(name, out var collection) && create)
            collections[name] = collection = new MongoCollection();
        return collection;
    }

    private BsonDocument Insert(string db, BsonDocument command)
    {
        var collection = Collection(db, command[0].AsString, create: true);
        var ordered = command.GetValue("ordered", true).ToBoolean();
        var writeErrors = new BsonArray();
        var n = 0;
        var documents = command["documents"].AsBsonArray;
        for (var i = 0; i < documents.Count; i++)
        {
            var doc = documents[i].AsBsonDocument.DeepClone().AsBsonDocument;
            if (!doc.Contains("_id"))
                doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            if (collection.Docs.Any(d => Equal(d["_id"], doc["_id"])))
            {
                writeErrors.Add(new BsonDocument
                {
                    { "index", i }, { "code", 11000 },
                    { "errmsg", $"E11000 duplicate key error collection: {db}.{command[0]} index: _id_ dup key: {{ _id: {doc["_id"]} }}" }
                });
                if (ordered)
                    break;
                continue;
            }
            collection.Docs.Add(doc);
            n++;
        }
        var reply = new BsonDocument("n", n);
        if (writeErrors.Count > 0)
            reply["writeErrors"] = writeErrors;
        return Ok(reply);
    }

    private BsonDocument Find(string db, BsonDocument command)
    {
        var name = command[0].AsString;
        var collection = Collection(db, name);
        var docs = Select(collection, command.GetValue("filter", new BsonDocument()).AsBsonDocument);
        if (command.TryGetValue("sort", out var sort))
            docs = Sort(docs, sort.AsBsonDocument);
        docs = docs.Skip(command.GetValue("skip", 0).ToInt32());
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
        if (limit > 0)
            docs = docs.Take((int)limit);
        if (command.TryGetValue("projection", out var projection))
            docs = docs.Select(d => Project(d, projection.AsBsonDocument));
        return Cursor($"{db}.{name}", docs.Select(d => d.DeepClone().AsBsonDocument).ToList());
    }

    private BsonDocument Count(string db, BsonDocument command)
    {
        var docs = Select(Collection(db, command[0].AsString), command.GetValue("query", new BsonDocument()).AsBsonDocument)
            .Skip(command.GetValue("skip", 0).ToInt32());
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
        if (limit > 0)
            docs = docs.Take((int)limit);
        return Ok(new BsonDocument("n", docs.Count()));
    }

    private BsonDocument Aggregate(string db, BsonDocument command)
    {
        var name = command[0].AsString;
        var collection = Collection(db, name);
        IEnumerable<BsonDocument> docs = collection?.Docs.ToList() ?? new List<BsonDocument>();
        foreach (var stage in command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument.GetElement(0)))
        {
            docs = stage.Name switch
            {
                "$match" => Select(collection, stage.Value.AsBsonDocument, docs),
                "$sort" => Sort(docs, stage.Value.AsBsonDocument),
                "$skip" => docs.Skip(stage.Value.ToInt32()),
                "$limit" => docs.Take(stage.Value.ToInt32()),
                "$count" => CountStage(docs, stage.Value.AsString),
                "$group" => Group(docs, stage.Value.AsBsonDocument),
                "$project" => docs.Select(d => Project(d, stage.Value.AsBsonDocument)),
                _ => throw new MongoError(40324, "Location40324", $"Unrecognized pipeline stage name: '{stage.Name}'")
            };
        }
        return Cursor($"{db}.{name}", docs.Select(d => d.DeepClone().AsBsonDocument).ToList());
    }

    private static IEnumerable<BsonDocument> CountStage(IEnumerable<BsonDocument> docs, string field)
    {
        var n = docs.Count();
        return n == 0 ? Array.Empty<BsonDocument>() : new[] { new BsonDocument(field, n) };
    }

    private static IEnumerable<BsonDocument> Group(IEnumerable<BsonDocument> docs, BsonDocument spec)
    {
        var groups = new List<(BsonValue Key, List<BsonDocument> Docs)>();
        foreach (var doc in docs)
        {
            var key = Evaluate(doc, spec["_id"]);
            var group = groups.FirstOrDefault(g => Equal(g.Key, key) && TypeClass(g.Key) == TypeClass(key));
            if (group.Docs == null)
                groups.Add(group = (key, new List<BsonDocument>()));
            group.Docs.Add(doc);
        }
        return groups.Select(g =>
        {
            var result = new BsonDocument("_id", g.Key);
            foreach (var field in spec.Where(e => e.Name != "_id"))
            {
                var accumulator = field.Value.AsBsonDocument.GetElement(0);
                if (accumulator.Name != "$sum")
                    throw new MongoError(15952, "Location15952", $"unknown group operator '{accumulator.Name}'");
                var values = g.Docs.Select(d => Evaluate(d, accumulator.Value)).Where(v => v.IsNumeric).ToList();
                result[field.Name] = values.All(v => v.IsInt32 || v.IsInt64)
                    ? Number(values.Sum(v => v.ToInt64()))
                    : values.Sum(v => v.ToDouble());
            }
            return result;
        }).ToList();
    }

    private static BsonValue Number(long n) => n is >= int.MinValue and <= int.MaxValue ? new BsonInt32((int)n) : new BsonInt64(n);

    private static BsonValue Evaluate(BsonDocument doc, BsonValue expression)
    {
        if (expression.IsString && expression.AsString.StartsWith('$'))
            return Lookup(doc, expression.AsString[1..]).FirstOrDefault() ?? BsonNull.Value;
        if (expression is BsonDocument fields)
            return new BsonDocument(fields.Select(f => new BsonElement(f.Name, Evaluate(doc, f.Value))));
        return expression;
    }

    private static BsonDocument Project(BsonDocument doc, BsonDocument projection)
    {
        var included = projection.Where(e => e.Name != "_id" && e.Value.ToBoolean()).Select(e => e.Name).ToList();
        var excluded = projection.Where(e => !e.Value.ToBoolean()).Select(e => e.Name).ToHashSet();
        var result = new BsonDocument();
        foreach (var element in doc)
        {
            var keep = included.Count > 0 ? element.Name == "_id" || included.Contains(element.Name) : true;
            if (keep && !excluded.Contains(element.Name))
                result.Add(element);
        }
        return result;
    }

    private BsonDocument ListCollections(string db, BsonDocument command)
    {
        var nameOnly = command.GetValue("nameOnly", false).ToBoolean();
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        var infos = (_dbs.TryGetValue(db, out var collections) ? collections.Keys : Enumerable.Empty<string>())
            .Select(n => nameOnly
                ? new BsonDocument { { "name", n }, { "type", "collection" } }
                : new BsonDocument
                {
                    { "name", n }, { "type", "collection" }, { "options", new BsonDocument() },
                    { "info", new BsonDocument("readOnly", false) },
                    { "idIndex", new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } }
                })
            .Where(d => Matches(d, filter, null))
            .ToList();
        return Cursor($"{db}.$cmd.listCollections", infos);
    }

    private BsonDocument ListDatabases() => Ok(new BsonDocument
    {
        { "databases", new BsonArray(_dbs.Keys.Select(n => new BsonDocument { { "name", n }, { "sizeOnDisk", 0L }, { "empty", false } })) },
        { "totalSize", 0L }
    });

    private BsonDocument Create(string db, BsonDocument command)
    {
        // As MongoDB 7.0 does, creating a collection that already exists with the same (here: no) options succeeds.
        Collection(db, command[0].AsString, create: true);
        return Ok();
    }

    private BsonDocument CreateIndexes(string db, BsonDocument command)
    {
        var name = command[0].AsString;
        var created = Collection(db, name) == null;
        var collection = Collection(db, name, create: true);
        var before = collection.Indexes.Count;
        foreach (var spec in command["indexes"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            var key = spec["key"].AsBsonDocument;
            var indexName = spec["name"].AsString;
            var wanted = new BsonDocument("v", 2).AddRange(spec.Where(e => e.Name != "v" && e.Name != "background"));
            var sameName = collection.Indexes.FirstOrDefault(i => i["name"] == indexName);
            var sameKey = collection.Indexes.FirstOrDefault(i => i["key"].Equals(key) || IsText(key) && IsText(i["key"].AsBsonDocument));
            if (sameName != null && sameName.Equals(wanted))
                continue;
            if (sameName != null && !sameName["key"].Equals(key))
                throw new MongoError(86, "IndexKeySpecsConflict", $"An existing index has the same name as the requested index. Requested index: {wanted}, existing index: {sameName}");
            if (sameName != null || sameKey != null)
                throw new MongoError(85, "IndexOptionsConflict", $"An equivalent index already exists with a different name and options. Requested index: {wanted}, existing index: {sameName ?? sameKey}");
            collection.Indexes.Add(wanted);
        }
        var reply = new BsonDocument
        {
            { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count }, { "createdCollectionAutomatically", created }
        };
        if (before == collection.Indexes.Count)
            reply["note"] = "all indexes already exist";
        return Ok(reply);
    }

    private static bool IsText(BsonDocument key) => key.Values.Any(v => v == "text");

    private BsonDocument ListIndexes(string db, BsonDocument command)
    {
        var name = command[0].AsString;
        var collection = Collection(db, name) ?? throw new MongoError(26, "NamespaceNotFound", $"ns does not exist: {db}.{name}");
        return Cursor($"{db}.{name}", collection.Indexes.Select(i => i.DeepClone().AsBsonDocument).ToList());
    }

    private BsonDocument Drop(string db, BsonDocument command)
    {
        var name = command[0].AsString;
        var collection = Collection(db, name) ?? throw new MongoError(26, "NamespaceNotFound", "ns not found");
        _dbs[db].Remove(name);
        return Ok(new BsonDocument { { "nIndexesWas", collection.Indexes.Count }, { "ns", $"{db}.{name}" } });
    }

    private BsonDocument DropDatabase(string db)
    {
        _dbs.Remove(db);
        return Ok(new BsonDocument("dropped", db));
    }

    private BsonDocument Delete(string db, BsonDocument command)
    {
        var collection = Collection(db, command[0].AsString);
        var n = 0;
        foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
        {
            var matched = Select(collection, delete["q"].AsBsonDocument).ToList();
            if (delete.GetValue("limit", 0).ToInt32() == 1)
                matched = matched.Take(1).ToList();
            foreach (var doc in matched)
                collection.Docs.Remove(doc);
            n += matched.Count;
        }
        return Ok(new BsonDocument("n", n));
    }

    // The documents of the collection (or of an earlier pipeline stage) that match the filter.
    private static IEnumerable<BsonDocument> Select(MongoCollection collection, BsonDocument filter, IEnumerable<BsonDocument> docs = null)
    {
        if (collection == null)
            return Array.Empty<BsonDocument>();
        List<string> textFields = null;
        if (UsesText(filter))
        {
            textFields = collection.Indexes
                .SelectMany(i => i["key"].AsBsonDocument.Where(k => k.Value == "text").Select(k => k.Name)
                    .Concat(i.GetValue("weights", new BsonDocument()).AsBsonDocument.Names))
                .Distinct().ToList();
            if (textFields.Count == 0)
                throw new MongoError(27, "IndexNotFound", "text index required for $text query");
        }
        return (docs ?? collection.Docs).Where(d => Matches(d, filter, textFields)).ToList();
    }

    private static bool UsesText(BsonDocument filter) =>
        filter.Any(e => e.Name == "$text" || e.Name is "$and" or "$or" or "$nor" && e.Value.AsBsonArray.Any(f => UsesText(f.AsBsonDocument)));

    private static bool Matches(BsonDocument doc, BsonDocument filter, List<string> textFields)
    {
        foreach (var element in filter)
        {
            var ok = element.Name switch
            {
                "$and" => element.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument, textFields)),
                "$or" => element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument, textFields)),
                "$nor" => !element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument, textFields)),
                "$text" => TextMatches(doc, element.Value.AsBsonDocument, textFields),
                "$comment" => true,
                _ when element.Name.StartsWith('$') => throw new MongoError(2, "BadValue", $"unknown top level operator: {element.Name}"),
                _ => FieldMatches(Lookup(doc, element.Name), element.Value)
            };
            if (!ok)
                return false;
        }
        return true;
    }

    private static bool FieldMatches(List<BsonValue> values, BsonValue condition)
    {
        if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
            return operators.All(op => OperatorMatches(values, op.Name, op.Value));
        return EqualsAny(values, condition);
    }

    private static bool OperatorMatches(List<BsonValue> values, string op, BsonValue arg) => op switch
    {
        "$eq" => EqualsAny(values, arg),
        "$ne" => !EqualsAny(values, arg),
        "$gt" => Candidates(values).Any(v => TypeClass(v) == TypeClass(arg) && Compare(v, arg) > 0),
        "$gte" => Candidates(values).Any(v => TypeClass(v) == TypeClass(arg) && Compare(v, arg) >= 0),
        "$lt" => Candidates(values).Any(v => TypeClass(v) == TypeClass(arg) && Compare(v, arg) < 0),
        "$lte" => Candidates(values).Any(v => TypeClass(v) == TypeClass(arg) && Compare(v, arg) <= 0),
        "$in" => arg.AsBsonArray.Any(a => EqualsAny(values, a)),
        "$nin" => !arg.AsBsonArray.Any(a => EqualsAny(values, a)),
        "$exists" => values.Count > 0 == arg.ToBoolean(),
        "$not" => !FieldMatches(values, arg),
        _ => throw new MongoError(2, "BadValue", $"unknown operator: {op}")
    };

    // A field matches a value when it equals it, or when it is an array with an element that equals it;
    // null also matches a missing field.
    private static bool EqualsAny(List<BsonValue> values, BsonValue wanted) =>
        values.Count == 0 ? wanted.IsBsonNull : values.Concat(Candidates(values)).Any(v => Equal(v, wanted));

    private static IEnumerable<BsonValue> Candidates(List<BsonValue> values) =>
        values.SelectMany(v => v is BsonArray array ? array.AsEnumerable() : new[] { v });

    // The values at a dotted path; arrays on the way are walked element by element.
    private static List<BsonValue> Lookup(BsonValue current, string path) => Lookup(current, path.Split('.'), 0);

    private static List<BsonValue> Lookup(BsonValue current, string[] parts, int i)
    {
        if (i == parts.Length)
            return new List<BsonValue> { current };
        if (current is BsonDocument doc)
            return doc.TryGetValue(parts[i], out var value) ? Lookup(value, parts, i + 1) : new List<BsonValue>();
        if (current is BsonArray array)
        {
            if (int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                return index < array.Count ? Lookup(array[index], parts, i + 1) : new List<BsonValue>();
            return array.OfType<BsonDocument>().SelectMany(d => Lookup(d, parts, i)).ToList();
        }
        return new List<BsonValue>();
    }

    // MongoDB's order of types; values of different classes never compare equal and ranges stay within a class.
    private static int TypeClass(BsonValue v) => v.BsonType switch
    {
        BsonType.MinKey => 0,
        BsonType.Null or BsonType.Undefined => 1,
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 2,
        BsonType.String or BsonType.Symbol => 3,
        BsonType.Document => 4,
        BsonType.Array => 5,
        BsonType.Binary => 6,
        BsonType.ObjectId => 7,
        BsonType.Boolean => 8,
        BsonType.DateTime => 9,
        BsonType.Timestamp => 10,
        BsonType.RegularExpression => 11,
        BsonType.MaxKey => 13,
        _ => 12
    };

    private static int Compare(BsonValue a, BsonValue b)
    {
        var byClass = TypeClass(a).CompareTo(TypeClass(b));
        if (byClass != 0)
            return byClass;
        if (a.IsNumeric)
            return (a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64) ? a.ToInt64().CompareTo(b.ToInt64()) : a.ToDouble().CompareTo(b.ToDouble());
        if (TypeClass(a) == 3)
            return string.CompareOrdinal(a.IsString ? a.AsString : a.AsBsonSymbol.Name, b.IsString ? b.AsString : b.AsBsonSymbol.Name);
        if (TypeClass(a) == 1)
            return 0;
        return a.CompareTo(b);
    }

    private static bool Equal(BsonValue a, BsonValue b) => TypeClass(a) == TypeClass(b) && Compare(a, b) == 0;

    private static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument spec)
    {
        IOrderedEnumerable<BsonDocument> ordered = null;
        var comparer = Comparer<BsonValue>.Create(Compare);
        foreach (var key in spec.Where(k => k.Value.IsNumeric)) // {$meta: "textScore"} keys do not order here
        {
            var descending = key.Value.ToDouble() < 0;
            Func<BsonDocument, BsonValue> selector = d => SortKey(d, key.Name, descending);
            ordered = ordered == null
                ? descending ? docs.OrderByDescending(selector, comparer) : docs.OrderBy(selector, comparer)
                : descending ? ordered.ThenByDescending(selector, comparer) : ordered.ThenBy(selector, comparer);
        }
        return ordered?.ToList() ?? docs;
    }

    // An array sorts by its smallest element ascending and by its largest descending; a missing field as null.
    private static BsonValue SortKey(BsonDocument doc, string path, bool descending)
    {
        var values = Candidates(Lookup(doc, path)).ToList();
        if (values.Count == 0)
            return BsonNull.Value;
        return descending ? values.Max(Comparer<BsonValue>.Create(Compare)) : values.Min(Comparer<BsonValue>.Create(Compare));
    }

    // $text without a language: words of the indexed fields, compared without case and diacritics unless
    // asked; any positive term matches, every quoted phrase must occur, no negated term may occur.
    private static bool TextMatches(BsonDocument doc, BsonDocument text, List<string> fields)
    {
        var caseSensitive = text.GetValue("$caseSensitive", false).ToBoolean();
        var diacriticSensitive = text.GetValue("$diacriticSensitive", false).ToBoolean();
        string Normalize(string s)
        {
            if (!caseSensitive)
                s = s.ToLowerInvariant();
            if (!diacriticSensitive)
                s = new string(s.Normalize(NormalizationForm.FormD)
                    .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
            return s;
        }

        var contents = fields.SelectMany(f => f == "$**" ? AllStrings(doc) : Candidates(Lookup(doc, f)).Where(v => v.IsString).Select(v => v.AsString))
            .Select(Normalize).ToList();
        var words = contents.SelectMany(Words).ToHashSet();

        var parts = text["$search"].AsString.Split('"');
        var phrases = parts.Where((_, i) => i % 2 == 1).Select(Normalize).Where(p => p.Length > 0).ToList();
        var terms = parts.Where((_, i) => i % 2 == 0).SelectMany(p => p.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToList();
        var negated = terms.Where(t => t.StartsWith('-')).SelectMany(t => Words(Normalize(t[1..])));
        var positive = terms.Where(t => !t.StartsWith('-')).SelectMany(t => Words(Normalize(t))).ToList();

        if (negated.Any(words.Contains) || phrases.Any(p => !contents.Any(c => c.Contains(p, StringComparison.Ordinal))))
            return false;
        return phrases.Count > 0 || positive.Any(words.Contains);
    }

    private static IEnumerable<string> Words(string s) => Regex.Split(s, @"[^\p{L}\p{N}\p{M}]+").Where(w => w.Length > 0);

    private static IEnumerable<string> AllStrings(BsonValue value) => value switch
    {
        BsonString s => new[] { s.Value },
        BsonDocument d => d.Values.SelectMany(AllStrings),
        BsonArray a => a.SelectMany(AllStrings),
        _ => Array.Empty<string>()
    };
}
