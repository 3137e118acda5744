/*
 * Sends Firebase Cloud Messaging notifications to topics on behalf of separate tenants (units),
 * each with its own service-account credential row in the database. Every send first loads the
 * unit's single active credential, then gets a FirebaseMessaging client from a process-wide cache
 * keyed by unitId, rebuilding the named FirebaseApp when the row's UpdatedAt is newer than the
 * cached one. User and general sends only compute a topic name and delegate to SendToTopicAsync.
 * UpsertTenantFcmAsync writes or reactivates the credential row, and its fresh UpdatedAt is what
 * makes later sends rebuild the cached client.
 */
using System.Collections.Concurrent;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Interfaces.Common;

namespace MelviLin.Services
{
    public sealed class FirebaseAdminFcmSenderMultiTenant : IFcmSenderMultiTenant
    {
        private readonly IAuthApplicationDbContext _db;
        private readonly ILogger<FirebaseAdminFcmSenderMultiTenant> _logger;

        // Cached per unitId: FirebaseMessaging + the DB UpdatedAt it corresponds to
        private sealed record CachedMessaging(FirebaseMessaging Messaging, DateTime UpdatedAt, string ProjectId);

        /// <summary>
        /// Static, so the cache outlives each instance of this class and is shared by all of them,
        /// just as FirebaseApp names are process-wide.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedMessaging> Cache = new();
        private static readonly object CacheLock = new();

        public FirebaseAdminFcmSenderMultiTenant(IAuthApplicationDbContext db, ILogger<FirebaseAdminFcmSenderMultiTenant> logger)
        {
            _db = db;
            _logger = logger;
        }

        public Task<string> SendToUserAsync(
            string unitId,
            string userId,
            string title,
            string body,
            IDictionary<string, string>? data = null,
            CancellationToken ct = default)
        {
            // Each user is reached through a per-user topic, so the user's devices must already be
            // subscribed to "user_{userId}".
            var topic = $"user_{userId}";
            return SendToTopicAsync(unitId, topic, title, body, data, ct);
        }

        public async Task<string> SendToGeneralAsync(
            string unitId,
            string title,
            string body,
            string? language = null,
            bool debug = false,
            IDictionary<string, string>? data = null,
            CancellationToken ct = default)
        {
            var cred = await GetActiveCredAsync(unitId, ct);

            // Any environment other than "Production" (case-insensitive) routes to the debug
            // prefix.
            var envIsProd = string.Equals(cred.Environment, "Production", StringComparison.OrdinalIgnoreCase);
            var prefix = envIsProd ? "general" : "debug";

            // Resolve language: request override -> tenant default
            var lang = language ?? cred.DefaultLanguage;

            // build topic e.g. general_ro / general_en / debug_ro
            var topic = prefix;
            // Language is trimmed and lower-cased, but only "ro" or "en" gets a suffix: "RO "
            // gives "general_ro", while "de" or an empty value leaves the bare prefix "general".
            if (!string.IsNullOrWhiteSpace(lang))
            {
                lang = lang.Trim().ToLowerInvariant();
                if (lang == "ro" || lang == "en")
                    topic = $"{prefix}_{lang}";
            }

            // If caller explicitly sets debug=true but env is Production, force debug channel anyway
            if (debug && envIsProd)
                topic = string.IsNullOrWhiteSpace(lang) ? "debug" : $"debug_{lang}";

            // The active credential is fetched here and again inside SendToTopicAsync.
            return await SendToTopicAsync(unitId, topic, title, body, data, ct);
        }


        public async Task<string> SendToTopicAsync(
            string unitId,
            string topic,
            string title,
            string body,
            IDictionary<string, string>? data = null,
            CancellationToken ct = default)
        {
            // Fails with InvalidOperationException before any send if the unit has no active
            // credential.
            var messaging = await GetMessagingForUnitAsync(unitId, ct);
            var msg = BuildMessage(topic, title, body, data);

            try
            {
                var messageId = await messaging.SendAsync(msg, ct).ConfigureAwait(false);
                _logger.LogInformation("FCM sent. Unit={UnitId}, Topic={Topic}, MessageId={MessageId}", unitId, topic, messageId);
                return messageId;
            }
            catch (FirebaseMessagingException ex)
            {
                _logger.LogError(ex, "FCM send failed. Unit={UnitId}, Topic={Topic}, Error={ErrorCode}, Response={Response}",
                    unitId, topic, ex.ErrorCode, ex.HttpResponse?.Content);
                // Firebase errors are logged with the HTTP response body and rethrown as
                // InvalidOperationException carrying the error code, with the original exception
                // as inner.
                throw new InvalidOperationException($"FCM send failed ({ex.ErrorCode}): {ex.Message}", ex);
            }
        }

