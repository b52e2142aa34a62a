using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Monitoring;

/// <summary>
/// The point after a sample; Changed holds the outage opened or closed by it, if any.
/// </summary>
public sealed record PointTransition(MonitoringSnapshot Snapshot, AvailabilityEvent? Changed);
