using System.Collections.Concurrent;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Monitoring;
using Ixtevia.PingPro.Infrastructure.Network;

namespace Ixtevia.PingPro.Tests.Monitoring;

/// <summary>Real ICMP to 127.0.0.1 and a name under .invalid that never resolves.</summary>
public sealed class MonitoringCoordinatorTests
{
    private readonly ConcurrentQueue<AvailabilityEvent> _events = new();

    private sealed class OpenGate : ILicenseGate
    {
        public bool CanMonitor => true;
        public string InstallationId => "id";
        public int? TrialDaysRemaining => 7;
        public string StatusText => "";
    }

    private MonitoringCoordinator Create(MonitoringSettings settings, params MonitoredPoint[] points)
    {
        var coordinator = new MonitoringCoordinator(new SystemPingTransport(), settings, new OpenGate());
        coordinator.AvailabilityChanged += (_, entry) => _events.Enqueue(entry);
        coordinator.ReplacePoints(points);
        return coordinator;
    }

    private static MonitoredPoint Point(string target, bool paused = false) =>
        MonitoredPoint.Create(target, target) with { IntervalMs = 250, TimeoutMs = 1000, IsPaused = paused };

    private static MonitoringSnapshot Of(MonitoringCoordinator coordinator, MonitoredPoint point) =>
        coordinator.Snapshots.Single(snapshot => snapshot.PointId == point.Id);

    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "condition not reached in time");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task Started_coordinator_shows_loopback_point_online()
    {
        var point = Point("127.0.0.1");
        await using var coordinator = Create(new(), point);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, point).Status == PointStatus.Online);
    }

    [Fact]
    public async Task Unresolvable_point_raises_one_outage_after_failures_to_offline()
    {
        var point = Point("x.invalid");
        await using var coordinator = Create(new() { FailuresToOffline = 2 }, point);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, point).Sent >= 4);
        await coordinator.PauseAsync();
        var outage = Assert.Single(_events);
        Assert.Equal(AvailabilityEventKind.Down, outage.Kind);
        Assert.Equal(2, outage.Snapshot.Sent);
        Assert.Equal(PointStatus.Offline, Of(coordinator, point).Status);
    }

    [Fact]
    public async Task Replaced_points_are_followed_while_running()
    {
        MonitoredPoint paused = Point("127.0.0.1", paused: true), active = Point("127.0.0.1");
        await using var coordinator = Create(new(), paused, active);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, active).Sent >= 2);
        Assert.Equal(0, Of(coordinator, paused).Sent);
        Assert.Equal(PointStatus.Paused, Of(coordinator, paused).Status);

        coordinator.ReplacePoints([paused with { IsPaused = false }, active with { IsPaused = true }]);
        var frozen = Of(coordinator, active).Sent;
        await Until(() => Of(coordinator, paused).Sent >= 3);
        // The paused point keeps its counters and is no longer probed.
        Assert.Equal(frozen, Of(coordinator, active).Sent);
    }

    [Fact]
    public async Task UpdateThresholds_keeps_the_counters()
    {
        var point = Point("x.invalid");
        await using var coordinator = Create(new() { FailuresToOffline = 50 }, point);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, point).Sent >= 2);
        await coordinator.PauseAsync();
        var failures = coordinator.Checkpoints.Single().Runtime.ConsecutiveFailures;

        coordinator.UpdateThresholds(failures + 1, 1);
        await coordinator.StartAsync();
        await Until(() => !_events.IsEmpty);
        // The outage opens on the first probe after the change, so no failure was forgotten.
        Assert.Equal(failures + 1, Assert.Single(_events).Snapshot.Sent);
    }
}
