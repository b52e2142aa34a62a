/*
 * Pairs a point's configuration with its runtime state and exposes flattened read-only views of
 * both, plus a derived loss percentage.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record MonitoringSnapshot(MonitoredPoint Point, PointRuntimeState Runtime)
{
    public Guid PointId => Point.Id;

    public string Name => Point.Name;

    public string Target => Point.Target;

    public PointStatus Status => Runtime.Status;

    public long Sent => Runtime.Sent;

    public long Responded => Runtime.Responded;

    /// <summary>
    /// Loss is the unanswered share of sent probes. With none sent it is 0, which avoids dividing
    /// by zero. Sent 20 and Responded 15 gives 5 * 100 / 20 = 25.
    /// </summary>
    public decimal LossPercent => Sent == 0
        ? 0
        : (Sent - Responded) * 100m / Sent;

    public DateTimeOffset? LastTestUtc => Runtime.LastTestUtc;

    public DateTimeOffset? OfflineSinceUtc => Runtime.OfflineSinceUtc;
}
