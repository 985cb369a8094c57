/*
 * Wraps the Quartz scheduler behind string job IDs so callers can schedule, remove, list, trigger,
 * pause and resume jobs. Each method fetches the scheduler from the factory on every call and
 * catches every exception, logs it, and returns false or an empty list. Callers therefore see
 * failures only as return values. Jobs and triggers are created with only a name, so they live in
 * Quartz's default group, which the JobKey lookups in the other methods also use.
 */
using Microsoft.Extensions.Logging;
using Quartz;

namespace NotifyMeWhen.Jobs;

public class QuartzJobSchedulerService
{
    private readonly ISchedulerFactory _schedulerFactory;
    private readonly ILogger<QuartzJobSchedulerService> _logger;

    public QuartzJobSchedulerService(
        ISchedulerFactory schedulerFactory,
        ILogger<QuartzJobSchedulerService> logger)
    {
        _schedulerFactory = schedulerFactory;
        _logger = logger;
    }

    /// <summary>
    /// Creates the job and its trigger together and schedules them in one call. An invalid cron
    /// expression or an already used jobId throws, which is logged and returned as false.
    /// </summary>
    public async Task<bool> ScheduleJobAsync<T>(string jobId, string cronExpression, string? description = null) where T : IJob
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            
            var jobDetail = JobBuilder.Create<T>()
                .WithIdentity(jobId)
                .WithDescription(description ?? $"Job {jobId}")
                .Build();

            // Trigger names are derived as "<jobId>-trigger", so job "cleanup" gets trigger
            // "cleanup-trigger"; scheduling the same jobId twice collides on both keys.
            var trigger = TriggerBuilder.Create()
                .WithIdentity($"{jobId}-trigger")
                .WithCronSchedule(cronExpression)
                .Build();

            await scheduler.ScheduleJob(jobDetail, trigger);
            _logger.LogInformation($"Job '{jobId}' scheduled with cron: {cronExpression}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to schedule job '{jobId}'");
            return false;
        }
    }

    /// <summary>
    /// Like ScheduleJobAsync, but uses a simple trigger that fires at the given interval and
    /// repeats with no end. Rescheduling an existing jobId fails the same way.
    /// </summary>
    public async Task<bool> ScheduleRecurringJobAsync<T>(string jobId, TimeSpan interval, string? description = null) where T : IJob
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            
            var jobDetail = JobBuilder.Create<T>()
                .WithIdentity(jobId)
                .WithDescription(description ?? $"Recurring job {jobId}")
                .Build();

            var trigger = TriggerBuilder.Create()
                .WithIdentity($"{jobId}-trigger")
                .WithSimpleSchedule(x => x.WithInterval(interval).RepeatForever())
                .Build();

            await scheduler.ScheduleJob(jobDetail, trigger);
            _logger.LogInformation($"Recurring job '{jobId}' scheduled with interval: {interval}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to schedule recurring job '{jobId}'");
            return false;
        }
    }

    /// <summary>
    /// Deleting the job also removes its triggers in Quartz. A false result can mean either that no
    /// job had this ID or that an error was logged.
    /// </summary>
    public async Task<bool> RemoveJobAsync(string jobId)
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            // A JobKey built from the name alone uses the default group, matching the identity
            // given when the job was scheduled.
            var jobKey = new JobKey(jobId);
            
            var removed = await scheduler.DeleteJob(jobKey);
            if (removed)
            {
                _logger.LogInformation($"Job '{jobId}' removed successfully");
            }
            else
            {
                _logger.LogWarning($"Job '{jobId}' not found for removal");
            }
            
            return removed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to remove job '{jobId}'");
            return false;
        }
    }

    /// <summary>
    /// Lists job names across every group but drops the group part, so jobs with equal names in
    /// different groups appear as duplicates. Errors yield an empty list, the same result as having
    /// no jobs.
    /// </summary>
    public async Task<List<string>> GetAllJobIdsAsync()
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            var jobKeys = await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup());
            return jobKeys.Select(k => k.Name).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get job list");
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns false both when the job is absent and when the check itself fails.
    /// </summary>
    public async Task<bool> JobExistsAsync(string jobId)
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            var jobKey = new JobKey(jobId);
            return await scheduler.Exists(jobKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to check if job '{jobId}' exists");
            return false;
        }
    }

    /// <summary>
    /// Fires the job once immediately without changing its schedule. Quartz throws for an unknown
    /// job, which is reported here as false.
    /// </summary>
    public async Task<bool> TriggerJobNowAsync(string jobId)
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            var jobKey = new JobKey(jobId);
            
            await scheduler.TriggerJob(jobKey);
            _logger.LogInformation($"Job '{jobId}' triggered manually");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to trigger job '{jobId}'");
            return false;
        }
    }

    /// <summary>
    /// Pausing stops the job's triggers from firing until ResumeJobAsync is called with the same
    /// ID.
    /// </summary>
    public async Task<bool> PauseJobAsync(string jobId)
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            var jobKey = new JobKey(jobId);
            
            await scheduler.PauseJob(jobKey);
            _logger.LogInformation($"Job '{jobId}' paused");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to pause job '{jobId}'");
            return false;
        }
    }

    public async Task<bool> ResumeJobAsync(string jobId)
    {
        try
        {
            var scheduler = await _schedulerFactory.GetScheduler();
            var jobKey = new JobKey(jobId);
            
            await scheduler.ResumeJob(jobKey);
            _logger.LogInformation($"Job '{jobId}' resumed");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to resume job '{jobId}'");
            return false;
        }
    }
}
