using System.Threading.Channels;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Notifications;

namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>
/// Sends outage and recovery alerts on a background worker, in the order received, so a slow
/// or unreachable mail server never holds up monitoring.
/// </summary>
public sealed class AvailabilityNotificationService : IAsyncDisposable
{
    private readonly INotificationDispatcher _dispatcher;
    private readonly Channel<AvailabilityEvent> _queue =
        Channel.CreateUnbounded<AvailabilityEvent>(new() { SingleReader = true });
    private readonly Task _worker;

    public AvailabilityNotificationService(INotificationDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _worker = Task.Run(RunAsync);
    }

    /// <summary>Returns at once; called from the monitoring thread.</summary>
    public void Enqueue(AvailabilityEvent entry) => _queue.Writer.TryWrite(entry);

    private async Task RunAsync()
    {
        await foreach (var entry in _queue.Reader.ReadAllAsync())
        {
            var snapshot = entry.Snapshot;
            if (!snapshot.Point.AlertsEnabled) continue;
            try
            {
                if (entry.Kind == AvailabilityEventKind.Down)
                    await _dispatcher.SendDownAsync(snapshot.Point, snapshot);
                else
                    await _dispatcher.SendRestoredAsync(snapshot.Point, snapshot, entry.Duration!.Value);
            }
            catch (Exception)
            {
                // The dispatcher has recorded the failure in its last result; later alerts still go.
            }
        }
    }

    /// <summary>Sends what is still queued, then stops the worker.</summary>
    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await _worker;
    }
}
