using Microsoft.Extensions.Logging;

namespace EmberZNet;

/// <summary>
/// An output device discovered on the coordinator's own endpoints.
/// Distinct from any output assignment — this just says "something
/// implements this output type on EP{n}".
/// </summary>
public record ControllableOutput(byte EndpointId, ushort ClusterId, OutputType Type, OutputCapabilities Capabilities);
