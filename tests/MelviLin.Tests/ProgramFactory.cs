using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MelviLin.Tests;

/// <summary>
/// Starts the real program against the local PostgreSQL, on a database of its own.
/// </summary>
public class ProgramFactory : WebApplicationFactory<Program>
{
    public static readonly string ConnectionString =
        $"Host=127.0.0.1;Port=5432;Database={Environment.GetEnvironmentVariable("TEST_DATABASE") ?? "drasarix_tests"};Username=postgres;Password=postgres";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DrasaRix", ConnectionString);
    }
}

[CollectionDefinition(nameof(ProgramCollection))]
public class ProgramCollection : ICollectionFixture<ProgramFactory> { }
