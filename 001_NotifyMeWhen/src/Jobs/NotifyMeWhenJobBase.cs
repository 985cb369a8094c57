/*
 * Shared base for the scheduled jobs: it holds the logger passed in by the subclass and gives
 * start, completion and failure log lines stamped with local time, leaving Execute to each
 * subclass.
 */
using Microsoft.Extensions.Logging;
using Quartz;
namespace NotifyMeWhen.Jobs;

public abstract class NotifyMeWhenJobBase : IJob
{
	protected readonly ILogger _logger;

	protected NotifyMeWhenJobBase(ILogger logger)
	{
		_logger = logger;
	}


	protected void LogJobStart(string jobName)
	{
		_logger.LogInformation($"Job '{jobName}' started at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
	}

	protected void LogJobComplete(string jobName)
	{
		_logger.LogInformation($"Job '{jobName}' completed at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
	}

	protected void LogJobError(string jobName, Exception ex)
	{
		_logger.LogError(ex, $"Job '{jobName}' failed at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
	}

	/// <summary>
	/// Each subclass supplies the job's body here, and all of them share this logging helper set.
	/// </summary>
	public abstract ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default);
}
