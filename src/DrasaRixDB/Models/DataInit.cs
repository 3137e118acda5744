/*
 * Seeds the base rows that services look up: languages, Razor e-mail templates read from disk, API
 * types, currencies and permissions. Insert runs the groups in a fixed order and returns one
 * summary line per group with its insert count. Languages go first because the template step maps
 * file language codes to language ids that must already be saved. Each group checks for existing
 * rows before adding and saves on the shared context itself, so a rerun inserts only what is
 * missing.
 */
using DrasaRixDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;

namespace DrasaRixDB.Models;

// Base data the services read by name or id. Every group is idempotent: existing rows are kept.
public static class DataInit
{
    // E-mail templates ship as EmailTemplates/<Name>.<languageCode>.cshtml; the first line carries the
    // subject as a Razor comment: @* Subject: ... *@
    private const string TemplateFolder = "EmailTemplates";
    private const string SubjectPrefix = "@* Subject:";

    /// <summary>
    /// An exception in one group stops the rest, but the groups before it have already saved their
    /// rows.
    /// </summary>
    public static List<string> Insert(IAuthApplicationDbContext db)
    {
        return new List<string>
        {
            "Languages: " + InsertLanguages(db),
            InsertEmailTemplates(db),
            "ApiTypes: " + InsertApiTypes(db),
            "Currencies: " + InsertCurrencies(db),
            "Permissions: " + InsertPermissions(db)
        };
    }

    private static int InsertLanguages(IAuthApplicationDbContext db)
    {
        var languages = new[]
        {
            new AuthLanguage { Id = 1, Code = "ro", Name = "Romanian", NativeName = "Română", ShortName = "RO", Isoname = "Romanian", Isocode = "ro-RO", Active = true, IsDefault = 1, IsAccepted = true },
            new AuthLanguage { Id = 2, Code = "en", Name = "English", NativeName = "English", ShortName = "EN", Isoname = "English", Isocode = "en-US", Active = true, IsDefault = 0, IsAccepted = true }
        };

        int inserted = 0;
        // Set when at least one language keeps its hard-coded id; only then does the sequence need
        // to be moved.
        bool explicitIds = false;
        foreach (var language in languages)
        {
            if (db.AuthLanguages.Any(l => l.Code == language.Code))
            {
                continue;
            }
            // Callers default to language id 1 (ro); the id is kept only while it is free.
            if (db.AuthLanguages.Any(l => l.Id == language.Id))
            {
                // The fixed id is already held by another row, so it is reset to the int default
                // instead of being sent again.
                language.Id = 0;
            }
            else
            {
                explicitIds = true;
            }
            // Keeps a single default language: if any stored row already has IsDefault 1, ro is
            // inserted as non-default.
            if (language.IsDefault == 1 && db.AuthLanguages.Any(l => l.IsDefault == 1))
            {
                language.IsDefault = 0;
            }
            db.AuthLanguages.Add(language);
            inserted++;
        }
        // One save for both languages, before SyncIdentity reads MAX of the id column.
        db.Instance.SaveChanges();

        if (explicitIds)
        {
            SyncIdentity<AuthLanguage>(db);
        }
        return inserted;
    }

    private static string InsertEmailTemplates(IAuthApplicationDbContext db)
    {
        // Templates are read from the folder next to the running binaries; a missing folder is
        // reported in the summary line instead of throwing, and nothing is saved.
        string folder = Path.Combine(AppContext.BaseDirectory, TemplateFolder);
        if (!Directory.Exists(folder))
        {
            return $"EmailTemplates: 0 ({folder} not found)";
        }

        // Codes are lower-cased and duplicates collapse to the smallest id, so rows coded "RO" and
        // "ro" both map the suffix "ro" to the lower id. ToList runs first, so the grouping
        // happens in memory.
        var languageIds = db.AuthLanguages
            .Where(l => l.Code != null)
            .ToList()
            .GroupBy(l => l.Code.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Min(l => l.Id));

        int inserted = 0;
        // Ordinal sorting keeps the insert order the same on every file system.
        foreach (string file in Directory.GetFiles(folder, "*.cshtml").OrderBy(f => f, StringComparer.Ordinal))
        {
            // WelcomeUser.ro.cshtml -> name "WelcomeUser", language "ro"
            string[] parts = Path.GetFileNameWithoutExtension(file).Split('.');
            // Skips names without exactly one dot, e.g. "Welcome.User.ro" splits into three parts,
            // and suffixes that match no language code.
            if (parts.Length != 2 || !languageIds.TryGetValue(parts[1].ToLowerInvariant(), out int languageId))
            {
                continue;
            }
            string name = parts[0];
            // An existing template for the same name and language is kept as it is, even if the
            // file has changed.
            if (db.AuthRazorEmailTemplates.Any(t => t.Name == name && t.LanguageId == languageId))
            {
                continue;
            }

            (string subject, string body) = ReadTemplate(file);
            db.AuthRazorEmailTemplates.Add(new AuthRazorEmailTemplate
            {
                Name = name,
                LanguageId = languageId,
                Subject = subject,
                Body = body
            });
            inserted++;
        }
        db.Instance.SaveChanges();
        return "EmailTemplates: " + inserted;
    }

