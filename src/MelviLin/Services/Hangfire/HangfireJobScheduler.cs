/*
 * Registers two daily recurring Hangfire jobs when ScheduleJobs is called: view generation at
 * 06:00 and the security event purge at 03:30. The recurring job manager comes from a scope that
 * is disposed when the call ends. AddOrUpdate uses fixed ids, so calling this again updates the
 * two jobs instead of adding copies.
 */
using System;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using MelviLin.Interfaces;
using MelviLin.Interfaces.Hangfire;
using MelviLin.Services.ViewGeneration;

namespace MelviLin.Services.Hangfire
{
    public class HangfireJobScheduler : IHangfireJobScheduler
    {
        private readonly IServiceProvider _serviceProvider;

        public HangfireJobScheduler(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void ScheduleJobs()
        {
            using var scope = _serviceProvider.CreateScope();
            var recurringJobManager = scope.ServiceProvider.GetRequiredService<IRecurringJobManager>();

            // Both cron times are read in this zone, not UTC; FindSystemTimeZoneById throws if the
            // host does not know the id, and then neither job is registered.
            var recurringJobOptions = new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.FindSystemTimeZoneById("E. Europe Standard Time")
            };

            recurringJobManager.AddOrUpdate<ViewGenerationService>(
                "daily-view-generation",
                svc => svc.GenerateViews(),
                "00 06 * * *",
                recurringJobOptions
            );

            recurringJobManager.AddOrUpdate<ISecurityEventService>(
                "daily-security-events-purge",
                svc => svc.PurgeOldEventsAsync(),
                "30 03 * * *",
                recurringJobOptions
            );
        }
    }
}
