/*
 * Smoke tests run on the shared ProgramFactory host. The started program must answer HTTP and
 * create its tables. Every non-generic service that AddDependency registers must also resolve from
 * a request scope.
 */
using System.Net;
using MelviLin.Configurations.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace MelviLin.Tests;

[Collection(nameof(ProgramCollection))]
public class StartTests(ProgramFactory factory)
{
    [Fact]
    public async Task Program_answers_HTTP_and_creates_the_schema()
    {
        var response = await factory.CreateClient().GetAsync("/");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);

        await using var connection = new NpgsqlConnection(ProgramFactory.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public' AND table_name IN ('auth.users', 'auth.unitConfigurations', 'common_sabloane_buget_randuri')",
            connection);
        // count(*) is bigint and is read back as long, hence 3L. The dotted names are whole table
        // names in the public schema, not schema prefixes.
        Assert.Equal(3L, (long)await command.ExecuteScalarAsync());
    }

    [Fact]
    public void Every_registered_service_resolves_from_a_request_scope()
    {
        var registered = new ServiceCollection();
        registered.AddDependency(new ConfigurationBuilder().Build());

        using var scope = factory.Services.CreateScope();
        // Open generic definitions are skipped because only closed types can be requested from the
        // provider.
        foreach (var descriptor in registered.Where(d => !d.ServiceType.IsGenericTypeDefinition))
        {
            Assert.NotNull(scope.ServiceProvider.GetService(descriptor.ServiceType));
        }
    }
}