        private async Task<FirebaseMessaging> GetMessagingForUnitAsync(string unitId, CancellationToken ct)
        {
            // The database read happens outside the lock, so only the cache and app handling is
            // serialized.
            var cred = await GetActiveCredAsync(unitId, ct);

            // Concurrent sends share the static cache and the FirebaseApp names: check, create and
            // delete under one lock
            lock (CacheLock)
            {
                // Return cached messaging if still fresh
                if (Cache.TryGetValue(unitId, out var cached))
                {
                    // If row updated since we cached, rebuild
                    if (cred.UpdatedAt.HasValue && cached.UpdatedAt >= cred.UpdatedAt.Value)
                        return cached.Messaging;
                }

                // Rebuild cache from DB secret
                var appName = $"unit-{unitId}";

                // If app already exists with same name, we should replace it.
                FirebaseApp? existing = null;
                // A lookup that throws is treated as no app with that name.
                try { existing = FirebaseApp.GetInstance(appName); }
                catch { /* not found */ }

                // The old app is deleted only when a cache entry exists and the row is strictly
                // newer; for example, cached at 10:00 and row updated at 10:05. An app found with
                // no cache entry is reused as it is, keeping the credentials it was created with.
                if (existing != null && cached != null && cred.UpdatedAt.HasValue &&
                    cred.UpdatedAt.Value > cached.UpdatedAt)
                {
                    // delete existing so the secret can be updated
                    existing.Delete();
                    // The stale entry is dropped before a new one is written below.
                    Cache.TryRemove(unitId, out _);
                    existing = null;
                }

                FirebaseApp app;
                if (existing == null)
                {
                    // Create from the stored service-account JSON string
                    var googleCred = GoogleCredential.FromJson(cred.CredentialsCiphertext);
                    var options = new AppOptions { Credential = googleCred };

                    app = FirebaseApp.Create(options, appName);
                    // When UpdatedAt is null the cache stamp falls back to local time, but the
                    // fresh check above needs a non-null row timestamp, so such rows never hit the
                    // fast path and go through app lookup and reuse on every send.
                    Cache[unitId] = new CachedMessaging(
                        FirebaseMessaging.GetMessaging(app),
                        cred.UpdatedAt ?? DateTime.Now,
                        cred.ProjectId
                    );
                }
                else
                {
                    // Use existing app
                    var msg = FirebaseMessaging.GetMessaging(existing);
                    Cache[unitId] = new CachedMessaging(
                        msg,
                        cred.UpdatedAt ?? DateTime.Now,
                        cred.ProjectId
                    );
                    // Returns the same client that was just cached, so both branches hand back a
                    // client for the app now registered under appName.
                    return msg;
                }

                return FirebaseMessaging.GetMessaging(app);
            }
        }

        private async Task<AuthFcmServiceAccountCredential> GetActiveCredAsync(string unitId, CancellationToken ct)
        {
            // SingleOrDefaultAsync throws if a unit has more than one active row, so at most one
            // active credential per unit is expected.
            var cred = await _db.AuthFcmServiceAccountCredentials
                .AsNoTracking()
                .Where(x => x.UnitId == unitId && x.Active)
                .SingleOrDefaultAsync(ct);

            if (cred == null)
                throw new InvalidOperationException($"No active FCM credentials found for UnitId='{unitId}'.");

            return cred;
        }

        private static Message BuildMessage(string topic, string title, string body, IDictionary<string, string>? data)
        {
            // Copies the caller's dictionary, turning null values into empty strings; null data
            // gives an empty payload instead of a null Data property.
            var dict = data?.ToDictionary(kv => kv.Key, kv => kv.Value ?? string.Empty) ?? new Dictionary<string, string>();

            // FCM data payload must be strings
            return new Message
            {
                Topic = topic,
                Notification = new Notification
                {
                    Title = title,
                    Body = body
                },
                Data = dict
            };
        }

        public async Task UpsertTenantFcmAsync(
            string unitId,
            string projectId,
            string rawServiceAccountJson,
            string environment = "Production",
            string defaultLanguage = "ro",
            string? updatedBy = null,
            CancellationToken ct = default)
        {
            // The JSON is stored exactly as passed in.
            var ciphertext = rawServiceAccountJson;

            var now = DateTime.UtcNow;

            // Matches on unitId alone, ignoring Active, so an inactive row is updated and
            // reactivated instead of a second row being added. This query is tracked, so the
            // property edits below are picked up on save.
            var row = await _db.AuthFcmServiceAccountCredentials
                .SingleOrDefaultAsync(x => x.UnitId == unitId, ct);

            if (row == null)
            {
                row = new AuthFcmServiceAccountCredential
                {
                    UnitId = unitId,
                    ProjectId = projectId,
                    CredentialsCiphertext = ciphertext,
                    CredentialsIsProtected = true,
                    Environment = environment,
                    DefaultLanguage = defaultLanguage,
                    Active = true,
                    CreatedAt = now,
                    UpdatedAt = now,
                    UpdatedBy = updatedBy
                };

                _db.AuthFcmServiceAccountCredentials.Add(row);
            }
            else
            {
                row.ProjectId = projectId;
                row.CredentialsCiphertext = ciphertext;
                row.CredentialsIsProtected = true;
                row.Environment = environment;
                row.DefaultLanguage = defaultLanguage;
                row.Active = true;
                // The new timestamp is later than the cached one, so the next send for this unit
                // deletes and recreates its FirebaseApp with the new credentials.
                row.UpdatedAt = now;
                row.UpdatedBy = updatedBy;
            }

            // Saves either the added row or the in-place edits; nothing is persisted if this call
            // fails.
            await _db.Instance.SaveChangesAsync(ct);
        }
    }
}
