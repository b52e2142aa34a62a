/*
 * Records one outage of a point with its times normalised to UTC. The event reads as Down until
 * RestoredAtUtc is set, and as Restored after that.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record AvailabilityEvent
{
  public required Guid Id { get; init; }
  public required MonitoringSnapshot Snapshot { get; init; }
  public Guid PointId => Snapshot.PointId;
  public DateTimeOffset DownAtUtc { get; init => field = value.ToUniversalTime(); }
  public DateTimeOffset? RestoredAtUtc { get; init => field = value?.ToUniversalTime(); }
  /// <summary>
  /// For example, down at 10:00 and restored at 10:05 gives 5 minutes.
  /// </summary>
  public TimeSpan? Duration => RestoredAtUtc is not null ? RestoredAtUtc.Value - DownAtUtc : null;
  public AvailabilityEventKind Kind => RestoredAtUtc is null ? AvailabilityEventKind.Down : AvailabilityEventKind.Restored;
  public string Notes { get; init; } = string.Empty;
}
