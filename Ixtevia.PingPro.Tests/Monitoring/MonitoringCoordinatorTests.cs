/*
 * Drives the monitoring coordinator end to end with real ICMP through the system ping transport,
 * real SQLite storage and the real trial licence, polling its snapshots until the expected state
 * appears. CreateAsync builds the parts in order: it migrates the database, then creates the
 * licence, then the coordinator, and it subscribes to AvailabilityChanged before handing over the
 * points. Events go into a concurrent queue so the test can read them while the coordinator adds
 * to them. The licence is kept in a field so a test can move the clock and refresh it during a
 * run.
 */
using System.Collections.Concurrent;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Monitoring;
using Ixtevia.PingPro.Infrastructure.Licensing;
using Ixtevia.PingPro.Infrastructure.Network;
using Ixtevia.PingPro.Infrastructure.Persistence;

namespace Ixtevia.PingPro.Tests.Monitoring;

/// <summary>Real ICMP to 127.0.0.1 and a name under .invalid that never resolves, gated by the real trial.</summary>
public sealed class MonitoringCoordinatorTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// The clock starts at the real current time; only the trial test moves it.
    /// </summary>
    private readonly TestClock _clock = new(DateTimeOffset.UtcNow);
    private readonly ConcurrentQueue<AvailabilityEvent> _events = new();
    /// <summary>
    /// Assigned by CreateAsync and null until then.
    /// </summary>
    private LicenseService _license = null!;

    public void Dispose() => _temp.Dispose();

    private async Task<MonitoringCoordinator> CreateAsync(MonitoringSettings settings, params MonitoredPoint[] points)
    {
        var factory = new SqliteConnectionFactory(Path.Combine(_temp.Path, "pingpro.db"));
        await new DatabaseMigrator(factory).InitializeAsync();
        _license = await LicenseService.CreateAsync(factory, new TrialStateStore(factory,
            Path.Combine(_temp.Path, "trial.dat"), Path.Combine(_temp.Path, "legacy.dat")), _clock, "id", TestSupport.VendorPublicKeyPem);
        var coordinator = new MonitoringCoordinator(new SystemPingTransport(), settings, _license);
        coordinator.AvailabilityChanged += (_, entry) => _events.Enqueue(entry);
        coordinator.ReplacePoints(points);
        return coordinator;
    }

    private static MonitoredPoint Point(string target, bool paused = false) =>
        MonitoredPoint.Create(target, target) with { IntervalMs = 250, TimeoutMs = 1000, IsPaused = paused };

    /// <summary>
    /// Single throws if the point has no snapshot or has more than one.
    /// </summary>
    private static MonitoringSnapshot Of(MonitoringCoordinator coordinator, MonitoredPoint point) =>
        coordinator.Snapshots.Single(snapshot => snapshot.PointId == point.Id);

    private static async Task Until(Func<bool> condition)
    {
        // Checks every 50 ms and fails after 10 s of planned delay; the sum counts delays only,
        // not the time spent in the condition itself.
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
        await using var coordinator = await CreateAsync(new(), point);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, point).Status == PointStatus.Online);
    }

    [Fact]
    public async Task Unresolvable_point_raises_one_outage_after_failures_to_offline()
    {
        var point = Point("x.invalid");
        await using var coordinator = await CreateAsync(new() { FailuresToOffline = 2 }, point);
        await coordinator.StartAsync();
        // Two failures open the outage, so Down comes at the second probe; waiting for four probes
        // shows that no second Down follows while the point stays down.
        await Until(() => Of(coordinator, point).Sent >= 4);
        await coordinator.PauseAsync();
        var outage = Assert.Single(_events);
        Assert.Equal(AvailabilityEventKind.Down, outage.Kind);
        // The event carries the snapshot from the moment the outage opened, at Sent = 2.
        Assert.Equal(2, outage.Snapshot.Sent);
        Assert.Equal(PointStatus.Offline, Of(coordinator, point).Status);
    }

    [Fact]
    public async Task Replaced_points_are_followed_while_running()
    {
        MonitoredPoint paused = Point("127.0.0.1", paused: true), active = Point("127.0.0.1");
        await using var coordinator = await CreateAsync(new(), paused, active);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, active).Sent >= 2);
        // A point created paused is never probed and reports Paused.
        Assert.Equal(0, Of(coordinator, paused).Sent);
        Assert.Equal(PointStatus.Paused, Of(coordinator, paused).Status);

        // The copies made with "with" keep each point's Id, so the coordinator follows the same
        // points and keeps their counters across the swap.
        coordinator.ReplacePoints([paused with { IsPaused = false }, active with { IsPaused = true }]);
        var frozen = Of(coordinator, active).Sent;
        Assert.True(frozen >= 2);
        await Until(() => Of(coordinator, paused).Sent >= 3);
        // The paused point keeps its counters and is no longer probed.
        Assert.Equal(frozen, Of(coordinator, active).Sent);
    }

    [Fact]
    public async Task UpdateThresholds_keeps_the_counters()
    {
        var point = Point("x.invalid");
        await using var coordinator = await CreateAsync(new() { FailuresToOffline = 50 }, point);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, point).Sent >= 2);
        await coordinator.PauseAsync();
        // Every probe to a name under .invalid fails, so after the pause the failure streak equals
        // Sent.
        var failures = coordinator.Checkpoints.Single().Runtime.ConsecutiveFailures;

        // Setting the offline threshold to one above the current streak makes the next failure
        // open the outage; with 50 kept, no Down would come.
        coordinator.UpdateThresholds(failures + 1, 1);
        Assert.Equal(failures, Of(coordinator, point).Sent);
        await coordinator.StartAsync();
        await Until(() => !_events.IsEmpty);
        // The outage opens on the first probe after the change, so no failure was forgotten.
        Assert.Equal(failures + 1, Assert.Single(_events).Snapshot.Sent);
    }

    [Fact]
    public async Task A_run_stops_probing_when_the_trial_ends_and_start_is_refused()
    {
        var point = Point("127.0.0.1");
        await using var coordinator = await CreateAsync(new(), point);
        await coordinator.StartAsync();
        await Until(() => Of(coordinator, point).Sent >= 1);

        _clock.UtcNow += TimeSpan.FromDays(8);
        // Eight days past the start ends the seven-day trial; Refresh lets the running coordinator
        // see this.
        _license.Refresh();
        // A probe already past the gate may still land; after it nothing more is sent.
        await Task.Delay(300);
        var sent = Of(coordinator, point).Sent;
        // 750 ms is three probe intervals; an unchanged count afterwards shows probing has
        // stopped.
        await Task.Delay(750);
        Assert.Equal(sent, Of(coordinator, point).Sent);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(coordinator.StartAsync);
        // The refusal message is the licence's own status text.
        Assert.Equal(_license.StatusText, refused.Message);
    }
}
