namespace Cyrerix.Services;

/// Centralized, user-friendly error reporting for UI event handlers.
///
/// Handlers report failures here instead of letting them escape: the
/// exception is logged, a short message is kept for display in a small
/// inline alert, and subscribed components are told to redraw.
public sealed class UiErrors
{
    private readonly Microsoft.Extensions.Logging.ILogger<UiErrors> _log;

    public UiErrors(Microsoft.Extensions.Logging.ILogger<UiErrors> log) => _log = log;

    /// Raised whenever the error state changes so any subscribed component can
    /// redraw itself with the new value.
    public event Action<string>? Raised;

    public string? Current { get; private set; }

    public void Report(Exception ex, string context)
    {
        _log.LogError(ex, "UI handler {Context} failed", context);
        // This message is shown to the operator and includes the raw exception message.
        Current = $"{context} failed: {ex.Message}";
        Raised?.Invoke(Current);
    }

    /// Sets the error message without throwing. Used for recoverable problems
    /// detected inside a handler (for example a missing file or an invalid
    /// form) that the UI should present to the operator rather than log.
    public void Error(string message)
    {
        // Unlike Report, nothing is logged here.
        Current = message;
        Raised?.Invoke(message);
    }

    /// Raised when an operation succeeded and the user should hear about it.
    ///
    /// Kept apart from `Raised` so a success message does not change the
    /// current error state.
    public event Action<string>? Notified;

    /// Announces a successful operation.
    public void Notify(string message) => Notified?.Invoke(message);

    public void Clear()
    {
        Current = null;
        // Subscribers get an empty string here rather than null, so handlers should treat an empty
        // message as "no error".
        Raised?.Invoke(string.Empty);
    }
}
