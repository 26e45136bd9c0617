/*
 * Delegate that opens a WebSocket to a relay Uri with a secret and a cancellation token.
 */
using System.Net.WebSockets;

namespace Cyrerix.Edge;

public delegate Task<WebSocket> RelayConnector(Uri uri, string secret, CancellationToken ct);
