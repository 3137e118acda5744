/*
 * Restores one audited entity, and optionally the rows whose audit entries name it as a parent, to
 * the state it had at a point in its history, or only previews that restore. The request is
 * checked first, and the matching audit entries are loaded, limited to one unit when a scope is
 * given. The entries are grouped per row, and each group is turned into a single insert, update or
 * delete plan from that row's own entries. Preview stops there. Restore applies all plans in one
 * transaction under an audit scope that records the restore's origin and reason.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrasaRixDB.Audit;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.Audit;
using MelviLin.Interfaces;
using MelviLin.Services.Common;

namespace MelviLin.Services.Audit;

/// <summary>
/// EF implementation of <see cref="IAuditRestoreService"/>.
/// </summary>
/// <remarks>
/// The history contains full snapshots, hence no replay: the state at an instant is taken from
/// the old values of every row's entries after that instant, the oldest value per column winning.
/// Columns without audit data keep their current value.
///
/// With <see cref="AuditRestoreRequest.IncludeChildren"/>, entries whose
/// <see cref="AuthAuditLog.Parents"/> contain the requested entity are restored along with it.
/// </remarks>
public class AuditRestoreService : IAuditRestoreService
{
    /// <summary>
    /// Database context: gives both the audit log set and, through Instance, the EF context used
    /// for model lookups, finds and saves.
    /// </summary>
    private IAuthApplicationDbContext ats;
    /// <summary>
    /// Used only to look up an IAuditContextProvider when no ambient audit scope exists.
    /// </summary>
    private IServiceProvider att;

    /// <summary>
    /// Placeholder that marks a masked column's value in the history; such a value cannot be
    /// written back.
    /// </summary>
    private const string Masked = "***";
    /// <summary>
    /// Written as SourceApp on the audit entries produced by an applied restore.
    /// </summary>
    private const string RestoreSourceName = "AuditRestore";

    public AuditRestoreService(IAuthApplicationDbContext db, IServiceProvider services)
    {
        ats = db;
        att = services;
    }

    public Task<AuditRestoreResult> PreviewAsync(AuditRestoreRequest request, int? unitScope)
        => RunAsync(request, unitScope, apply: false);

    public Task<AuditRestoreResult> RestoreAsync(AuditRestoreRequest request, int? unitScope)
        => RunAsync(request, unitScope, apply: true);

    /// <summary>
    /// Shared by preview and restore; apply decides whether the planned operations are written or
    /// only returned.
    /// </summary>
    private async Task<AuditRestoreResult> RunAsync(AuditRestoreRequest request, int? unitScope, bool apply)
    {
        if (string.IsNullOrWhiteSpace(request.EntityType) || string.IsNullOrWhiteSpace(request.EntityId))
            return AuditRestoreResult.Fail("EntityType and EntityId are required.");
        // Both null or both set make the two sides equal, so the request is refused.
        if ((request.RestoreToTimestamp is null) == (request.RestoreBeforeAuditId is null))
            return AuditRestoreResult.Fail("Provide exactly one of RestoreToTimestamp and RestoreBeforeAuditId.");
        if (apply && string.IsNullOrWhiteSpace(request.Reason))
            return AuditRestoreResult.Fail("A reason is required.");

        var typeName = request.EntityType.Trim();
        var entityId = request.EntityId.Trim();

        var context = ats.Instance;

        var entityType = ResolveEntityType(typeName);
        if (entityType is null)
            return AuditRestoreResult.Fail($"'{typeName}' is not an audited entity.");

        IQueryable<AuthAuditLog> entries = ats.AuthAuditLogs.AsNoTracking();
        if (request.RestoreBeforeAuditId is { } anchorId)
        {
            // The anchor must exist, otherwise a non-existent Id would still select every later
            // entry.
            var anchor = await ats.AuthAuditLogs.AnyAsync(a => a.Id == anchorId, default);
            if (!anchor)
                return AuditRestoreResult.Fail("The audit entry was not found.");

            // Id >= anchor includes the anchor entry itself, so the restored state is the one just
            // before that entry was written.
            entries = entries.Where(a => a.Id >= anchorId);
        }
        else
        {
            var timestamp = request.RestoreToTimestamp!.Value.AsUtc();

            // If the table was cleaned up, the state before its earliest surviving entry
            // is lost - refusing is better than a half-empty restore.
            var earliest = await ats.AuthAuditLogs.MinAsync(a => (DateTime?)a.CreatedAt);
            // A null minimum means the audit table is empty; a timestamp equal to the earliest
            // entry is still accepted.
            if (earliest is null || timestamp < earliest)
                return AuditRestoreResult.Fail($"The audit history only starts at {earliest:u}; an earlier state cannot be reconstructed.");

            // Strictly later: entries created exactly at the timestamp count as already applied at
            // that instant.
            entries = entries.Where(a => a.CreatedAt > timestamp);
        }
        // A one-element JSON array; PostgreSQL jsonb containment matches any Parents array holding
        // an element with this EntityType and EntityId, even if that element has more fields.
        var parent = JsonConvert.SerializeObject(new[] { new { EntityType = typeName, EntityId = entityId } });
        if (request.IncludeChildren)
            entries = entries.Where(a => (a.EntityType == typeName && a.EntityId == entityId)
                || Microsoft.EntityFrameworkCore.NpgsqlJsonDbFunctionsExtensions.JsonContains(EF.Functions, a.Parents, parent));
        else
            entries = entries.Where(a => a.EntityType == typeName && a.EntityId == entityId);

        var rows = await entries.ToListAsync();
        if (rows.Count == 0)
            return AuditRestoreResult.Fail("Nothing to restore: the entity has no audited changes after that point.");

        // Every loaded row, children included, must carry the given unit; one mismatch refuses the
        // whole request. A null scope skips the check.
        if (unitScope is not null && rows.Any(r => r.EntityUnitId != unitScope))
            return AuditRestoreResult.Fail("The entity belongs to another unit.");

        var result = new AuditRestoreResult();
        var operations = new List<Operation>();
        // Each (type, id) pair is planned on its own; isRoot marks the requested entity so
        // ApplyAsync can order inserts and deletes around it.
        foreach (var group in rows.GroupBy(r => (r.EntityType, r.EntityId)))
        {
            var operation = await PlanAsync(group.Key.EntityType, group.Key.EntityId,
                isRoot: group.Key.EntityType == typeName && group.Key.EntityId == entityId,
                group.OrderByDescending(r => r.Id).ToList(), result);
            if (operation is not null)
                operations.Add(operation);
        }

        if (result.Err)
            return result;

        result.Operations = operations.Select(o => o.Dto).ToList();
        // Preview and empty plans return here with the operation list but no database writes.
        if (!apply || operations.Count == 0)
            return result;

        return await ApplyAsync(operations, request.Reason!.Trim(), result);
    }

    /// <summary>
    /// Determines what has to happen to one row, from its own history alone.
    /// </summary>
    private async Task<Operation?> PlanAsync(string typeName, string id, bool isRoot,
        List<AuthAuditLog> newestFirst, AuditRestoreResult result)
    {
        // Child rows may have a type that is no longer audited; they are skipped with a warning
        // instead of failing the run.
        var entityType = ResolveEntityType(typeName);
        if (entityType is null)
        {
            result.Warnings.Add($"{typeName} {id}: not an audited entity any more, skipped.");
            return null;
        }

        // Cannot be null, because ResolveEntityType only returns types carrying AuditedAttribute.
        var attribute = (AuditedAttribute)Attribute.GetCustomAttribute(entityType.ClrType, typeof(AuditedAttribute))!;

        var keyProperty = entityType.FindPrimaryKey()?.Properties;
        if (keyProperty is null || keyProperty.Count != 1)
        {
            result.Warnings.Add($"{typeName} {id}: composite keys cannot be restored, skipped.");
            return null;
        }

        // The key string is converted to the key's type, with a nullable type unwrapped first; for
        // an int key "42" becomes the boxed int 42.
        var key = Convert.ChangeType(id, Nullable.GetUnderlyingType(keyProperty[0].ClrType) ?? keyProperty[0].ClrType, CultureInfo.InvariantCulture);

        // FindAsync also tracks the row, and the update branch below reads its current values
        // through that tracked instance.
        var existing = await ats.Instance.FindAsync(entityType.ClrType, key);
        bool exists = existing is not null;

        var deleted = false;
        var values = new Dictionary<string, JToken>();
        // The walk goes from newest to oldest, so after the loop the flags and values describe the
        // oldest entry in the window, which is the state at the target point. Example: Update(old
        // Name=B), then older Update(old Name=A), leaves Name=A. An Insert in the window means the
        // row did not exist at that point, so its values are dropped; a Delete supplies the full
        // old row.
        foreach (var entry in newestFirst)
        {
            switch (entry.Action)
            {
                case "Insert":
                    exists = false;
                    deleted = false;
                    values.Clear();
                    break;
                case "Update":
                    foreach (var (name, token) in ParseObject(entry.OldValues))
                        values[name] = token; // newest-first, so the oldest value per column wins
                    break;
                case "Delete":
                    exists = true;
                    deleted = true;
                    values = ParseObject(entry.OldValues).ToDictionary(p => p.Key, p => p.Value);
                    break;
            }
        }

        var dto = new AuditRestoreOperation { EntityType = typeName, EntityId = id };

        // The row exists now, but an Insert inside the window shows it did not exist at the target
        // point.
        if (existing is not null && !exists) // reverting an insert
        {
            dto.Action = "Delete";
            return new Operation { EntityType = entityType, Key = key, Action = "Delete", IsRoot = isRoot, Dto = dto };
        }

        // The row is gone now, but a Delete in the window shows it existed; it is recreated from
        // that Delete's full old values, with older updates laid over them.
        if (existing is null && exists)
        {
            if (!deleted)
            {
                result.Warnings.Add($"{typeName} {id}: the row no longer exists and its history does not hold a full copy, skipped.");
                return null;
            }

            dto.Action = "Insert";
            var properties = new Dictionary<string, object?>();
            foreach (var (name, token) in values)
            {
                var property = entityType.FindProperty(name);
                if (property is null)
                {
                    dto.SkippedColumns.Add(name);
                    continue;
                }

                // The primary key is kept even if listed, so the recreated row keeps its original
                // identity.
                if (IsUnrestorable(attribute, property, token) && !property.IsPrimaryKey())
                {
                    dto.SkippedColumns.Add(name);
                    continue;
                }

                properties[name] = ConvertToken(property, token);
                dto.Columns[name] = new AuditRestoreColumn { To = properties[name] };
            }

            if (dto.SkippedColumns.Count > 0)
                result.Warnings.Add($"{typeName} {id}: recreated without {string.Join(", ", dto.SkippedColumns)} (masked in the history).");

            return new Operation { EntityType = entityType, Key = key, Action = "Insert", IsRoot = isRoot, Values = properties, Dto = dto };
        }

        // Neither now nor at the target point does the row exist, so nothing is planned.
        if (existing is null)
            return null;

        dto.Action = "Update";
        var entry2 = ats.Instance.Entry(existing);
        var updated = new Dictionary<string, object?>();
        foreach (var (name, token) in values)
        {
            var property = entityType.FindProperty(name);
            // Key columns are never changed by an update.
            if (property is null || property.IsPrimaryKey()) continue;

            if (IsUnrestorable(attribute, property, token))
            {
                dto.SkippedColumns.Add(name);
                continue;
            }

            var value = ConvertToken(property, token);
            var current = entry2.Property(name).CurrentValue;
            // Boxed values are compared, so a column whose converted old value equals its current
            // one (int 5 against 5) produces no change.
            if (Equals(current, value)) continue;

            updated[name] = value;
            dto.Columns[name] = new AuditRestoreColumn { From = current, To = value };
        }

        // A row whose audited columns all match already is left out of the plan.
        if (updated.Count == 0)
            return null;

        return new Operation { EntityType = entityType, Key = key, Action = "Update", IsRoot = isRoot, Values = updated, Dto = dto };
    }

    /// <summary>
    /// Applies the inserts (root first), then the updates, then the deletes (root last),
    /// in one transaction.
    /// </summary>
    private async Task<AuditRestoreResult> ApplyAsync(List<Operation> operations, string reason, AuditRestoreResult result)
    {
        var context = ats.Instance;

        // The restore writes its own audit entries: the ambient scope attributes them as a
        // new operation and notes the origin and reason.
        using var scope = AuditScope.Begin((AuditScope.Current ?? att
            .GetService<IAuditContextProvider>()?.Current ?? new AuditSource()) with
            {
                SourceApp = RestoreSourceName,
                Reason = reason
            });
        await using var transaction = await context.Database.BeginTransactionAsync();
        try
        {
            // OrderByDescending on a bool puts true first, so the root insert is tracked before
            // its children's.
            foreach (var operation in operations.Where(o => o.Action == "Insert").OrderByDescending(o => o.IsRoot))
            {
                // Needs a parameterless constructor; the values, key included, are set before the
                // entry is marked Added.
                var entity = Activator.CreateInstance(operation.EntityType.ClrType)!;
                var entry = context.Entry(entity);
                foreach (var (name, value) in operation.Values)
                    entry.Property(name).CurrentValue = value;

                entry.State = EntityState.Added;
            }

            foreach (var operation in operations.Where(o => o.Action == "Update"))
            {
                // The row was already found and tracked while planning, so this normally returns
                // that instance; a row that has since vanished is skipped.
                var entity = await context.FindAsync(operation.EntityType.ClrType, operation.Key!);
                if (entity is null)
                    continue;

                var entry = context.Entry(entity);
                foreach (var (name, value) in operation.Values)
                    entry.Property(name).CurrentValue = value;

                // UpdatedAt is set only when it is a nullable DateTime, and Version is incremented
                // only when it is an int; other shapes are left alone.
                var updatedAt = entry.Metadata.FindProperty(nameof(DatabaseEntity.UpdatedAt));
                if (updatedAt?.ClrType == typeof(DateTime?))
                    entry.Property(nameof(DatabaseEntity.UpdatedAt)).CurrentValue = DateTime.UtcNow;

                var version = entry.Metadata.FindProperty(nameof(DatabaseEntity.Version));
                if (version?.ClrType == typeof(int))
                    entry.Property(nameof(DatabaseEntity.Version)).CurrentValue = (int)entry.Property(nameof(DatabaseEntity.Version)).CurrentValue! + 1;
            }

            // OrderBy on a bool puts false first, so children are removed before the root.
            foreach (var operation in operations.Where(o => o.Action == "Delete").OrderBy(o => o.IsRoot))
            {
                var entity = await context.FindAsync(operation.EntityType.ClrType, operation.Key!);
                if (entity is not null)
                    context.Remove(entity);
            }

            // A single SaveChangesAsync inside the transaction writes all inserts, updates and
            // deletes together, or none of them.
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            result.Applied = true;
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            // Rollback leaves the Added, Modified and Deleted entries tracked; clearing them stops
            // a later SaveChanges on the same context from writing them.
            context.ChangeTracker.Clear();
            return AuditRestoreResult.Fail("The restore failed and nothing was changed: " + ex.GetBaseException().Message);
        }

        return result;
    }

    /// <summary>
    /// Matches on the CLR type's simple name only, case-sensitively, and only among types carrying
    /// AuditedAttribute; the first match wins.
    /// </summary>
    private IEntityType? ResolveEntityType(string name)
        => ats.Instance.Model.GetEntityTypes().FirstOrDefault(t => t.ClrType.Name == name
            && Attribute.IsDefined(t.ClrType, typeof(AuditedAttribute)));

    /// <summary>
    /// NoRestore and Ignore columns are always skipped; a Mask column is skipped only when its
    /// history value is the placeholder string, so a real value is still restored.
    /// </summary>
    private static bool IsUnrestorable(AuditedAttribute attribute, IProperty property, JToken token)
        => attribute.NoRestore.Contains(property.Name)
           || attribute.Ignore.Contains(property.Name)
           || (attribute.Mask.Contains(property.Name) && token.Type == JTokenType.String && (string)token! == Masked);

    /// <summary>
    /// Null, empty or blank JSON yields no columns; DateParseHandling.None keeps dates as their
    /// original strings for ConvertToken to parse.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JToken?>> ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        // The object is loaded completely and copied into a list before the reader is disposed.
        return JObject.Load(reader).Properties().Select(p => new KeyValuePair<string, JToken?>(p.Name, p.Value)).ToList();
    }

    /// <summary>
    /// Converts a history value to the column's type. Dates become UTC for a
    /// <c>timestamp with time zone</c> column and unspecified-kind otherwise.
    /// </summary>
    private static object? ConvertToken(IProperty property, JToken token)
    {
        // A JSON null becomes a null column value whatever the column type.
        if (token.Type == JTokenType.Null)
            return null;

        var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        if (type == typeof(DateTime))
        {
            // RoundtripKind gives Utc for a trailing Z, Local for an explicit offset and
            // Unspecified when neither is present.
            var value = DateTime.Parse(token.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return property.FindRelationalTypeMapping()?.StoreType.Contains("with time zone", StringComparison.OrdinalIgnoreCase) == true
                ? value.AsUtc()
                : DateTime.SpecifyKind(value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value, DateTimeKind.Unspecified);
        }

        // Non-date values are converted to the declared type, nullable included.
        return token.ToObject(property.ClrType);
    }

    /// <summary>
    /// One planned change: Values holds every restorable column for an insert, only the changed
    /// columns for an update, and stays empty for a delete.
    /// </summary>
    private sealed class Operation
    {
        public required IEntityType EntityType { get; init; }

        /// <summary>
        /// Identifies the row.
        /// </summary>
        public object? Key { get; init; }
        public required string Action { get; init; }
        public bool IsRoot { get; init; }
        public Dictionary<string, object?> Values { get; init; } = new();
        public required AuditRestoreOperation Dto { get; init; }
    }
}
