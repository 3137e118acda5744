/*
 * Runs once when the host starts: it waits ten seconds, asks ILogService in its own scope to
 * ensure the Mongo log indexes, and logs the result. Any failure is logged as a warning, so the
 * host keeps running.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MelviLin.Interfaces;

namespace MelviLin.Services.Logging;

public class MongoLogIndexInitializer : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MongoLogIndexInitializer> _logger;

    public MongoLogIndexInitializer(IServiceScopeFactory scopeFactory, ILogger<MongoLogIndexInitializer> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // let the application and the database finish starting up
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

            // The service is resolved in a new scope, so it and its dependencies live only for
            // this call and are disposed with the scope.
            using var scope = _scopeFactory.CreateScope();
            var logService = scope.ServiceProvider.GetRequiredService<ILogService>();
            // The stopping token is not passed here, so only the delay can be cancelled.
            await logService.EnsureIndexesAsync();
            _logger.LogInformation("Mongo log indexes are in place");
        }
        catch (OperationCanceledException)
        {
            // the application is stopping, nothing to do
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not create the Mongo log indexes at startup; they will be created on first search");
        }
    }
}
