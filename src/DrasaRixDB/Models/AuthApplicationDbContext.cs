/*
 * Builds the Entity Framework Core model for the Auth* and Common* tables on PostgreSQL, plus the
 * OpenIddict entities, and stores every DateTime as UTC through a converter. OnModelCreating first
 * declares keys, relationships, delete rules, jsonb columns and stored computed columns in five
 * groups. ApplyTableNames then derives Auth* table names from the DbSet property names, and
 * Common* table and column names from the CLR names. The naming step runs last so it covers every
 * entity type registered by then, and its one fixed table name replaces the derived one.
 */
using System.Reflection;
using System.Text;
using DrasaRixDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DrasaRixDB.Models;

public class AuthApplicationDbContext : DbContext, IAuthApplicationDbContext
{
    public AuthApplicationDbContext(DbContextOptions<AuthApplicationDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Returns this same context typed as DbContext, so code holding only the interface reaches the
    /// full DbContext API.
    /// </summary>
    public DbContext Instance => this;

    /// <summary>
    /// DbSet property names are table names: ApplyTableNames turns AuthAddresses into
    /// "auth.addresses", so renaming an Auth* property here renames its table.
    /// </summary>
    public virtual DbSet<AuthAddress> AuthAddresses { get; set; }

    /// <summary>
    /// ApplyTableNames ends by fixing this table's name as "auth.admCounties", replacing any name
    /// derived from this property.
    /// </summary>
    public virtual DbSet<AuthAdministrativeCounty> AuthAdministrativeCounties { get; set; }

    public virtual DbSet<AuthApiCredential> AuthApiCredentials { get; set; }

    public virtual DbSet<AuthApiKey> AuthApiKeys { get; set; }

    public virtual DbSet<AuthApiType> AuthApiTypes { get; set; }

    public virtual DbSet<AuthAuditLog> AuthAuditLogs { get; set; }

    public virtual DbSet<AuthBankAccount> AuthBankAccounts { get; set; }

    public virtual DbSet<AuthBank> AuthBanks { get; set; }

    public virtual DbSet<AuthBaseModule> AuthBaseModules { get; set; }

    public virtual DbSet<AuthBaseModulesTranslation> AuthBaseModulesTranslations { get; set; }

    public virtual DbSet<AuthChangePasswordPendingRequest> AuthChangePasswordPendingRequests { get; set; }

    public virtual DbSet<AuthClient> AuthClients { get; set; }

    /// <summary>
    /// Gives the table name "auth.clientsOlds", taken from this property name as it stands.
    /// </summary>
    public virtual DbSet<AuthClientsOld> AuthClientsOlds { get; set; }

    public virtual DbSet<AuthCommunBuilding> AuthCommunBuildings { get; set; }

    public virtual DbSet<AuthCompany> AuthCompanies { get; set; }

    /// <summary>
    /// Irregular plurals come only from the property name: this one gives
    /// "auth.companyContactPeople", which Plural would never produce from the class name.
    /// </summary>
    public virtual DbSet<AuthCompanyContactPerson> AuthCompanyContactPeople { get; set; }

    public virtual DbSet<AuthCompanyLocation> AuthCompanyLocations { get; set; }

    public virtual DbSet<AuthCompanyVatType> AuthCompanyVatTypes { get; set; }

    public virtual DbSet<AuthConsumable> AuthConsumables { get; set; }

    public virtual DbSet<AuthCurrency> AuthCurrencies { get; set; }

    public virtual DbSet<AuthDepartment> AuthDepartments { get; set; }

    public virtual DbSet<AuthDynamicReport> AuthDynamicReports { get; set; }

    public virtual DbSet<AuthDynamicReportType> AuthDynamicReportTypes { get; set; }

    public virtual DbSet<AuthFcmServiceAccountCredential> AuthFcmServiceAccountCredentials { get; set; }

    public virtual DbSet<AuthGroup> AuthGroups { get; set; }

    public virtual DbSet<AuthLand> AuthLands { get; set; }

    public virtual DbSet<AuthLandOwner> AuthLandOwners { get; set; }

    public virtual DbSet<AuthLandUseCategory> AuthLandUseCategories { get; set; }

    public virtual DbSet<AuthLanguage> AuthLanguages { get; set; }


    public virtual DbSet<AuthLoginAttempt> AuthLoginAttempts { get; set; }

    public virtual DbSet<AuthMigrationDevice> AuthMigrationDevices { get; set; }

    public virtual DbSet<AuthMigrationNonce> AuthMigrationNonces { get; set; }

    public virtual DbSet<AuthModule> AuthModules { get; set; }

    public virtual DbSet<AuthModuleTranslation> AuthModuleTranslations { get; set; }

    public virtual DbSet<AuthNetopiaPayment> AuthNetopiaPayments { get; set; }

    public virtual DbSet<AuthNetopiaPaymentLog> AuthNetopiaPaymentLogs { get; set; }

    public virtual DbSet<AuthNetopiaPaymentPayer> AuthNetopiaPaymentPayers { get; set; }

    public virtual DbSet<AuthPaper> AuthPapers { get; set; }

    public virtual DbSet<AuthPasswordSetupToken> AuthPasswordSetupTokens { get; set; }

    public virtual DbSet<AuthPermission> AuthPermissions { get; set; }

    public virtual DbSet<AuthPerson> AuthPersons { get; set; }

    public virtual DbSet<AuthPersonAddress> AuthPersonAddresses { get; set; }

    public virtual DbSet<AuthPersonPaper> AuthPersonPapers { get; set; }

    public virtual DbSet<AuthPosition> AuthPositions { get; set; }

    public virtual DbSet<AuthRazorEmailTemplate> AuthRazorEmailTemplates { get; set; }

    public virtual DbSet<AuthRefreshToken> AuthRefreshTokens { get; set; }

    public virtual DbSet<AuthReportReport> AuthReportReports { get; set; }

    public virtual DbSet<AuthReportReportConnectionString> AuthReportReportConnectionStrings { get; set; }

    public virtual DbSet<AuthReportReportModule> AuthReportReportModules { get; set; }

    public virtual DbSet<AuthReportReportUser> AuthReportReportUsers { get; set; }

    public virtual DbSet<AuthRole> AuthRoles { get; set; }

    public virtual DbSet<AuthRolePermission> AuthRolePermissions { get; set; }

    public virtual DbSet<AuthSecurityEvent> AuthSecurityEvents { get; set; }

    public virtual DbSet<AuthStoredJwt> AuthStoredJwts { get; set; }

    public virtual DbSet<AuthUnit> AuthUnits { get; set; }


    public virtual DbSet<AuthUnitBudgetSource> AuthUnitBudgetSources { get; set; }

    public virtual DbSet<AuthUnitConfiguration> AuthUnitConfigurations { get; set; }

    public virtual DbSet<AuthUnitDetail> AuthUnitDetails { get; set; }

    public virtual DbSet<AuthUnitExtraOption> AuthUnitExtraOptions { get; set; }

    public virtual DbSet<AuthUnitLocality> AuthUnitLocalities { get; set; }

    public virtual DbSet<AuthUnitLocalityZone> AuthUnitLocalityZones { get; set; }

    public virtual DbSet<AuthUnitLogo> AuthUnitLogos { get; set; }


    public virtual DbSet<AuthUser> AuthUsers { get; set; }

    public virtual DbSet<AuthUserDepartment> AuthUserDepartments { get; set; }

    public virtual DbSet<AuthUserGroup> AuthUserGroups { get; set; }

    public virtual DbSet<AuthUserModule> AuthUserModules { get; set; }

    public virtual DbSet<AuthUserPosition> AuthUserPositions { get; set; }

    public virtual DbSet<AuthUserRole> AuthUserRoles { get; set; }

    /// <summary>
    /// Common* property names play no part in naming: these tables are named from the class, e.g.
    /// CommonVatType becomes "common_vat_type".
    /// </summary>
    public virtual DbSet<CommonCapitoleFolosite> CommonCapitoleFolosites { get; set; }

    public virtual DbSet<CommonCompanyType> CommonCompanyTypes { get; set; }

    public virtual DbSet<CommonNomenclatorBugete> CommonNomenclatorBugetes { get; set; }

    public virtual DbSet<CommonNomenclatorCapitole> CommonNomenclatorCapitoles { get; set; }

    public virtual DbSet<CommonNomenclatorCapitoleDetaliiSurse> CommonNomenclatorCapitoleDetaliiSurses { get; set; }

    public virtual DbSet<CommonNomenclatorCapitoleSurse> CommonNomenclatorCapitoleSurses { get; set; }

    public virtual DbSet<CommonNomenclatorCpv> CommonNomenclatorCpvs { get; set; }

    public virtual DbSet<CommonNomenclatorCpvSuplimentar> CommonNomenclatorCpvSuplimentars { get; set; }

    public virtual DbSet<CommonNomenclatorDetalieriCheltuieli> CommonNomenclatorDetalieriCheltuielis { get; set; }

    public virtual DbSet<CommonNomenclatorPlanConturiIp> CommonNomenclatorPlanConturiIps { get; set; }

    public virtual DbSet<CommonNomenclatorSectoareBugetare> CommonNomenclatorSectoareBugetares { get; set; }

    public virtual DbSet<CommonNomenclatorSurseFinantare> CommonNomenclatorSurseFinantares { get; set; }

    public virtual DbSet<CommonSabloaneBuget> CommonSabloaneBugets { get; set; }

    public virtual DbSet<CommonSabloaneBugetFormule> CommonSabloaneBugetFormules { get; set; }

    public virtual DbSet<CommonSabloaneBugetRanduri> CommonSabloaneBugetRanduris { get; set; }

    public virtual DbSet<CommonTipuriNoteContabile> CommonTipuriNoteContabiles { get; set; }

    public virtual DbSet<CommonVatType> CommonVatTypes { get; set; }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // The services write local, unspecified and UTC times alike; every DateTime is stored as
        // "timestamp with time zone" and converted to UTC on the way in (unspecified counts as UTC).
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Registers the OpenIddict entity types; ApplyTableNames skips them because their
        // namespace differs from AuthUnit's.
        modelBuilder.UseOpenIddict();

        ConfigureUnits(modelBuilder);
        ConfigureUsers(modelBuilder);
        ConfigureOrganisation(modelBuilder);
        ConfigureLogging(modelBuilder);
        ConfigureNomenclatures(modelBuilder);

        // Must stay after the configuration calls, since it names only the entity types already in
        // the model.
        ApplyTableNames(modelBuilder);
    }

