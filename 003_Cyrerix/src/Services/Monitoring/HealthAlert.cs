using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyrerix.Services.Monitoring;

/// <summary>One mail the <see cref="HealthAlertPolicy"/> decided to send: why, and the status before and now.</summary>
public sealed record HealthAlert(HealthAlertKind Kind, HealthStatus Previous, HealthStatus Current);
