using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Cyrerix.Components.Shared;

// The detection-overlay preference, kept in the browser's localStorage as
// "on" or "off" under one key, so every overlay on the device agrees.
public static class DetectionPrefs
{
    public const string StorageKey = "cyrerix-detections";

    // Null when nothing is stored (first use) or the read did not complete.
    public static async Task<bool?> LoadAsync(IJSRuntime js, ILogger log)
    {
        try
        {
            // Any stored value other than "on" or "off" reads as unset.
            var raw = await js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
            return raw switch
            {
                "off" => false,
                "on" => true,
                _ => null,
            };
        }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (Microsoft.JSInterop.JSException ex)
        {
            log.LogDebug(ex, "Reading the detection overlay preference failed");
        }
        return null;
    }

    public static async Task SaveAsync(IJSRuntime js, ILogger log, bool show)
    {
        try
        {
            await js.InvokeVoidAsync("localStorage.setItem", StorageKey, show ? "on" : "off");
        }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (Microsoft.JSInterop.JSException ex)
        {
            log.LogDebug(ex, "Saving the detection overlay preference failed");
        }
    }
}
