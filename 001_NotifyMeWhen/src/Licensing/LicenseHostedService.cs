using Microsoft.Extensions.Hosting;
using Serilog;

namespace NotifyMeWhen.Licensing;

/// <summary>
/// Hourly background licensing service: checks the license as soon as the service starts,
/// then once an hour revalidates it. Errors are logged, never surfaced.
/// </summary>
public sealed class LicenseHostedService : BackgroundService
{
	private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			// A do/while, so the first check runs right at startup, before the first one-hour
			// wait.
			do
			{
				try
				{
					var allowed = await AppLicense.EnsureLicensedAsync();
					if (!allowed) Log.Error("NotifyMeWhen is not licensed - watching is paused. {Status}", AppLicense.Core.StatusText());
				}
				catch (Exception ex)
				{
					Log.Error(ex, "Licensing: license check failed");
				}
			}
			while (await WaitAsync(stoppingToken));
		}
		catch (OperationCanceledException) { /* normal shutdown */ }
	}

	private static async Task<bool> WaitAsync(CancellationToken stoppingToken)
	{
		// Throws OperationCanceledException on shutdown, which ends the loop through the outer
		// catch; it never returns false.
		await Task.Delay(Interval, stoppingToken);
		return true;
	}
}
