/*
 * Scheduled job that republishes overdue pending notifications through the message bus. It does
 * nothing while the relay is unavailable, and each run logs its start and its completion or
 * failure.
 */
using Microsoft.Extensions.Logging;
using NotifyMeWhen.Notifications;
using Quartz;
using Wolverine;

namespace NotifyMeWhen.Jobs;

public class PendingNotificationRetryJob(IMessageBus bus, ILogger<PendingNotificationRetryJob> logger) : NotifyMeWhenJobBase(logger)
{
	private const int MaxAttempts = 20;
	private static readonly TimeSpan MinRetryAge = TimeSpan.FromMinutes(2);

	public override async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default)
	{
		// Returns before LogJobStart, so skipped runs leave no log entry.
		if (!NotificationRelay.Available)
		{
			return;
		}

		LogJobStart("PendingNotificationRetryJob");
		try
		{
			// Passes the two-minute minimum age and the cap of 20 attempts as the filter for
			// overdue items.
			var overdue = await PendingNotificationStore.GetOverduePendingAsync(MinRetryAge, MaxAttempts);
			foreach (var pending in overdue)
			{
				await NotificationPublisher.PublishAsync(bus, pending.Message);
			}
			LogJobComplete("PendingNotificationRetryJob");
		}
		catch (Exception ex)
		{
			LogJobError("PendingNotificationRetryJob", ex);
		}
	}
}
