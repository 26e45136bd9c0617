/*
 * Renders a single button that sends the opposite of a sensor output's current state, such as
 * on/off or lock/unlock, then follows the command's result. On each parameter set it resolves the
 * output from the sensor's type and output JSON, and the Command property derives the command to
 * send from that. A click sends at once, or for sensitive outputs opens a confirm dialog first. An
 * accepted command is watched through pushed update events until it completes, and any failure
 * found is raised as a UI error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;
using System.Security.Claims;

namespace Cyrerix.Components.Shared;

/// <summary>
/// One-click output operation on a sensor row (switch on/off, lock or unlock
/// by the output's semantics) that follows the command's outcome. Sensitive
/// outputs confirm first and are shown only to users allowed to operate them.
/// </summary>
public class DeviceQuickToggle : ComponentBase, IDisposable
{
    /// <summary>
    /// Its Type, CurrentValue and OutputJson drive both the command choice and the rendering.
    /// </summary>
    [Parameter, EditorRequired] public Sensor Sensor { get; set; } = null!;
    [Parameter, EditorRequired] public int TenantId { get; set; }
    /// <summary>Whether the user may operate sensitive outputs. Checked
    /// against the tenant when not supplied.</summary>
    [Parameter] public bool? CanEdit { get; set; }

    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private DeviceCommandUpdateService CommandUpdates { get; set; } = null!;
    [Inject] private DeviceControlService Control { get; set; } = null!;

    /// <summary>
    /// Null when the catalog resolves no output. Command then yields null and nothing renders.
    /// </summary>
    private ResolvedOutput? _output;
    private bool _canSensitive;
    private bool _busy;
    private bool _confirm;
    /// <summary>
    /// Id of the last accepted command still being followed. Sending again replaces it, so only the
    /// newest command is tracked.
    /// </summary>
    private int? _watching;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var command = Command;
        // Renders nothing when there is no command. A sensitive output is also hidden unless the
        // user may operate it, so a user without rights never sees the button.
        if (command is null || (_output?.Sensitive == true && !_canSensitive))
        {
            return;
        }
        var lockCommand = command is "lock" or "unlock";
        builder.OpenComponent<IconButton>(0);
        builder.AddComponentParameter(1, "Icon", lockCommand ? (command == "lock" ? "bi-lock" : "bi-unlock") : "bi-power");
        builder.AddComponentParameter(2, "Label", $"{OutputCommands.Label(command)} {Sensor.Name}");
        // Any positive value counts as on or active, the same test Command uses for switches.
        builder.AddComponentParameter(3, "Pressed", Sensor.CurrentValue > 0);
        builder.AddComponentParameter(4, "Disabled", _busy);
        // Keeps the click from reaching the enclosing row's own click handler.
        builder.AddComponentParameter(5, "StopPropagation", true);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Request));
        builder.CloseComponent();

        if (!_confirm)
        {
            return;
        }
        builder.OpenComponent<ConfirmDialog>(7);
        builder.AddComponentParameter(8, "Title", $"{OutputCommands.Label(command)} {Sensor.Name}?");
        builder.AddComponentParameter(9, "ConfirmText", OutputCommands.Label(command));
        // Only unlock is styled as dangerous; lock confirms with the normal style.
        builder.AddComponentParameter(10, "Danger", command == "unlock");
        builder.AddComponentParameter(11, "Busy", _busy);
        builder.AddComponentParameter(12, "OnConfirm", EventCallback.Factory.Create(this, ConfirmAsync));
        builder.AddComponentParameter(13, "OnCancel", EventCallback.Factory.Create(this, () => { _confirm = false; }));
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(15, "strong");
            content.AddContent(16, Sensor.Name);
            content.CloseElement();
            content.AddMarkupContent(17, " is a sensitive output. The command is recorded with your name.");
        }));
        builder.CloseComponent();
    }

    /// <summary>The command a click on this row runs, based on the output.</summary>
    private string? Command
    {
        get
        {
            if (_output is null)
            {
                return null;
            }
            var wanted = Sensor.Type switch
            {
                SensorType.Switch or SensorType.Light or SensorType.Switch =>
                    Sensor.CurrentValue > 0 ? "off" : "on",
                SensorType.Lock => Sensor.CurrentValue == 1 ? "unlock" : "lock",
                _ => null,
            };
            return wanted is not null && _output.Supports(wanted) ? wanted : null;
        }
    }

    protected override void OnParametersSet()
    {
        // Re-resolved on every parameter set, so a changed OutputJson takes effect on the next
        // render. An explicit CanEdit also overrides the rights looked up at init.
        _output = OutputCatalog.Resolve(Sensor.Type, Sensor.OutputJson);
        if (CanEdit is { } edit)
        {
            _canSensitive = edit;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Blazor runs this before OnParametersSet, so _output is not set yet and the output is
        // resolved here directly. The tenant access check only happens for sensitive outputs
        // without a CanEdit value, and only once.
        if (CanEdit is null && OutputCatalog.Resolve(Sensor.Type, Sensor.OutputJson)?.Sensitive == true)
        {
            _canSensitive = await Access.CanEditAsync();
        }
    }

    private async Task Request()
    {
        if (_output?.Sensitive ?? false)
        {
            _confirm = true;
            return;
        }
        await SendAsync();
    }

    private async Task ConfirmAsync()
    {
        // The flag clears only after the send finishes, so the dialog stays open with Busy shown
        // during the send. It closes whether or not the command was accepted.
        await SendAsync();
        _confirm = false;
    }

    /// <summary>Follow the command by push rather than polling.</summary>
    private void Watch(int? commandId)
    {
        if (commandId is not { } id)
        {
            return;
        }
        _watching = id;
        // Removing the handler before adding it keeps a second send from subscribing twice.
        CommandUpdates.CommandUpdated -= OnCommandUpdated;
        CommandUpdates.CommandUpdated += OnCommandUpdated;
    }

    private async Task OnCommandUpdated(int tenantId, int sensorId)
    {
        // The event fires for all sensors and tenants, so only updates for this row while a
        // command is watched go on.
        if (sensorId != Sensor.Id || tenantId != TenantId || _watching is not { } id)
        {
            return;
        }
        // The notify says only which sensor changed — read this command back
        // from that sensor's recent history.
        var recent = await Control.HistoryAsync(Sensor.Id, TenantId, 5);
        var command = recent.FirstOrDefault(c => c.Id == id);
        // If the command is not among the 5 newest entries, the update is ignored and watching
        // continues.
        if (command is null)
        {
            return;
        }
        var failure = DeviceControlService.FailureMessage(command);
        if (failure is not null)
        {
            UiErrors.Error($"{Sensor.Name}: {failure}");
        }
        // Only a completed command ends the watch; an update with a failure but no completion
        // keeps listening.
        if (command.CompletedAt is not null)
        {
            StopWatching();
        }
    }

    private void StopWatching()
    {
        _watching = null;
        CommandUpdates.CommandUpdated -= OnCommandUpdated;
    }

    /// <summary>
    /// Unsubscribes so the shared update service no longer calls into a removed component.
    /// </summary>
    public void Dispose() => StopWatching();

    private async Task SendAsync()
    {
        // Command is worked out again at send time, because the sensor may have changed between
        // the click and the confirm.
        if (Command is not { } wanted)
        {
            return;
        }
        var user = (await AuthState.GetAuthenticationStateAsync()).User;
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(userId))
        {
            UiErrors.Error("Sign in again to operate devices.");
            return;
        }
        _busy = true;
        try
        {
            var result = await Control.SendAsync(
                Sensor.Id,
                wanted,
                new CommandArgs(),
                CommandActor.User(TenantId, userId, user.FindFirstValue(ClaimTypes.Name) ?? user.FindFirstValue(ClaimTypes.Email)));
            if (result.Accepted)
            {
                UiErrors.Notify($"{OutputCommands.Label(wanted)} sent to {Sensor.Name}");
                Watch(result.CommandId);
            }
            else
            {
                UiErrors.Error(result.Error ?? "The command was refused.");
            }
        }
        finally
        {
            // Cleared in finally so a throwing send does not leave the button disabled.
            _busy = false;
        }
    }
}