    private static void ConfigureUnits(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AuthUnit>(entity =>
        {
            // One-to-one with the foreign key on the dependent row: the configuration,
            // extra-option and detail rows each point to their unit through UnitId, and WithOne()
            // gives them no navigation back.
            entity.HasOne(u => u.AuthUnitConfiguration).WithOne().HasForeignKey<AuthUnitConfiguration>(c => c.UnitId);
            entity.HasOne(u => u.AuthUnitExtraOption).WithOne().HasForeignKey<AuthUnitExtraOption>(o => o.UnitId);
            entity.HasOne(u => u.AuthUnitDetail).WithOne().HasForeignKey<AuthUnitDetail>(d => d.UnitId);
            // One-to-many with no navigation from module, department or position to the unit;
            // UnitId is the only link on their side.
            entity.HasMany(u => u.AuthModules).WithOne().HasForeignKey(m => m.UnitId);
            entity.HasMany(u => u.AuthDepartments).WithOne().HasForeignKey(d => d.UnitId);
            entity.HasMany(u => u.AuthPositions).WithOne().HasForeignKey(p => p.UnitId);
        });

        modelBuilder.Entity<AuthUnitConfiguration>(entity =>
        {
            // Legacy logo column: not part of the entity, read with raw SQL by the migration.
            entity.Property<string>("LogoBase64");
        });

        // UnitId is both the key and the foreign key, so a unit has at most one extra-option row;
        // the FCM credential below is keyed the same way.
        modelBuilder.Entity<AuthUnitExtraOption>().HasKey(o => o.UnitId);

        // Composite key: a funding source (SursaFinantareId) can be attached to a unit once, and a
        // second row with the same pair is rejected.
        modelBuilder.Entity<AuthUnitBudgetSource>().HasKey(s => new { s.UnitId, s.SursaFinantareId });

        modelBuilder.Entity<AuthUnitLocality>()
            .HasMany(l => l.AuthUnitLocalityZones).WithOne().HasForeignKey(z => z.UnitLocalityId);

        modelBuilder.Entity<AuthModule>().HasMany(m => m.AuthModuleUrlTags).WithOne().HasForeignKey(t => t.ModuleId);

        modelBuilder.Entity<AuthFcmServiceAccountCredential>().HasKey(c => c.UnitId);
    }

