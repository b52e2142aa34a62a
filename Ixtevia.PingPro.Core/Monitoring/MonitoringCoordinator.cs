using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Monitoring;

/// <summary>
/// Probes every enabled, unpaused point on its own interval through one PointStateMachine per
/// point. Machines are touched only under one lock, so the UI reads snapshots while probes run.
/// </summary>
public sealed class MonitoringCoordinator(IPingTransport transport, MonitoringSettings settings, ILicenseGate gate)
    : IAsyncDisposable
{
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _slots = new(settings.MaxConcurrentPings);
    private MonitoringSettings _settings = settings;
    private Dictionary<Guid, PointStateMachine> _machines = [];
    private Run? _run;

    /// <summary>One start-to-pause period: its stop signal and the probe loop of each point.</summary>
    private sealed class Run
    {
        public CancellationTokenSource Stop { get; } = new();
        public Dictionary<Guid, Task> Loops { get; } = [];
    }

    /// <summary>Raised outside the lock, on a probe thread, for every outage opened or closed.</summary>
    public event EventHandler<AvailabilityEvent>? AvailabilityChanged;

    public event EventHandler<Exception>? Faulted;

    public IReadOnlyList<MonitoringSnapshot> Snapshots
    {
        get { lock (_lock) return [.. _machines.Values.Select(machine => machine.Snapshot)]; }
    }

    public IReadOnlyList<MonitoringCheckpoint> Checkpoints
    {
        get { lock (_lock) return [.. _machines.Values.Select(machine => machine.Checkpoint)]; }
    }

    /// <summary>Surviving points keep their machine (counters and open outage); new ones start fresh.</summary>
    public void ReplacePoints(IEnumerable<MonitoredPoint> points)
    {
        lock (_lock)
        {
            var machines = new Dictionary<Guid, PointStateMachine>();
            foreach (var point in points)
            {
                if (_machines.TryGetValue(point.Id, out var machine)) machine.UpdatePoint(point);
                else machine = new(point, _settings);
                machines[point.Id] = machine;
            }
            _machines = machines;
            // Loops of removed or paused points end on their own at their next turn.
            StartLoops();
        }
    }

    /// <summary>Checkpoints of points that no longer exist are ignored.</summary>
    public void RestoreCheckpoints(IEnumerable<MonitoringCheckpoint> checkpoints)
    {
        lock (_lock)
        {
            foreach (var checkpoint in checkpoints)
                if (_machines.TryGetValue(checkpoint.Runtime.PointId, out var machine))
                    _machines[checkpoint.Runtime.PointId] = new(machine.Snapshot.Point, _settings, checkpoint);
        }
    }

    /// <summary>Each machine is rebuilt from its own checkpoint, so counters and open outages carry over.</summary>
    public void UpdateThresholds(int failuresToOffline, int successesToRecover)
    {
        lock (_lock)
        {
            var updated = _settings with { FailuresToOffline = failuresToOffline, SuccessesToRecover = successesToRecover };
            foreach (var (id, machine) in _machines.ToArray())
                _machines[id] = new(machine.Snapshot.Point, updated, machine.Checkpoint);
            _settings = updated;
        }
    }

    /// <summary>Starting a running coordinator only adds loops that are missing.</summary>
    public Task StartAsync()
    {
        if (!gate.CanMonitor) return Task.FromException(new InvalidOperationException(gate.StatusText));
        lock (_lock)
        {
            _run ??= new();
            StartLoops();
        }
        return Task.CompletedTask;
    }

    /// <summary>Returns once every probe in flight has ended.</summary>
    public async Task PauseAsync()
    {
        Run? run;
        lock (_lock) (run, _run) = (_run, null);
        if (run is null) return;
        // Cancelled outside the lock: cancellation may run a loop's continuation on this thread.
        await run.Stop.CancelAsync();
        Task[] loops;
        lock (_lock) loops = [.. run.Loops.Values];
        await Task.WhenAll(loops);
        run.Stop.Dispose();
    }

    public ValueTask DisposeAsync() => new(PauseAsync());

    private static bool IsProbed(MonitoredPoint point) => point.IsMonitoringEnabled && !point.IsPaused;

    /// <summary>Called under the lock.</summary>
    private void StartLoops()
    {
        if (_run is not { } run) return;
        foreach (var (id, machine) in _machines)
            if (IsProbed(machine.Snapshot.Point) && !run.Loops.ContainsKey(id))
                // The loop blocks on the lock until this call releases it, so its entry is in place first.
                run.Loops[id] = Task.Run(() => LoopAsync(run, id));
    }

    private async Task LoopAsync(Run run, Guid id)
    {
        var token = run.Stop.Token;
        try
        {
            while (true)
            {
                MonitoredPoint point;
                lock (_lock)
                {
                    // Leaving and removing the entry under the same lock lets ReplacePoints start a
                    // new loop when the point comes back, never a second one.
                    if (!_machines.TryGetValue(id, out var machine) || !IsProbed(machine.Snapshot.Point))
                    {
                        run.Loops.Remove(id);
                        return;
                    }
                    point = machine.Snapshot.Point;
                }
                long started = Environment.TickCount64;
                try
                {
                    // Without a licence the loop stays but sends nothing.
                    if (gate.CanMonitor && await ProbeAsync(point, token) is { } changed)
                        AvailabilityChanged?.Invoke(this, changed);
                }
                catch (Exception error) when (!token.IsCancellationRequested)
                {
                    Faulted?.Invoke(this, error);
                }
                // The interval counts from the start of the probe, so a slow reply does not stretch it.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, point.IntervalMs - (Environment.TickCount64 - started))), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private async Task<AvailabilityEvent?> ProbeAsync(MonitoredPoint point, CancellationToken token)
    {
        PingTransportResult result;
        await _slots.WaitAsync(token);
        try
        {
            // The timeout also bounds name resolution, which the transport's own timeout does not cover.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(point.TimeoutMs);
            try { result = await transport.ProbeAsync(point, timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                result = new(false, null, null, "TimedOut");
            }
        }
        finally { _slots.Release(); }
        var sample = new MonitoringSample(result.Success, result.RoundtripTimeMs, result.Ttl, result.ErrorCode, DateTimeOffset.UtcNow);
        lock (_lock) return _machines.TryGetValue(point.Id, out var machine) ? machine.Apply(sample).Changed : null;
    }
}
