/*
 * Snapshot of runtime state, an optional open event, and optional recent samples.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record MonitoringCheckpoint(
    PointRuntimeState Runtime,
    AvailabilityEvent? OpenEvent,
    IReadOnlyList<MonitoringSample>? RecentSamples = null);