    private static (string Subject, string Body) ReadTemplate(string file)
    {
        // Strips a leading byte-order mark so the subject prefix check can match.
        string text = File.ReadAllText(file).TrimStart('\uFEFF');
        // Only '\n' is searched; a '\r' before it is removed by Trim on the first line.
        int lineEnd = text.IndexOf('\n');
        string firstLine = (lineEnd < 0 ? text : text.Substring(0, lineEnd)).Trim();
        // Without a well-formed subject comment, the subject falls back to the name part of the
        // file name, and the whole text, first line included, becomes the body.
        if (!firstLine.StartsWith(SubjectPrefix, StringComparison.Ordinal) || !firstLine.EndsWith("*@", StringComparison.Ordinal))
        {
            return (Path.GetFileNameWithoutExtension(file).Split('.')[0], text);
        }
        // For "@* Subject: Welcome *@" the prefix is 11 characters and the line is 22, so
        // Substring(11, 9) gives " Welcome " and Trim makes it "Welcome".
        string subject = firstLine.Substring(SubjectPrefix.Length, firstLine.Length - SubjectPrefix.Length - 2).Trim();
        // A file that holds only the subject line gets an empty body.
        string body = lineEnd < 0 ? string.Empty : text.Substring(lineEnd + 1);
        return (subject, body);
    }

    private static int InsertApiTypes(IAuthApplicationDbContext db)
    {
        // Names looked up (case-insensitively) by the credential code: MessagingService, UnitDetailsService,
        // UnitDetailsMigrationService, BudgetStatementService.
        string[] names = { "SendGrid", "OptiVoice", "Captcha", "Netopia", "OpenAI", "AzureOcr", "AzureBlobStorage", "PELVAVIOExtrase" };

        // Names are pulled into memory and compared lower-cased, so a stored "sendgrid" blocks
        // adding "SendGrid".
        var existing = db.AuthApiTypes.Select(t => t.Name).ToList()
            .Where(n => n != null)
            .Select(n => n.ToLowerInvariant())
            .ToHashSet();

        int inserted = 0;
        foreach (string name in names.Where(n => !existing.Contains(n.ToLowerInvariant())))
        {
            db.AuthApiTypes.Add(new AuthApiType { Name = name });
            inserted++;
        }
        db.Instance.SaveChanges();
        return inserted;
    }

    private static int InsertCurrencies(IAuthApplicationDbContext db)
    {
        var currencies = new[]
        {
            new AuthCurrency { Code = "RON", NativeName = "Leu românesc" },
            new AuthCurrency { Code = "EUR", NativeName = "Euro" }
        };

        int inserted = 0;
        foreach (var currency in currencies)
        {
            // Codes are compared exactly as the database compares them, unlike the
            // case-insensitive API type check.
            if (db.AuthCurrencies.Any(c => c.Code == currency.Code))
            {
                continue;
            }
            db.AuthCurrencies.Add(currency);
            inserted++;
        }
        db.Instance.SaveChanges();
        return inserted;
    }

    private static int InsertPermissions(IAuthApplicationDbContext db)
    {
        // Names checked by ThirdPartyService.Resolve.
        var permissions = new[]
        {
            new AuthPermission { Name = "EditCompanies", Description = "Create and edit companies" },
            new AuthPermission { Name = "EditPersons", Description = "Create and edit persons" },
            new AuthPermission { Name = "EditBankAccounts", Description = "Create and edit bank accounts" }
        };

        int inserted = 0;
        foreach (var permission in permissions)
        {
            // Matched by exact name; an existing permission keeps its own description.
            if (db.AuthPermissions.Any(p => p.Name == permission.Name))
            {
                continue;
            }
            db.AuthPermissions.Add(permission);
            inserted++;
        }
        db.Instance.SaveChanges();
        return inserted;
    }

    // Rows inserted with explicit ids leave the PostgreSQL identity sequence behind; move it past them.
    private static void SyncIdentity<TEntity>(IAuthApplicationDbContext db)
    {
        // Providers other than PostgreSQL have no sequence to move, so the method returns without
        // doing anything.
        if (!db.Instance.Database.IsNpgsql())
        {
            return;
        }
        var entityType = db.Instance.Model.FindEntityType(typeof(TEntity));
        string schema = entityType.GetSchema();
        // Schema and table are double-quoted so mixed-case names survive, and the name is passed
        // to pg_get_serial_sequence as a literal with its single quotes doubled.
        string table = (schema == null ? string.Empty : $"\"{schema}\".") + $"\"{entityType.GetTableName()}\"";
        // Only the first key column is used.
        string column = entityType.FindPrimaryKey().Properties[0].GetColumnName();
        // setval sets the sequence to MAX of the id column, or 1 on an empty table, so the next
        // generated id follows it; with ids 1 and 2 the sequence becomes 2 and the next insert
        // gets 3.
        string sql = $"SELECT setval(pg_get_serial_sequence('{table.Replace("'", "''")}', '{column}'), "
                   + $"(SELECT COALESCE(MAX(\"{column}\"), 1) FROM {table}))";
        db.Instance.Database.ExecuteSqlRaw(sql);
    }
}
