using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services.Arming;

/// <summary>
/// Moves arming changes from <see cref="ArmingEventQueue"/> into the rule engine on one
/// background loop, so the code that queued a change never waits for the rules to finish.
///
/// One loop for the whole server, in arrival order — not one per message.
///
/// A cancelled wait (the idle period or the stop of the host) is the signal of this loop,
/// not a failure, and it is not reported as one. A failure outside of event processing
/// writes to the log and the loop goes on — otherwise a single failure would leave the
/// arming rules mute until a restart.
/// </summary>
public sealed class ArmingEventDispatcher(
    ArmingEventQueue queue,
    RuleEvaluationEngine engine,
    ILogger<ArmingEventDispatcher> log,
    ServiceLiveness? liveness = null)
    : BackgroundService
{
    /// <summary>The key the loop is registered under in the liveness registry.</summary>
    public const string LoopName = "arming-dispatcher";

    /// <summary>
    /// The longest the loop goes without proving that it is alive
    /// (registered as <see cref="LoopImportance.Required"/>). The idle wait times out here
    /// every time, so an empty queue is not mistaken for a stuck loop.
    /// </summary>
    internal static readonly TimeSpan IdleBeat = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The whole method runs on one loop for the server, and changes are handled strictly one at a
    /// time in the order the queue yields them.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Registered with the same span as the idle wait, so a healthy idle loop beats at least
        // once per period.
        liveness?.Register(LoopName, Idle, LoopImportance.Required);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The idle wait is bounded so the loop can beat while nothing happens.
                // Linked to the host's token, so stopping the host is told apart from an
                // idle timeout.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Each outer iteration gets a fresh source, so the timeout starts again after
                // every idle beat or failure.
                idle.CancelAfter(Idle);
                try
                {
                    await foreach (var change in queue.ReadAllAsync(idle.Token))
                    {
                        await DispatchAsync(change);
                        liveness?.Beat(LoopName);
                        // Pushing the deadline back after each change means a steady stream never
                        // trips the idle timeout mid-stream.
                        idle.CancelAfter(Idle);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Host shutdown wins over an idle timeout when both are cancelled, because
                    // this filter is tested first.
                    break;
                }
                catch (OperationCanceledException) when (idle.IsCancellationRequested)
                {
                    // An idle timeout is the proof of life, not a failure.
                    liveness?.Beat(LoopName);
                }
                catch (Exception exception)
                {
                    // Reported before the pause, so the registry sees the failure even if the host
                    // stops during the delay.
                    liveness?.Failed(LoopName);
                    log.LogError(exception,
                        "The arming dispatcher failed outside a rule evaluation; it goes on");

                    // Not a busy loop when the same failure repeats every iteration.
                    try
                    {
                        // A one-second pause caps a repeating failure at about one log entry per
                        // second.
                        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            // Runs on every exit, including a break or an escaping exception, so the registry
            // never keeps a stopped loop.
            liveness?.Unregister(LoopName);
        }
    }

    // Settable so tests can shorten the idle wait.
    internal TimeSpan Idle { get; init; } = IdleBeat;

    internal async Task DispatchAsync(ArmingChange change)
    {
        try
        {
            // Only this call is guarded, so a rule failure is logged per change and the next
            // change still runs.
            await engine.EvaluateAsync(ArmingEvents.ContextFor(change));
        }
        catch (Exception exception)
        {
            // A failing rule is logged and must not stop the loop.
            log.LogError(exception,
                "Rules for {EventType} of profile {ProfileId} failed",
                change.EventType, change.ProfileId);
        }
    }
}
