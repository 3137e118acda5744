using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Audit;
using DrasaRixDB.Models;
using DrasaRixDB.Models.User.DTOs;
using DrasaRixDB.Services;
using MelviLin.Configurations;
using MelviLin.Configurations.DependencyInjection;
using MelviLin.Interfaces.Hangfire;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var connectionString = configuration.GetConnectionString("DrasaRix");

builder.Services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
builder.Services.Configure<StartManagerDatabasesSettingsDTO>(configuration.GetSection("StartManagerDatabasesSettings"));

builder.Services.AddDbContext<AuthApplicationDbContext>((services, options) => options.UseNpgsql(connectionString)
    .AddInterceptors(new AuditSaveChangesInterceptor(services.GetRequiredService<IAuditContextProvider>())));
builder.Services.AddScoped<IAuthApplicationDbContext>(sp => sp.GetRequiredService<AuthApplicationDbContext>());
builder.Services.AddScoped<IHashingPassword, HashingPassword>();

builder.Services.AddDependency(configuration);

// The authorization server is another program: this one only validates its tokens and reads
// them from the OpenIddict tables that share this database.
builder.Services.AddOpenIddict()
    .AddCore(options => options.UseEntityFrameworkCore().UseDbContext<AuthApplicationDbContext>())
    .AddValidation(options =>
    {
        options.SetIssuer(configuration["OpenIddict:Issuer"]);
        options.UseSystemNetHttp();
        options.UseAspNetCore();
    });

builder.Services.AddHangfire(config => config.UsePostgreSqlStorage(options => options.UseNpgsqlConnection(connectionString)));
builder.Services.AddHangfireServer();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var database = scope.ServiceProvider.GetRequiredService<AuthApplicationDbContext>().Database;
    database.EnsureCreated();
    // ViewGenerationService reads which units use which base module from this view.
    database.ExecuteSqlRaw(@"CREATE OR REPLACE VIEW public.unit_module_view_instance_view AS
        SELECT m.""UnitId"", u.""Uniqueidentifier"", m.""BaseModuleId"" FROM ""auth.modules"" m JOIN ""auth.units"" u ON u.""Id"" = m.""UnitId""");
}
app.Services.GetRequiredService<IHangfireJobScheduler>().ScheduleJobs();

// The middleware asks the OpenIddict validation scheme itself; it needs the authentication middleware before it.
app.UseAuthentication();
app.UseMiddleware<MelviLin.Configurations.Middleware.MelviLin>();

app.Run();

public partial class Program { }
