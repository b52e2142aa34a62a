/*
 * Feeds hand-made samples straight into the point state machine, with no network or clock, and
 * checks the status, counters and availability events that Apply returns. Each sample's time is a
 * number of seconds after a fixed start, so outage durations can be checked as exact spans. The
 * tests expect Changed to be null on every probe that neither opens nor closes an outage.
 */
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Monitoring;

namespace Ixtevia.PingPro.Tests.Monitoring;

public sealed class PointStateMachineTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 5, 12, 0, 0, TimeSpan.Zero);
    private static readonly MonitoredPoint Point = MonitoredPoint.Create("Filial", "10.0.0.1");

    private static MonitoringSample Ok(int second, long rtt = 10) => new(true, rtt, 64, null, Start.AddSeconds(second));
    private static MonitoringSample Fail(int second) => new(false, null, null, "TimedOut", Start.AddSeconds(second));

    [Fact]
    public void Outage_opens_after_the_failure_threshold_and_closes_after_the_success_threshold_with_its_duration()
    {
        var machine = new PointStateMachine(Point, new MonitoringSettings { FailuresToOffline = 3, SuccessesToRecover = 2 });
        machine.Apply(Ok(0));
        // The failures at 5 s and 10 s stay below the threshold of three; the third, at 15 s,
        // opens the outage.
        Assert.Null(machine.Apply(Fail(5)).Changed);
        Assert.Null(machine.Apply(Fail(10)).Changed);
        var down = machine.Apply(Fail(15));
        Assert.Equal(AvailabilityEventKind.Down, down.Changed!.Kind);
        Assert.Equal(PointStatus.Offline, down.Snapshot.Status);
        Assert.Null(machine.Apply(Fail(20)).Changed);
        // One success out of the two needed; the second, at 30 s, restores the point, and the
        // duration is 30 − 15 = 15 s, from the opening failure to the restoring success.
        Assert.Null(machine.Apply(Ok(25)).Changed);

        var restored = machine.Apply(Ok(30));

        // Down and Restored share one Id, so both describe the same outage.
        Assert.Equal(down.Changed.Id, restored.Changed!.Id);
        Assert.Equal(AvailabilityEventKind.Restored, restored.Changed.Kind);
        Assert.Equal(TimeSpan.FromSeconds(15), restored.Changed.Duration);
        Assert.Equal(PointStatus.Online, restored.Snapshot.Status);
    }

    [Fact]
    public void Loss_above_the_threshold_wins_over_latency_and_slow_replies_alone_are_high_latency()
    {
        var lossy = new PointStateMachine(Point with { PacketLossThresholdPercent = 5 }, new MonitoringSettings());
        lossy.Apply(Ok(0, rtt: 900));
        // One failure in two samples is well above 5% loss, so the status is PacketLoss even
        // though the earlier 900 ms reply was slow.
        Assert.Equal(PointStatus.PacketLoss, lossy.Apply(Fail(5)).Snapshot.Status);

        var slow = new PointStateMachine(Point with { HighLatencyMs = 250 }, new MonitoringSettings());
        Assert.Equal(PointStatus.HighLatency, slow.Apply(Ok(0, rtt: 300)).Snapshot.Status);
        // Equal to the threshold is not high latency.
        var edge = new PointStateMachine(Point with { HighLatencyMs = 250 }, new MonitoringSettings());
        // Latency counts as high only when the round trip is strictly above the threshold.
        Assert.Equal(PointStatus.Online, edge.Apply(Ok(0, rtt: 250)).Snapshot.Status);
    }

    [Fact]
    public void A_machine_rebuilt_from_its_checkpoint_carries_on_the_open_outage_and_counters()
    {
        var settings = new MonitoringSettings { FailuresToOffline = 2, SuccessesToRecover = 1 };
        var machine = new PointStateMachine(Point, settings);
        machine.Apply(Fail(0));
        var opened = machine.Apply(Fail(5)).Changed!;

        // The rebuilt machine continues the open outage: another failure raises nothing, and the
        // first success closes it because one success is enough.
        var rebuilt = new PointStateMachine(Point, settings, machine.Checkpoint);
        Assert.Null(rebuilt.Apply(Fail(10)).Changed);
        var closed = rebuilt.Apply(Ok(15)).Changed!;

        Assert.Equal(opened.Id, closed.Id);
        // Opened at 5 s and closed at 15 s gives 10 s; Sent counts all four probes across both
        // machines.
        Assert.Equal(TimeSpan.FromSeconds(10), closed.Duration);
        Assert.Equal(4, rebuilt.Snapshot.Sent);
        // A checkpoint taken from a different point is rejected.
        Assert.Throws<ArgumentException>(() => new PointStateMachine(MonitoredPoint.Create("Outro", "10.0.0.2"), settings, machine.Checkpoint));
    }

    [Fact]
    public void A_paused_point_changes_no_counters_and_a_pause_resets_the_failure_streak()
    {
        var machine = new PointStateMachine(Point, new MonitoringSettings { FailuresToOffline = 2 });
        machine.Apply(Fail(0));
        machine.UpdatePoint(Point with { IsPaused = true });
        var paused = machine.Apply(Fail(5));
        Assert.Equal(PointStatus.Paused, paused.Snapshot.Status);
        // While the point is paused, the failure at 5 s is not counted, so Sent stays at 1.
        Assert.Equal(1, paused.Snapshot.Sent);

        machine.UpdatePoint(Point);
        // Once unpaused, a single failure does not reach the threshold of two, which shows the
        // streak from before the pause was dropped.
        Assert.Null(machine.Apply(Fail(10)).Changed);
    }
}