    private static void ConfigureUsers(ModelBuilder modelBuilder)
    {
        // Composite key: a role holds a given permission at most once.
        modelBuilder.Entity<AuthRolePermission>().HasKey(rp => new { rp.RoleId, rp.PermissionId });

        // A deleted department or position is no longer anyone's default.
        modelBuilder.Entity<AuthUser>(entity =>
        {
            // WithMany() without a navigation: departments and positions do not list the users
            // that default to them.
            entity.HasOne(u => u.DefaultDepartment).WithMany().HasForeignKey(u => u.DefaultDepartmentId).OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(u => u.DefaultPosition).WithMany().HasForeignKey(u => u.DefaultPositionId).OnDelete(DeleteBehavior.SetNull);
        });

        // The user links (nullable keys) go with their module, department or position
        // (ModuleService.DeleteModule removes a module without its user links).
        modelBuilder.Entity<AuthUserModule>().HasOne(um => um.Module).WithMany(m => m.AuthUserModules).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<AuthUserDepartment>().HasOne(ud => ud.Department).WithMany(d => d.AuthUserDepartments).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<AuthUserPosition>().HasOne(up => up.Position).WithMany(p => p.AuthUserPositions).OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigureOrganisation(ModelBuilder modelBuilder)
    {
        // One-to-one keyed by CompanyId on the options row; a company has at most one such row and
        // reaches it through AuthModuleGenericExtraOptions.
        modelBuilder.Entity<AuthCompany>()
            .HasOne(c => c.AuthModuleGenericExtraOptions).WithOne()
            .HasForeignKey<AuthModuleGenericExtraOption>(o => o.CompanyId);

        modelBuilder.Entity<CommonVatType>()
            .HasMany(t => t.CommonVatexCodes).WithOne().HasForeignKey(c => c.VatTypeId);

        // People and papers are many-to-many through AuthPersonPaper, which has its own Id key;
        // nothing here makes a person-paper pair unique, so the same pair can be stored twice.
        modelBuilder.Entity<AuthPaper>()
            .HasMany(p => p.AuthPeople).WithMany()
            .UsingEntity<AuthPersonPaper>(
                link => link.HasOne<AuthPerson>().WithMany().HasForeignKey(pp => pp.PersonId),
                link => link.HasOne<AuthPaper>().WithMany().HasForeignKey(pp => pp.PaperId),
                link => link.HasKey(pp => pp.Id));

        modelBuilder.Entity<AuthLand>(entity =>
        {
            entity.HasMany(l => l.AuthLandOwners).WithOne().HasForeignKey(o => o.LandId);
            // When CreatedAt holds its CLR default, EF leaves it out of the INSERT and the
            // database fills in now(); any other value is sent as given.
            entity.Property(l => l.CreatedAt).HasDefaultValueSql("now()");
        });
    }

    private static void ConfigureLogging(ModelBuilder modelBuilder)
    {
        // Searched with jsonb containment (EF.Functions.JsonContains).
        modelBuilder.Entity<AuthAuditLog>().Property(a => a.Parents).HasColumnType("jsonb");

        // Translations point to their report type through DynamicReportTypeId, without a
        // navigation back.
        modelBuilder.Entity<AuthDynamicReportType>()
            .HasMany(t => t.AuthDynamicReportTypeTranslations).WithOne().HasForeignKey(t => t.DynamicReportTypeId);
    }

    private static void ConfigureNomenclatures(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CommonNomenclatorSurseFinantare>()
            .HasMany(s => s.CommonNomenclatorCapitoleDetaliiSurses).WithOne().HasForeignKey(d => d.SursaFinantareId);

        modelBuilder.Entity<CommonNomenclatorCapitoleSurse>(entity =>
        {
            // Composite key: a chapter is linked to a given funding source once; the source
            // navigation uses the same SursaFinantareId column.
            entity.HasKey(cs => new { cs.CapitolId, cs.SursaFinantareId });
            entity.HasOne(cs => cs.CommonNomenclatorSurseFinantare).WithMany().HasForeignKey(cs => cs.SursaFinantareId);
        });

        modelBuilder.Entity<CommonCapitoleFolosite>()
            .HasOne(f => f.CapitolNavigation).WithMany().HasForeignKey(f => f.CapitolId);

        modelBuilder.Entity<CommonSabloaneBugetRanduri>().Property(r => r.Denumiri).HasColumnType("jsonb");

        // A row's formula terms go with the row, and so do the terms of other rows that name it
        // (a copy of the template maps every named row).
        modelBuilder.Entity<CommonSabloaneBugetFormule>(entity =>
        {
            // Two relationships to the row table with no navigations: CommonSabloaneBugetRanduriId
            // is the row owning the term, CommonSabloaneBugetRanduriReferitId the row the term
            // refers to.
            entity.HasOne<CommonSabloaneBugetRanduri>().WithMany().HasForeignKey(f => f.CommonSabloaneBugetRanduriId);
            entity.HasOne<CommonSabloaneBugetRanduri>().WithMany().HasForeignKey(f => f.CommonSabloaneBugetRanduriReferitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The services never write a null code or name (blank is stored as ""), check the lengths
        // below and leave duplicate note-type codes to the database.
        modelBuilder.Entity<CommonNomenclatorBugete>(entity =>
        {
            entity.Property(b => b.Cod).IsRequired().HasMaxLength(2);
            entity.Property(b => b.Denumire).IsRequired().HasMaxLength(200);
        });
        modelBuilder.Entity<CommonNomenclatorSectoareBugetare>(entity =>
        {
            entity.Property(s => s.Cod).IsRequired().HasMaxLength(2);
            entity.Property(s => s.Denumire).IsRequired().HasMaxLength(200);
        });
        modelBuilder.Entity<CommonTipuriNoteContabile>(entity =>
        {
            // A duplicate Cod makes SaveChanges throw a DbUpdateException raised by the unique
            // index.
            entity.HasIndex(t => t.Cod).IsUnique();
            entity.Property(t => t.Denumire).IsRequired().HasMaxLength(100);
        });

        // Values derived from the code; the services read them and never write them.
        modelBuilder.Entity<CommonNomenclatorCpv>(entity =>
        {
            // "45213100-6": numeric part "45213100", check digit 6, level = significant digits - 1 (at least 1).
            entity.Property(c => c.CodNumeric).HasComputedColumnSql("split_part(cod, '-', 1)", stored: true);
            // PostgreSQL generates stored computed columns on every insert and update; EF leaves
            // them out of its writes and reads them back after SaveChanges. The check digit is
            // null unless the part after the hyphen is a single digit, so "45213100" and
            // "45213100-12" both give null.
            entity.Property(c => c.CifraControl).HasComputedColumnSql(
                "CASE WHEN split_part(cod, '-', 2) ~ '^[0-9]$' THEN split_part(cod, '-', 2)::smallint END", stored: true);
            // Trailing zeros are trimmed from the first eight characters before counting:
            // "45213100" -> "452131" -> level 5, "45000000" -> "45" -> 1, and "00000000" -> "" ->
            // -1, raised to 1.
            entity.Property(c => c.Nivel).HasComputedColumnSql(
                "GREATEST(length(rtrim(left(cod, 8), '0')) - 1, 1)::smallint", stored: true);
        });

        modelBuilder.Entity<CommonNomenclatorCpvSuplimentar>(entity =>
        {
            // "AA01-1": section 'A', group "AA", check digit 1.
            entity.Property(c => c.Sectiune).HasComputedColumnSql("NULLIF(left(cod, 1), '')::character(1)", stored: true);
            // Sectiune is null only for an empty code, and Grupa is null for a code shorter than
            // two characters: "A" gives section 'A' and no group. The check digit follows the same
            // single-digit rule as the CPV codes.
            entity.Property(c => c.Grupa).HasComputedColumnSql(
                "CASE WHEN length(cod) >= 2 THEN left(cod, 2) END", stored: true);
            entity.Property(c => c.CifraControl).HasComputedColumnSql(
                "CASE WHEN split_part(cod, '-', 2) ~ '^[0-9]$' THEN split_part(cod, '-', 2)::smallint END", stored: true);
        });

        modelBuilder.Entity<CommonNomenclatorPlanConturiIp>(entity =>
        {
            // "4111000": class '4', group "41", synthetic account "411"; levels go by two digits
            // after the 3-digit synthetic account (3 -> 1, 5 -> 2, 7 -> 3).
            entity.Property(p => p.Clasa).HasComputedColumnSql("NULLIF(left(cont, 1), '')::character(1)", stored: true);
            // Short accounts give null rather than a truncated value: "4" has class '4' and no
            // group or synthetic account.
            entity.Property(p => p.Grupa).HasComputedColumnSql(
                "CASE WHEN length(cont) >= 2 THEN left(cont, 2) END", stored: true);
            entity.Property(p => p.Sintetic).HasComputedColumnSql(
                "CASE WHEN length(cont) >= 3 THEN left(cont, 3) END", stored: true);
            // Integer division rounds odd steps down: "4111" -> 3 / 2 = 1 and "411100" -> 2, and
            // "4" -> 0 is raised to 1.
            entity.Property(p => p.Nivel).HasComputedColumnSql(
                "GREATEST((length(cont) - 1) / 2, 1)::smallint", stored: true);
        });
    }

    // Auth* tables are named "auth.<camelCase DbSet name without Auth>" (the dot is part of the
    // name, in the default schema) with PascalCase columns; Common* tables and their columns are
    // snake_case from the class and property names.
    private static void ApplyTableNames(ModelBuilder modelBuilder)
    {
        // Maps each entity type to the name of the DbSet property that exposes it; ToDictionary
        // throws ArgumentException if two properties share an entity type.
        var setNames = typeof(AuthApplicationDbContext).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToDictionary(p => p.PropertyType.GetGenericArguments()[0], p => p.Name);

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var type = entityType.ClrType;
            // Only types in AuthUnit's namespace are renamed; a type there that starts with
            // neither Auth nor Common keeps its default name.
            if (type.Namespace != typeof(AuthUnit).Namespace)
                continue;

            if (type.Name.StartsWith("Auth"))
            {
                // Types without a DbSet fall back to the pluralised class name: a class AuthWidget
                // would get "auth.widgets".
                var setName = setNames.TryGetValue(type, out var name) ? name : Plural(type.Name);
                // The first four characters are cut whatever they are, so a DbSet for an Auth*
                // type must itself start with Auth.
                var table = setName.Substring("Auth".Length);
                // Lower-cases just the first letter: "CompanyContactPeople" becomes
                // "auth.companyContactPeople".
                entityType.SetTableName("auth." + char.ToLowerInvariant(table[0]) + table.Substring(1));
            }
            else if (type.Name.StartsWith("Common"))
            {
                // Every property, keys and foreign keys included, gets a snake_case column, e.g.
                // SursaFinantareId -> "sursa_finantare_id". The computed-column SQL in
                // ConfigureNomenclatures names lowercase columns such as cod and cont, so it
                // depends on this renaming.
                entityType.SetTableName(SnakeCase(type.Name));
                foreach (var property in entityType.GetProperties())
                    property.SetColumnName(SnakeCase(property.Name));
            }
        }

        // Named after the legacy table (see UnitDetailsMigrationService).
        modelBuilder.Entity<AuthAdministrativeCounty>().ToTable("auth.admCounties");
    }

    /// <summary>
    /// A final "y" becomes "ies" (Category -&gt; Categories); any other name just gains "s".
    /// </summary>
    private static string Plural(string name) =>
        name.EndsWith("y") ? name.Substring(0, name.Length - 1) + "ies" : name + "s";

    /// <summary>
    /// Copies the name, lower-casing capitals. It puts an underscore before a capital that follows
    /// a lowercase letter or digit, or that ends a run of capitals and is followed by a lowercase
    /// letter; the first character never gets one. "CommonVatType" -&gt; "common_vat_type",
    /// "IPAddress" -&gt; "ip_address", "Cod2X" -&gt; "cod2_x".
    /// </summary>
    private static string SnakeCase(string name)
    {
        var result = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                var startsWord = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])
                    || (char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1])));
                if (startsWord)
                    result.Append('_');
                result.Append(char.ToLowerInvariant(c));
            }
            else
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Writes UTC values unchanged, converts Local ones with the machine's time zone, and relabels
    /// Unspecified ones as UTC without shifting the clock; every value read back is marked Utc. An
    /// Unspecified 10:00 is stored as 10:00 UTC, while a Local 10:00 on a UTC+2 machine is stored
    /// as 08:00 UTC.
    /// </summary>
    private sealed class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter()
            : base(
                v => v.Kind == DateTimeKind.Utc ? v
                    : v.Kind == DateTimeKind.Local ? v.ToUniversalTime()
                    : DateTime.SpecifyKind(v, DateTimeKind.Utc),
                v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
        {
        }
    }
}
