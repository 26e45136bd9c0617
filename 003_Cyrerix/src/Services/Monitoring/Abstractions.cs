using System.Threading;
using System.Threading.Tasks;

namespace Cyrerix.Services.Monitoring;

public enum LoopImportance
{
	Required,
	Optional
}

public enum DiskLevel
{
	Unknown,
	Ok,
	Low,
	Critical
}

/// <summary>One outbound mail.</summary>
public interface IHealthAlertSender
{
	/// <summary>
	/// Callers can check this before sending so that a missing mail setup does not surface as a
	/// send failure.
	/// </summary>
	bool IsConfigured { get; }
	Task SendAsync(string subject, string bodyHtml, CancellationToken ct);
}

public enum HealthAlertKind
{
	/// <summary>New or changed condition.</summary>
	Changed,
	/// <summary>A previously raised condition cleared.</summary>
	Recovered,
	/// <summary>The same condition still exists and the reminder interval elapsed.</summary>
	Reminder
}
