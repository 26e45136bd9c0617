/*
 * Contracts for updating: a health probe, a preflight run against a new executable and version,
 * and a service manager that stops, starts and checks the service. Enums describe updater state,
 * role, mode, decision and run outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyrerix.Updater;

public interface IHealthProbe
{
	Task<ServiceProbe> ProbeAsync(CancellationToken ct);
}

public interface IPreflight
{
	Task RunAsync(string newExecutable, string version, CancellationToken ct);
}

public interface IServiceManager
{
	Task StopAsync(CancellationToken ct);
	Task StartAsync(CancellationToken ct);
	Task<bool> IsRunningAsync(CancellationToken ct);
}

public enum UpdaterState
{
	Idle,
	Checking,
	UpToDate,
	Available,
	WaitingForApproval,
	WaitingForWindow,
	WaitingForViewers,
	Downloading,
	Preflight,
	Installing,
	HealthCheck,
	RollingBack,
	Failed,
	Blocked
}

public enum UpdateRole
{
	Server,
	Edge
}

public enum UpdateMode
{
	Off,
	Approve,
	Auto
}

/// <summary>
/// Three decisions match waiting states in UpdaterState: approval, window and viewers.
/// </summary>
public enum UpdateDecision
{
	UpToDate,
	Blocked,
	WaitForApproval,
	WaitForWindow,
	WaitForViewers,
	Install
}

public enum RunOutcome
{
	/// <summary>Nothing newer than the running build.</summary>
	Nothing,
	/// <summary>Newer available but not allowed to act yet.</summary>
	Waiting,
	Installed,
	RolledBack,
	Failed
}
