/*
 * Global thresholds: failures before offline, successes before recovery, concurrent ping cap, and
 * UI refresh period.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record MonitoringSettings
{
    public int FailuresToOffline { get; init; } = 3;
    public int SuccessesToRecover { get; init; } = 2;
    public int MaxConcurrentPings { get; init; } = 128;
    public int UiRefreshMilliseconds { get; init; } = 1000;
}
