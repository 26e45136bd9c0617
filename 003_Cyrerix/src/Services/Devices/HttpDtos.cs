namespace Cyrerix.Services.Devices;

public enum TemplateTarget
{
	Url,
	Json,
	Form,
	Text,
}

public interface IHttpRelay
{
	/// <summary>
	/// A relay is addressed by id, and sending is scoped to a tenant.
	/// </summary>
	bool IsConnected(int relayId);

	Task<OutputHttpResponse> SendAsync(int relayId, int tenantId, OutputHttpRequest request, CancellationToken ct);
}
