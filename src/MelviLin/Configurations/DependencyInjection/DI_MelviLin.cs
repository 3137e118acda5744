using FluentEmail.Core;
using FluentEmail.Razor;
using FluentEmail.SendGrid;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using MelviLin.Interfaces;
using MelviLin.Interfaces.Email;
using MelviLin.Repository;
using MelviLin.Services;
using MelviLin.Services.Common.Email;
using MelviLin.Services.Logging;
using MelviLin.Services.Cache;
using MelviLin.Interfaces.Hangfire;
using MelviLin.Services.Hangfire;
using MelviLin.Interfaces.User;
using MelviLin.Services.User;
using MelviLin.Interfaces.Common;
using DrasaRixDB.Audit;
using MelviLin.Services.Audit;

namespace MelviLin.Configurations.DependencyInjection
{
    /// <summary>
    /// Clasa de extensie pentru configurarea și înregistrarea serviciilor aplicației MelviLin
    /// în containerul de Dependency Injection (DI).
    /// </summary>
    public static class DI_MelviLin
    {
        /// <summary>
        /// Înregistrează toate dependențele necesare aplicației în containerul DI.
        /// </summary>
        /// <remarks>
        /// Se configurează serviciile principale, servicii de business, email, integrări și infrastructură.
        /// </remarks>
        public static void AddDependency(this IServiceCollection services, IConfiguration configuration)
        {
            // Înregistrează serviciul de cache in memory (necesar pentru PaperService și alte servicii)
            services.AddMemoryCache();

            //Email Service
            AddFluentEmail(services, configuration);

            // Înregistrează toate celelalte servicii
            AddServices(services, configuration);

        }
        /// <summary>
        /// Configurează și înregistrează serviciile principale ale aplicației în AddDependency.
        /// </summary>
        private static void AddServices(IServiceCollection services, IConfiguration configuration)
        {
            // Necesar pentru IHttpContextAccessor - utilizat în MongoLogProvider, HttpAuditContextProvider și alte servicii
            services.AddHttpContextAccessor();
            // Scoped services get one instance per HTTP request. Resolving one outside a request
            // needs an explicit scope.
            services.AddScoped<ISecurityEventService, SecurityEventService>();

            // =====================================================================
            // Services pentru operatiunile de audit (pentru tabelele suportate)
            // =====================================================================
            services.AddScoped<IAuditContextProvider, HttpAuditContextProvider>();
            // The fully qualified names fix the implementations to MelviLin.Services.Audit, so a
            // type with the same name under another imported namespace cannot be picked up.
            services.AddScoped<IAuditLogService, MelviLin.Services.Audit.AuditLogService>();
            services.AddScoped<IAuditRestoreService, MelviLin.Services.Audit.AuditRestoreService>();

            services.AddScoped<IProfileService, ProfileService>();

            // Hosted services are created once from the root provider and started before requests
            // are served. This initializer can reach scoped services such as the repositories only
            // through a scope it creates itself, not through its constructor.
            services.AddHostedService<MongoLogIndexInitializer>();

            services.AddScoped<IUserService, UserService>();
            // The DrasaRix types have no using directive, so they are written with
            // full names. Where only the interface is qualified, the implementation name is
            // resolved through the MelviLin usings above.
            services.AddScoped<DrasaRix.Interfaces.IUnitService, DrasaRix.Services.UnitService>();
            // This is registered only as its concrete class, so consumers must inject
            // StreetNomenclatureService itself. Asking for an interface would fail to resolve.
            // ViewGenerationService is registered the same way.
            services.AddScoped<DrasaRix.Services.StreetNomenclatureService>();
            services.AddScoped<DrasaRix.Interfaces.IDepartmentService, DrasaRix.Services.DepartmentService>();
            services.AddScoped<IGroupService, GroupService>();
            services.AddScoped<DrasaRix.Interfaces.IPositionService, DrasaRix.Services.PositionService>();
            services.AddScoped<DrasaRix.Interfaces.IPersonService, PersonService>();
            services.AddScoped<DrasaRix.Interfaces.IAddressService, DrasaRix.Services.AddressService>();
            services.AddScoped<DrasaRix.Interfaces.IPersonAddress, DrasaRix.Services.PersonAddressService>();
            services.AddScoped<IPaperService, PaperService>();

            services.AddScoped<DrasaRix.Interfaces.ICompanyService, CompanyService>();
            services.AddScoped<DrasaRix.Interfaces.ICompanyAddress, DrasaRix.Services.CompanyAddressService>();
            services.AddScoped<DrasaRix.Interfaces.IModuleService, DrasaRix.Services.ModuleService>();
            services.AddScoped<IMessagingService, MessagingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<IClientService, ClientService>();
            services.AddScoped<IUnitConfigurationService, UnitConfigurationService>();
            services.AddScoped<IUnitCredentialsService, UnitCredentialsService>();
            services.AddScoped<IUnitDetailsService, UnitDetailsService>();
            services.AddScoped<IUnitDetailsMigrationService, UnitDetailsMigrationService>();
            services.AddScoped<IUnitLocalitiesService, UnitLocalitiesService>();
            services.AddScoped<IAuthDataInit, AuthDataInit>();
            services.AddScoped<IContactPersonsService, ContactPersonsService>();
            services.AddScoped<IReportService, ReportService>();
            services.AddScoped<IBuildingsService, BuildingsService>();
            services.AddScoped<ILandService, LandService>();
            services.AddScoped<IConsumablesService, ConsumablesService>();
            services.AddScoped<IPinService, PinService>();
            // A partial name such as Interfaces.Reports is looked up outward from
            // MelviLin.Configurations.DependencyInjection and currently binds to
            // MelviLin.Interfaces.Reports. A namespace named Interfaces added under
            // MelviLin.Configurations would silently change what this binds to. The same applies to
            // the Services.* names below.
            services.AddScoped<Interfaces.Reports.IDynamicReportsService, Services.Reports.DynamicReportsService>();
            services.AddScoped<IAuthenticationService, AuthenticationService>();
            services.AddScoped<Interfaces.Reports.IReportTypeService, Services.Reports.ReportTypeService>();
            services.AddScoped<IExternalIncidentService, ExternalIncidentService>();
            services.AddScoped<Services.ViewGeneration.ViewGenerationService>();
            // This is a singleton, so its constructor must take only singleton or transient
            // dependencies. A scoped service injected here would be held for the whole application
            // lifetime, and startup rejects that when scope validation is on.
            services.AddSingleton<IHangfireJobScheduler, HangfireJobScheduler>();

            // RolesService is named in full because its namespace, MelviLin.Services.Common.Roles,
            // is not among the using directives.
            services.AddScoped<IAuthRolesService, MelviLin.Services.Common.Roles.RolesService>();

            // Cache service
            services.AddSingleton<PermissionsCacheService>();

            //JWT service
            services.AddScoped<IJwtService, JwtService>();

            // Log service (legacy - from SQL Server)
            services.AddScoped<ILogService, LogService>();

            // Oper Netopia service
            services.AddScoped<INetopiaService, NetopiaService>();

            // FCM Sender (Firebase Admin) - multi-tenant
            services.AddScoped<IFcmSenderMultiTenant, FirebaseAdminFcmSenderMultiTenant>();

            // =====================================================================
            // Budget Services
            // =====================================================================
            services.AddScoped<IBudgetStatementService, Interfaces.BudgetStatementService>();

            // External Services
            services.AddScoped<IExternalServices, ExternalServices>();

            // Migration Service (SQL Server to MongoDB)
            services.AddScoped<IMigrationService, MigrationService>();

            // =====================================================================
            // New Module Services
            // =====================================================================
            services.AddScoped<IModuleSyncService, DrasaRix.Services.ModuleSyncService>();
            services.AddScoped<IImportPersonsService, ImportPersonsService>();
            services.AddScoped<DrasaRix.Interfaces.IBankService, DrasaRix.Services.BankService>();
            services.AddScoped<DrasaRix.Interfaces.IBankAccountService, DrasaRix.Services.BankAccountService>();
            services.AddScoped<DrasaRix.Interfaces.IThirdPartyService, DrasaRix.Services.ThirdPartyService>();
                        // Services pentru ANAF - integrare API ANAF
            services.AddScoped<DrasaRix.Interfaces.IAnafService, DrasaRix.Services.AnafService>();
            
            // =====================================================================
            // BaseModuleService - înregistrat explicit pentru a permite constructor injection
            // în alte servicii (ex: IAdministratieModuleService.RecalculateBalance)
            // =====================================================================
            services.AddScoped<DrasaRix.Interfaces.IBaseModuleService, DrasaRix.Services.BaseModuleService>();
            
            // Services pentru Currency - multi-monedă
            services.AddScoped<DrasaRix.Interfaces.ICurrencyService, DrasaRix.Services.CurrencyService>();

            // Services pentru Buget - gestiune bugete
            services.AddScoped<DrasaRix.Interfaces.IBugetService, DrasaRix.Services.BugetService>();

            // Services pentru Sectoare Bugetare (Set 2) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.ISectorBugetarService, DrasaRix.Services.SectorBugetarService>();

            // Services pentru Surse Finanțare (Set 3) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.ISursaFinantareService, DrasaRix.Services.SursaFinantareService>();

            // Services pentru Capituri Bugetare (Set 4) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.ICapitolService, DrasaRix.Services.CapitolService>();
            
            // Services pentru Detalieri Cheltuieli (Set 5) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.IDetalierCheltuialaService, DrasaRix.Services.DetalierCheltuialaService>();
            
            // Services pentru Plan Cont IP (Set 6) - simplu conform ERD
            services.AddScoped<DrasaRix.Interfaces.IPlanContIpService, DrasaRix.Services.PlanContIpService>();
            
            // Services pentru Șabloane Buget (Set 7) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.ISablonBugetService, DrasaRix.Services.SablonBugetService>();
            
            // Services pentru Capitol Folosit (Set 8) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.ICapitolFolositService, DrasaRix.Services.CapitolFolositService>();
            
            // Services pentru Tip Notă Contabilă (Set 9) - cu validări secvențiale
            services.AddScoped<DrasaRix.Interfaces.ITipNotaContabilaService, DrasaRix.Services.TipNotaContabilaService>();
            
            // Services pentru nomenclatoare publice (CPV) - shared across all units
            services.AddScoped<DrasaRix.Interfaces.ICpvService, DrasaRix.Services.CpvService>();
            services.AddScoped<DrasaRix.Interfaces.ICpvSuplimentarService, DrasaRix.Services.CpvSuplimentarService>();

            // HttpClient - necesar pentru servicii care fac request-uri HTTP (AnafService, etc.)
            services.AddHttpClient();
        }

        /// <summary>
        /// Configurează și înregistrează serviciile de email (FluentEmail în AddDependency).
        /// </summary>
        private static void AddFluentEmail(IServiceCollection services, IConfiguration configuration)
        {
            //Email Service
            services.AddScoped<IEmailService, EmailService>();
            // Templates come from this repository, separately from the FluentEmail registration
            // below. Both must be present for EmailService to build templated messages.
            services.AddScoped<IRazorEmailTemplateRepository, RazorEmailTemplateRepository>();
            // The sender address and display name are fixed here, so every message goes out from
            // the same mailbox unless a send overrides it. The API key is read from
            // AppSettings:ApiKeySendGrid, and a missing key makes the indexer return null. The
            // false argument turns off SendGrid sandbox mode, so messages are actually delivered.
            // The Razor renderer is what turns templates into message bodies.
            services.AddFluentEmail("no-reply@portal.example", "Portal.example")
    .AddSendGridSender(configuration["AppSettings:ApiKeySendGrid"], false) // false pentru production
    .AddRazorRenderer();
        }

    }
}
