/*
 * Declares one synchronous, parameterless ScheduleJobs call for Hangfire job setup.
 */
namespace MelviLin.Interfaces.Hangfire;

public interface IHangfireJobScheduler
{
    void ScheduleJobs();
}
