using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace MelviLin.Tests;

/// <summary>
/// Starts the real program against the local PostgreSQL, on a database of its own that each run
/// starts empty (the program creates the schema at start).
/// </summary>
public class ProgramFactory : WebApplicationFactory<Program>
{
    public static readonly string Database = Environment.GetEnvironmentVariable("TEST_DATABASE") ?? "drasarix_tests";
    public static readonly string ConnectionString =
        $"Host=127.0.0.1;Port=5432;Database={Database};Username=postgres;Password=postgres";

    public ProgramFactory()
    {
        using var connection = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=postgres");
        connection.Open();
        using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection);
        drop.ExecuteNonQuery();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DrasaRix", ConnectionString);
    }
}

[CollectionDefinition(nameof(ProgramCollection))]
public class ProgramCollection : ICollectionFixture<ProgramFactory> { }
