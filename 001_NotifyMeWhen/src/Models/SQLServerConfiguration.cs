/*
 * Immutable record describing one saved SQL Server connection setup. Every property is init-only
 * and defaults to an empty string rather than null, and instances compare by value.
 */
using System.Linq.Expressions;
using System.Transactions;

namespace NotifyMeWhen.Models
{
	public record SQLServerConfiguration
	{
		public string Id { get; init; } = string.Empty;
		public string ConfigName { get; init; } = string.Empty;
		public string SQLServerName { get; init; } = string.Empty;
		public string AuthType { get; init; } = string.Empty;
		public string Domain { get; init; } = string.Empty;
		public string LoginName { get; init; } = string.Empty;
		public string Password { get; init; } = string.Empty;
	}
}
