using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Components.Shared;

/// <summary>The set-level All on / All off for a group of outputs, shown above its table.</summary>
/// <remarks>Each output is sent its own command. A set carrying any sensitive output confirms first. Sensitive outputs are left out for a caller who cannot edit
/// the tenant. Failures reported back for the sent commands are summed up as they arrive.</remarks>
public partial class OutputBulkControl : ComponentBase, IDisposable
{
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private DeviceCommandUpdateService CommandUpdates { get; set; } = null!;
    [Inject] private DeviceControlService Control { get; set; } = null!;

    /// <summary>The group's outputs. Only those picked by <see cref="OutputGrouping.BulkTargets"/> receive a command.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<Sensor> Outputs { get; set; } = [];

    [Parameter, EditorRequired] public int TenantId { get; set; }

    /// <summary>The caller's rights in this tenant when the host already knows them. Left null they are read from <see cref="TenantAccess"/> here.</summary>
    [Parameter] public bool? CanEdit { get; set; }

    /// <summary>The group's name for the confirmation text; "this group" when the set is shown without one.</summary>
    [Parameter] public string Label { get; set; } = "this group";

    private bool _canSensitive;

    private List<Sensor> OnTargets => Targets("on");
    private List<Sensor> OffTargets => Targets("off");

    /// <summary>The commandable outputs of <paramref name="command"/>, dropping sensitive ones for a caller who cannot reach them: a silent skip rather than a
    /// per-output refusal, so the set reports what it actually did.</summary>
    private List<Sensor> Targets(string command) => OutputGrouping.BulkTargets(Outputs, command, _canSensitive);

    protected override void OnParametersSet()
    {
        // An explicit CanEdit wins on every parameter pass; only when it is null is the right
        // looked up once at initialisation.
        if (CanEdit is { } caller) _canSensitive = caller;
    }

    protected override async Task OnInitializedAsync()
    {
        if (CanEdit is null) _canSensitive = await Access.CanEditAsync();
    }

    /// <summary>Sends <paramref name="command"/> now, or stops on the confirmation first if the set carries a sensitive output.</summary>
    private async Task Request(string command)
    {
        // Targets are worked out again at click time, so the set reflects the current outputs and
        // rights.
        var targets = Targets(command);
        if (targets.Count == 0) return;

        // Confirmation only records the command; ConfirmAsync sends it, recomputing the targets
        // then.
        if (OutputGrouping.AnySensitive(targets))
        {
            _confirm = command;
            return;
        }

        await SendAsync(command);
    }

    private async Task ConfirmAsync()
    {
        // _confirm is cleared before sending so a second confirm click cannot send twice.
        var command = _confirm;
        _confirm = null;
        if (command is not null) await SendAsync(command);
    }

    private bool _busy;
    private string? _confirm;

    private readonly Lock _gate = new();
    private readonly Dictionary<int, (int Id, string Name)> _watching = [];
    private readonly List<string> _failed = [];

    /// <summary>Watches a sent command for its answer; the subscription is held while at least one sent command is still unanswered.</summary>
    private void Watch(Sensor output, int? commandId)
    {
        // An accepted command with no id is not watched, so its failure is never reported.
        if (commandId is not { } id) return;

        lock (_gate)
        {
            // Keyed by output, so a newer command to the same output replaces the one being
            // watched.
            _watching[output.Id] = (id, output.Name);
            // Removing before adding keeps exactly one subscription however many commands are
            // watched.
            CommandUpdates.CommandUpdated -= OnCommandUpdated;
            CommandUpdates.CommandUpdated += OnCommandUpdated;
        }
    }

    private async Task OnCommandUpdated(int tenantId, int sensorId)
    {
        (int Id, string Name) watched;
        lock (_gate)
        {
            if (tenantId != TenantId || !_watching.TryGetValue(sensorId, out watched)) return;
        }

        // Read back outside the lock: the history is a lookup, and holding the set's gate across it would stall every other output's report.
        var history = await Control.HistoryAsync(sensorId, TenantId, 5);
        // Only the latest five commands are read back; if the watched one has dropped out, or is
        // not complete, this notification is ignored and the entry stays watched.
        var command = history.FirstOrDefault(c => c.Id == watched.Id);
        if (command is null || command.CompletedAt is null) return;

        string? summary = null;
        lock (_gate)
        {
            // A concurrent notification for the same output may have handled it already; only the first one reports it.
            if (!_watching.Remove(sensorId)) return;

            var failure = DeviceControlService.FailureMessage(command);
            if (failure is not null)
            {
                _failed.Add(watched.Name + ": " + failure);
                // The summary covers every failure in this set so far, so each new failure reports
                // the running total.
                summary = OutputGrouping.FailureSummary(_failed);
            }

            if (_watching.Count == 0)
            {
                // The set resolved: drop the subscription so an idle page stops receiving notifications it has no use for.
                CommandUpdates.CommandUpdated -= OnCommandUpdated;
                // Failures are cleared only once every watched command has answered, so a later
                // set starts from an empty list.
                _failed.Clear();
            }
        }

        if (summary is not null) UiErrors.Error(summary);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Unsubscribing here stops notifications reaching a disposed component.
            CommandUpdates.CommandUpdated -= OnCommandUpdated;
            _watching.Clear();
        }
    }

    private async Task SendAsync(string command)
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        var principal = state.User;
        var userId = principal.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // Without a user id nothing is sent, since every command is recorded against the user.
        if (string.IsNullOrEmpty(userId)) { UiErrors.Error("Sign in again to operate devices."); return; }
        var actor = CommandActor.User(TenantId, userId,
            principal.FindFirstValue(System.Security.Claims.ClaimTypes.Name) ?? principal.FindFirstValue(System.Security.Claims.ClaimTypes.Email));

        _busy = true;
        try
        {
            int sent = 0;
            var refused = new List<string>();
            // Commands go one at a time and in order, so each outcome is known before the next
            // output is tried.
            foreach (var output in Targets(command))
            {
                var outcome = await Control.SendAsync(output.Id, command, new CommandArgs(), actor);
                // Watching starts only after the send is accepted; a refusal is reported at once
                // instead.
                if (outcome.Accepted) { sent++; Watch(output, outcome.CommandId); }
                else refused.Add(output.Name + ": " + (outcome.Error ?? "refused"));
            }

            if (sent > 0)
                UiErrors.Notify($"{OutputCommands.Label(command)} sent to {sent} output{(sent == 1 ? "" : "s")} in {Label}");
            if (refused.Count > 0)
                UiErrors.Error($"{refused.Count} not sent — {string.Join("; ", refused.Take(3))}{(refused.Count > 3 ? "…" : "")}");
        }
        finally
        {
            // _busy is cleared even if a send throws, so the buttons never stay disabled.
            _busy = false;
        }
    }
}
